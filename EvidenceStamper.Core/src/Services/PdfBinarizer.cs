/*
 * Turns each pixel pure black or white. It blends the pixel toward white by its transparency, then
 * compares the resulting luminance with a threshold. BinarizePng first flattens a PNG onto an
 * opaque white bitmap and then runs the same step on it.
 */
namespace EvidenceStamper.Core.Services;

using SkiaSharp;

/// <summary>
/// 画像（PDFページの絵・切り抜きの絵）を白黒の2値にする。
/// </summary>
public static class PdfBinarizer
{
    /// <summary>既定のしきい値（これより暗い画素を黒にする）。</summary>
    public const int DefaultThreshold = 128;

    public const int MinThreshold = 0;
    public const int MaxThreshold = 255;

    /// <summary>
    /// bitmap の画素を白／黒の2値に置き換える。アルファの薄い絵も透明部分を白（紙面）として扱う。
    /// </summary>
    public static void BinarizeInPlace(SKBitmap bitmap, int threshold)
    {
        // Out-of-range thresholds are pinned: 300 becomes 255, and -5 becomes 0.
        threshold = Math.Clamp(threshold, MinThreshold, MaxThreshold);
        var pixels = bitmap.Pixels;
        for (int i = 0; i < pixels.Length; i++)
        {
            var color = pixels[i];
            // Blends luminance over white by alpha. A black pixel at alpha 0 gives 255 (white); at
            // half alpha it gives 127.5, which is black at the default threshold of 128.
            double alpha = color.Alpha / 255.0;
            double luminance =
                (0.299 * color.Red + 0.587 * color.Green + 0.114 * color.Blue) * alpha + 255.0 * (1.0 - alpha);
            pixels[i] = luminance >= threshold ? SKColors.White : SKColors.Black;
        }

        // Pixels returns an array; edits reach the bitmap only when the array is assigned back.
        bitmap.Pixels = pixels;
    }

    /// <summary>PNG を読み、白黒化して再びPNGへ戻す（不透明の白地に描いてから替えるので、透明部分も白に変わる）。</summary>
    public static byte[] BinarizePng(byte[] png, int threshold)
    {
        using var source = SKBitmap.Decode(png);
        if (source == null)
        {
            // Bytes that can't be decoded come back unchanged, and so does the input when the
            // final encode fails.
            return png;
        }

        using var opaque = new SKBitmap(new SKImageInfo(source.Width, source.Height, SKColorType.Rgba8888, SKAlphaType.Opaque));
        using (var sourceCanvas = new SKCanvas(opaque))
        {
            sourceCanvas.Clear(SKColors.White);
            sourceCanvas.DrawBitmap(source, 0, 0);
        }

        BinarizeInPlace(opaque, threshold);
        using var image = SKImage.FromBitmap(opaque);
        using var data = image.Encode(SKEncodedImageFormat.Png, 100);
        return data?.ToArray() ?? png;
    }
}
