/*
 * Estimates, before saving, how large the PDF will be after compression. It rasterizes up to three
 * sample pages through the renderer at the save DPI, averages their encoded JPEG sizes, and scales
 * that to the page count with fixed overheads. The current size is approximated from source file
 * sizes, prorated by the pages used. It also formats estimates as text and builds a JPEG preview
 * flattened onto white.
 */
using EvidenceStamper.Core.Models;
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;
using SkiaSharp;

namespace EvidenceStamper.Core.Services;

/// <summary>
/// PDF 圧縮の保存前見積もり。初期層 — 実際の保存に近い条件で代表ページを
/// レンダリングして JPEG の見かけサイズを取る。元 PDF の文字や画像を再圧縮するだけの方式は
/// 保存容量を減らさないため使わない。
/// 表示と同一サンプルページの見積もりを、ページ数分に按分して線形外挿する
/// （サンプル以外のページは並列レンダリングしない）。
/// </summary>
public static class PdfCompressionEstimator
{
    /// <summary>
    /// SampleIndexes never yields more than three: one page gives {0}, two pages give {0,1} because
    /// 2/2 equals the last index.
    /// </summary>
    public const int MaxSamplePages = 3;

    /// <summary>
    /// Fixed bytes added per page and once per document; e.g. 10 pages averaging 50,000 bytes give
    /// 500,000 + 12,000 + 2,000 = 514,000.
    /// </summary>
    private const long PerPageOverheadBytes = 1200;
    private const long DocumentOverheadBytes = 2000;

    /// <summary>保存前見積もり。圧縮検証とは別の保存前見積もり。</summary>
    public static async Task<Estimate> EstimateAsync(
        PdfEditDocument document,
        IPdfRenderer renderer,
        PdfCompressionSettings compression,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(renderer);

        var pages = document.Pages;
        // The early return matters because SampleIndexes(0) still yields {0}, and pages[0] would
        // throw on an empty list.
        if (pages.Count == 0)
        {
            return new Estimate(0, 0);
        }

        var currentBytes = EstimateCurrentBytes(pages);
        var indexes = SampleIndexes(pages.Count);
        var sampledBytes = 0L;
        foreach (var index in indexes)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // The copy carries the compression DPI so the sample renders as it would on save,
            // while the document's own page stays unchanged.
            var sample = pages[index] with { CompressionDpiOnSave = compression.Dpi };
            // The real position is passed so any page-number stamp drawn on the sample matches its
            // final number.
            sampledBytes += await RasterizedSizeAsync(sample, index, pages.Count, document.PageNumbers, renderer, cancellationToken)
                .ConfigureAwait(false);
        }

