/*
 * Cuts a rectangle from a PDF page as it is currently shown. It renders the whole page at up to
 * 200 dpi with binarization and edit instructions applied, turns it to the display rotation, then
 * crops it to an opaque PNG paired with its size in points. Rectangles are normalized to the
 * displayed page. ToPatch and FromPatch convert between display orientation and the original page
 * orientation, turning the image in opposite directions. CaptureAsync, FromPatch and DisplaySize
 * return null when MeasuredSize finds no page size.
 */
namespace EvidenceStamper.Core.Services;

using EvidenceStamper.Core.Models;
using SkiaSharp;
using NormalizedRect = PdfRedactionGeometry.NormalizedRect;

/// <summary>
/// PDFページ上の四角を、表示中の外観（向き・白黒化・編集内容）のまま実寸付きのPNGとして切り抜く。
/// 切り抜きと画像パッチとの相互変換も受け持つ。
/// </summary>
public static class PdfClipService
{
    /// <summary>切り抜きの解像度（dpi）。</summary>
    public const double CaptureDpi = 200;

    /// <summary>切り抜きに描くページ全体の上限画素数（4000万画素）。</summary>
    private const double MaxCapturePixels = 40_000_000;

    /// <summary>切り抜きの最小の幅・高さ（pt）。これより小さい四角は切り抜かない。</summary>
    public const double MinClipSizePt = 3;

    /// <summary>
    /// 四角（いま表示しているページ上での正規化座標）を、表示中の外観のまま切り抜き、
    /// ページ上の実寸（pt）と合わせて返す。ページ全体を描き直してから切り抜くため、
    /// 表示中の外観（回転・白黒化）を写し込む。
    /// </summary>
    public static async Task<PdfClip?> CaptureAsync(
        IPdfRenderer renderer,
        PdfEditPage page,
        NormalizedRect displayRect,
        int displayRotation,
        CancellationToken cancellationToken = default)
    {
        if (MeasuredSize(page) is not var (widthPt, heightPt))
        {
            return null;
        }

        int rotation = PdfRedactionGeometry.NormalizeDegrees(displayRotation);
        // At 90 or 270 degrees the page is shown on its side, so width and height in points trade
        // places.
        bool swapsAxes = rotation is 90 or 270;
        double displayWidthPt = swapsAxes ? heightPt : widthPt;
        double displayHeightPt = swapsAxes ? widthPt : heightPt;

        var rect = PdfRedactionGeometry.ClampToPage(displayRect);
        // The minimum is checked in points on the displayed page. A rect 0.004 wide on a 595 pt
        // page is 2.38 pt, which is under 3, so the method returns null.
        if (rect.Width * displayWidthPt < MinClipSizePt
            || rect.Height * displayHeightPt < MinClipSizePt)
        {
            return null;
        }

        // 200/72 is about 2.78 pixels per point.
        double scale = CaptureDpi / 72.0;
        // An A4 page of 595 by 842 pt comes to about 3.9 million pixels, which is under the cap.
        double pagePixels = widthPt * heightPt * scale * scale;
        // pagePixels is the total pixel count for the whole page. When it
        // exceeds 40 million, the square-root factor shrinks both axes so the total lands on the
        // cap.
        if (pagePixels > MaxCapturePixels)
        {
            // A 2000 by 3000 pt page comes to about 46.3 million pixels, so scale is multiplied by
            // about 0.93.
            scale *= Math.Sqrt(MaxCapturePixels / pagePixels);
        }

        // Max(1, ...) keeps at least one pixel on each side for very small pages.
        int width = Math.Max(1, (int)Math.Round(widthPt * scale));
        int height = Math.Max(1, (int)Math.Round(heightPt * scale));
        var document = await renderer.OpenAsync(page.SourcePdfPath, cancellationToken).ConfigureAwait(false);
        await using var documentScope = document.ConfigureAwait(false);
        using SKBitmap content = await RenderContentLayerAsync(document, page, width, height, cancellationToken).ConfigureAwait(false);
        using SKBitmap? displayed = PdfEditPageRendering.RotateBitmap(content, rotation);
        // When RotateBitmap yields null, the unrotated content is used.
        SKBitmap target = displayed ?? content;

        // Floor on the start and Ceiling on the end widen the box outward to whole pixels, and the
        // clamps keep at least one pixel inside the bitmap. X 0.1 with width 0.2 on a
        // 1000-pixel-wide bitmap gives columns 100 to 300.
        int left = Math.Clamp((int)Math.Floor(rect.X * target.Width), 0, target.Width - 1);
        int top = Math.Clamp((int)Math.Floor(rect.Y * target.Height), 0, target.Height - 1);
        int right = Math.Clamp((int)Math.Ceiling((rect.X + rect.Width) * target.Width), left + 1, target.Width);
        int bottom = Math.Clamp((int)Math.Ceiling((rect.Y + rect.Height) * target.Height), top + 1, target.Height);

        using var subset = new SKBitmap();
        if (!target.ExtractSubset(subset, new SKRectI(left, top, right, bottom)))
        {
            return null;
        }

        using SKBitmap opaque = ToOpaque(subset);
        // The point size comes from the normalized rect, not from pixel counts, so it stays
        // correct when the pixel scale was reduced for a large page.
        return new PdfClip(
            EncodePng(opaque),
            opaque.Width,
            opaque.Height,
            rect.Width * displayWidthPt,
            rect.Height * displayHeightPt);
    }

