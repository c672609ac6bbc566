/*
 * Builds output PDF file names from an evidence item. FormatSingle joins a prefix to the original
 * file name, or to the display name when the original is blank. The prefix is the symbol, an
 * optional sub-symbol, a zero-padded number, an optional branch and a trailing underscore.
 * FormatCleaned uses the display name alone and falls back to the original name.
 */
using EvidenceStamper.Core.Models;

namespace EvidenceStamper.Core.Services;

/// <summary>
/// 出力PDF名（<c>(証拠番号)_(元ファイル名).pdf</c>）の組み立て。
/// </summary>
public static class EvidenceFileNameFormatter
{
    public static string FormatSingle(EvidenceItemData item)
    {
        // A whitespace-only original name counts as missing.
        var baseName = string.IsNullOrWhiteSpace(item.OriginalFileNameWithoutExt)
            ? item.DisplayName
            : item.OriginalFileNameWithoutExt;
        return GetPrefix(item) + baseName + ".pdf";
    }

    /// <summary>ファイル名の接頭辞（<c>甲001_</c>。枝番号があれば<c>甲001-1_</c>のように末尾へ枝を並べる）。</summary>
    public static string GetPrefix(EvidenceItemData item)
    {
        // The sub-symbol is used only when it is enabled. An enabled branch number takes priority
        // over a range label, and no branch part is added when neither is present.
        var prefix = BuildPrefix(item.Symbol, item.SubSymbolEnabled ? item.SubSymbol : null, item.Number);

        if (item.BranchEnabled && item.BranchNumber.HasValue)
        {
            prefix += $"-{item.BranchNumber.Value}";
        }
        else if (!string.IsNullOrEmpty(item.BranchRangeLabel))
        {
            // 範囲で示す枝は、範囲をそのままつける。
            prefix += "-" + item.BranchRangeLabel;
        }

        // For example, symbol 甲, number 1 and branch 2 give 甲001-2_.
        return prefix + "_";
    }

    /// <summary>作成後のファイル名用。表示名（なければ元ファイル名）に拡張子をつける。</summary>
    public static string FormatCleaned(EvidenceItemData item)
    {
        var baseName = string.IsNullOrWhiteSpace(item.DisplayName)
            ? item.OriginalFileNameWithoutExt
            : item.DisplayName;
        return baseName + ".pdf";
    }

    private static string BuildPrefix(string symbol, string? subSymbol, int number)
    {
        var sb = new System.Text.StringBuilder(symbol);
        if (!string.IsNullOrEmpty(subSymbol))
        {
            sb.Append(subSymbol);
        }
        // Pads the number to at least three digits, so 7 becomes 007 and 1234 stays 1234.
        sb.Append(number.ToString().PadLeft(3, '0'));
        return sb.ToString();
    }
}
