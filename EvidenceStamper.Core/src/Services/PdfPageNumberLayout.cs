/*
 * Formats, places and draws page numbers in visual-space points, measuring with Skia font metrics
 * for the JapaneseStampFont typeface. Place returns a Placement, which Paint draws onto a pixel
 * canvas or DrawOnPdfPage draws onto a PDF page. StampVectorPages opens a file, stamps the chosen
 * pages and saves over the same path. PDF text uses the bold embedded font from
 * PdfOverlayPainter.TextFont; otherwise it becomes a PNG image, whose image and stream stay in
 * keepAlive until after the save.
 */
using System.Globalization;
using EvidenceStamper.Core.Models;
using PdfSharp.Drawing;
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;
using SkiaSharp;

namespace EvidenceStamper.Core.Services;

/// PDF 用ページ番号の計測・配置・描画（日本語対応フォント）。
public static class PdfPageNumberLayout {

    /// 使用フォント（JapaneseStampFont）。
    public static string FontFamilyName => JapaneseStampFont.Resolve().FamilyName;

    /// 余白（pt）。
    public const double MarginPoint = 24;

    /// <summary>
    /// For example, 3 of 10 gives "3/10" with the total and "3" without it.
    /// </summary>
    public static string Format(int number, int total, bool includeTotal) =>
        includeTotal ? number + "/" + total : number.ToString(CultureInfo.InvariantCulture);

    /// 配置（テキスト・左端の X・ベースライン位置）。上端は
    /// Top = BaselineY - AscentPt で換算する。
    public static Placement Place(PdfPageNumberSettings settings, int number, int total,
        double pageWidthPt, double pageHeightPt) {
        string text = Format(number, total, settings.IncludeTotal);
        using var paint = CreatePaint(settings.FontSizePoint);
        var metrics = paint.FontMetrics;
        // Skia reports ascent as a negative offset above the baseline, so it is negated. height is
        // the full ascent-plus-descent box.
        float ascent = -metrics.Ascent;  // 正値に正規化
        float descent = metrics.Descent;
        float width = paint.MeasureText(text);
        float height = ascent + descent;

        // Example on a 595 pt wide page with 30 pt wide text: centered x = 282.5, and the
        // bottom-right x = 595 - 24 - 30 = 541.
        double x = settings.Position == PdfPageNumberPosition.BottomCenter
            ? (pageWidthPt - width) / 2
            : pageWidthPt - MarginPoint - width;
        // Despite its name, this value is the text's top edge until ascent is added at return; for
        // example, on an 842 pt page with ascent 9 and descent 3, the top is 806 and the baseline
        // is 815.
        double baselineY = pageHeightPt - MarginPoint - height;
        x += settings.OffsetXPoint;  // 右正
        baselineY += settings.OffsetYPoint;  // 下正
        // ページ番号がページ外へ出ない正規化。
        x = Math.Clamp(x, 0, Math.Max(0, pageWidthPt - width));
        baselineY = Math.Clamp(baselineY, 0, Math.Max(0, pageHeightPt - height));
        return new Placement(text, settings.FontSizePoint, x, baselineY + ascent,
            width, height, ascent);
    }

    internal static SKPaint CreatePaint(double fontSizePt) => new() {
        Typeface = JapaneseStampFont.Resolve(),
        TextSize = (float)fontSizePt,
        IsAntialias = true,
        SubpixelText = true,
        HintingLevel = SKPaintHinting.NoHinting,
        Color = SKColors.Black,
    };

    /// canvas（ピクセル）へ描く。px/pt でスケールする。
    internal static void Paint(SKCanvas canvas, Placement placement, double pxPerPoint,
        SKColor? color = null) {
        if (placement.Text.Length == 0) return;
        using var paint = CreatePaint(placement.FontSizePoint);
        paint.Color = color ?? SKColors.Black;
        canvas.Save();
        // Scaling by px per pt lets the placement's point coordinates and point font size be drawn
        // directly.
        canvas.Scale((float)pxPerPoint);
        canvas.DrawText(placement.Text, (float)placement.X, (float)placement.BaselineY, paint);
        canvas.Restore();
    }

