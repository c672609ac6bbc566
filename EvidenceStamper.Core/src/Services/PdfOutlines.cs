/*
 * Writes, reads and checks PDF bookmarks, handled as a flat list of title, depth and zero-based
 * page entries in top-down tree order. Write rebuilds the tree from the depths, using a list of
 * the collections that are currently open at each depth. Read walks the tree recursively and maps
 * each destination back to a page index by object identity. Verify reopens a saved file and
 * compares what Read returns with the expected list entry by entry. It reports differences as
 * messages instead of throwing, so Read's order must match the order Write adds entries in.
 */
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;

namespace EvidenceStamper.Core.Services;

/// <summary>
/// PDF のしおり（アウトライン）の書き込み・読み取り・検算。しおりは（見出し、深さ、0 始まりのページ）の並び。
/// </summary>
public static class PdfOutlines
{
    /// <summary>ファイルのしおりを <paramref name="entries"/> に置き換えて保存する。</summary>
    public static void Write(string pdfPath, IReadOnlyList<PdfOutlineEntry> entries)
    {
        using var document = PdfReader.Open(pdfPath, PdfDocumentOpenMode.Modify);
        // Existing bookmarks are cleared so the list replaces them instead of being appended to
        // them.
        document.Outlines.Clear();
        // parents[L] holds the children of the latest entry at level L - 1; parents[0] is the root.
        var parents = new List<PdfOutlineCollection> { document.Outlines };
        foreach (var entry in entries)
        {
            // A depth more than one below the previous entry is clamped onto the latest possible
            // parent; for example, depths 0 then 2 put the second entry at depth 1. A negative
            // depth lands at the root.
            var level = Math.Clamp(entry.Level, 0, parents.Count - 1);
            var page = entry.PageIndex is { } index ? document.Pages[index] : null;
            var outline = parents[level].Add(entry.Title, page!);
            // Deeper parents are dropped before this entry's children become the next level. For
            // example, after A(0) and B(1), a following C(0) goes to the root, and the list
            // becomes [root, C's children].
            parents.RemoveRange(level + 1, parents.Count - level - 1);
            parents.Add(outline.Outlines);
        }
        // The document was opened in Modify mode, so it is saved over the same path.
        document.Save(pdfPath);
    }

    /// <summary>ファイルのしおりを読む。</summary>
    public static IReadOnlyList<PdfOutlineEntry> Read(string pdfPath)
    {
        using var document = PdfReader.Open(pdfPath, PdfDocumentOpenMode.Import);
        return Read(document);
    }

    /// <summary>文書のしおりを、木を上からたどった順に読む。指すページが文書に無い見出しはページ null。</summary>
    public static IReadOnlyList<PdfOutlineEntry> Read(PdfDocument document)
    {
        var entries = new List<PdfOutlineEntry>();
        // Reading Outlines on a document without them would add an empty tree, so it is skipped.
        if (document.Internals.Catalog.Elements.ContainsKey("/Outlines"))
            Collect(document, document.Outlines, 0, entries);
        return entries;
    }

    private static void Collect(PdfDocument document, PdfOutlineCollection outlines, int level, List<PdfOutlineEntry> entries)
    {
        foreach (var outline in outlines)
        {
            int? pageIndex = null;
            // The search is linear and compares by reference; a destination that is not one of
            // this document's pages leaves the index null.
            for (var i = 0; i < document.PageCount; i++)
            {
                if (ReferenceEquals(document.Pages[i], outline.DestinationPage))
                {
                    pageIndex = i;
                    break;
                }
            }
            entries.Add(new PdfOutlineEntry(outline.Title, level, pageIndex));
            // Children are read right after their parent, at one level deeper, which gives the
            // same order that Write consumes.
            Collect(document, outline.Outlines, level + 1, entries);
        }
    }

    /// <summary>ファイルのしおりが <paramref name="expected"/> どおりかを確かめ、食い違いを返す。</summary>
    public static IReadOnlyList<string> Verify(string pdfPath, IReadOnlyList<PdfOutlineEntry> expected)
    {
        var problems = new List<string>();
        try
        {
            using var document = PdfReader.Open(pdfPath, PdfDocumentOpenMode.Import);
            Check(document, expected, problems);
        }
        catch (Exception ex)
        {
            problems.Add("出力PDFを、しおりの検証のために読み直せませんでした（" + ex.Message + "）。");
        }
        return problems;
    }

    internal static void Check(PdfDocument document, IReadOnlyList<PdfOutlineEntry> expected, List<string> problems)
    {
        var actual = Read(document);
        // When the counts differ the indexes no longer line up, so no per-entry comparison is
        // made.
        if (actual.Count != expected.Count)
        {
            problems.Add($"しおりの数（{actual.Count}件）が、付けるはずの数（{expected.Count}件）と一致しません。");
            return;
        }
        for (var i = 0; i < expected.Count; i++)
        {
            // The comparison covers the whole entry, but the message names only the titles, even
            // when just the depth or the page differs.
            if (actual[i] != expected[i])
                problems.Add($"{i + 1}番目のしおり「{actual[i].Title}」が、付けるはずのしおり「{expected[i].Title}」（深さ・ページを含めて）と一致しません。");
        }
    }
}
