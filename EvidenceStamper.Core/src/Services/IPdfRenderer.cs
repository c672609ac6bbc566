/*
 * Opens a PDF file as an IPdfDocument for page rendering.
 */
namespace EvidenceStamper.Core.Services;

public interface IPdfRenderer
{
    Task<IPdfDocument> OpenAsync(string filePath, CancellationToken cancellationToken = default);
}
