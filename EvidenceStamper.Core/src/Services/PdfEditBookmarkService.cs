/*
 * Keeps a document's bookmark list consistent with its pages, using pure functions that build new
 * lists or documents instead of changing their input. The list is a flattened tree: an entry's
 * subtree is the run of following entries that are strictly deeper than it, and SubtreeEnd,
 * RemoveWithPromotion and ShiftSubtree all rely on this. Most edits end in Normalize or
 * ClampLevels, which enforce the level rule: the first entry is at 0, no entry is more than one
 * level deeper than the one before it, and none goes past MaxLevel. Normalize also orders entries
 * by page position. Rename changes neither level nor order, so it skips that step.
 */
using EvidenceStamper.Core.Models;

namespace EvidenceStamper.Core.Services;

/// <summary>
/// しおり（目次）の決定的な編集。順序・深さの不変条件は
/// <see cref="Normalize"/> に集約し、編集のたびに最後にそこを通す。
/// </summary>
public static class PdfEditBookmarkService
{
    /// <summary>しおりの深さの上限（0 始まり）。</summary>
    public const int MaxLevel = 2;

    /// <summary>表示名が取れない・空のときの名前。</summary>
    public const string UntitledTitle = "（見出しなし）";

    /// <summary>
    /// <paramref name="bookmarks"/> を現在の <paramref name="pages"/> に整合させる。
    /// どのページにも属さない見出しを取り除き（配下は 1 段浅くして残す）、
    /// ページ順に並べ、深さが前の見出しより 2 段以上深くならないよう詰める。
    /// </summary>
    public static IReadOnlyList<PdfEditBookmark> Normalize(
        IReadOnlyList<PdfEditBookmark> bookmarks, IReadOnlyList<PdfEditPage> pages)
    {
        // Empty input is returned as the same instance, without looking at pages.
        if (bookmarks.Count == 0)
        {
            return bookmarks;
        }
        // Maps each page Id to its index; TryAdd keeps the first index when an Id appears twice.
        var position = new Dictionary<Guid, int>(pages.Count);
        for (var i = 0; i < pages.Count; i++)
        {
            position.TryAdd(pages[i].Id, i);
        }
        // Bookmarks on missing pages are removed before sorting, so their children are promoted
        // using the original parent/child structure. After this step every kept PageId is in
        // position, so the lookup in OrderBy cannot throw.
        var kept = RemoveWithPromotion(bookmarks, bookmark => !position.ContainsKey(bookmark.PageId));
        // OrderBy is stable, so bookmarks on the same page keep their relative order. Sorting can
        // put a deep entry after an unrelated shallow one; for example, [page 3 level 0, page 1
        // level 1] sorts to [level 1, level 0], and ClampLevels turns that into [0, 0].
        return ClampLevels(kept.OrderBy(bookmark => position[bookmark.PageId]).ToList());
    }

    /// <summary>
    /// ページの並びを差し替えた文書を作る。<paramref name="replacedPageIds"/>
    /// （差し替え前のページの Id → 差し替え後のページの Id）があれば、
    /// そのページを指すしおりを差し替え後のページへ付け替えてから正規化する。
    /// </summary>
    public static PdfEditDocument WithPages(
        PdfEditDocument document, IReadOnlyList<PdfEditPage> newPages,
        IReadOnlyDictionary<Guid, Guid>? replacedPageIds = null)
    {
        var repointed = document.Bookmarks;
        // Repointing must happen before Normalize. Otherwise, when an old Id is absent from
        // newPages, Normalize would drop the bookmarks that point to it.
        if (replacedPageIds is { Count: > 0 })
        {
            repointed = repointed
                .Select(b => replacedPageIds.TryGetValue(b.PageId, out var next)
                    ? b with { PageId = next } : b)
                .ToList();
        }
        return document with { Pages = newPages, Bookmarks = Normalize(repointed, newPages) };
    }

