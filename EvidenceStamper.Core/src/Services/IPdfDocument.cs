/*
 * An open, async-disposable PDF that renders a page to bytes at a pixel width and rotation.
 */
namespace EvidenceStamper.Core.Services;

public interface IPdfDocument : IAsyncDisposable
{
    int PageCount { get; }

    Task<byte[]> RenderPageAsync(int pageNumber, int targetWidthPixels, int rotationDegrees = 0, CancellationToken cancellationToken = default);
}
