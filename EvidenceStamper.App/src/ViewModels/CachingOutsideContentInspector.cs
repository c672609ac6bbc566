using System.Collections.Concurrent;
using EvidenceStamper.Core.Services;

namespace EvidenceStamper.App.ViewModels;

/// <summary>
/// Memoises <see cref="IPdfOutsideContentInspector.InspectAsync"/> by
/// (pdfPath, window) for paths the predicate accepts. Only windows not yet
/// cached reach the inner inspector; undecided (Unknown) results are not cached.
/// </summary>
internal sealed class CachingOutsideContentInspector : IPdfOutsideContentInspector
{
    private readonly IPdfOutsideContentInspector _inner;
    private readonly Func<string, bool> _cacheable;
    private readonly ConcurrentDictionary<(string Path, PdfPageWindow Window), PdfOutsideContentStatus> _cache = new();

    public CachingOutsideContentInspector(IPdfOutsideContentInspector inner, Func<string, bool> cacheable)
    {
        _inner = inner;
        _cacheable = cacheable;
    }

    public async Task<IReadOnlyList<PdfOutsideContentStatus>> InspectAsync(string pdfPath,
        IReadOnlyList<PdfPageWindow> windows, CancellationToken cancellationToken = default)
    {
        // Paths the predicate rejects bypass the cache entirely, so every call reaches the inner
        // inspector.
        if (!_cacheable(pdfPath))
        {
            return await _inner.InspectAsync(pdfPath, windows, cancellationToken).ConfigureAwait(false);
        }

        // Distinct keeps a window repeated in the request from being sent to the inner inspector
        // twice.
        List<PdfPageWindow> missing = windows
            .Distinct()
            .Where(w => !_cache.ContainsKey((pdfPath, w)))
            .ToList();

        if (missing.Count > 0)
        {
            IReadOnlyList<PdfOutsideContentStatus> statuses = await _inner.InspectAsync(
                pdfPath, missing, cancellationToken).ConfigureAwait(false);
            // A count mismatch means statuses cannot be paired with windows by index, so nothing
            // is cached and every window reports Unknown.
            if (statuses.Count == missing.Count)
            {
                for (int i = 0; i < missing.Count; i++)
                {
                    // Unknown results stay uncached so the next call for that window retries the
                    // inner inspector.
                    if (statuses[i] != PdfOutsideContentStatus.Unknown)
                    {
                        _cache[(pdfPath, missing[i])] = statuses[i];
                    }
                }
            }
            else
            {
                return windows.Select(_ => PdfOutsideContentStatus.Unknown).ToList();
            }

            return windows.Select(w =>
            {
                if (_cache.TryGetValue((pdfPath, w), out PdfOutsideContentStatus s))
                {
                    return s;
                }

                // Unknown statuses were not cached, so they are read back from this call's own
                // result by position in the missing list.
                int index = missing.IndexOf(w);
                return index < 0 ? PdfOutsideContentStatus.Unknown : statuses[index];
            }).ToList();
        }

        // Every window is cached here because none were missing, so the indexer cannot throw.
        return windows.Select(w => _cache[(pdfPath, w)]).ToList();
    }
}
