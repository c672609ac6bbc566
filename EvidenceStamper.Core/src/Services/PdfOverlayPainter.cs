/*
 * Draws stamp markers (filled rectangles) and text stamps, either onto a SkiaSharp canvas in
 * pixels or directly onto a PDFsharp page in points. Instruction positions and sizes are fractions
 * of the page, multiplied by the target's width and height. Text lines and their baselines,
 * measured from the stamp's top edge, come from PdfTextLayout.Measure. On a PDF page, drawing
 * happens in the displayed orientation, and a matrix from PdfPageGeometry maps it onto the
 * unrotated page. Text is written with an embedded font from TextFont when one loads; otherwise it
 * is rendered to a PNG and placed as an image.
 */
using EvidenceStamper.Core.Models;
using PdfSharp.Drawing;
using PdfSharp.Pdf;
using SkiaSharp;

namespace EvidenceStamper.Core.Services;

/// PDF：印（マーカー）と文字の描画。
internal static class PdfOverlayPainter {
    /// <summary>
    /// Each marker is scaled by the canvas pixel size; for example, X=0.1 and Width=0.2 on a 1000
    /// px wide canvas span 100 to 300 px. Antialiasing is off, so the rectangle edges stay hard.
    /// </summary>
    public static void PaintMarkers(SKCanvas canvas, int width, int height, IEnumerable<PdfMarkerInstruction> markers) {
        foreach (var m in markers) {
            using var p = new SKPaint {
                Color = MarkerSkColor(m.ColorArgb),
                Style = SKPaintStyle.Fill,
                IsAntialias = false
            };
            canvas.DrawRect(new SKRect(
                (float)(m.X * width), (float)(m.Y * height),
                (float)((m.X + m.Width) * width), (float)((m.Y + m.Height) * height)), p);
        }
    }

    /// テキスト印。layout（改行後の行）を描き、回転は指示の角度に従う。
    /// overrideColor は揮発文字（ページ番号）色の注入点。null は指示の色。
    public static void PaintTexts(SKCanvas canvas, int width, int height,
        double pageWidthPt, double pageHeightPt,
        IEnumerable<PdfTextInstruction> texts, uint? overrideColor = null) {
        // The scale step below divides by these sizes, so a zero or negative page size draws
        // nothing.
        if (pageWidthPt <= 0 || pageHeightPt <= 0) return;
        foreach (var t in texts) {
            if (string.IsNullOrEmpty(t.Text)) continue;
            var layout = PdfTextLayout.Measure(t.Text, t.FontSizePoint);
            using var paint = PdfTextLayout.CreatePaint(t.FontSizePoint);
            paint.Color = TextSkColor(overrideColor ?? t.ColorArgb);

            // Save and Restore confine this text's translate, rotate and scale, so the next text
            // starts from the untransformed canvas.
            canvas.Save();
            canvas.Translate((float)(t.X * width), (float)(t.Y * height));
            canvas.RotateDegrees(-t.RotationDegrees);
            // Scaling comes after the translate, so the anchor is in pixels while layout baselines
            // and the font size stay in points; for example, a 2000 px canvas for a 595 pt page
            // gives about 3.36 px per pt.
            canvas.Scale((float)(width / pageWidthPt), (float)(height / pageHeightPt));
            foreach (var line in layout.Lines) {
                // Empty lines draw nothing, but later lines keep the baselines the layout gave
                // them, so blank lines still take up vertical space.
                if (line.Text.Length == 0) continue;
                // Y = 行ベースライン（上端起点）。
                canvas.DrawText(line.Text, 0f, (float)line.BaselinePt, paint);
            }
            canvas.Restore();
        }
    }

    /// <summary>
    /// The alpha byte of argb is ignored; markers always use the fixed MarkerAlpha.
    /// </summary>
    public static SKColor MarkerSkColor(uint argb) => new(
        PdfAnnotationColors.R(argb), PdfAnnotationColors.G(argb), PdfAnnotationColors.B(argb), PdfAnnotationColors.MarkerAlpha);
    /// <summary>
    /// Text is always fully opaque, whatever alpha the instruction carries.
    /// </summary>
    private static SKColor TextSkColor(uint argb) => new(
        PdfAnnotationColors.R(argb), PdfAnnotationColors.G(argb), PdfAnnotationColors.B(argb), 255);