    /// <summary>
    /// 指定したページへ深さ 0 の見出しを追加する。空白を除いて 1 文字以上あり、
    /// ページが文書にあるときだけ追加し、その見出しの Id を <paramref name="addedId"/> で返す。
    /// </summary>
    public static PdfEditDocument Add(PdfEditDocument document, Guid pageId, string title, out Guid? addedId)
    {
        addedId = null;
        var text = title.Trim();
        // A title that is empty after trimming, or a page that is not in the document, leaves the
        // document unchanged and addedId null.
        if (text.Length == 0 || document.Pages.All(p => p.Id != pageId))
        {
            return document;
        }
        // The new entry is appended at level 0 and then moved into page order by Normalize.
        var bookmark = new PdfEditBookmark { Title = text, PageId = pageId, Level = 0 };
        addedId = bookmark.Id;
        return document with
        {
            Bookmarks = Normalize([.. document.Bookmarks, bookmark], document.Pages),
        };
    }

    /// <summary>見出しの名前を変える。空にはできない。</summary>
    public static PdfEditDocument Rename(PdfEditDocument document, Guid bookmarkId, string title)
    {
        var text = title.Trim();
        if (text.Length == 0)
        {
            return document;
        }
        // An unknown Id, or a title that is already the same, returns the same document instance.
        var index = IndexOf(document.Bookmarks, bookmarkId);
        if (index < 0 || document.Bookmarks[index].Title == text)
        {
            return document;
        }
        var updated = document.Bookmarks.ToList();
        updated[index] = updated[index] with { Title = text };
        return document with { Bookmarks = updated };
    }

    /// <summary>
    /// しおりを消す。見出しだけを消し、その配下は並びを保って 1 段浅くする。
    /// </summary>
    public static PdfEditDocument Remove(PdfEditDocument document, Guid bookmarkId)
    {
        if (IndexOf(document.Bookmarks, bookmarkId) < 0)
        {
            return document;
        }
        // Removal promotes the removed entry's descendants, and ClampLevels then enforces the
        // level rule again.
        var kept = RemoveWithPromotion(document.Bookmarks, bookmark => bookmark.Id == bookmarkId);
        return document with { Bookmarks = ClampLevels(kept) };
    }

    /// <summary>
    /// その見出しを 1 段深くできるか（直前の見出しより深いならできない。配下も
    /// 一緒に 1 段深くなるため、配下が <see cref="MaxLevel"/> を超えるならできない）。
    /// 見出しが見つからない・先頭の見出しなら不可。
    /// </summary>
    public static bool CanIndent(IReadOnlyList<PdfEditBookmark> bookmarks, Guid bookmarkId)
    {
        var index = IndexOf(bookmarks, bookmarkId);
        // index <= 0 covers both a missing Id (-1) and the first entry (0).
        if (index <= 0)
        {
            return false;
        }
        // Requiring a level no deeper than the previous entry means the indented entry ends at
        // most one level deeper than its predecessor. For example, if the previous level is 1,
        // this entry is 1 and its deepest descendant is 2, then 2 + 1 > MaxLevel and the indent is
        // refused.
        return bookmarks[index].Level <= bookmarks[index - 1].Level
            && SubtreeDeepest(bookmarks, index) + 1 <= MaxLevel;
    }

    /// <summary>その見出しを 1 段浅くできるか（深さ 0 なら不可）。</summary>
    public static bool CanOutdent(IReadOnlyList<PdfEditBookmark> bookmarks, Guid bookmarkId)
    {
        var index = IndexOf(bookmarks, bookmarkId);
        return index >= 0 && bookmarks[index].Level > 0;
    }

    /// <summary>見出しと配下を 1 段深くする。</summary>
    public static PdfEditDocument Indent(PdfEditDocument document, Guid bookmarkId)
        => CanIndent(document.Bookmarks, bookmarkId)
            ? ShiftSubtree(document, bookmarkId, +1) : document;

    /// <summary>見出しと配下を 1 段浅くする。</summary>
    public static PdfEditDocument Outdent(PdfEditDocument document, Guid bookmarkId)
        => CanOutdent(document.Bookmarks, bookmarkId)
            ? ShiftSubtree(document, bookmarkId, -1) : document;

