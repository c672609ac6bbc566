/*
 * Represents one color preset as a selectable swatch. The constructor passes the ARGB value
 * through PdfAnnotationColors.Opaque, keeps the label, and builds the preview brush once,
 * lightening it when the color is a highlighter.
 */
using Avalonia;
using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using EvidenceStamper.Core.Models;

namespace EvidenceStamper.App.ViewModels;

/// <summary>
/// 注釈の色プリセット（文字色・蛍光ペン）の<b>1色</b>を表す画面モデルです。
/// </summary>
public sealed partial class ColorSwatchViewModel : ObservableObject
{
    [ObservableProperty]
    private bool isSelected;

    public ColorSwatchViewModel(uint argb, string label, bool isMarker)
    {
        Argb = PdfAnnotationColors.Opaque(argb);
        Label = label;
        Brush = CreateBrush(Argb, isMarker);
    }

    public uint Argb { get; }

    public string Label { get; }

    public IBrush Brush { get; }

    /// <summary>
    /// 色見本に使う筆です。蛍光ペンの色は、白地に重ねたときの見え方に寄せて薄めます。
    /// </summary>
    public static IBrush CreateBrush(uint argb, bool isMarker)
    {
        // Blends the channel as 40% color over 60% white (0.6 × 255 = 153). For example, 0 becomes
        // 153 and 255 stays 255, so a marker swatch looks like ink laid on a white page.
        static byte OverWhite(byte c) => (byte)Math.Round(153 + c * 0.4);

        var r = PdfAnnotationColors.R(argb);
        var g = PdfAnnotationColors.G(argb);
        var b = PdfAnnotationColors.B(argb);
        return isMarker
            ? new SolidColorBrush(Color.FromRgb(OverWhite(r), OverWhite(g), OverWhite(b)), 1)
            : new SolidColorBrush(Color.FromRgb(r, g, b), 1);
    }
}
