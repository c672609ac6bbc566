/*
 * Shares one no-op IAsyncDisposable, reachable only through Instance because the constructor is
 * private, for imports needing no conversion cleanup.
 */
namespace EvidenceStamper.Core.Services;

/// <summary>文書変換が不要な取込結果へ渡す空の後始末処理。DisposeAsync は常に完了済みの空タスクを返し、削除対象を持たない。</summary>
public sealed class NoDocumentConversionBatch : IAsyncDisposable
{
    private NoDocumentConversionBatch() { }

    public static NoDocumentConversionBatch Instance { get; } = new();

    public ValueTask DisposeAsync()
        => ValueTask.CompletedTask;
}
