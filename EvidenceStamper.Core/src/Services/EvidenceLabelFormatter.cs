/*
 * Produces evidence labels for stamps and statement forms. Format gives either a simple form of
 * symbol plus the bare number, or a standard form with the number zero-padded inside fixed
 * surrounding characters. FormatStatementNumber gives the symbol plus the padded number. Both
 * append a hyphen and the branch number when one is given.
 */
using EvidenceStamper.Core.Models;

namespace EvidenceStamper.Core.Services;

/// <summary>
/// スタンプ・作成後シート名・証拠Noの表記。
/// ファイル名（<see cref="EvidenceFileNameFormatter"/>）とは形式が異なるため、ここで一本化する。
/// 記号と証拠番号の間に `-` は入れない（甲第001号証となる）。
/// </summary>
public static class EvidenceLabelFormatter
{
    /// <summary>項目からスタンプ表記を作る。</summary>
    public static string Format(EvidenceItemData item)
    {
        // The sub-symbol and branch are passed only when their enable flags are set, so a stored
        // branch number is ignored when branching is off. Unlike the file-name prefix, a branch
        // range label is never used here.
        return Format(
            item.Symbol,
            item.SubSymbolEnabled ? item.SubSymbol : null,
            item.Number,
            item.BranchEnabled ? item.BranchNumber : null,
            item.UseSimpleStampFormat);
    }

    /// <summary>表記を作る。簡易形式は<c>甲1</c>、標準形式は<c>甲第001号証</c>。
    /// 枝番号があれば末尾に<c>-1</c>のように続ける。</summary>
    public static string Format(string symbol, string? subSymbol, int number, int? branchNumber,
        bool simple = false)
    {
        var sb = new System.Text.StringBuilder();
        sb.Append(symbol);
        if (!string.IsNullOrEmpty(subSymbol))
        {
            sb.Append(subSymbol);
        }

        if (simple)
        {
            // The simple form appends the number unpadded, so 12 stays 12.
            sb.Append(number); // 甲1
        }
        else
        {
            // 標準形式: 甲第001号証
            sb.Append('第');
            // The standard form pads to three digits, so symbol 甲, number 12 and branch 3 give
            // 甲第012号証-3.
            sb.Append(number.ToString().PadLeft(3, '0'));
            sb.Append("号証");
        }

        if (branchNumber.HasValue)
        {
            sb.Append('-').Append(branchNumber.Value);
        }

        return sb.ToString();
    }

    /// <summary>右固定の連番（枝が増えても一覧の右端を揃える）表記。</summary>
    public static string PaddedNumber(EvidenceItemData item, int width = 3)
        => item.Number.ToString().PadLeft(width, '0');

    /// <summary>
    /// 様式4などへの転記形式（<c>甲001</c> <c>甲001-1</c>）。
    /// </summary>
    public static string FormatStatementNumber(string symbol, string? subSymbol, int number, int? branchNumber)
    {
        var sb = new System.Text.StringBuilder();
        sb.Append(symbol);
        if (!string.IsNullOrEmpty(subSymbol))
        {
            sb.Append(subSymbol);
        }
        // Same padding as the file-name prefix, but with no underscore and no range label. For
        // example, number 5 with branch 1 gives 甲005-1.
        sb.Append(number.ToString().PadLeft(3, '0'));
        if (branchNumber.HasValue)
        {
            sb.Append('-').Append(branchNumber.Value);
        }
        return sb.ToString();
    }
}
