/*
 * Turns one image file into a single-page A4 PDF. DecodeToCleanStream decodes the file with
 * SkiaSharp, reading HEIC/HEIF through the given IHeicDecoder first. It then rotates JPEG-path
 * pixels to their EXIF orientation and re-encodes them into an in-memory JPEG or PNG. Convert
 * loads that stream with PdfSharp, scales the image to fit inside 1cm margins and centers it on
 * the page.
 */
namespace EvidenceStamper.Core.Services;

using PdfSharp;
using PdfSharp.Drawing;
using PdfSharp.Pdf;
using SkiaSharp;

/// <summary>
/// 画像ファイルを、A4・1ページの中間PDFにする。画像はアスペクト比を保って余白の内側に収め、
/// ページ中央に置く。
/// </summary>
public static class ImageToPdfConverter
{
    private const double MarginPoint = 28.35; // 1cm。水平方向・垂直方向と同じ余白。
    private const int JpegQuality = 90; // HEIC/HEIF・JPEGを再エンコードするときの品質。
    private static readonly HashSet<string> HeicExtensions = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
    {
        ".heic", ".heif",
    };
    private static readonly HashSet<string> JpegExtensions = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
    {
        ".jpg", ".jpeg",
    };

    public static void Convert(
        string sourcePath,
        string outputPdfPath,
        IHeicDecoder? heicDecoder = null)
    {
        // A null decoder is replaced, so HEIC/HEIF input reaches UnsupportedHeicDecoder and throws
        // its guidance NotSupportedException. Other formats never call the decoder.
        using var cleanStream = DecodeToCleanStream(sourcePath, heicDecoder ?? new UnsupportedHeicDecoder());
        using var xImage = XImage.FromStream(cleanStream);
        var pdf = new PdfDocument();
        var page = pdf.AddPage();
        page.Size = PageSize.A4;
        // An A4 page is about 595 x 842 points, so after the two margins the usable area is about
        // 538.3 x 785.3 points.
        var availableWidth = page.Width.Point - (MarginPoint * 2);
        var availableHeight = page.Height.Point - (MarginPoint * 2);
        // 不等倍率で歪ませず、アスペクト比を保ってジャストフィットさせる。
        var scale = Math.Min(availableWidth / xImage.PointWidth, availableHeight / xImage.PointHeight);
        var drawWidth = xImage.PointWidth * scale;
        var drawHeight = xImage.PointHeight * scale;
        // XGraphics measures from the top-left. The example above gets left = (595 - 538.3) / 2 =
        // 28.35 and top = (842 - 269.2) / 2 ≈ 286.4.
        var left = (page.Width.Point - drawWidth) / 2;
        var top = (page.Height.Point - drawHeight) / 2;
        using var gfx = XGraphics.FromPdfPage(page);
        gfx.DrawImage(xImage, left, top, drawWidth, drawHeight);
        pdf.Save(outputPdfPath);
    }