    /// <summary>
    /// 統合した文書のしおり。ページのある各文書について、文書名（無名なら
    /// <see cref="UntitledTitle"/>）の見出しを先頭ページへ置き、その文書のしおりを
    /// 1 段深くして続ける。最後に統合後のページで正規化する。
    /// </summary>
    public static IReadOnlyList<PdfEditBookmark> ForMerge(
        IReadOnlyList<PdfEditDocument> documents, IReadOnlyList<PdfEditPage> mergedPages)
    {
        var result = new List<PdfEditBookmark>();
        foreach (var document in documents)
        {
            if (document.Pages.Count == 0)
            {
                continue;
            }
            result.Add(new PdfEditBookmark
            {
                Title = string.IsNullOrWhiteSpace(document.DisplayName)
                    ? UntitledTitle : document.DisplayName.Trim(),
                PageId = document.Pages[0].Id,
                Level = 0,
            });
            // Each document is normalized against its own pages first, so no level exceeds
            // MaxLevel. Math.Min then keeps entries already at MaxLevel there under the new title
            // heading: level 2 becomes min(3, 2) = 2.
            foreach (var bookmark in Normalize(document.Bookmarks, document.Pages))
            {
                result.Add(bookmark with { Level = Math.Min(bookmark.Level + 1, MaxLevel) });
            }
        }
        // This drops bookmarks whose page is not in mergedPages and orders the rest by merged page
        // position.
        return Normalize(result, mergedPages);
    }

    /// <summary>
    /// PDF のアウトラインをしおりへ取り込む。ページ指定は原本のページ番号から
    /// 編集中のページへ対応付け、深さは [0, MaxLevel] に収める。対応するページの
    /// ない見出しは正規化で取り除かれる。
    /// </summary>
    public static IReadOnlyList<PdfEditBookmark> FromOutline(
        IReadOnlyList<PdfOutlineEntry> entries, IReadOnlyList<PdfEditPage> pages)
    {
        var bySourceIndex = new Dictionary<int, Guid>();
        foreach (var page in pages)
        {
            // When several pages share a SourcePageIndex, the first page wins.
            bySourceIndex.TryAdd(page.SourcePageIndex, page.Id);
        }
        var bookmarks = entries.Select(e => new PdfEditBookmark
        {
            Title = string.IsNullOrWhiteSpace(e.Title) ? UntitledTitle : e.Title.Trim(),
            PageId = e.PageIndex is { } index && bySourceIndex.TryGetValue(index, out var id)
                ? id : Guid.Empty,
            Level = Math.Clamp(e.Level, 0, MaxLevel),
        }).ToList();
        return Normalize(bookmarks, pages);
    }

    /// <summary>
    /// PDF へ書くアウトラインの並びに直す。正規化したしおりについて、ページ指定を
    /// 編集中の順に対する 0 始まりの番号にする。
    /// </summary>
    public static IReadOnlyList<PdfOutlineEntry> ToOutline(
        IReadOnlyList<PdfEditBookmark> bookmarks, IReadOnlyList<PdfEditPage> pages)
    {
        var position = new Dictionary<Guid, int>(pages.Count);
        for (var i = 0; i < pages.Count; i++)
        {
            position.TryAdd(pages[i].Id, i);
        }
        // Normalize guarantees every remaining PageId is in pages, so position[...] cannot throw.
        // The index is the page's place in the editing order, not its SourcePageIndex.
        return Normalize(bookmarks, pages).Select(
            b => new PdfOutlineEntry(b.Title, b.Level, position[b.PageId])).ToList();
    }

    private static int IndexOf(IReadOnlyList<PdfEditBookmark> bookmarks, Guid id)
    {
        for (var i = 0; i < bookmarks.Count; i++)
        {
            if (bookmarks[i].Id == id)
            {
                return i;
            }
        }
        return -1;
    }

