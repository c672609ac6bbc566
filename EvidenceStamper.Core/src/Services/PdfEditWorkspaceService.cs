/*
 * Pure operations on drafts of PDF edit documents: splitting, copying a trimmed page into a new
 * document, merging, renaming and swapping settings. Each builds new records or a new list from
 * its arguments and leaves the inputs untouched. Split and trim share NumberedName, so generated
 * names avoid existing ones regardless of case. Trim places its new document after the source and
 * the run of numbered siblings that follows it. Bookmarks are rebuilt through
 * PdfEditBookmarkService for the page list each result ends up with.
 */
using EvidenceStamper.Core.Models;

namespace EvidenceStamper.Core.Services;

/// <summary>
/// PDF 編集の下書きに対する作業（分割・別保存・結合・名前変更・設定の差し替え）。
/// いずれも引数から新しい文書を返す純粋操作で、WPF に依存しない。
/// </summary>
public static class PdfEditWorkspaceService
{
    /// <summary>
    /// 同一文書を境界で 2 つに分割する。前半は同じ Id・表示名・番号付け設定・
    /// 圧縮設定を保ち、しおりをそのページに合わせて引き継ぐ。後半は <paramref name="existingNames"/> と重複しない
    /// 番号付きの表示名と新しい Id を持ち、番号付け設定・圧縮設定は元の文書から引き継ぐ。
    /// </summary>
    /// <exception cref="ArgumentException">
    /// 境界条件違反（<see cref="PdfEditDocumentService.Split"/>）、しおりの整合性違反
    /// （<see cref="PdfEditBookmarkService"/>）。
    /// </exception>
    public static (PdfEditDocument Before, PdfEditDocument After) SplitDocument(
        PdfEditDocument document, int splitBeforeIndex, IReadOnlyCollection<string>? existingNames = null)
    {
        // The leading half goes through WithPages, so it derives from the source record; the
        // trailing half is built fresh, so only the properties listed below carry over from the
        // source.
        var (before, after) = PdfEditDocumentService.Split(document.Pages, splitBeforeIndex);
        var leading = PdfEditBookmarkService.WithPages(document, before);
        var trailing = new PdfEditDocument
        {
            DisplayName = NumberedName(document.DisplayName, existingNames ?? [], firstNumber: 2),
            Pages = after,
            PageNumbers = document.PageNumbers,
            Compression = document.Compression,
            Bookmarks = PdfEditBookmarkService.Normalize(document.Bookmarks, after)
        };
        return (leading, trailing);
    }

    /// <summary>
    /// "表示名_N" を、<paramref name="existingNames"/> と元の表示名のどちらとも重複しない最小の N
    /// （<paramref name="firstNumber"/> 以上）から採番する（大文字小文字を区別しない。分割と別保存で使う）。
    /// </summary>
    private static string NumberedName(string baseName, IEnumerable<string> existingNames, int firstNumber)
    {
        var used = new HashSet<string>(existingNames, StringComparer.OrdinalIgnoreCase) { baseName };
        var number = firstNumber;
        while (used.Contains($"{baseName}_{number}")) number++;
        return $"{baseName}_{number}";
    }