    /// <summary>
    /// HEIC/HEIF・JPEGは原本の回転情報を画素へ反映してからJPEGに再エンコードし、それ以外の形式は
    /// PNGに再エンコードする。どちらも原本のメタデータは引き継がない。
    /// </summary>
    private static MemoryStream DecodeToCleanStream(string sourcePath, IHeicDecoder heicDecoder)
    {
        var extension = Path.GetExtension(sourcePath);
        var isHeif = HeicExtensions.Contains(extension);
        // Only HEIC/HEIF input calls the decoder. The JPEG stream it returns is then read by
        // SkiaSharp like any other file.
        using var decodedHeic = isHeif ? heicDecoder.DecodeToJpeg(sourcePath) : null;
        // Each path has its own message when SkiaSharp cannot create a codec, which keeps a failed
        // HEIC conversion distinct from an unreadable ordinary file.
        using var codec = isHeif
            ? SKCodec.Create(decodedHeic!) ?? throw new InvalidOperationException("HEIC/HEIF画像のデコードに失敗しました：" + sourcePath)
            : SKCodec.Create(sourcePath) ?? throw new InvalidOperationException("画像を読み込めませんでした：" + sourcePath);
        // The bitmap takes the codec's own size and color info, so GetPixels writes straight into
        // its memory.
        using var decodedBitmap = new SKBitmap(codec.Info);
        var result = codec.GetPixels(decodedBitmap.Info, decodedBitmap.GetPixels());
        // IncompleteInput is accepted, so a truncated file still produces an image from whatever
        // the codec could fill instead of failing.
        if (result is not (SKCodecResult.Success
            or SKCodecResult.IncompleteInput))
            throw new InvalidOperationException($"画像のデコードに失敗しました（{result}）：{sourcePath}");

        // HEIC/HEIF counts as JPEG here, so it gets orientation and quality 90. PNG, BMP, GIF,
        // TIFF and the rest are re-encoded as PNG without any rotation.
        var encodesAsJpeg = isHeif || JpegExtensions.Contains(extension);
        SKBitmap? orientedImage = null;
        var sourceForPdf = decodedBitmap;
        try
        {
            if (encodesAsJpeg)
            {
                // This always returns a new bitmap, so the finally block never disposes decodedBitmap.
                orientedImage = ApplyJpegOrientation(decodedBitmap, codec.EncodedOrigin);
                sourceForPdf = orientedImage;
            }
            using var image = SKImage.FromBitmap(sourceForPdf);
            var format = encodesAsJpeg ? SKEncodedImageFormat.Jpeg : SKEncodedImageFormat.Png;
            var quality = encodesAsJpeg ? JpegQuality : 100;
            using var encoded = image.Encode(format, quality)
                ?? throw new InvalidOperationException("画像の再エンコードに失敗しました：" + sourcePath);
            // The caller owns the returned stream; Convert disposes it through its using. Position
            // is reset so XImage reads from the first byte.
            var stream = new MemoryStream();
            encoded.SaveTo(stream);
            stream.Position = 0;
            return stream;
        }
        finally
        {
            // By this point the rotated copy has been encoded into the stream, so it can be
            // released here. decodedBitmap is released by its own using.
            orientedImage?.Dispose();
        }
    }

    /// <summary>
    /// Only RightTop, BottomRight and LeftBottom rotate, by 90, 180 and 270 degrees clockwise.
    /// TopLeft and the mirrored origins return an unrotated copy, so the result is always a
    /// separate bitmap the caller may dispose.
    /// </summary>
    private static SKBitmap ApplyJpegOrientation(SKBitmap source, SKEncodedOrigin origin)
    {
        return origin switch
        {
            SKEncodedOrigin.RightTop => RotatedCopy(source, 90),
            SKEncodedOrigin.BottomRight => RotatedCopy(source, 180),
            SKEncodedOrigin.LeftBottom => RotatedCopy(source, 270),
            _ => source.Copy(),
        };
    }

    /// <summary>画素を時計回りに回転したコピーを作る。90度・270度では幅と高さが入れ替わる。</summary>
    internal static SKBitmap RotatedCopy(SKBitmap source, int degrees)
    {
        // A 400 x 300 source rotated 90 or 270 degrees gives a 300 x 400 output; rotating 180
        // keeps 400 x 300.
        var swapsSize = degrees is 90 or 270;
        var outputWidth = swapsSize ? source.Height : source.Width;
        var outputHeight = swapsSize ? source.Width : source.Height;
        // The output keeps the source's color type and alpha type, so drawing into it needs no
        // conversion.
        var rotated = new SKBitmap(outputWidth, outputHeight, source.ColorType, source.AlphaType);
        using var canvas = new SKCanvas(rotated);
        canvas.Clear(SKColors.Transparent);
        // Moving the origin to the output center, rotating, then shifting back by half the source
        // size puts both centers on the same point. For example, a 400 x 300 source turned 90
        // degrees exactly fills the 300 x 400 output.
        canvas.Translate(outputWidth / 2f, outputHeight / 2f);
        canvas.RotateDegrees(degrees);
        canvas.Translate(-source.Width / 2f, -source.Height / 2f);
        canvas.DrawBitmap(source, 0, 0);
        return rotated;
    }
}
