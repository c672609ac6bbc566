/*
 * Holds the shared numbering and stamp choices. The symbol is picked from a fixed list whose last
 * entry switches to a typed value, and EffectiveSymbol resolves which of the two applies.
 */
namespace EvidenceStamper.Core.Models;

/// <summary>
/// 番号付けとスタンプの共通設定（符号・開始番号・副符号・表記の形式・スタンプ色）。
/// 採番し直すときに各証拠へ写す。
/// </summary>
public sealed class NumberingSettingsData
{
    /// <summary>符号の選択肢で、自由に入力する項目。</summary>
    private const string CustomSymbolOption = "その他";

    /// <summary>符号の選択肢。</summary>
    public static IReadOnlyList<string> AvailableSymbols { get; } = ["甲", "乙", "丙", "丁", CustomSymbolOption];

    public string SelectedSymbol { get; set; } = "甲";

    public string CustomSymbolValue { get; set; } = string.Empty;

    /// <summary>
    /// Compares against the custom option's text, so any other SelectedSymbol is used as it is by
    /// EffectiveSymbol.
    /// </summary>
    public bool IsCustomSymbolSelected => SelectedSymbol == CustomSymbolOption;

    /// <summary>実際に使う符号（「その他」なら入力した符号）。</summary>
    public string EffectiveSymbol => IsCustomSymbolSelected ? CustomSymbolValue.Trim() : SelectedSymbol;

    public int StartNumber { get; set; } = 1;

    public bool NumberingEnabled { get; set; } = true;

    public bool SubSymbolEnabled { get; set; }

    public string SubSymbolValue { get; set; } = "A";

    public bool UseSimpleStampFormat { get; set; }

    public StampColor SelectedStampColor { get; set; } = StampColor.Red;
}
