using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;

namespace EvidenceStamper.App.Views;

/// <summary>
/// PDF編集タブの小さな線画アイコン。<see cref="Kind"/> で図柄（outdent・indent・trash・plus）を選び、
/// <see cref="IconBrush"/> の色で描く。
/// </summary>
public sealed class PdfEditIcon : Control
{
    public static readonly StyledProperty<string?> KindProperty =
        AvaloniaProperty.Register<PdfEditIcon, string?>(nameof(Kind));

    public static readonly StyledProperty<IBrush?> IconBrushProperty =
        AvaloniaProperty.Register<PdfEditIcon, IBrush?>(nameof(IconBrush), Brushes.Black);

    /// <summary>
    /// Figures on a 24 by 24 grid, scaled to the control's size when drawn.
    /// </summary>
    private static readonly Dictionary<string, Geometry> Figures = new()
    {
        // Three lines with an arrow pointing left: up one level.
        ["outdent"] = Geometry.Parse("M11,6 H20 M11,12 H20 M11,18 H20 M8,8 L4,12 L8,16"),
        // Three lines with an arrow pointing right: down one level.
        ["indent"] = Geometry.Parse("M11,6 H20 M11,12 H20 M11,18 H20 M4,8 L8,12 L4,16"),
        ["trash"] = Geometry.Parse("M4,7 H20 M9,7 V4 H15 V7 M6,7 L7,20 H17 L18,7 M10,11 V16 M14,11 V16"),
        ["plus"] = Geometry.Parse("M12,4 V20 M4,12 H20"),
    };

    static PdfEditIcon()
    {
        AffectsRender<PdfEditIcon>(KindProperty, IconBrushProperty);
    }

    public string? Kind
    {
        get => GetValue(KindProperty);
        set => SetValue(KindProperty, value);
    }

    public IBrush? IconBrush
    {
        get => GetValue(IconBrushProperty);
        set => SetValue(IconBrushProperty, value);
    }

    public override void Render(DrawingContext context)
    {
        base.Render(context);

        // An unknown kind, a missing brush or an empty size draws nothing.
        if (Kind is null || !Figures.TryGetValue(Kind, out var figure) || IconBrush is not { } brush
            || Bounds.Width <= 0 || Bounds.Height <= 0)
        {
            return;
        }

        // The figure keeps its square shape and sits in the middle of the control.
        var scale = Math.Min(Bounds.Width, Bounds.Height) / 24;
        var offsetX = (Bounds.Width - 24 * scale) / 2;
        var offsetY = (Bounds.Height - 24 * scale) / 2;
        var pen = new Pen(brush, 2.4, lineCap: PenLineCap.Round, lineJoin: PenLineJoin.Round);
        using (context.PushTransform(Matrix.CreateScale(scale, scale) * Matrix.CreateTranslation(offsetX, offsetY)))
        {
            context.DrawGeometry(null, pen, figure);
        }
    }
}