    /// <summary>切り抜きに表示中の外観（白黒化・編集内容）を写し込むために描き直す絵。</summary>
    internal static async Task<SKBitmap> RenderContentLayerAsync(
        IPdfDocument document,
        PdfEditPage page,
        int width,
        int height,
        CancellationToken cancellationToken)
    {
        SKBitmap bitmap = await PdfEditPageRendering.RenderBaseBitmapAsync(
            document, page, width, height, cancellationToken).ConfigureAwait(false);
        // Binarization runs before the edit layer is painted, so the painted edits are not
        // thresholded.
        if (page.Binarize)
        {
            PdfBinarizer.BinarizeInPlace(bitmap, page.BinarizeThreshold);
        }

        using var canvas = new SKCanvas(bitmap);
        PdfRedactionRasterizer.PaintContentLayer(canvas, width, height, page.EditInstructions);
        // The caller owns the returned bitmap and disposes it.
        return bitmap;
    }

    /// <summary>クリップを原本ページの画像パッチへ書き換える（表示中の向きを原本の向きへ引き戻す）。</summary>
    public static PdfImagePatchInstruction ToPatch(PdfClip clip, NormalizedRect displayRect, int displayRotation)
    {
        int rotation = PdfRedactionGeometry.NormalizeDegrees(displayRotation);
        // Maps the rect back to the original orientation. An image shown at 90 degrees is turned a
        // further 270 to undo the display rotation; at 0 the PNG is reused without re-encoding.
        NormalizedRect rect = PdfRedactionGeometry.FromDisplay(displayRect, rotation);
        byte[] png = rotation == 0 ? clip.Png : RotatePng(clip.Png, 360 - rotation);
        return new PdfImagePatchInstruction
        {
            X = rect.X,
            Y = rect.Y,
            Width = rect.Width,
            Height = rect.Height,
            Png = png,
        };
    }

    /// <summary>画像パッチを、表示中の向きのクリップへ書き戻す（実寸を保つ）。</summary>
    public static PdfClip? FromPatch(PdfImagePatchInstruction patch, PdfEditPage page, int displayRotation)
    {
        if (MeasuredSize(page) is not var (widthPt, heightPt))
        {
            return null;
        }

        int rotation = PdfRedactionGeometry.NormalizeDegrees(displayRotation);
        // Patches are stored in the original orientation, so the image is turned forward by the
        // display rotation.
        byte[] png = rotation == 0 ? patch.Png : RotatePng(patch.Png, rotation);
        using var bitmap = SKBitmap.Decode(png);
        if (bitmap == null)
        {
            return null;
        }

        bool swapsAxes = rotation is 90 or 270;
        // Patch sizes are fractions of the original page, so on a side-turned display the
        // displayed width comes from the patch height. A 600 by 800 pt page with a patch 0.5 wide
        // and 0.25 high, shown at 90 degrees, gives 200 by 300 pt.
        double displayWidthPt = swapsAxes ? patch.Height * heightPt : patch.Width * widthPt;
        double displayHeightPt = swapsAxes ? patch.Width * widthPt : patch.Height * heightPt;
        return new PdfClip(png, bitmap.Width, bitmap.Height, displayWidthPt, displayHeightPt);
    }

