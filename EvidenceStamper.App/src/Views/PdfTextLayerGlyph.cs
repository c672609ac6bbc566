using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using EvidenceStamper.App.ViewModels;

namespace EvidenceStamper.App.Views;

/// <summary>
/// サムネイルのページ番号の横に出す、文字レイヤーの印。「T」の字で文字レイヤーがあることを示し、
/// 保存時に削除されるときは斜線を重ねる。<see cref="PdfTextLayerMark.None"/> では何も描かない。
/// </summary>
public sealed class PdfTextLayerGlyph : Control
{
    public static readonly StyledProperty<PdfTextLayerMark> MarkProperty =
        AvaloniaProperty.Register<PdfTextLayerGlyph, PdfTextLayerMark>(nameof(Mark));

    /// <summary>
    /// The letter T on a 12 by 12 grid, scaled to the control's size when drawn.
    /// </summary>
    private static readonly Geometry Letter = Geometry.Parse("M2,2 H10 M6,2 V11");

    private static readonly Geometry Strike = Geometry.Parse("M1,11 L11,1");

    // The glyph sits on the dark badge beside the page number, so it is drawn in white.
    private static readonly IPen LetterPen = new ImmutablePen(Brushes.White, 1.6, lineCap: PenLineCap.Round);

    private static readonly IPen StrikePen =
        new ImmutablePen(new ImmutableSolidColorBrush(0xFFFF7B6E), 1.6, lineCap: PenLineCap.Round);

    static PdfTextLayerGlyph()
    {
        AffectsRender<PdfTextLayerGlyph>(MarkProperty);
    }

    public PdfTextLayerMark Mark
    {
        get => GetValue(MarkProperty);
        set => SetValue(MarkProperty, value);
    }

    public override void Render(DrawingContext context)
    {
        base.Render(context);
        if (Mark == PdfTextLayerMark.None || Bounds.Width <= 0 || Bounds.Height <= 0)
        {
            return;
        }

        var scale = Math.Min(Bounds.Width, Bounds.Height) / 12;
        using (context.PushTransform(Matrix.CreateScale(scale, scale)))
        {
            context.DrawGeometry(null, LetterPen, Letter);
            if (Mark == PdfTextLayerMark.RemovedOnSave)
            {
                context.DrawGeometry(null, StrikePen, Strike);
            }
        }
    }
}
