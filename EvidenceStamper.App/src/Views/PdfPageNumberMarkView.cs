/*
 * Draws a page-number label over a rendered PDF page, scaling the mark's point-based placement to
 * the control's current width. Changing Mark triggers a redraw. Render turns the font size and
 * position from points into pixels with one scale factor. The control claims no layout space and
 * ignores pointer input.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using EvidenceStamper.App.ViewModels;
using EvidenceStamper.Core.Services;
using System.Globalization;

namespace EvidenceStamper.App.Views;

public sealed class PdfPageNumberMarkView : Control
{
    public static readonly StyledProperty<PdfPageNumberMark?> MarkProperty =
        AvaloniaProperty.Register<PdfPageNumberMarkView, PdfPageNumberMark?>(nameof(Mark));

    static PdfPageNumberMarkView()
    {
        AffectsRender<PdfPageNumberMarkView>(MarkProperty);
    }

    public PdfPageNumberMarkView()
    {
        IsHitTestVisible = false;
        ClipToBounds = true;
    }

    public PdfPageNumberMark? Mark
    {
        get => GetValue(MarkProperty);
        set => SetValue(MarkProperty, value);
    }

    /// <summary>
    /// Zero desired size means a parent must arrange this control over the page to give it nonzero
    /// bounds, or Render returns early.
    /// </summary>
    protected override Size MeasureOverride(Size availableSize) => default;

    public override void Render(DrawingContext context)
    {
        base.Render(context);

        var mark = Mark;
        if (mark is null || mark.PageWidthPt <= 0 || Bounds.Width <= 0 || Bounds.Height <= 0)
        {
            return;
        }

        var placement = mark.Placement;
        // One factor serves both axes; for example, a 612 pt page drawn 306 px wide gives 0.5.
        var scale = Bounds.Width / mark.PageWidthPt;
        // The 0.1 floor keeps the font size positive when the scale is tiny.
        var fontSize = System.Math.Max(0.1, placement.FontSizePoint * scale);
        var typeface = new Typeface(
            new FontFamily(PdfPageNumberLayout.FontFamilyName),
            FontStyle.Normal,
            FontWeight.Bold);
        var text = new FormattedText(
            placement.Text,
            CultureInfo.InvariantCulture,
            FlowDirection.LeftToRight,
            typeface,
            fontSize,
            Brushes.Black);
        var left = placement.X * scale;
        // BaselineY locates the baseline, so subtracting the text's baseline offset gives the top
        // edge DrawText expects.
        var top = placement.BaselineY * scale - text.Baseline;
        context.DrawText(text, new Point(left, top));
    }
}