    /// <summary>クリップを左上（ページ左上基準のpt）から実寸で置いたときの四角（ページに収まるよう縮める）。</summary>
    public static NormalizedRect PlaceActualSize(
        PdfClip clip, double leftPt, double topPt, double displayWidthPt, double displayHeightPt)
    {
        // Sizes become fractions of the displayed page. If either exceeds 1, both are divided by
        // the larger one, which keeps the aspect ratio: a 300 by 100 pt clip on a 200 by 400 pt
        // page gives 1.5 by 0.25, which is scaled to 1 by about 0.167.
        double width = clip.WidthPt / displayWidthPt;
        double height = clip.HeightPt / displayHeightPt;
        double overflow = Math.Max(width, height);
        if (overflow > 1)
        {
            width /= overflow;
            height /= overflow;
        }

        // Clamps the top-left corner so the whole rect stays on the page.
        double x = Math.Clamp(leftPt / displayWidthPt, 0, Math.Max(0, 1 - width));
        double y = Math.Clamp(topPt / displayHeightPt, 0, Math.Max(0, 1 - height));
        return new NormalizedRect(x, y, width, height);
    }

    /// <summary>表示中（向き適用後）のページ実寸（pt）。</summary>
    public static (double WidthPt, double HeightPt)? DisplaySize(PdfEditPage page, int displayRotation)
    {
        if (MeasuredSize(page) is not var (widthPt, heightPt))
        {
            return null;
        }

        int rotation = PdfRedactionGeometry.NormalizeDegrees(displayRotation);
        return rotation is 90 or 270 ? (heightPt, widthPt) : (widthPt, heightPt);
    }

    /// <summary>パッチのうち、表示ページ上の window と重なる部分だけを切り出し、window 基準の座標に直す。</summary>
    internal static PdfImagePatchInstruction? SliceForCrop(
        PdfImagePatchInstruction patch, int display, NormalizedRect window)
    {
        // The patch is brought into display orientation, the space the window is given in.
        var rect = PdfRedactionGeometry.ToDisplay(
            new NormalizedRect(patch.X, patch.Y, patch.Width, patch.Height), display);
        double left = Math.Max(rect.X, window.X);
        double top = Math.Max(rect.Y, window.Y);
        double right = Math.Min(rect.X + rect.Width, window.X + window.Width);
        double bottom = Math.Min(rect.Y + rect.Height, window.Y + window.Height);
        // Besides the empty-overlap check, the patch size check guards the divisions by rect.Width
        // and rect.Height below.
        if (right - left <= 0 || bottom - top <= 0 || rect.Width <= 0 || rect.Height <= 0)
        {
            return null;
        }

        // Re-expresses the overlap relative to the window. With window X 0.2 and width 0.5, an
        // overlap from 0.3 to 0.5 gives X 0.2 and width 0.4.
        var cropInWindow = PdfRedactionGeometry.ClampToPage(new NormalizedRect(
            (left - window.X) / window.Width,
            (top - window.Y) / window.Height,
            (right - left) / window.Width,
            (bottom - top) / window.Height));
        // Slivers smaller than PdfRedactionGeometry.MinimumSize after rescaling are dropped.
        if (cropInWindow.Width < PdfRedactionGeometry.MinimumSize || cropInWindow.Height < PdfRedactionGeometry.MinimumSize)
        {
            return null;
        }

        using var bitmap = SKBitmap.Decode(patch.Png);
        if (bitmap == null)
        {
            return null;
        }

        // Turns the patch image to display orientation so its pixel positions line up with rect.
        using var displayed = PdfEditPageRendering.RotateBitmap(bitmap, display);
        SKBitmap target = displayed ?? bitmap;
        // Uses the same outward whole-pixel rounding as CaptureAsync, measured within the patch
        // image.
        int l = Math.Clamp((int)Math.Floor((left - rect.X) / rect.Width * target.Width), 0, target.Width - 1);
        int t = Math.Clamp((int)Math.Floor((top - rect.Y) / rect.Height * target.Height), 0, target.Height - 1);
        int r = Math.Clamp(
            (int)Math.Ceiling((right - rect.X) / rect.Width * target.Width), l + 1, target.Width);
        int b = Math.Clamp(
            (int)Math.Ceiling((bottom - rect.Y) / rect.Height * target.Height), t + 1, target.Height);

        using var subset = new SKBitmap();
        if (!target.ExtractSubset(subset, new SKRectI(l, t, r, b)))
        {
            return null;
        }

        using SKBitmap opaque = ToOpaque(subset);
        // Keeps every other patch property and replaces the position, size and image.
        return patch with
        {
            X = cropInWindow.X,
            Y = cropInWindow.Y,
            Width = cropInWindow.Width,
            Height = cropInWindow.Height,
            Png = EncodePng(opaque),
        };
    }