    /// 指定ページへページ番号を描き、ファイルへ保存する。
    internal static void StampVectorPages(string pdfPath, PdfPageNumberSettings settings,
        IReadOnlyCollection<int> pageIndexes, int total, IReadOnlyList<int>? numbers = null) {
        if (pageIndexes.Count == 0) return;
        var keepAlive = new List<IDisposable>();
        // The file is read fully into memory, so Save can overwrite the same path while the
        // document is still open.
        using var sourceStream = new MemoryStream(File.ReadAllBytes(pdfPath));
        // 描画に使った画像とストリームは保存後に破棄する。
        try {
            using (var document = PdfReader.Open(sourceStream, PdfDocumentOpenMode.Modify)) {
                foreach (int pageIndex in pageIndexes) {
                    // Out-of-range indexes are skipped without error.
                    if (pageIndex < 0 || pageIndex >= document.PageCount) continue;
                    // numbers is indexed by page index, not by position in pageIndexes, so it must
                    // cover every page index given. Without it, the 1-based page index is shown.
                    DrawOnPdfPage(document.Pages[pageIndex], settings,
                        numbers != null ? numbers[pageIndex] : pageIndex + 1, total, keepAlive);
                }
                document.Save(pdfPath);
            }
        } finally {
            // Fallback images and streams are disposed only after the save, or after a failure.
            foreach (var resource in keepAlive) resource.Dispose();
        }
    }

    internal static void DrawOnPdfPage(PdfPage page, PdfPageNumberSettings settings,
        int number, int total, List<IDisposable> keepAlive) {
        // 表示向き座標系で計量・配置し、座標移送で元ページへ描く。
        // 90/270°はトリム枠の実寸で作図する（page.Width/Height=回転前 MediaBox
        // 寸法で描くと欠けるため）。
        var (pageWidthPt, pageHeightPt) = PdfPageGeometry.VisualSize(page);
        var placement = Place(settings, number, total, pageWidthPt, pageHeightPt);
        using var gfx = XGraphics.FromPdfPage(page, XGraphicsPdfPageOptions.Append);
        gfx.MultiplyTransform(PdfPageGeometry.VisualToXGraphics(page));
        // Page numbers use the bold face; a null result means no font bytes were found, and the
        // image fallback is used.
        var xFont = PdfOverlayPainter.TextFont.TryGet(placement.FontSizePoint, bold: true);
        if (xFont is not null) {
            gfx.DrawString(placement.Text, xFont, XBrushes.Black,
                placement.X, placement.BaselineY, XStringFormats.BaseLineLeft);
        } else {
            DrawAsImage(gfx, placement, keepAlive);
        }
    }

    private static void DrawAsImage(XGraphics gfx, Placement placement, List<IDisposable> keepAlive) {
        const double scale = 300.0 / 72.0;
        // At 300/72 px per pt, for example, a 30 pt wide number becomes 125 px and is drawn back
        // at 30 pt.
        int width = Math.Max(1, (int)Math.Ceiling(placement.WidthPt * scale));
        int height = Math.Max(1, (int)Math.Ceiling(placement.HeightPt * scale));

        using var bitmap = new SKBitmap(width, height, SKColorType.Rgba8888, SKAlphaType.Premul);
        using (var canvas = new SKCanvas(bitmap)) {
            canvas.Clear(SKColors.Transparent);
            canvas.Scale((float)scale);
            // 計量と同じ JapaneseStampFont を使う。
            using var paint = CreatePaint(placement.FontSizePoint);
            paint.Color = new SKColor(0, 0, 1);  // 酷似黒 (R=0, G=0, B=1)
            // The baseline is put at AscentPt, so the bitmap's top edge matches the placement's
            // Top, which is where the image is placed.
            canvas.DrawText(placement.Text, 0f, (float)placement.AscentPt, paint);
        }

        using var image = SKImage.FromBitmap(bitmap);
        using var data = image.Encode(SKEncodedImageFormat.Png, 100);
        var bytes = data.ToArray();
        var stream = new MemoryStream(bytes, 0, bytes.Length, writable: false, publiclyVisible: true);
        var xImage = XImage.FromStream(stream);
        // The image and its stream are not disposed here; the caller's keepAlive list holds them
        // until the document has been saved.
        keepAlive.Add(xImage);
        keepAlive.Add(stream);
        gfx.DrawImage(xImage, placement.X, placement.Top, width / scale, height / scale);
    }

    /// 配置結果。Top = BaselineY - AscentPt。
    public readonly record struct Placement(string Text, double FontSizePoint,
        double X, double BaselineY, double WidthPt, double HeightPt, double AscentPt) {
        public double Top => BaselineY - AscentPt;
    }
}