    public static void DrawOnPdfPage(PdfPage page, PdfEditPage editPage) {
        // 印・文字は表示向き座標系。90/270°の実寸はトリム枠基準。
        var (w, h) = PdfPageGeometry.VisualSize(page);
        // Append draws on top of the page's existing content.
        using (var gfx = XGraphics.FromPdfPage(page, XGraphicsPdfPageOptions.Append)) {
            // 表示座標の描画ごと元ページ回転へ写し替え。
            gfx.MultiplyTransform(PdfPageGeometry.VisualToXGraphics(page));
            foreach (var m in editPage.Markers) {
                var brush = new XSolidBrush(XColor.FromArgb(PdfAnnotationColors.MarkerAlpha,
                    PdfAnnotationColors.R(m.ColorArgb),
                    PdfAnnotationColors.G(m.ColorArgb),
                    PdfAnnotationColors.B(m.ColorArgb)));
                // Fractions are multiplied by the visual size, not the MediaBox, so on a 90° or
                // 270° page X ranges over the displayed width.
                gfx.DrawRectangle(brush, m.X * w, m.Y * h, m.Width * w, m.Height * h);
            }
            foreach (var t in editPage.Texts) {
                if (string.IsNullOrEmpty(t.Text)) continue;
                var layout = PdfTextLayout.Measure(t.Text, t.FontSizePoint);
                // The state is restored after each text, so its translation and rotation do not
                // build up across stamps.
                var state = gfx.Save();
                gfx.TranslateTransform(t.X * w, t.Y * h);
                gfx.RotateTransform(-t.RotationDegrees);
                // A null font means no embeddable font bytes were found, and the text goes to the
                // bitmap path instead.
                var xf = TextFont.TryGet(t.FontSizePoint);
                if (xf is not null) {
                    var brush = new XSolidBrush(XColor.FromArgb(255,
                        PdfAnnotationColors.R(t.ColorArgb),
                        PdfAnnotationColors.G(t.ColorArgb),
                        PdfAnnotationColors.B(t.ColorArgb)));
                    // 文字は埋め込みフォントで描く（フォントが得られなければビットマップへ）。
                    foreach (var line in layout.Lines) {
                        if (line.Text.Length == 0) continue;
                        // 改行後の各行。Y = 行ベースライン（上端起点）。
                        gfx.DrawString(line.Text, xf, brush, 0, line.BaselinePt, XStringFormats.BaseLineLeft);
                    }
                } else {
                    DrawTextAsImage(gfx, t, layout);
                }
                gfx.Restore(state);
            }
        }
    }

    private static void DrawTextAsImage(XGraphics gfx, PdfTextInstruction t,
        PdfTextLayout.Layout layout) {
        // The text is rendered at 300 px per inch over 72 pt per inch, about 4.17 px per pt.
        const double scale = 300.0 / 72.0;
        // The size is rounded up and kept at least 1 px; for example, a 100 pt wide layout becomes
        // ceil(416.67) = 417 px, and is drawn back at 417 / 4.17 ≈ 100.08 pt.
        int bw = Math.Max(1, (int)Math.Ceiling(layout.WidthPt * scale));
        int bh = Math.Max(1, (int)Math.Ceiling(layout.HeightPt * scale));

        using var bitmap = new SKBitmap(bw, bh, SKColorType.Rgba8888, SKAlphaType.Premul);
        using (var canvas = new SKCanvas(bitmap)) {
            canvas.Clear(SKColors.Transparent);
            canvas.Scale((float)scale);
            // Y = 行ベースライン（上端起点）。
            using var paint = PdfTextLayout.CreatePaint(t.FontSizePoint);
            var color = TextSkColor(t.ColorArgb);
            // Pure black is replaced by R=0, G=0, B=1. Every other color is kept unchanged.
            paint.Color = color.Red == 0 && color.Green == 0 && color.Blue == 0
                ? new SKColor(0, 0, 1) : color;
            foreach (var line in layout.Lines) {
                if (line.Text.Length == 0) continue;
                canvas.DrawText(line.Text, 0f, (float)line.BaselinePt, paint);
            }
        }

        using var image = SKImage.FromBitmap(bitmap);
        using var data = image.Encode(SKEncodedImageFormat.Png, 100);
        var bytes = data.ToArray();
        using var ms = new MemoryStream(bytes, 0, bytes.Length, writable: false,
            publiclyVisible: true);
        using var xImage = XImage.FromStream(ms);
        // The image is drawn at the current origin, the stamp's translated and rotated anchor, and
        // divided back to points so the text keeps its size.
        gfx.DrawImage(xImage, 0, 0, bw / scale, bh / scale);
    }

    /// <summary>
    /// Caches the regular and bold glyph typefaces for the whole process. Each one is resolved at
    /// most once, under a lock, and a new XFont with Unicode encoding is built per call, outside
    /// the lock.
    /// </summary>
    internal static class TextFont {
        private static readonly object Gate = new();

        private static bool _regularResolved;

        private static XGlyphTypeface? _regular;

        // ボールド用（ページ番号）。
        private static bool _boldResolved;
        private static XGlyphTypeface? _bold;

        public static XFont? TryGet(double fontSizePt) => TryGet(fontSizePt, false);

        public static XFont? TryGet(double fontSizePt, bool bold) {
            XGlyphTypeface? glyphs;
            lock (Gate) {
                if (bold) {
                    if (!_boldResolved) {
                        // The flag is set before Load, so a failed load (null) is remembered and
                        // never retried.
                        _boldResolved = true;
                        _bold = Load(JapaneseStampFont.Resolve());
                    }
                    glyphs = _bold;
                } else {
                    if (!_regularResolved) {
                        // The regular face comes from ResolveRegular, while the bold branch uses
                        // Resolve.
                        _regularResolved = true;
                        _regular = Load(JapaneseStampFont.ResolveRegular());
                    }
                    glyphs = _regular;
                }
            }
            return glyphs is null ? null : new XFont(glyphs,
                fontSizePt, new XPdfFontOptions(PdfFontEncoding.Unicode));
        }

        /// <summary>
        /// Returns null when no TrueType bytes are available or when any exception is thrown, so
        /// callers fall back to bitmap text.
        /// </summary>
        private static XGlyphTypeface? Load(SKTypeface skTypeface) {
            try {
                var bytes = JapaneseStampFont.TryGetTrueTypeBytes(skTypeface);
                return bytes is null ? null : new XGlyphTypeface(
                    XFontSource.GetOrCreateFrom(bytes));
            } catch {
                return null;
            }
        }
    }
}