    /// <summary>ページの実寸（pt）。保存済みの値がなければPDFから読み、見開き分割時は分割後の寸法にする。</summary>
    private static (double WidthPt, double HeightPt)? MeasuredSize(PdfEditPage page)
    {
        // A stored size wins over reading the file, but only when both sides are positive.
        if (page.SourceWidthPt > 0 && page.SourceHeightPt > 0)
        {
            return (page.SourceWidthPt, page.SourceHeightPt);
        }

        if (PdfPageGeometry.TryReadVisualSize(page.SourcePdfPath, page.SourcePageIndex) is not var (w, h))
        {
            return null;
        }

        // With a spread crop, the size read from the PDF is reduced to the cropped half.
        return page.SpreadCrop?.CroppedSize(w, h) ?? (w, h);
    }

    /// <summary>PNG を degrees（90・180・270）だけ回転する。</summary>
    internal static byte[] RotatePng(byte[] png, int degrees)
    {
        // Unlike PdfBinarizer.BinarizePng, an image that can't be decoded throws instead of
        // returning the input.
        using var source = SKBitmap.Decode(png) ?? throw new InvalidOperationException("切り抜きの絵を読めませんでした。");
        using var rotated = PdfEditPageRendering.RotateBitmap(source, degrees);
        if (rotated == null)
        {
            // When RotateBitmap yields null, the original bytes are returned unchanged.
            return png;
        }

        using SKBitmap opaque = ToOpaque(rotated);
        return EncodePng(opaque);
    }

    /// <summary>
    /// Draws onto an opaque white bitmap with filtering and antialiasing off, so pixels copy one to
    /// one and transparent areas turn white. The caller disposes the result.
    /// </summary>
    private static SKBitmap ToOpaque(SKBitmap source)
    {
        var bitmap = new SKBitmap(new SKImageInfo(source.Width, source.Height, SKColorType.Rgba8888, SKAlphaType.Opaque));
        using var canvas = new SKCanvas(bitmap);
        canvas.Clear(SKColors.White);
        using var paint = new SKPaint { FilterQuality = SKFilterQuality.None, IsAntialias = false };
        canvas.DrawBitmap(source, 0, 0, paint);
        return bitmap;
    }

    /// <summary>
    /// Throws instead of returning null when encoding fails.
    /// </summary>
    private static byte[] EncodePng(SKBitmap bitmap)
    {
        using var image = SKImage.FromBitmap(bitmap);
        using var data = image.Encode(SKEncodedImageFormat.Png, 100)
            ?? throw new InvalidOperationException("切り抜きの絵の書き出しに失敗しました。");
        return data.ToArray();
    }
}

/// <summary>PDFページから切り抜いた絵とその実寸。</summary>
/// <param name="Png">透過なしPNG。</param>
/// <param name="PixelWidth">画像の横幅（ピクセル）。</param>
/// <param name="PixelHeight">画像の高さ（ピクセル）。</param>
/// <param name="WidthPt">切り抜いた四角のページ上の横幅（pt）。</param>
/// <param name="HeightPt">切り抜いた四角のページ上の高さ（pt）。</param>
public sealed record PdfClip(byte[] Png, int PixelWidth, int PixelHeight, double WidthPt, double HeightPt);
