namespace EvidenceStamper.Core.Services;

/// <summary>Excel取込で作る、シート単位の中間PDF1つ。</summary>
public sealed record ExcelSheetPdf(string SheetName, string PdfPath);
