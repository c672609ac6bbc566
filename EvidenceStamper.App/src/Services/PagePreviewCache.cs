/*
 * Caches preview images under a byte budget, using a dictionary for lookup and a linked list
 * ordered from most recent (First) to least recent (Last). Add puts entries at the front and then
 * trims from the back while over budget. Trimming skips any image the caller's inUse callback
 * reports, and a dropped image is disposed only when it is not in use. TryGet moves a hit to the
 * front. _bytes sums the sizes measured at insertion.
 */
namespace EvidenceStamper.App.Services;

/// <summary>ページプレビュー画像のキャッシュ。バイト予算を超えたら古いものから LRU で退避する。
/// 使用中の画像は退避対象から除外する。</summary>
internal sealed class PagePreviewCache<TImage> where TImage : class, IDisposable
{
    private readonly long _budgetBytes;
    private readonly Func<TImage, long> _sizeOf;
    private long _bytes;
    private readonly LinkedList<(PagePreviewKey Key, TImage Image, long Size)> _order = new();
    private readonly Dictionary<PagePreviewKey, LinkedListNode<(PagePreviewKey Key, TImage Image, long Size)>> _map = new();

    public PagePreviewCache(long budgetBytes, Func<TImage, long> sizeOf)
    {
        _budgetBytes = budgetBytes;
        _sizeOf = sizeOf;
    }

    public int Count => _map.Count;

    /// <summary>現在の保持バイト数。</summary>
    public long Bytes => _bytes;

    public bool TryGet(PagePreviewKey key, out TImage? image)
    {
        if (_map.TryGetValue(key, out var node))
        {
            _order.Remove(node);
            _order.AddFirst(node);
            image = node.Value.Image;
            return true;
        }

        image = null;
        return false;
    }

    /// <summary>幅だけが要求と異なる保持済み画像のうち、要求幅に最も近いものを返す（無ければ null）。</summary>
    public TImage? FindOtherWidth(PagePreviewKey wanted)
    {
        // Setting Width to 0 on both sides makes the record comparison ignore width only. Ties
        // keep the first match in dictionary order: wanted 800 with 600 and 1000 held gives delta
        // 200 each, so the first one found wins.
        var sibling = wanted with { Width = 0 };
        TImage? best = null;
        var bestDelta = int.MaxValue;
        foreach (var (entry, node) in _map)
        {
            if (entry.Width == wanted.Width) continue;
            if (entry with { Width = 0 } != sibling) continue;
            var delta = Math.Abs(entry.Width - wanted.Width);
            if (delta < bestDelta)
            {
                best = node.Value.Image;
                bestDelta = delta;
            }
        }

        return best;
    }

    public bool ContainsKey(PagePreviewKey key) => _map.ContainsKey(key);

    /// <summary>指定画像がキャッシュ保持中か。</summary>
    public bool Contains(TImage image)
    {
        // This is a linear scan by reference, so the cost grows with the number of entries.
        foreach (var (_, node) in _map)
        {
            if (ReferenceEquals(node.Value.Image, image)) return true;
        }

        return false;
    }

    public void Add(PagePreviewKey key, TImage image, Func<TImage, bool> inUse)
    {
        if (_map.TryGetValue(key, out var existing))
        {
            // Re-adding the same image does nothing, not even a move to the front.
            if (ReferenceEquals(existing.Value.Image, image))
            {
                return;
            }

            Remove(existing, inUse);
        }

        // Negative sizes are clamped to zero so _bytes never decreases through Add.
        var size = Math.Max(0L, _sizeOf(image));
        var node = _order.AddFirst((key, image, size));
        _map[key] = node;
        _bytes += size;
        Trim(inUse);
    }

    private void Trim(Func<TImage, bool> inUse)
    {
        var node = _order.Last;

        // The loop stops at First, so the newest entry survives even when it alone exceeds the
        // budget. If every other entry is in use, the cache stays over budget.
        while (_bytes > _budgetBytes && node != null && node != _order.First)
        {
            // Previous is read before Remove detaches the node.
            var previous = node.Previous;
            if (!inUse(node.Value.Image))
            {
                Remove(node, inUse);
            }

            node = previous;
        }
    }

    private void Remove(LinkedListNode<(PagePreviewKey Key, TImage Image, long Size)> node, Func<TImage, bool> inUse)
    {
        _order.Remove(node);
        _map.Remove(node.Value.Key);
        _bytes -= node.Value.Size;
        // An in-use image leaves the cache without being disposed, and its caller remains
        // responsible for it.
        if (!inUse(node.Value.Image))
        {
            node.Value.Image.Dispose();
        }
    }
}
