/*
 * Fixed list of four paper labels shown before printer capabilities are known.
 */
namespace EvidenceStamper.Core.Services;

/// <summary>プリンターの機能が分かる前に印刷ダイアログが示す、よく使う用紙サイズ。</summary>
public static class PrinterCapabilityCatalog
{
    public static IReadOnlyList<string> CommonPaperLabels { get; } = ["A4", "A3", "B4", "B5"];
}
