/*
 * Turns a typed page selection into a sorted, duplicate-free list of 1-based page numbers, or into
 * an error message. Parse normalizes full-width forms and dash variants, splits on commas and
 * spaces, matches each token against TokenPattern, and checks every number through Validate. The
 * first bad token stops parsing. With a page count, numbers are bounded by it and an open range
 * runs to the last page. Without one, a fixed limit bounds numbers and open-ended ranges are
 * rejected.
 */
using System.Text;
using System.Text.RegularExpressions;

namespace EvidenceStamper.Core.Services;

public sealed record PageRangeParseResult(IReadOnlyList<int> Pages, string? Error)
{
    public bool Success => Error is null;
}

public static class PageRangeParser
{
    /// <summary>
    /// A token is either a bare number or a range whose start and end may each be empty. For
    /// example, "3-" has an empty to group and "-5" has an empty from group.
    /// </summary>
    private static readonly Regex TokenPattern = new(
        "^(?<from>[0-9]*)\\s*(?:(?<dash>[-~〜])\\s*(?<to>[0-9]*))?$",
        RegexOptions.Compiled);

    /// <summary>
    /// The highest page accepted when the page count is unknown, so a typo with extra digits does
    /// not fill the set with millions of pages.
    /// </summary>
    private const int UnknownPageCountLimit = 100_000;

    /// <summary>
    /// 「1,3-5,8」のような指定を 1 始まりのページ番号に直す。
    /// 重複は除き、昇順に並べる（同じページが二度印刷されたり入力順で枚数が変わったりしない）。
    /// </summary>
    public static PageRangeParseResult Parse(string? text, int? pageCount)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return Fail("印刷するページを入力してください。");
        }

        string normalized = text.Normalize(NormalizationForm.FormKC)
            .Replace('、', ',')
            .Replace('‐', '-')
            .Replace('−', '-')
            .Replace('–', '-')
            .Replace('—', '-');
        // Spaces around a range dash belong to the range, so they are removed before splitting.
        normalized = Regex.Replace(normalized, "\\s*([-~〜])\\s*", "$1");

        var pages = new SortedSet<int>();
        // Spaces also separate tokens, so "1 3" reads as pages 1 and 3.
        foreach (string rawToken in normalized.Split(new[] { ',', ' ' }, StringSplitOptions.RemoveEmptyEntries))
        {
            string token = rawToken.Trim();
            Match match = TokenPattern.Match(token);
            if (!match.Success)
            {
                return Fail($"「{token}」はページとして読めません。例: 1-3, 5");
            }

            string fromText = match.Groups["from"].Value;
            string toText = match.Groups["to"].Value;
            bool isRange = match.Groups["dash"].Success;

            if (!isRange)
            {
                if (fromText.Length == 0)
                {
                    return Fail("ページ番号が空です。例: 1-3, 5");
                }

                // The pattern admits only digits, so parsing fails here only on overflow, which is
                // reported as out of range.
                if (!int.TryParse(fromText, System.Globalization.CultureInfo.InvariantCulture, out int single))
                {
                    return Fail(OutOfRange(pageCount));
                }

                if (Validate(single, pageCount) is { } singleError)
                {
                    return Fail(singleError);
                }

                pages.Add(single);
                continue;
            }

            // An empty start means page 1, so "-5" selects pages 1 to 5.
            int from = 1;
            int to;
            if (fromText.Length > 0 && !int.TryParse(fromText, System.Globalization.CultureInfo.InvariantCulture, out from))
            {
                return Fail(OutOfRange(pageCount));
            }

            if (toText.Length > 0)
            {
                if (!int.TryParse(toText, System.Globalization.CultureInfo.InvariantCulture, out to))
                {
                    return Fail(OutOfRange(pageCount));
                }
            }
            else if (pageCount is { } count)
            {
                // An open end takes the page count: with 10 pages, "7-" gives pages 7 through 10.
                to = count;
            }
            else
            {
                return Fail($"「{token}」の終わりのページが分かりません。");
            }

            // This is checked before the bounds, so a reversed range such as "5-3" gets its own
            // message.
            if (from > to)
            {
                return Fail($"「{token}」は始めのページが終わりのページより後ろです。");
            }

            if (Validate(from, pageCount) is { } fromError)
            {
                return Fail(fromError);
            }

            if (Validate(to, pageCount) is { } toError)
            {
                return Fail(toError);
            }

            // Both ends are validated first, so a single range adds at most the page limit's worth
            // of pages.
            for (int page = from; page <= to; page++)
            {
                pages.Add(page);
            }
        }

        // Reachable when the input holds only separators, such as ",,".
        if (pages.Count == 0)
        {
            return Fail("印刷するページを入力してください。");
        }

        return new PageRangeParseResult(pages.ToList(), null);
    }

    private static string? Validate(int page, int? pageCount)
    {
        if (page < 1)
        {
            return "ページは1から数えて指定してください。";
        }

        if (page > (pageCount ?? UnknownPageCountLimit))
        {
            return OutOfRange(pageCount);
        }

        return null;
    }

    private static string OutOfRange(int? pageCount)
    {
        return pageCount is { } count
            ? $"ページは1〜{count}の範囲で指定してください。"
            : "ページ番号が大きすぎます。";
    }

    private static PageRangeParseResult Fail(string error)
    {
        return new PageRangeParseResult(Array.Empty<int>(), error);
    }
}
