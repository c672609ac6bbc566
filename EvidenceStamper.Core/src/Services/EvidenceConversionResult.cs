/*
 * Carries the outcome of processing and converting Excel evidence. One record holds extra evidence
 * items with an optional notice. The other holds the PDF parts produced and the counts of hidden
 * and empty sheets, and builds the user-facing notice text from them.
 */
using EvidenceStamper.Core.Services;

namespace EvidenceStamper.Core.Services;

/// <summary>
/// Excel 証拠の処理で追加された証拠と、利用者へ伝える注意文（何もなければ null）。
/// </summary>
public sealed record EvidenceProcessResult(IReadOnlyList<Models.EvidenceItemData> AdditionalItems, string? Notice)
{
    /// <summary>
    /// Shared empty result with no additional items and a null notice.
    /// </summary>
    public static EvidenceProcessResult None { get; } =
        new(Array.Empty<Models.EvidenceItemData>(), null);
}

/// <summary>PDF化の結果1件（例：180-1A.pdf → 1A）。</summary>
public sealed record ConvertedPdfPart(string PdfPath, string? SheetName = null);

/// <summary>
/// Excel 証拠を PDF 化した結果。
///
/// 応答側（Excel 画面・CLI 画面）へ伝えたい補足はここに入れる。
/// 条件分岐のたびに引数を足すと呼び出し元が壊れやすく、CLI 側に取りこぼしも出るため、record にまとめている。
/// </summary>
public sealed record EvidenceConversionResult(
    IReadOnlyList<ConvertedPdfPart> Parts,
    int HiddenSheetCount,
    int EmptySheetCount,
    bool StructureRepaired = false)
{
    /// <summary>応答側へ伝える注意文（何もなければ null）。利用者への補足と CLI メッセージに対応する。</summary>
    public string? Notice
    {
        get
        {
            // Joins up to three segments in a fixed order: the repair note, the split note (added
            // only when there is more than one part), then the skipped-sheet text. For example,
            // two parts and one hidden sheet give the split sentence followed by the hidden-sheet
            // sentence.
            var notice = (StructureRepaired ? "PDFの内部構造を整えてから取り込みました（元のファイルは変更していません）。" : "")
                + (Parts.Count > 1 ? $"シートごとに{Parts.Count}つに分けて取り込みました。" : "")
                + SkippedSheetsNotice;
            // An empty result maps to null, so callers test for absence instead of comparing with
            // an empty string.
            return notice.Length != 0 ? notice : null;
        }
    }

    /// <summary>除外したシートの説明（利用者への補足バナー・品質報告のスキップ欄に出す詳細の正本）。</summary>
    public string? SkippedSheetsNotice
        => DescribeSkippedSheets(HiddenSheetCount, EmptySheetCount);

    /// <summary>件数表記の正本（<see cref="Models.SkippedEvidenceSheet"/>・CLI・実機の品質ヘルパからもここを引く）。</summary>
    internal static string DescribeSkippedSheets(int hiddenSheetCount, int emptySheetCount)
        => (hiddenSheetCount > 0 ? $"非表示のシートが{hiddenSheetCount}枚ありました（取り込んでいません）。" : "")
         + (emptySheetCount > 0 ? $"何も入っていないシートが{emptySheetCount}枚ありました（PDFにできないため飛ばしました）。" : "");
}
