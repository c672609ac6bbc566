/*
 * Stamps evidence labels onto PDF pages. BuildStampPlan turns an item into page and label pairs.
 * StampMultiple opens the file for modification, renders each label as a framed PNG with SkiaSharp
 * at 300 DPI and draws it near the page's right edge with PdfSharp, then saves over the same path.
 * Stamp size scales with page width relative to A4 and with the appearance scale. StampRect and
 * DefaultStampBottomPoint repeat the same measuring, so other code can know where a stamp lands
 * without drawing it.
 */
using SkiaSharp;

namespace EvidenceStamper.Core.Services;

/// <summary>
/// PDFページへ証拠番号のスタンプ（枠＋ラベル）を刻印する。
/// スタンプ色は黒/赤を選べる。
///
/// スタンプ画像はSkiaSharpで生成してからPdfSharpでページへ描画する。
/// スタンプの大きさはページ幅（A4基準）とスタンプ倍率に比例させる。
/// </summary>
public static class EvidenceStampService
{
    private const double MarginPoint = 24;
    private const double PaddingPoint = 7;
    /// <summary>
    /// Raster resolution used for every pixel-to-point conversion below, where 1 px is 72/300 =
    /// 0.24 pt.
    /// </summary>
    private const int Dpi = 300;
    private const float FontSizePoint = 16;
    private const double A4WidthPoint = 595.28;
    /// <summary>
    /// Limits on the page-width ratio, so very narrow or very wide pages change the stamp size by
    /// at most these factors.
    /// </summary>
    private const double MinPageScale = 0.4;
    private const double MaxPageScale = 2.0;

    /// <summary>スタンプの見た目（白背景・位置のずれ・倍率）。</summary>
    public readonly record struct StampAppearance(
        bool WhiteBackground,
        double OffsetXPoint,
        double OffsetYPoint,
        double Scale = 1.0)
    {
        /// <summary>
        /// Copies the item's background flag, offsets and scale. A default struct instead has scale
        /// 0, which EffectiveFontSizePoint treats as 1.
        /// </summary>
        public static StampAppearance FromItem(Models.EvidenceItemData item)
            => new(item.StampWhiteBackground, item.StampOffsetX, item.StampOffsetY, item.StampScale);
    }

    /// <summary>証拠番号の表記ごとの実行時スタンプ（枝1本につき1件）。</summary>
    public static List<(int PageIndex, string Label)> BuildStampPlan(Models.EvidenceItemData item)
    {
        // With a non-empty branch page map, each entry gives a label built with that entry's
        // branch number and placed on that entry's page. Otherwise the item's stored stamp label
        // goes on the first page only.
        if (item.BranchPageMap is { Count: > 0 } map)
        {
            var subSymbol = item.SubSymbolEnabled ? item.SubSymbol : null;
            return map.Select(m => (m.PageIndex,
                EvidenceLabelFormatter.Format(item.Symbol, subSymbol, item.Number, m.BranchNumber,
                    item.UseSimpleStampFormat))).ToList();
        }

        return [(0, item.StampLabel)];
    }

    /// <summary>単一ラベルを1ページへ刻印する。</summary>
    public static void Stamp(string pdfPath, string label, Models.StampColor color)
        => StampMultiple(pdfPath, [(0, label)], color, default);