        // indexes holds distinct pages, so the average divides by the number actually rendered.
        var average = (double)sampledBytes / indexes.Count;
        var imageBytes = (long)Math.Round(average * pages.Count);
        var compressedBytes = imageBytes + PerPageOverheadBytes * pages.Count + DocumentOverheadBytes;
        return new Estimate(currentBytes, compressedBytes);
    }

    /// <summary>先頭・中央・末尾。圧縮検証のサンプルも同じ規則を使う。</summary>
    internal static IReadOnlyList<int> SampleIndexes(int pageCount) =>
        new int[] { 0, pageCount / 2, pageCount - 1 }.Where(i => i >= 0).Distinct().Take(MaxSamplePages).ToList();

    private static long EstimateCurrentBytes(IReadOnlyList<PdfEditPage> pages)
    {
        var total = 0.0;
        // Each source file is opened once per group, only to read its page count; Math.Max(1)
        // keeps a zero-page file from dividing by zero.
        foreach (var group in pages.GroupBy(p => p.SourcePdfPath))
        {
            var fileSize = new FileInfo(group.Key).Length;
            int pageCount;
            using (var source = PdfReader.Open(group.Key, PdfDocumentOpenMode.Import))
            {
                pageCount = Math.Max(1, source.PageCount);
            }

            // 全選択は 1.0 の近似。部分選択されたページが混在する場合は使われたページ数に比例させる。
            total += fileSize * Math.Min(1.0, group.Count() / (double)pageCount);
        }

        return (long)Math.Round(total);
    }

    private static async Task<long> RasterizedSizeAsync(
        PdfEditPage page,
        int index,
        int pageCount,
        PdfPageNumberSettings? pageNumbers,
        IPdfRenderer renderer,
        CancellationToken cancellationToken)
    {
        // 表示と保存のページ寸法の正本をそのまま渡す。
        double sourceWidth;
        double sourceHeight;
        PdfRasterPageGeometry geometry;
        // The source is opened only for geometry and is closed before the renderer opens the same
        // path.
        using (var source = PdfReader.Open(page.SourcePdfPath, PdfDocumentOpenMode.Import))
        {
            var sourcePage = source.Pages[page.SourcePageIndex];
            (sourceWidth, sourceHeight) = PdfEditPreviewLayout.SourceSize(sourcePage, page);
            geometry = PdfRasterPageGeometry.From(PdfEditPreviewLayout.Compute(sourcePage, page));
        }

        // Without page-number settings no placement is computed, and the sample renders without a
        // stamp.
        var pageNumberPlacement = pageNumbers is null
            ? (PdfPageNumberLayout.Placement?)null
            : PdfPageNumberLayout.Place(pageNumbers, index + 1, pageCount, geometry.PageWidthPt, geometry.PageHeightPt);
        IPdfDocument document = await renderer.OpenAsync(page.SourcePdfPath, cancellationToken).ConfigureAwait(false);
        try
        {
            var rasterized = await PdfRedactionRasterizer.RasterizeAsync(
                    document,
                    page with { SourceWidthPt = sourceWidth, SourceHeightPt = sourceHeight },
                    sourceWidth,
                    sourceHeight,
                    geometry,
                    pageNumberPlacement,
                    cancellationToken)
                .ConfigureAwait(false);
            return rasterized.Encoded.Length;
        }
        finally
        {
            // Runs on failure and cancellation too, so the renderer's document is always released.
            if (document is not null)
            {
                await document.DisposeAsync().ConfigureAwait(false);
            }
        }
    }

    /// <summary>
    /// 見積もり保存用の保存前プレビュー。サンプル画像を白背景に合成し、品質 80 の
    /// 1 ページ JPEG に再符号化する。
    /// </summary>
    public static byte[]? PreviewJpeg(byte[] image)
    {
        using var decoded = SKBitmap.Decode(image);
        if (decoded is null)
        {
            return null;
        }

        // An opaque RGBA target with a white clear fills transparent areas with white, since JPEG
        // carries no alpha.
        var info = new SKImageInfo(decoded.Width, decoded.Height, SKColorType.Rgba8888, SKAlphaType.Opaque);
        var flattened = new SKBitmap(info);
        try
        {
            using (var canvas = new SKCanvas(flattened))
            {
                canvas.Clear(SKColors.White);
                canvas.DrawBitmap(decoded, 0, 0);
            }

            return PdfRedactionRasterizer.EncodeJpeg(flattened, PdfCompressionSettings.JpegQuality);
        }
        finally
        {
            flattened?.Dispose();
        }
    }

    /// <summary>見積もりで必要な画像幅。見積もり文に固定の dpi 値を載せない。</summary>
    public static int ContentPixelWidth(double contentWidthPt, int dpi) =>
        Math.Max(1, (int)Math.Round(contentWidthPt * dpi / 72.0));

    /// <summary>画面表示用。「（見積もり）」を添えた案内文。</summary>
    public static string Describe(Estimate estimate) =>
        $"{DescribeSizes(estimate)}（見積もり）";

    /// <summary>保存前に常時表示する現在 PDF と圧縮見積り。「約」+ 四捨五入。</summary>
    public static string DescribeSizes(Estimate estimate) =>
        $"約{FormatBytes(estimate.CurrentBytes)} → 約{FormatBytes(estimate.CompressedBytes)}";

    /// <summary>
    /// Below 1 MiB it shows rounded KB with a floor of 1KB, so 0 bytes reads "1KB"; 1,572,864 bytes
    /// reads "1.5MB".
    /// </summary>
    public static string FormatBytes(long bytes) =>
        bytes < 1024 * 1024
            ? $"{Math.Max(1L, (long)Math.Round(bytes / 1024.0))}KB"
            : $"{bytes / 1024.0 / 1024.0:0.0}MB";

    public sealed record Estimate(long CurrentBytes, long CompressedBytes);
}
