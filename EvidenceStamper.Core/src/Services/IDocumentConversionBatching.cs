/*
 * Begins a batch of conversions, held open by the returned async-disposable handle.
 */
namespace EvidenceStamper.Core.Services;

public interface IDocumentConversionBatching
{
    IAsyncDisposable BeginBatch();
}