    /// <summary>複数ページそれぞれへ刻印する（按分した証拠用）。</summary>
    public static void StampMultiple(
        string pdfPath,
        IReadOnlyList<(int PageIndex, string Label)> stamps,
        Models.StampColor color,
        StampAppearance appearance = default)
    {
        // All stamps are drawn into one open document that is written back to the same path once
        // at the end, so nothing is saved unless the loop completes.
        using var document = PdfSharp.Pdf.IO.PdfReader.Open(
            pdfPath,
            PdfSharp.Pdf.IO.PdfDocumentOpenMode.Modify);

        foreach (var (pageIndex, label) in stamps)
        {
            // Page indices outside the document are skipped instead of failing, so only pages that
            // exist are stamped.
            if (pageIndex < 0 || pageIndex >= document.PageCount)
            {
                continue;
            }

            var page = document.Pages[pageIndex];
            var (pageWidth, pageHeight) = PdfPageGeometry.VisualSize(page);
            // Size and placement use the page's visual dimensions, which match the transform
            // applied before drawing.
            var fontPt = EffectiveFontSizePoint(pageWidth, appearance);

            var png = RenderStampPng(label, color, appearance.WhiteBackground, fontPt,
                out var width, out var height);
            using var ms = new MemoryStream(png, 0, png.Length, writable: false, publiclyVisible: true);
            using var graphics = PdfSharp.Drawing.XGraphics.FromPdfPage(page);
            // 見た目どおりのページ幅・天地の座標に置く。
            graphics.MultiplyTransform(PdfPageGeometry.VisualToXGraphics(page));
            using var image = PdfSharp.Drawing.XImage.FromStream(ms);
            var (x, y) = PlaceStamp(pageWidth, pageHeight, width, height, appearance);
            // The width and height are the points returned by the renderer, so the image is drawn
            // at the physical size of its 300 DPI pixels.
            graphics.DrawImage(image, x, y, width, height);
        }

        document.Save(pdfPath);
    }

    /// <summary>ページ幅（A4基準）とスタンプ倍率から文字の大きさ(pt)を求める。</summary>
    private static double EffectiveFontSizePoint(double pageWidthPt, StampAppearance appearance)
    {
        // A 612 pt wide page gives a ratio of about 1.03, which is about 16.5 pt at scale 1. A 200
        // pt page clamps to 0.4, which gives 6.4 pt.
        var pageScale = Math.Clamp(pageWidthPt / A4WidthPoint, MinPageScale, MaxPageScale);
        // A zero or negative scale, as in a default appearance, falls back to 1.
        var scale = appearance.Scale > 0 ? appearance.Scale : 1.0;
        return FontSizePoint * pageScale * scale;
    }

    /// <summary>既定の大きさのスタンプを置いたときの、ページ端からスタンプ下端までの距離(pt)。</summary>
    internal static double DefaultStampBottomPoint(double pageWidthPt)
    {
        var fontPt = EffectiveFontSizePoint(pageWidthPt, new StampAppearance(false, 0, 0, 1));
        using var paint = CreateTextPaint(fontPt, SKColors.Black);
        // An empty label is measured, so the height comes from line spacing and padding alone, and
        // label width plays no part.
        var (_, heightPx) = StampPixelSize(paint, "", fontPt);
        // Converts the pixel height to points and adds the margin. No vertical offset is included
        // because the default appearance is used.
        return MarginPoint + heightPx * 72.0 / Dpi;
    }

    /// <summary>スタンプを置く矩形（x, y, 幅, 高さ。pt）。</summary>
    internal static (double X, double Y, double Width, double Height) StampRect(
        double pageWidthPt, double pageHeightPt, string label, StampAppearance appearance = default)
    {
        var fontPt = EffectiveFontSizePoint(pageWidthPt, appearance);
        using var paint = CreateTextPaint(fontPt, SKColors.Black);
        // Measured with the same font settings as rendering, so the rectangle matches the drawn
        // stamp; color does not affect size.
        var (widthPx, heightPx) = StampPixelSize(paint, label, fontPt);
        var width = widthPx * 72.0 / Dpi;
        var height = heightPx * 72.0 / Dpi;
        var (x, y) = PlaceStamp(pageWidthPt, pageHeightPt, width, height, appearance);
        return (x, y, width, height);
    }

    /// <summary>右端から余白を取った位置にスタンプを置く。ずれ（pt）を足し、ページ内に収める。</summary>
    private static (double X, double Y) PlaceStamp(double pageWidthPt, double pageHeightPt,
        double stampWidthPt, double stampHeightPt, StampAppearance appearance)
    {
        // The stamp's right edge sits MarginPoint in from the page edge and the offsets shift it.
        // For example, on a 595.28 pt page a 100 pt stamp gets x = 471.28. Clamping keeps the
        // whole stamp on the page, and x becomes 0 when the stamp is wider than the page.
        var x = pageWidthPt - MarginPoint - stampWidthPt + appearance.OffsetXPoint;
        var y = MarginPoint + appearance.OffsetYPoint;
        return (Math.Clamp(x, 0, Math.Max(0, pageWidthPt - stampWidthPt)),
            Math.Clamp(y, 0, Math.Max(0, pageHeightPt - stampHeightPt)));
    }

