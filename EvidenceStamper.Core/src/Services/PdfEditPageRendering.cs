using EvidenceStamper.Core.Models;
using SkiaSharp;

namespace EvidenceStamper.Core.Services;

/// <summary>
/// 編集ページの元ページを画像にする（見開き分割・トリミングを当て、指定の寸法にそろえる）。
/// プレビュー・サムネイル・切り抜き・画像にして保存する経路が同じ絵を使う。
/// </summary>
public static class PdfEditPageRendering
{
    /// <summary>画素を時計回りに <paramref name="degrees"/> 回したコピー。回さなくてよい（0°）なら null。</summary>
    public static SKBitmap? RotateBitmap(SKBitmap source, int degrees)
    {
        var rotation = PdfRedactionGeometry.NormalizeDegrees(degrees);
        return rotation == 0 ? null : ImageToPdfConverter.RotatedCopy(source, rotation);
    }

    /// <summary>
    /// 元ページを描き、見開き分割・トリミングの範囲を切り出して、ちょうど
    /// <paramref name="width"/>×<paramref name="height"/> 画素にした絵（ページの回転はまだ当てない）。
    /// </summary>
    public static async Task<SKBitmap> RenderBaseBitmapAsync(
        IPdfDocument document, PdfEditPage page, int width, int height, CancellationToken cancellationToken = default)
    {
        var crop = page.SpreadCrop ?? PdfSpreadCrop.Whole;
        // The rendered width runs along the crop's width, or along its height when the crop turns
        // a quarter, so the cut-out comes out at about the wanted size.
        var renderWidth = PdfRedactionGeometry.NormalizeDegrees(crop.RotationDegrees) is 90 or 270
            ? height / crop.Height
            : width / crop.Width;
        var png = await document.RenderPageAsync(
            page.SourcePageIndex + 1, Math.Max(1, (int)Math.Ceiling(renderWidth)), 0, cancellationToken).ConfigureAwait(false);
        using var rendered = SKBitmap.Decode(png)
            ?? throw new InvalidOperationException($"元ページ（{page.SourcePageIndex + 1}ページ目）を画像にできませんでした。");
        using var turned = RotateBitmap(rendered, crop.RotationDegrees);
        var frame = turned ?? rendered;

        var bitmap = new SKBitmap(new SKImageInfo(width, height, SKColorType.Rgba8888, SKAlphaType.Premul));
        using var canvas = new SKCanvas(bitmap);
        canvas.Clear(SKColors.White);
        var cut = new SKRect(
            (float)(crop.X * frame.Width), (float)(crop.Y * frame.Height),
            (float)((crop.X + crop.Width) * frame.Width), (float)((crop.Y + crop.Height) * frame.Height));
        using var paint = new SKPaint { FilterQuality = SKFilterQuality.High };
        canvas.DrawBitmap(frame, cut, new SKRect(0, 0, width, height), paint);
        return bitmap;
    }

    /// <summary>
    /// <see cref="RenderBaseBitmapAsync"/> の絵を表示の向き <paramref name="rotationDegrees"/> に回した PNG。
    /// 回したあとの幅が <paramref name="width"/> 画素になる。
    /// </summary>
    public static async Task<byte[]> RenderPngAsync(
        IPdfDocument document, PdfEditPage page, int width, int rotationDegrees)
    {
        var (sourceWidth, sourceHeight) = PdfClipService.DisplaySize(page, 0)
            ?? throw new InvalidOperationException($"元ページ（{page.SourcePageIndex + 1}ページ目）の寸法を読めませんでした。");
        var turned = PdfRedactionGeometry.NormalizeDegrees(rotationDegrees) is 90 or 270;
        // The displayed height follows the page's shape; before the turn the two sides swap.
        var height = Math.Max(1, (int)Math.Round(width * (turned ? sourceWidth / sourceHeight : sourceHeight / sourceWidth)));
        using var baseBitmap = await RenderBaseBitmapAsync(
            document, page, turned ? height : width, turned ? width : height).ConfigureAwait(false);
        using var displayed = RotateBitmap(baseBitmap, rotationDegrees);
        using var image = SKImage.FromBitmap(displayed ?? baseBitmap);
        using var data = image.Encode(SKEncodedImageFormat.Png, 100)
            ?? throw new InvalidOperationException("ページ画像の書き出しに失敗しました。");
        return data.ToArray();
    }
}