    /// <summary>
    /// 現在ページ指定を別保存。<paramref name="workspace"/> の文書のうち
    /// <paramref name="documentId"/>（切り取りを行ったページの所属文書）と一致するものを選び、
    /// その 1 ページだけからなる新しい文書を、切り取り元の文書と、その直後に続く
    /// "&lt;元の表示名&gt;_数字" の文書群の後ろに追加して返す。
    /// 表示名は "&lt;元の表示名&gt;_N"（1 から採番）。下書きなので元には保存しない。
    /// 文書・ページが見つからないとき、または指定が作れないとき <c>null</c>（<see cref="PdfEditDocumentService.TrimPage"/> による）。
    /// </summary>
    public static TrimResult? TrimToNewDocument(IReadOnlyList<PdfEditDocument> workspace,
        Guid documentId, Guid pageId, PdfRedactionGeometry.NormalizedRect displayRect)
    {
        int docIndex = -1;
        for (int i = 0; i < workspace.Count; i++)
        {
            if (workspace[i].Id == documentId) { docIndex = i; break; }
        }
        // An unknown document Id returns null here; a missing page or a null from TrimPage below
        // does the same, and in none of these cases is the list copied.
        if (docIndex < 0) return null;
        var document = workspace[docIndex];
        var page = document.Pages.FirstOrDefault(p => p.Id == pageId);
        var trimmed = page is null ? null : PdfEditDocumentService.TrimPage(page, displayRect);
        if (trimmed is null) return null;
        var created = new PdfEditDocument
        {
            DisplayName = NumberedName(document.DisplayName, workspace.Select(d => d.DisplayName), firstNumber: 1),
            Pages = [trimmed]
        };
        int insertAt = docIndex + 1;
        while (insertAt < workspace.Count && IsNumberedFrom(workspace[insertAt].DisplayName, document.DisplayName)) insertAt++;
        // Copies the list so the caller's workspace is not modified.
        var next = workspace.ToList();
        next.Insert(insertAt, created);
        return new TrimResult(next, created);
    }

    /// <summary>
    /// True only when at least one character follows "base_" and all of those characters are ASCII
    /// digits: "A_12" matches, but "A_" and "A_1x" do not.
    /// </summary>
    private static bool IsNumberedFrom(string name, string baseName) =>
        name.Length > baseName.Length + 1
        && name.StartsWith(baseName + "_", StringComparison.OrdinalIgnoreCase)
        && name.AsSpan(baseName.Length + 1).IndexOfAnyExceptInRange('0', '9') < 0;

    /// <param name="Workspace">新しい文書を挿入した後の文書のリスト。</param>
    /// <param name="Created">別保存で新しく追加された文書。</param>
    public sealed record TrimResult(IReadOnlyList<PdfEditDocument> Workspace, PdfEditDocument Created);

    /// <summary>表示名を差し替えた新しい文書を返す（一覧での Enter などから）。</summary>
    public static PdfEditDocument Rename(PdfEditDocument document, string name) =>
        document with { DisplayName = name };

    /// <summary>番号付けの設定を差し替えた新しい文書を返す（右パネルの設定操作から）。</summary>
    public static PdfEditDocument SetPageNumbers(PdfEditDocument document, PdfPageNumberSettings settings) =>
        document with { PageNumbers = settings };

    /// <summary>圧縮の設定を差し替えた新しい文書を返す（右パネルの圧縮行から）。</summary>
    public static PdfEditDocument SetCompression(PdfEditDocument document, PdfCompressionSettings compression) =>
        document with { Compression = compression };

    /// <summary>
    /// 複数の文書を結合する。先頭文書の表示名を結合名とする（2 つ以上で、
    /// 末尾が「等」でなければ「等」を付け足す）。番号付けの設定は最初に設定のある文書のものを、
    /// 圧縮の設定は最初に有効な文書のものを採り、どれも無効なら圧縮なしとする。
    /// ページ順は先頭から、引数の順。
    /// </summary>
    public static PdfEditDocument MergeDocuments(IReadOnlyList<PdfEditDocument> documents)
    {
        if (documents.Count == 0) throw new ArgumentException("結合する文書がありません。", nameof(documents));
        var pages = new List<PdfEditPage>();
        foreach (var document in documents) pages.AddRange(document.Pages);
        var first = documents[0].DisplayName;
        // For ["Contract", "Memo"] the name becomes "Contract等"; a single document, or a first
        // name that already ends in 等, keeps its name.
        var name = documents.Count > 1 && !first.EndsWith('等') ? first + "等" : first;
        // Stays null when no document has page-number settings.
        var pageNumbers = documents.Select(d => d.PageNumbers).FirstOrDefault(s => s is not null);
        var compression = documents.Select(d => d.Compression).FirstOrDefault(c => c.Enabled)
            ?? PdfCompressionSettings.Off;
        return new PdfEditDocument
        {
            DisplayName = name,
            Pages = pages,
            PageNumbers = pageNumbers,
            Compression = compression,
            Bookmarks = PdfEditBookmarkService.ForMerge(documents, pages)
        };
    }
}
