namespace EvidenceStamper.Core.Services;

/// <summary>Excel取込1回の変換結果。PDF のあるシートを <see cref="Sheets"/> に持ち、
/// 非表示シートと中身の無いシートはそれぞれ件数だけを持つ。</summary>
public sealed record ExcelSheetConversionResult(
    IReadOnlyList<ExcelSheetPdf> Sheets,
    int HiddenSheetCount,
    int EmptySheetCount);
