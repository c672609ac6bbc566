/*
 * Concatenates every page of each input file, in the order given, into one new document, sanitizes
 * the combined result, and saves it to the output path.
 */
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;

namespace EvidenceStamper.Core.Services;

/// <summary>
/// 依輸入順序將多個 PDF 逐頁合併為單一 PDF。
/// 每個來源以 PdfDocumentOpenMode.Import 開啟，合併後以
/// <see cref="PdfImportedPageSanitizer"/> 清理匯入時帶入的殘留物件。
/// </summary>
public static class PdfMergeService
{
    public static void Merge(IEnumerable<string> inputPdfPaths, string outputPdfPath)
    {
        using var output = new PdfDocument();
        foreach (var input in inputPdfPaths)
        {
            using var source = PdfReader.Open(input, PdfDocumentOpenMode.Import);
            for (var i = 0; i < source.PageCount; i++)
                output.AddPage(source.Pages[i]);
        }
        // Runs only after all pages are added, because the sanitizer treats the final page set as
        // the output pages.
        PdfImportedPageSanitizer.Sanitize(output);
        output.Save(outputPdfPath);
    }
}
