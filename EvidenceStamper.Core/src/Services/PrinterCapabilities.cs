namespace EvidenceStamper.Core.Services;

/// <summary>
/// 選択中プリンターの用紙サイズ一覧・既定値・両面対応・カラー対応の事前検査結果。
/// </summary>
public sealed record PrinterCapabilities(
    IReadOnlyList<string> PaperSizes,
    string? DefaultPaperSize,
    bool CanDuplex,
    bool SupportsColor)
{
    /// <summary>検出できなかった場合の値（全項目を検出不能として扱う）。</summary>
    public static PrinterCapabilities Unknown { get; } = new(Array.Empty<string>(), null, false, false);
}