    /// <summary>
    /// Returns the exclusive end of the subtree. For levels [0, 1, 2, 1, 0] and index 1, it returns
    /// 3, so the subtree is entries 1..2.
    /// </summary>
    private static int SubtreeEnd(IReadOnlyList<PdfEditBookmark> bookmarks, int index)
    {
        var end = index + 1;
        while (end < bookmarks.Count && bookmarks[end].Level > bookmarks[index].Level)
        {
            end++;
        }
        return end;
    }

    private static int SubtreeDeepest(IReadOnlyList<PdfEditBookmark> bookmarks, int index)
    {
        var deepest = bookmarks[index].Level;
        for (var i = index + 1; i < SubtreeEnd(bookmarks, index); i++)
        {
            deepest = Math.Max(deepest, bookmarks[i].Level);
        }
        return deepest;
    }

    /// <summary>
    /// Callers run this only after CanIndent or CanOutdent succeeds, so start is never -1. The
    /// per-entry clamp and the final ClampLevels keep the levels within the rule.
    /// </summary>
    private static PdfEditDocument ShiftSubtree(PdfEditDocument document, Guid bookmarkId, int delta)
    {
        var list = document.Bookmarks.ToList();
        var start = IndexOf(list, bookmarkId);
        var end = SubtreeEnd(list, start);
        for (var i = start; i < end; i++)
        {
            list[i] = list[i] with { Level = Math.Clamp(list[i].Level + delta, 0, MaxLevel) };
        }
        return document with { Bookmarks = ClampLevels(list) };
    }

    /// <summary>
    /// <paramref name="remove"/> が真の見出しを取り除き、残る見出しは、取り除いた
    /// 祖先の数だけ浅くする（並びと配下のまとまりは保つ）。
    /// </summary>
    private static List<PdfEditBookmark> RemoveWithPromotion(
        IReadOnlyList<PdfEditBookmark> bookmarks, Func<PdfEditBookmark, bool> remove)
    {
        // For levels A0 (removed), B1, C2, D1, the result is B0, C1, D0. Each of these entries has
        // one removed ancestor, A, so each moves up one level.
        var kept = new List<PdfEditBookmark>(bookmarks.Count);
        // (元の深さ, 取り除いたか)——いま見ている行の祖先に当たる行の列。
        var chain = new List<(int Level, bool Removed)>();
        foreach (var bookmark in bookmarks)
        {
            // Pops entries that are not shallower than the current one, so chain keeps only the
            // current entry's ancestors.
            while (chain.Count > 0 && chain[^1].Level >= bookmark.Level)
            {
                chain.RemoveAt(chain.Count - 1);
            }
            // 取り除いた祖先の数だけ浅くする。
            var gap = chain.Count(c => c.Removed);
            var isRemoved = remove(bookmark);
            chain.Add((bookmark.Level, isRemoved));
            if (!isRemoved)
            {
                kept.Add(gap == 0 ? bookmark : bookmark with { Level = Math.Max(0, bookmark.Level - gap) });
            }
        }
        return kept;
    }

    /// <summary>
    /// 深さを [0, MaxLevel] に収め、前の見出しより 2 段以上深くならないよう詰める
    /// （先頭は深さ 0 になる）。
    /// </summary>
    private static IReadOnlyList<PdfEditBookmark> ClampLevels(IReadOnlyList<PdfEditBookmark> bookmarks)
    {
        var result = new List<PdfEditBookmark>(bookmarks.Count);
        // Starting at -1 caps the first entry at level 0. For example, [1, 2, 2] becomes [0, 1,
        // 2]. Entries whose level is already valid are kept as the same instances.
        var previousLevel = -1;
        foreach (var bookmark in bookmarks)
        {
            var level = Math.Clamp(bookmark.Level, 0, Math.Min(previousLevel + 1, MaxLevel));
            result.Add(level == bookmark.Level ? bookmark : bookmark with { Level = level });
            previousLevel = level;
        }
        return result;
    }
}
