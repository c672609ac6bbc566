using PdfSharp.Pdf;

namespace EvidenceStamper.Core.Services;

/// <summary>
/// PdfSharp 匯入頁面時，會一併匯入該頁所參照的來源文件物件，
/// 例如註解的 /P 所指的來源頁、其他頁面物件或來源的頁樹。
/// 
/// 對合併後的文件做保守清理：
/// * 存活頁上註解的 /P 若未指向輸出頁，改指向該頁本身；
/// * 移除仍參照非輸出頁或來源頁樹的註解，以及頁面上
///   <see cref="KeepAsIsKeys"/> 以外、有此類參照的鍵；
/// * 移除文件目錄中（/Type 與 /Pages 以外）有此類參照的項目。
/// </summary>
internal static class PdfImportedPageSanitizer
{
    private static readonly HashSet<string> KeepAsIsKeys = new(StringComparer.Ordinal)
    {
        "/Type", "/Parent", "/Contents", "/Resources", "/MediaBox", "/CropBox",
        "/BleedBox", "/TrimBox", "/ArtBox", "/Rotate", "/Group", "/UserUnit",
        "/StructParents", "/Tabs"
    };

    public static void Sanitize(PdfDocument document)
    {
        // Reference equality is needed here because the check asks whether this exact page object
        // is in the output, not whether some page is equal to it.
        var outputPages = new HashSet<PdfObject>(ReferenceEqualityComparer.Instance);
        for (var i = 0; i < document.PageCount; i++)
            outputPages.Add(document.Pages[i]);

        // Phase 1: repoint the /P of annotations on surviving pages to the
        // page itself, so that a stale /P pointing at a source page does not
        // get the annotation removed below.
        for (var i = 0; i < document.PageCount; i++)
            RepointAnnotations(document.Pages[i], outputPages);

        // Phase 2: sterilize each surviving page.
        for (var pageIndex = 0; pageIndex < document.PageCount; pageIndex++)
        {
            var page = document.Pages[pageIndex];
            RemoveForeignAnnotations(page, outputPages, document);

            // The keys are copied first, because entries are removed while looping over them.
            foreach (var key in page.Elements.Keys.ToList())
            {
                // /Annots is skipped here because foreign annotations have already been removed
                // one by one; dropping the whole array would lose the good ones.
                if (KeepAsIsKeys.Contains(key) || key == "/Annots")
                    continue;
                if (ReferencesForeignPage(page.Elements[key], outputPages, document))
                    page.Elements.Remove(key);
            }
        }

        SanitizeCatalog(document, outputPages);
    }

    private static void RepointAnnotations(PdfPage page, HashSet<PdfObject> outputPages)
    {
        var annots = page.Elements.GetArray("/Annots");
        // A page that has no indirect reference cannot be pointed at, so its annotations are left
        // for phase 2 to judge.
        if (annots is null || page.Reference is null)
            return;

        for (var i = 0; i < annots.Elements.Count; i++)
        {
            if (annots.Elements.GetDictionary(i) is not { } annot
                || !annot.Elements.ContainsKey("/P"))
            {
                continue;
            }

            var sourcePage = Deref(annot.Elements["/P"]);
            if (sourcePage is null || !outputPages.Contains(sourcePage))
                annot.Elements["/P"] = page.Reference;
        }
    }

    private static void RemoveForeignAnnotations(PdfPage page, HashSet<PdfObject> outputPages,
        PdfDocument document)
    {
        var annots = page.Elements.GetArray("/Annots");
        if (annots is null)
            return;

        // The loop runs backwards so that RemoveAt does not shift entries that are still to be
        // checked.
        for (var i = annots.Elements.Count - 1; i >= 0; i--)
        {
            if (ReferencesForeignPage(annots.Elements[i], outputPages, document))
                annots.Elements.RemoveAt(i);
        }
    }

    private static void SanitizeCatalog(PdfDocument document, HashSet<PdfObject> outputPages)
    {
        // The catalog is the anchor of the rest of the document tree.
        // Any remaining reference to a non-output Page proves that an
        // imported source tree root (/Outlines, /StructTreeRoot,
        // a former /OpenAction page, and so on) would anchor leftovers.
        var catalog = document.Internals.Catalog;
        foreach (var key in catalog.Elements.Keys.ToList())
        {
            // /Pages is the document's own page tree and must stay, even though it reaches every
            // page.
            if (key is "/Type" or "/Pages")
                continue;
            if (ReferencesForeignPage(catalog.Elements[key], outputPages, document))
                catalog.Elements.Remove(key);
        }
    }

    /// <summary>
    /// Structural walk over dictionaries and arrays: a dictionary that is a
    /// non-output Page is the leak evidence, and any Pages node other than
    /// the document's own one means a source page tree survived. Output pages
    /// are not descended into, and each object is visited at most once.
    /// </summary>
    private static bool ReferencesForeignPage(PdfItem? item, HashSet<PdfObject> outputPages,
        PdfDocument document)
    {
        // The seen set stops cycles such as /Parent and /Kids links from looping forever.
        var seen = new HashSet<PdfObject>(ReferenceEqualityComparer.Instance);
        var stack = new Stack<PdfItem?>();
        stack.Push(item);
        while (stack.Count > 0)
        {
            var target = Deref(stack.Pop());
            switch (target)
            {
                case PdfDictionary dict:
                {
                    // Output pages are not entered, so a link to a surviving page never counts as
                    // foreign.
                    if (outputPages.Contains(dict) || !seen.Add(dict))
                        continue;
                    var type = dict.Elements.GetName("/Type");
                    if (type == "/Page")
                        return true;
                    if (type == "/Pages")
                    {
                        if (ReferenceEquals(dict, document.Pages))
                            continue;
                        return true;
                    }
                    foreach (var kvp in dict.Elements)
                        stack.Push(kvp.Value);
                    break;
                }
                case PdfArray array when seen.Add(array):
                    foreach (var element in array.Elements)
                        stack.Push(element);
                    break;
            }
        }
        return false;
    }

    private static PdfObject? Deref(PdfItem? item) => item switch
    {
        PdfSharp.Pdf.Advanced.PdfReference r => r.Value,
        PdfObject o => o,
        _ => null
    };
}