    /// <summary>枠＋ラベルのスタンプ画像（PNG）を作る。大きさ(pt)を返す。</summary>
    private static byte[] RenderStampPng(string label, Models.StampColor color, bool whiteBackground,
        double fontSizePoint, out double widthPoint, out double heightPoint)
    {
        var skColor = ToSkColor(color);
        // Pure black is replaced with a blue component of 1, keeping the alpha.
        if (skColor.Red == 0 && skColor.Green == 0 && skColor.Blue == 0)
        {
            skColor = new SKColor(0, 0, 1, skColor.Alpha);
        }

        var ratio = fontSizePoint / FontSizePoint;
        // The frame stroke is 2 pt at the base font size and scales with the font, which is about
        // 8.3 px at 16 pt.
        var strokeWidth = (float)(2 * ratio * Dpi / 72.0);

        using var textPaint = CreateTextPaint(fontSizePoint, skColor);
        var (widthPx, heightPx) = StampPixelSize(textPaint, label, fontSizePoint);
        using var bitmap = new SKBitmap(widthPx, heightPx, SKColorType.Rgba8888, SKAlphaType.Premul);
        using (var canvas = new SKCanvas(bitmap))
        {
            canvas.Clear(whiteBackground ? SKColors.White : SKColors.Transparent);
            using var framePaint = new SKPaint
            {
                Color = skColor,
                IsAntialias = true,
                Style = SKPaintStyle.Stroke,
                StrokeWidth = strokeWidth,
            };
            // The frame rectangle is inset 1 px from the bitmap edges.
            canvas.DrawRect(1, 1, widthPx - 2, heightPx - 2, framePaint);
            var metrics = textPaint.FontMetrics;
            // Skia reports ascent as negative, so this baseline centers the text box vertically.
            // Horizontal centering comes from the paint's center alignment.
            var baseline = heightPx / 2f - (metrics.Ascent + metrics.Descent) / 2f;
            canvas.DrawText(label, widthPx / 2f, baseline, textPaint);
        }

        using var image = SKImage.FromBitmap(bitmap);
        using var data = image.Encode(SKEncodedImageFormat.Png, 100);
        // Sizes are returned in points, so 300 px wide becomes 72 pt.
        widthPoint = widthPx * 72.0 / Dpi;
        heightPoint = heightPx * 72.0 / Dpi;
        return data.ToArray();
    }

    /// <summary>
    /// Converts points to pixels at 300 DPI, so 16 pt becomes about 66.7 px.
    /// </summary>
    private static SKPaint CreateTextPaint(double fontSizePoint, SKColor color)
        => new()
        {
            Typeface = JapaneseStampFont.Resolve(),
            TextSize = (float)(fontSizePoint * Dpi / 72.0),
            IsAntialias = true,
            Color = color,
            TextAlign = SKTextAlign.Center,
        };

    /// <summary>ラベル幅・行の高さに内側余白を足したスタンプ画像の大きさ(px)。</summary>
    private static (int Width, int Height) StampPixelSize(SKPaint textPaint, string label, double fontSizePoint)
    {
        var ratio = fontSizePoint / FontSizePoint;
        // The padding is 7 pt scaled with the font, which is about 29.2 px at 16 pt.
        var padding = (float)(PaddingPoint * ratio * Dpi / 72.0);
        var textWidth = textPaint.MeasureText(label);
        var lineHeight = textPaint.FontSpacing;
        var width = (int)Math.Ceiling(textWidth + padding * 2);
        var height = (int)Math.Ceiling(lineHeight + padding * 2);
        // Both sizes are rounded up and kept at least 1 px, so even an empty label yields a valid
        // bitmap.
        return (Math.Max(width, 1), Math.Max(height, 1));
    }

    /// <summary>
    /// Any color other than Black maps to red.
    /// </summary>
    private static SKColor ToSkColor(Models.StampColor color)
        => color == Models.StampColor.Black
            ? SKColors.Black
            : new SKColor(255, 0, 0);
}
