/*
 * Removes identifying metadata from a PDF and checks that none is left. Strip opens the file for
 * modification, runs StripDocument, saves over the same path, and only after the document is
 * closed hands the file to PdfXmpRemover. StripDocument clears the document info, prunes the
 * catalog, cleans page entries and annotations, drops every /Metadata link, and then calls
 * PdfImportedPageSanitizer. The internal Check methods add messages to a caller's list, so
 * VerifyNoMetadata and the encryption verifier can share them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using PdfSharp.Pdf;
using PdfSharp.Pdf.Advanced;
using PdfSharp.Pdf.IO;

namespace EvidenceStamper.Core.Services;

public static class PdfMetadataStripper
{
    public static void Strip(string pdfPath)
    {
        using (var pdf = PdfReader.Open(pdfPath, PdfDocumentOpenMode.Modify))
        {
            StripDocument(pdf);
            // Saving back to pdfPath overwrites the input, so a failure partway through the strip
            // steps leaves the file untouched.
            pdf.Save(pdfPath);
        }

        // This runs after the using block, so the document has been saved and released before the
        // file is touched again.
        PdfXmpRemover.RemoveFromFile(pdfPath);
    }

    internal static void StripDocument(PdfDocument pdf)
    {
        StripDocumentInfo(pdf);
        StripCatalog(pdf);
        StripPages(pdf);
        StripEmbeddedMetadata(pdf);
        PdfImportedPageSanitizer.Sanitize(pdf);
    }

    private static void StripEmbeddedMetadata(PdfDocument pdf)
    {
        // Walks the whole object table rather than following references, so /Metadata is removed
        // from any dictionary, such as pages or images, even if it can't be reached from the
        // catalog.
        foreach (var item in pdf.Internals.GetAllObjects())
        {
            if (item is PdfDictionary dict)
                dict.Elements.Remove("/Metadata");
        }
    }

    /// <summary>
    /// The structural check starts from the catalog's own /Metadata key and stops at the first hit,
    /// so at most one message is added however many objects carry metadata.
    /// </summary>
    internal static void CheckNoMetadata(PdfDocument document, List<string> problems)
    {
        bool present = document.Internals.Catalog.Elements.ContainsKey("/Metadata");

        foreach (var item in document.Internals.GetAllObjects())
        {
            // This check at the top of the loop also ends the scan on the pass after the /Type or
            // /Subtype test below has set present.
            if (present) break;
            if (item is not PdfDictionary dict) continue;
            if (dict.Elements.ContainsKey("/Metadata"))
            {
                present = true;
                break;
            }

            var type = dict.Elements.GetName("/Type");
            var subtype = dict.Elements.GetName("/Subtype");
            // Catches metadata streams that are left in the object table with no /Metadata key
            // pointing at them.
            if (type == "/Metadata" || subtype == "/XML")
                present = true;
        }

        if (present)
            problems.Add("出力に、XMPメタデータ（作成した道具・日時等の情報）が残っています。");
    }

    internal static void CheckNoDocumentInfo(PdfDocument document, List<string> problems)
    {
        if (document.Info.Elements.Count > 0)
            problems.Add("出力に、文書情報（作成者・日付・作成した道具の名前等）が残っています。");
    }

    internal static void CheckNoToolNameComment(byte[] bytes, List<string> problems)
    {
        // Latin1 maps each byte to exactly one char, so binary data decodes without errors. The
        // regex matches any line starting with % that contains "pdf", optional whitespace and
        // "sharp" in any case, e.g. "%Created by PDFsharp".
        if (ToolNameComment.IsMatch(Encoding.Latin1.GetString(bytes)))
            problems.Add("出力のファイルの中に、作成した道具の名前（コメント行）が残っています。");
    }

    public static IReadOnlyList<string> VerifyNoMetadata(string pdfPath)
    {
        var problems = new List<string>();
        try
        {
            var bytes = File.ReadAllBytes(pdfPath);
            bool xmpFound;
            string rawText;

            using (var pdf = PdfReader.Open(new MemoryStream(bytes, writable: false), PdfDocumentOpenMode.ReadOnly))
            {
                CheckNoMetadata(pdf, problems);
                // problems is empty before CheckNoMetadata, so a non-zero count here means exactly
                // that the structural XMP check failed.
                xmpFound = problems.Count > 0;
                CheckNoDocumentInfo(pdf, problems);
            }

            // 念のため、生のテキストでも XMP の断片を探す。
            rawText = Encoding.Latin1.GetString(bytes);
            // The raw-text scan runs only when the structural check passed, so one XMP problem
            // never produces two messages.
            if (!xmpFound)
            {
                if (rawText.Contains("<?xpacket", StringComparison.Ordinal) ||
                    rawText.Contains("xmpmeta", StringComparison.Ordinal))
                    problems.Add("出力のファイルの中に、XMPメタデータ（作成した道具・日時等の情報）の断片が残っています。");
            }

            // 出力全体のテキストを読んで、ツールの名前のコメント行が残っていないか確かめる。
            CheckNoToolNameComment(bytes, problems);
        }
        catch (Exception ex)
        {
            // Read or parse failures become an entry in the list instead of an exception, so
            // callers always get a list back.
            problems.Add($"出力PDFを、XMPメタデータが無いことの検証のために読み直せませんでした（{ex.Message}）。");
        }
        return problems;
    }

    private static void StripDocumentInfo(PdfDocument pdf)
    {
        var info = pdf.Info;
        if (info == null) return;

        // The keys are copied with ToList first because removing entries while enumerating the
        // live key collection would modify it mid-loop.
        foreach (var key in info.Elements.Keys.ToList())
            info.Elements.Remove(key);
    }

    private static void StripCatalog(PdfDocument pdf)
    {
        var catalog = pdf.Internals.Catalog;
        if (catalog == null) return;

        catalog.Elements.Remove("/Metadata");
        catalog.Elements.Remove("/PieceInfo");
        catalog.Elements.Remove("/OpenAction");
        catalog.Elements.Remove("/AA");

        // Only the /EmbeddedFiles and /JavaScript name trees are dropped; any other /Names entries
        // stay.
        if (catalog.Elements.ContainsKey("/Names"))
        {
            var names = catalog.Elements.GetDictionary("/Names");
            if (names != null)
            {
                names.Elements.Remove("/EmbeddedFiles");
                names.Elements.Remove("/JavaScript");
            }
        }
    }

    /// <summary>
    /// Annotations with these subtypes are deleted outright; the set ignores case.
    /// </summary>
    private static readonly HashSet<string> AttachmentLikeSubtypes = new(StringComparer.OrdinalIgnoreCase)
    {
        "/FileAttachment", "/Sound", "/Movie", "/RichMedia"
    };

    private static void StripPages(PdfDocument pdf)
    {
        foreach (var page in pdf.Pages)
        {
            if (page == null) continue;

            page.Elements.Remove("/PieceInfo");
            page.Elements.Remove("/LastModified");

            if (!page.Elements.ContainsKey("/Annots")) continue;
            var annots = page.Elements.GetArray("/Annots");
            if (annots == null) continue;

            // The loop runs backwards so RemoveAt never shifts an entry not yet visited. For
            // [Link, FileAttachment, Text], i=2 keeps Text, i=1 removes FileAttachment, and i=0
            // keeps Link.
            for (int i = annots.Elements.Count - 1; i >= 0; i--)
            {
                var annot = annots.Elements.GetDictionary(i);
                if (annot == null) continue;

                var subtype = annot.Elements.GetName("/Subtype");
                if (!string.IsNullOrEmpty(subtype) && AttachmentLikeSubtypes.Contains(subtype))
                {
                    annots.Elements.RemoveAt(i);
                }
                else
                {
                    // Annotations that are kept lose their /T and /M entries.
                    annot.Elements.Remove("/T");
                    annot.Elements.Remove("/M");
                }
            }
        }
    }

    private static readonly Regex ToolNameComment = new(@"(?im)^%[^\r\n]*pdf\s*sharp", RegexOptions.CultureInvariant);
}
