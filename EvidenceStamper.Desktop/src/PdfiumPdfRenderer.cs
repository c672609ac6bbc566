/*
 * Implements IPdfRenderer by reading the whole PDF into memory once, counting its pages on the
 * thread pool, and wrapping the bytes and count in a document object. Each render request passes
 * the full byte array to the conversion library and gets back PNG bytes for one page, scaled to a
 * requested width and turned by a right-angle rotation. The document keeps no native handle
 * between calls, so disposing it does nothing.
 */
using EvidenceStamper.Core.Services;

namespace EvidenceStamper.Desktop.Services;

/// <summary>
/// PDFtoImage（PDFium ネイティブ）で3プラットフォーム共通にページをビットマップ化する。
/// </summary>
[System.Runtime.Versioning.SupportedOSPlatform("linux")]
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
[System.Runtime.Versioning.SupportedOSPlatform("macos")]
public sealed class PdfiumPdfRenderer : IPdfRenderer
{
    public async Task<IPdfDocument> OpenAsync(string filePath, CancellationToken cancellationToken = default)
    {
        byte[] bytes = await File.ReadAllBytesAsync(filePath, cancellationToken).ConfigureAwait(false);
        // The count is taken once and cached in the document; the token given to Task.Run only
        // prevents the work from starting and does not stop a count already running.
        int pageCount = await Task
            .Run(() => PDFtoImage.Conversion.GetPageCount(bytes), cancellationToken)
            .ConfigureAwait(false);
        return new PdfiumPdfDocument(bytes, pageCount);
    }

    private sealed class PdfiumPdfDocument : IPdfDocument
    {
        private readonly byte[] _bytes;

        public PdfiumPdfDocument(byte[] bytes, int pageCount)
        {
            _bytes = bytes;
            PageCount = pageCount;
        }

        public int PageCount { get; }

        public Task<byte[]> RenderPageAsync(
            int pageNumber,
            int targetWidthPixels,
            int rotationDegrees = 0,
            CancellationToken cancellationToken = default)
        {
            // Page numbers here are 1-based; SavePng below takes a 0-based index, so page 1
            // renders index 0.
            if (pageNumber < 1)
            {
                throw new ArgumentOutOfRangeException(nameof(pageNumber), pageNumber, "ページ番号は1以上を指定してください。");
            }

            if (targetWidthPixels < 1)
            {
                throw new ArgumentOutOfRangeException(nameof(targetWidthPixels), targetWidthPixels, "目標幅は1以上を指定してください。");
            }

            // Converting before Task.Run makes a bad angle such as 45 throw to the caller directly
            // instead of faulting the returned task, as the two range checks above also do.
            PDFtoImage.PdfRotation rotation = ToPdfRotation(rotationDegrees);
            return Task.Run(() =>
            {
                using var stream = new MemoryStream();
                // Only the width is fixed; WithAspectRatio lets the height follow the page's
                // proportions, e.g. an unrotated 612×792 page at width 1224 comes out about 1584
                // high.
                var options = new PDFtoImage.RenderOptions
                {
                    Width = targetWidthPixels,
                    WithAspectRatio = true,
                    Rotation = rotation,
                };
                PDFtoImage.Conversion.SavePng(stream, _bytes, pageNumber - 1, options: options);
                return stream.ToArray();
            }, cancellationToken);
        }

        /// <summary>
        /// Only exact right angles are accepted; values such as -90 or 360 are not normalized and
        /// throw.
        /// </summary>
        private static PDFtoImage.PdfRotation ToPdfRotation(int rotationDegrees) =>
            rotationDegrees switch
            {
                0 => PDFtoImage.PdfRotation.Rotate0,
                90 => PDFtoImage.PdfRotation.Rotate90,
                180 => PDFtoImage.PdfRotation.Rotate180,
                270 => PDFtoImage.PdfRotation.Rotate270,
                _ => throw new ArgumentOutOfRangeException(
                    nameof(rotationDegrees),
                    rotationDegrees,
                    "回転角は0/90/180/270のいずれかを指定してください。"),
            };

        /// <summary>
        /// Only the managed byte array is held, so there is nothing to release.
        /// </summary>
        public ValueTask DisposeAsync() => ValueTask.CompletedTask;
    }
}
