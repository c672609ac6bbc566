/*
 * Renders one edit page into a flat bitmap and encodes it. The base image is first drawn in
 * display orientation at the size of the content rectangle, optionally binarized, and then gets
 * redactions and patches, markers and texts. The result is turned onto a white paper bitmap the
 * size of the whole page, and a page number may be drawn last. Without a compression dpi the paper
 * is saved as PNG at 200 dpi. With one, it is drawn at that dpi, and JPEG is kept only if the
 * redacted areas, mapped onto the paper with the same rotation, read back within a luminance
 * tolerance; otherwise the page is saved as PNG.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using EvidenceStamper.Core.Models;
using SkiaSharp;

namespace EvidenceStamper.Core.Services;

/// <summary>
/// PDFの塗りを隠蔽として見せるために、保存するページを焼き直して背景画像にする。
/// </summary>
internal static class PdfRedactionRasterizer
{
    /// <summary>背景画像として焼く解像度。</summary>
    public const double ExportDpi = 200;

    /// <summary>不正な寸法に対するだけの上限。塗りを消すと焼いた絵が一枚の原稿そのものになるため、実用的なページを縮めはしない。</summary>
    private const double MaxPixels = 4e7;

    /// <summary>
    /// 圧縮保存のあとで読み戻した絵と元の絵とで、塗りの領域の画素の輝度差として許容する上限
    /// （<see cref="EncodeForCompression"/>）。
    /// </summary>
    internal const int CompressionRedactionTolerance = 32;

    /// <summary>再検査が失敗したときに<c>95</c>で取り直す。</summary>
    internal const int CompressionRetryJpegQuality = 95;

    /// <param name="page">置き換えるページ。</param>
    /// <param name="sourceWidthPt">操作を受けた表示画像の幅。テキストは表示座標で持たれており、焼く前へ移す</param>
    /// <param name="sourceHeightPt">同じ画像の高さ（ポイント）</param>
    /// <param name="geometry">用紙全体と本文の寸法、本文の回転</param>
    /// <param name="pageNumber">指定したとき、ページ番号も同じ絵の中へ焼く。</param>
    public static async Task<RasterizedPage> RasterizeAsync(
        IPdfDocument renderDocument,
        PdfEditPage page,
        double sourceWidthPt,
        double sourceHeightPt,
        PdfRasterPageGeometry geometry,
        PdfPageNumberLayout.Placement? pageNumber,
        CancellationToken cancellationToken = default)
    {
        // 保存時の圧縮dpiが指定されたときだけ、その解像度で焼いてJPEGへ圧縮する。
        var compress = page.CompressionDpiOnSave > 0;
        // Pixels per point: 200/72 ≈ 2.78 by default, and a compression dpi of 150 gives 150/72 ≈
        // 2.08.
        var pixelsPerPoint = (compress ? page.CompressionDpiOnSave : ExportDpi) / 72.0;

        var pageArea = geometry.PageWidthPt * geometry.PageHeightPt;
        var contentArea = geometry.ContentWidth * geometry.ContentHeight;
        // The larger of the page and content areas is used so that neither bitmap exceeds the
        // budget. For example, A4 at 595×842 pt and 200 dpi gives about 500,990 × 7.72 ≈ 3.87e6
        // px, far under 4e7.
        var area = Math.Max(pageArea, contentArea) * pixelsPerPoint * pixelsPerPoint;
        if (area > MaxPixels)
        {
            // Scaling pixelsPerPoint by the square root brings the pixel area down to exactly MaxPixels while
            // keeping the aspect ratio. Only oversized or invalid dimensions ever reach this.
            pixelsPerPoint *= Math.Sqrt(MaxPixels / area);
        }

        // The Math.Max(1, …) guard keeps a zero or tiny dimension from producing an empty bitmap
        // size.
        var pageWidthPx = Math.Max(1, (int)Math.Round(geometry.PageWidthPt * pixelsPerPoint));
        var pageHeightPx = Math.Max(1, (int)Math.Round(geometry.PageHeightPt * pixelsPerPoint));

        // 用紙の上の本文のある矩形。
        var contentX = (int)Math.Round(geometry.ContentX * pixelsPerPoint);
        var contentY = (int)Math.Round(geometry.ContentY * pixelsPerPoint);
        var contentWidth = Math.Max(1, (int)Math.Round(geometry.ContentWidth * pixelsPerPoint));
        var contentHeight = Math.Max(1, (int)Math.Round(geometry.ContentHeight * pixelsPerPoint));
        // Only 90, 180 and 270 get special handling in the switch below and in ToPaper; any other
        // value is drawn unrotated.
        var rotation = PdfRedactionGeometry.NormalizeDegrees(geometry.ContentRotationDegrees);

        // 焼き直す本文の絵を表示どおりの向きで描いてから、回して用紙の上へ移す。
        var width = rotation is 90 or 270 ? contentHeight : contentWidth;
        // For a quarter turn, the display-orientation bitmap swaps its sides, so a 400×600 px
        // content rectangle is rendered from a 600×400 px base.
        var height = rotation is 90 or 270 ? contentWidth : contentHeight;

        using var baseBitmap =
            await PdfEditPageRendering.RenderBaseBitmapAsync(renderDocument, page, width, height, cancellationToken)
                .ConfigureAwait(false);

        // 画像の色を不透明な白黒にそろえる操作は、消さずに残す本文の絵にかける。消す塗りは上から描くため0か255のまま。
        if (page.Binarize)
        {
            PdfBinarizer.BinarizeInPlace(baseBitmap, page.BinarizeThreshold);
        }

        // The canvas is disposed before baseBitmap is copied onto the paper, so all overlay
        // drawing is finished by then.
        using (var canvas = new SKCanvas(baseBitmap))
        {
            // 塗りと貼り絵、印、テキストの順に積む。
            PaintContentLayer(canvas, width, height, page.EditInstructions);
            PdfOverlayPainter.PaintMarkers(canvas, width, height, page.Markers);
            // Texts are placed using the source display size, not the pixel size, because their
            // coordinates are stored in display space.
            PdfOverlayPainter.PaintTexts(canvas, width, height, sourceWidthPt, sourceHeightPt, page.Texts);
        }

        using var paper = new SKBitmap(new SKImageInfo(pageWidthPx, pageHeightPx, SKColorType.Rgba8888, SKAlphaType.Opaque));
        using (var canvas = new SKCanvas(paper))
        {
            // The white fill is what shows in the margin outside the content rectangle.
            canvas.Clear(SKColors.White);
            canvas.Save();
            canvas.Translate(contentX, contentY);
            switch (rotation)
            {
                case 90:
                    // After this translate and rotate, a base point (x, y) lands at (contentWidth
                    // - y, x) relative to the content origin. This is the same mapping that
                    // ToPaper's Basis uses, so the two must change together.
                    canvas.Translate(contentWidth, 0);
                    canvas.RotateDegrees(90);
                    break;
                case 180:
                    canvas.Translate(contentWidth, contentHeight);
                    canvas.RotateDegrees(180);
                    break;
                case 270:
                    canvas.Translate(0, contentHeight);
                    canvas.RotateDegrees(270);
                    break;
            }

            // With no filtering or antialiasing, integer offsets and right-angle turns copy pixels
            // one to one, which keeps redaction edges hard.
            using var paint = new SKPaint { FilterQuality = SKFilterQuality.None, IsAntialias = false };
            canvas.DrawBitmap(baseBitmap, 0, 0, paint);
            canvas.Restore();

            // ページ番号は用紙の上へ最後に描く。
            if (pageNumber is { } placement)
            {
                // The scale is the final page's pixels per point, which equals pixelsPerPoint up
                // to rounding of the width.
                PdfPageNumberLayout.Paint(canvas, placement, pageWidthPx / geometry.PageWidthPt);
            }
        }

        if (!compress)
        {
            return new RasterizedPage(EncodePng(paper), false, pageWidthPx, pageHeightPx);
        }

        // Redaction rectangles are collected only for the JPEG read-back check, in base-bitmap
        // pixels, and then moved to paper pixels.
        var redacted = new List<SKRectI>();
        foreach (var redaction in page.Redactions)
        {
            var rect = RedactionPixelRect(redaction, width, height);
            // A rectangle that clamps to zero width or height has nothing to check.
            if (rect.Right <= rect.Left || rect.Bottom <= rect.Top)
            {
                continue;
            }

            redacted.Add(ToPaper(rect, rotation, contentX, contentY, contentWidth, contentHeight));
        }

        var (encoded, isJpeg) = EncodeForCompression(paper, redacted);
        return new RasterizedPage(encoded, isJpeg, pageWidthPx, pageHeightPx);
    }

    /// <summary>
    /// PNG is lossless, so the bytes reproduce every painted pixel exactly.
    /// </summary>
    private static byte[] EncodePng(SKBitmap bitmap)
    {
        using var image = SKImage.FromBitmap(bitmap);
        using var data = image.Encode(SKEncodedImageFormat.Png, 100)
                         ?? throw new InvalidOperationException("焼き直したページ画像の書き出しに失敗しました。");
        return data.ToArray();
    }

    /// <summary>
    /// JPEGで符号化したものは、読み戻した絵の塗りの領域にある画素の輝度値が許容量を越えて変わっていないときだけ採用する。
    /// 品質80、だめなら<see cref="CompressionRetryJpegQuality"/>で試し、どちらも外れたらPNGにする。
    /// </summary>
    internal static (byte[] Encoded, bool IsJpeg)
        EncodeForCompression(SKBitmap paper, IReadOnlyList<SKRectI> redactedAreas,
            Func<SKBitmap, int, byte[]>? jpegEncoderForTests = null)
    {
        // Tries the configured quality first and then 95. The first attempt that passes the check
        // wins.
        foreach (var quality in new[] { PdfCompressionSettings.JpegQuality, CompressionRetryJpegQuality })
        {
            // Tests can replace the encoder to force a failing read-back.
            var encode = jpegEncoderForTests ?? EncodeJpeg;
            var jpeg = encode(paper, quality);
            // A page with no redactions takes the first JPEG without decoding it.
            if (redactedAreas.Count == 0 || RedactionsSurvive(paper, jpeg, redactedAreas))
            {
                return (jpeg, true);
            }
        }

        // Reached only when both JPEG attempts altered some redacted pixel beyond the tolerance.
        return (EncodePng(paper), false);
    }

    internal static byte[] EncodeJpeg(SKBitmap bitmap, int quality)
    {
        // 背景画像は不透明なので、アルファは無視する。
        using var pixmap = bitmap.PeekPixels();
        // 4:2:0 chroma subsampling keeps files small. Any resulting colour shift is measured
        // afterwards by RedactionsSurvive.
        using var data = pixmap.Encode(new SKJpegEncoderOptions(quality, SKJpegEncoderDownsample.Downsample420, SKJpegEncoderAlphaOption.Ignore))
                         ?? throw new InvalidOperationException("圧縮したページ画像の書き出しに失敗しました。");
        return data.ToArray();
    }

    private static bool RedactionsSurvive(SKBitmap original, byte[] jpeg, IReadOnlyList<SKRectI> areas)
    {
        using var decoded = SKBitmap.Decode(jpeg);
        // A failed decode or a size mismatch counts as a failed check, so the caller moves to the
        // next quality or to PNG.
        if (decoded is null || decoded.Width != original.Width || decoded.Height != original.Height) return false;

        foreach (var area in areas)
        {
            // Clamping keeps GetPixel inside the bitmap even if a mapped rectangle runs past the
            // paper.
            var left = Math.Clamp(area.Left, 0, original.Width);
            var top = Math.Clamp(area.Top, 0, original.Height);
            var right = Math.Clamp(area.Right, 0, original.Width);
            var bottom = Math.Clamp(area.Bottom, 0, original.Height);
            for (var y = top; y < bottom; y++)
            {
                for (var x = left; x < right; x++)
                {
                    // Example: a black area that reads back as (20, 20, 20) has a difference of
                    // 20, which is within 32 and passes; a value of 40 fails the whole encoding.
                    if (Math.Abs(Luminance(decoded.GetPixel(x, y)) - Luminance(original.GetPixel(x, y)))
                        > CompressionRedactionTolerance) return false;
                }
            }
        }

        return true;
    }

    /// <summary>
    /// Rec. 601 luma weights, giving a value in 0–255.
    /// </summary>
    private static double Luminance(SKColor c) => 0.299 * c.Red + 0.587 * c.Green + 0.114 * c.Blue;

    /// <summary>塗りの矩形を、本文の回転に合わせて用紙の上へ置く。</summary>
    private static SKRectI ToPaper(SKRectI r, int rotation, int contentX, int contentY, int contentWidth, int contentHeight)
    {
        (int X, int Y) Basis(int x, int y) => rotation switch
        {
            90 => (contentWidth - y, x),
            180 => (contentWidth - x, contentHeight - y),
            270 => (y, contentHeight - x),
            _ => (x, y),
        };

        // Both opposite corners are mapped, and min/max is taken because a rotation can swap which
        // corner is top-left. Example at 90° with contentWidth 400: (10, 20)-(50, 60) maps to
        // (380, 10) and (340, 50), giving (340, 10)-(380, 50) before the content offset is added.
        var a = Basis(r.Left, r.Top);
        var b = Basis(r.Right, r.Bottom);
        return new SKRectI(contentX + Math.Min(a.X, b.X), contentY + Math.Min(a.Y, b.Y), contentX + Math.Max(a.X, b.X), contentY + Math.Max(a.Y, b.Y));
    }

    /// <summary>
    /// 読み戻した絵にかける検査の矩形。<see cref="PaintRedactions"/>が塗るのと同じ丸め方で、原稿を越えて拡げない。
    /// </summary>
    private static SKRectI RedactionPixelRect(PdfRedactionInstruction r, int width, int height) => new(
        Math.Clamp((int)Math.Floor(r.X * width), 0, width),
        Math.Clamp((int)Math.Floor(r.Y * height), 0, height),
        Math.Clamp((int)Math.Ceiling((r.X + r.Width) * width), 0, width),
        Math.Clamp((int)Math.Ceiling((r.Y + r.Height) * height), 0, height));

    /// <summary>
    /// 塗りと貼り絵を、指示の並び順どおりに描く。
    /// </summary>
    internal static void PaintContentLayer(SKCanvas canvas, int width, int height, IEnumerable<PdfEditInstruction> instructions)
    {
        // The Src blend means a later instruction replaces earlier pixels where they overlap, so
        // list order decides what remains visible.
        foreach (var instruction in instructions)
        {
            switch (instruction)
            {
                case PdfRedactionInstruction redaction:
                    PaintRedactions(canvas, width, height, [redaction]);
                    break;
                case PdfImagePatchInstruction patch:
                    PaintPatch(canvas, width, height, patch);
                    break;
            }
        }
    }

    /// <summary>
    /// 切り出した絵を元の位置へ戻す。塗りと同じく移す先を白でふさいでから描く。
    /// </summary>
    private static void PaintPatch(SKCanvas canvas, int width, int height, PdfImagePatchInstruction patch)
    {
        // Rounding outward to whole pixels, then clamping to the bitmap, matches the rounding used
        // by PaintRedactions.
        var left = Math.Clamp((int)Math.Floor(patch.X * width), 0, width);
        var top = Math.Clamp((int)Math.Floor(patch.Y * height), 0, height);
        var right = Math.Clamp((int)Math.Ceiling((patch.X + patch.Width) * width), 0, width);
        var bottom = Math.Clamp((int)Math.Ceiling((patch.Y + patch.Height) * height), 0, height);
        if (right <= left || bottom <= top)
        {
            return;
        }

        // An undecodable patch throws, which aborts the whole page rasterization.
        using var image = SKBitmap.Decode(patch.Png)
                          ?? throw new InvalidOperationException("切り抜きの絵を読めませんでした。");
        // The image is scaled into the unrounded fractional rectangle, while the clip uses the
        // rounded-out rectangle.
        var destination = new SKRect(
            (float)(patch.X * width), (float)(patch.Y * height),
            (float)((patch.X + patch.Width) * width), (float)((patch.Y + patch.Height) * height));
        using var paint = new SKPaint
        {
            FilterQuality = SKFilterQuality.High,
            IsAntialias = false,
            BlendMode = SKBlendMode.Src,
        };
        canvas.Save();
        canvas.ClipRect(new SKRect(left, top, right, bottom));
        using (var clear = new SKPaint { Color = SKColors.White, Style = SKPaintStyle.Fill, IsAntialias = false, BlendMode = SKBlendMode.Src })
        {
            // Whitening first fills the fringe between the fractional destination and the
            // whole-pixel clip, which the image does not cover.
            canvas.DrawRect(new SKRect(left, top, right, bottom), clear);
        }

        canvas.DrawBitmap(image, destination, paint);
        canvas.Restore();
    }

    internal static void PaintRedactions(SKCanvas canvas, int width, int height, IEnumerable<PdfRedactionInstruction> redactions)
    {
        // With Src blending the colour is written as is, without blending into the pixels
        // underneath.
        using var black = new SKPaint { Color = SKColors.Black, Style = SKPaintStyle.Fill, IsAntialias = false, BlendMode = SKBlendMode.Src };
        using var white = new SKPaint { Color = SKColors.White, Style = SKPaintStyle.Fill, IsAntialias = false, BlendMode = SKBlendMode.Src };
        foreach (var redaction in redactions)
        {
            // 矩形の塗りはアンチエイリアスしない。
            var left = (int)Math.Floor(redaction.X * width);
            var top = (int)Math.Floor(redaction.Y * height);
            var right = (int)Math.Ceiling((redaction.X + redaction.Width) * width);
            var bottom = (int)Math.Ceiling((redaction.Y + redaction.Height) * height);
            // Clamping after rounding trims rectangles that run off the page. For example, X = 0.9
            // and Width = 0.2 at width 1000 gives left 900 and right 1100, which clamps to 1000.
            left = Math.Clamp(left, 0, width);
            top = Math.Clamp(top, 0, height);
            right = Math.Clamp(right, 0, width);
            bottom = Math.Clamp(bottom, 0, height);
            if (right <= left || bottom <= top)
            {
                continue;
            }

            // Only the White fill paints white; every other fill value paints black.
            canvas.DrawRect(new SKRect(left, top, right, bottom), redaction.Fill == PdfRedactionFill.White ? white : black);
        }
    }

    /// <param name="Encoded"><paramref name="IsJpeg"/>が示す形式の画像データ</param>
    /// <param name="IsJpeg"><c>true</c>ならJPEG、<c>false</c>ならPNG</param>
    public sealed record RasterizedPage(byte[] Encoded, bool IsJpeg, int PixelWidth, int PixelHeight);
}
