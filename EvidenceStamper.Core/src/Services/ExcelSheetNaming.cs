/*
 * Builds a name from the book name, an underscore and the sheet name after
 * PdfEditOutputNaming.ToFileStem.
 */
namespace EvidenceStamper.Core.Services;

public static class ExcelSheetNaming
{
    /// <summary>ブック名とシート名を結合する（「ブック名_シート名」）。</summary>
    public static string Combine(string bookName, string sheetName)
        => bookName + "_" + PdfEditOutputNaming.ToFileStem(sheetName);
}
