/*
 * Caches extracted page text by file path and page index, so repeated reads share one extraction.
 * GetManyAsync, which GetAsync wraps, returns cached tasks and, under a lock, stores a new task
 * for every missing key before letting go of the lock. Concurrent callers asking for the same page
 * therefore await the same extraction. Missing pages of one file go to the extractor in a single
 * ExtractSafelyAsync call, and PickAsync takes each page's text out of that shared result. If the
 * batch fails or returns too few texts, PickAsync drops the entry and returns empty text, so a
 * later read tries again.
 */
using EvidenceStamper.Core.Models;

namespace EvidenceStamper.Core.Services;

/// <summary>
/// ページ本文テキストを覚えて使い回す。
///
/// <para><b>二度抽出しない。</b>検索やセット貼り付けの下ごしらえなど、本文を読む処理はいくつもある。
/// 一度読んだページなら次は覚えから取るので、待つのは初回だけになる。</para>
///
/// <para><b>取り方。</b>未取得のページはファイルごとにまとめ、<see cref="IPdfTextExtractor"/> へ
/// 1 回の抽出として頼む。</para>
///
/// <para><b>失敗時。</b>抽出が使えない／失敗した時はテキスト無しとして返す。失敗したページは覚えから消し、
/// 次の読み取りで取り直す。</para>
/// </summary>
public sealed class PdfPageTextCache
{
    /// <summary>
    /// キーはファイルパスとページ番号（0 始まり）。値は取得中または取得済みのタスク。
    /// </summary>
    private readonly Dictionary<(string Path, int PageIndex), Task<PdfPageText>> _pages = [];
    private readonly IPdfTextExtractor? _extractor;
    /// <summary>
    /// Guards _pages; it is held only to look up, add or remove entries and never across an await.
    /// </summary>
    private readonly object _gate = new();

    /// <summary>本文の抽出器を受け取る。null なら抽出は行わない。</summary>
    public PdfPageTextCache(IPdfTextExtractor extractor)
    {
        _extractor = extractor;
    }

    /// <summary>本文の抽出の用意があるか。無い時は全ページが「テキスト無し」で返る（処理は止まらない）。</summary>
    public bool IsAvailable => _extractor is not null;

    /// <summary>1 ページの本文。覚えが有ればそれを返し、無ければ抽出してから覚える。</summary>
    public async Task<PdfPageText> GetAsync(
        string pdfPath,
        int pageIndex,
        CancellationToken cancellationToken = default)
    {
        // A one-key call into GetManyAsync, so it shares the same cache and batching.
        var texts = await GetManyAsync([(pdfPath, pageIndex)], cancellationToken).ConfigureAwait(false);
        return texts[0];
    }

    /// <summary>
    /// 複数ページの本文。未取得分はファイルごとに 1 回に束ねて取り、覚える。戻りは <paramref name="keys"/> と同じ順。
    /// キーが重なっても、取得は重複させない。
    /// </summary>
    public async Task<IReadOnlyList<PdfPageText>> GetManyAsync(
        IReadOnlyList<(string Path, int PageIndex)> keys,
        CancellationToken cancellationToken = default)
    {
        if (_extractor is null)
        {
            // Without an extractor nothing is cached, and each key gets Empty in the same order.
            return [.. keys.Select(_ => PdfPageText.Empty)];
        }

        // One slot per key, so results keep the order of keys, duplicates included.
        var received = new Task<PdfPageText>[keys.Count];

        lock (_gate)
        {
            // 覚えに無いキーの位置を集める。
            var missing = new List<int>();
            for (var i = 0; i < keys.Count; i++)
            {
                if (_pages.TryGetValue(keys[i], out var cached))
                {
                    received[i] = cached;
                }
                else
                {
                    missing.Add(i);
                }
            }

            // 足りない分はファイルごとに 1 回の抽出へ束ねる。
            foreach (var group in missing.GroupBy(i => keys[i].Path))
            {
                // Distinct makes a page asked for twice in one call get extracted once; both
                // positions later read the same cached task.
                var pageIndexes = group.Select(i => keys[i].PageIndex).Distinct().ToList();

                // The async method runs synchronously up to its first await, so the extractor call
                // starts here while the lock is still held.
                var batch = ExtractSafelyAsync(group.Key, pageIndexes);

                for (var p = 0; p < pageIndexes.Count; p++)
                {
                    var slot = (group.Key, pageIndexes[p]);
                    // Position p of the batch result belongs to pageIndexes[p], because
                    // ExtractSafelyAsync returns texts in the order of the list it was given.
                    _pages[slot] = PickAsync(batch, p, slot);
                }

                foreach (var i in group)
                {
                    // Read back from _pages so that duplicate keys in the same group all get the
                    // task just stored.
                    received[i] = _pages[keys[i]];
                }
            }
        }

        // Cancellation ends only this caller's wait; the extraction tasks keep running and stay
        // cached for later reads.
        return await Task.WhenAll(received).WaitAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// 1 ファイル分の指定ページをまとめて抽出する。戻りは <paramref name="pageIndexes"/> と同じ順。
    /// 失敗したら null を返す。
    /// </summary>
    private async Task<IReadOnlyList<PdfPageText>?> ExtractSafelyAsync(string path, IReadOnlyList<int> pageIndexes)
    {
        try
        {
            // No cancellation token is passed on, so a started batch runs to completion even if
            // every caller stops waiting.
            return await _extractor!.ExtractAsync(path, pageIndexes).ConfigureAwait(false);
        }
        catch
        {
            // Any exception, thrown synchronously or from the task, becomes null, so every
            // PickAsync of the batch sees the failure the same way.
            return null;
        }
    }

    private async Task<PdfPageText> PickAsync(
        Task<IReadOnlyList<PdfPageText>?> batch,
        int position,
        (string Path, int PageIndex) key)
    {
        var texts = await batch.ConfigureAwait(false);

        // A result list shorter than expected counts as a failure for the positions past its end.
        if (texts is not null && position < texts.Count)
        {
            return texts[position];
        }

        // 取れなかったページは覚えから消し、次の読み取りで取り直す。
        // 抽出が同期的に失敗した場合はまだ GetManyAsync の登録前なので、一度譲ってから消す。
        await Task.Yield();

        lock (_gate)
        {
            _pages.Remove(key);
        }

        return PdfPageText.Empty;
    }
}
