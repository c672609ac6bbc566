/*
 * Finds a search query in a page's extracted characters and turns each hit into padded redaction
 * bands, a text snippet with context, and page-range labels. FindMatches normalizes every
 * non-generated character with NormalizeForMatch and joins the results into one string. It
 * records, for each normalized char, its source index and whether it starts that character's
 * cluster, then searches ordinally and reports hits as inclusive indices into page.Chars.
 * BuildBands and Context take those indices. CollapseRanges works on its own, summarizing page
 * numbers.
 */
using System.Globalization;
using System.Text;
using EvidenceStamper.Core.Models;

namespace EvidenceStamper.Core.Services;

/// <summary>
/// ページ内テキストの検索と、一致範囲を塗りつぶし座標へ変換するロジック。
/// </summary>
public static class PdfTextSearch
{
    /// <summary>
    /// マッチング用の正規化: 互換分解（NFKD）で全角半角などを揃え、
    /// 空白・制御文字・不可視文字（ソフトハイフン・ゼロ幅文字・BOM）を無視し、大文字小文字を畳んで判定する。
    /// </summary>
    public static string NormalizeForMatch(string? text)
    {
        if (string.IsNullOrEmpty(text))
        {
            return string.Empty;
        }

        string folded;
        try
        {
            // String.Normalize throws ArgumentException on invalid code points such as a lone
            // surrogate; the raw text is then used so matching still proceeds.
            folded = text.Normalize(NormalizationForm.FormKD);
        }
        catch (ArgumentException)
        {
            folded = text;
        }

        var builder = new StringBuilder(folded.Length);
        foreach (var ch in folded)
        {
            if (IsIgnorable(ch))
            {
                continue;
            }

            // Lowercasing runs after compatibility decomposition, so a fullwidth "Ａ" first becomes
            // "A" and then "a".
            builder.Append(char.ToLowerInvariant(ch));
        }

        return builder.ToString();
    }

    private static bool IsIgnorable(char ch) =>
        char.IsWhiteSpace(ch)
        // ソフトハイフン・ゼロ幅スペース類・ワードジョイナー・BOM。
        || ch is '\u00AD' or '\u200B' or '\u200C' or '\u200D' or '\u2060' or '\uFEFF'
        || char.IsControl(ch);

    /// <summary>
    /// With FormKD, a single source "é" becomes "e" plus U+0301 inside one cluster, which the
    /// cluster-start check already rejects; this test catches a mark stored as its own source
    /// character after the matched text.
    /// </summary>
    private static bool IsCombiningMark(char ch) =>
        CharUnicodeInfo.GetUnicodeCategory(ch) is UnicodeCategory.NonSpacingMark
            or UnicodeCategory.SpacingCombiningMark
            or UnicodeCategory.EnclosingMark;

    /// <summary>
    /// Both indices are inclusive and point into PdfPageText.Chars, not into the normalized string.
    /// </summary>
    public readonly record struct Match(int FirstChar, int LastChar);

    /// <summary>
    /// ページ内でクエリに一致する範囲（ソース文字ごとに展開した正規化済みテキスト上の部分一致）を返す。
    /// 前後ともソース文字の境界上にあり、直後が結合記号でない一致のみ採用する。
    /// </summary>
    public static IReadOnlyList<Match> FindMatches(PdfPageText page, string query)
    {
        var q = NormalizeForMatch(query);
        if (q.Length == 0 || page.Chars.Count == 0)
        {
            return Array.Empty<Match>();
        }

        // composed, sourceIndex and clusterStart grow in step, so position p in composed maps to
        // sourceIndex[p] and clusterStart[p].
        var composed = new StringBuilder();
        var sourceIndex = new List<int>();        // 正規化済み文字 → PdfPageText.Chars のインデックス
        var clusterStart = new List<bool>();      // その文字が同一ソース文字の先頭（クラスタ先頭）かどうか
        for (var i = 0; i < page.Chars.Count; i++)
        {
            var ch = page.Chars[i];
            if (ch.IsGenerated)
            {
                continue;
            }

            // A character that normalizes to nothing (whitespace, control, zero-width) adds no
            // entries, so the query "ab" also matches the source "a b".
            var norm = NormalizeForMatch(ch.Text);
            for (var k = 0; k < norm.Length; k++)
            {
                composed.Append(norm[k]);
                sourceIndex.Add(i);
                clusterStart.Add(k == 0);
            }
        }

        var c = composed.ToString();
        var result = new List<Match>();
        var index = 0;
        // Stops once too few characters remain for a full match.
        while (index <= c.Length - q.Length)
        {
            var found = c.IndexOf(q, index, StringComparison.Ordinal);
            if (found < 0)
            {
                break;
            }

            var end = found + q.Length;
            var boundaryStart = clusterStart[found];
            // The end == c.Length test comes first, so clusterStart is never read past its end.
            var boundaryEnd = end == c.Length || clusterStart[end];
            // 直後の文字が結合記号なら、検索語が合成文字の途中で切れているだけなので採用しない。
            var joinsCombiningMark = end < c.Length && IsCombiningMark(c[end]);

            if (boundaryStart && boundaryEnd && !joinsCombiningMark)
            {
                result.Add(new Match(sourceIndex[found], sourceIndex[end - 1]));
                // Accepted matches don't overlap; "aa" in "aaaa" yields two matches. A rejected
                // hit retries one position later, so a valid match starting inside it is still
                // found.
                index = end;
            }
            else
            {
                index = found + 1;
            }
        }

        return result;
    }

    /// <summary>
    /// 一致範囲の文字を物理行（縦書きでは列）ごとにまとめ、行ごとの塗りつぶし帯（ページ正規化左上座標）を返す。
    /// 帯は行の太さに <see cref="BandPaddingRatio"/> を掛けた幅（最低 <see cref="MinBandPaddingPt"/>）だけ四方へ広げる。
    /// </summary>
    public static IReadOnlyList<PdfRedactionGeometry.NormalizedRect> BuildBands(
        PdfPageText page, int first, int last)
    {
        // A non-positive page size falls back to 1, which avoids dividing by zero; boxes then stay
        // in normalized units.
        var wPt = page.WidthPt > 0 ? page.WidthPt : 1.0;
        var hPt = page.HeightPt > 0 ? page.HeightPt : 1.0;
        // Clamps the range and accepts first and last in either order; a last past the end is cut
        // to the final character.
        var f = Math.Max(0, Math.Min(first, last));
        var l = Math.Min(page.Chars.Count - 1, Math.Max(first, last));

        var bands = new List<PdfRedactionGeometry.NormalizedRect>();
        Line? line = null;
        for (var i = f; i <= l; i++)
        {
            var ch = page.Chars[i];
            // Skipped characters neither extend nor break a line, because adjacency is always
            // judged against the last accepted box.
            if (ch.IsGenerated || !ch.HasBox || string.IsNullOrWhiteSpace(ch.Text))
            {
                continue;
            }

            // Scaling to points lets the row and column thresholds compare real sizes instead of
            // aspect-skewed fractions.
            var box = new Rect(ch.Box.X * wPt, ch.Box.Y * hPt, ch.Box.Width * wPt, ch.Box.Height * hPt);
            if (line != null && line.Accepts(box))
            {
                line.Add(box);
                continue;
            }

            if (line != null)
            {
                bands.Add(line.ToBand(wPt, hPt));
            }
            line = new Line(box);
        }
        if (line != null)
        {
            bands.Add(line.ToBand(wPt, hPt));
        }
        return bands;
    }

    /// <summary>
    /// 1本の帯にまとめる文字矩形の集まり（横書きの行または縦書きの列）。
    /// </summary>
    private sealed class Line
    {
        /// <summary>
        /// _last is the previous box, used for adjacency tests; the four edges hold the running
        /// bounding box of every box added.
        /// </summary>
        private Rect _last;
        private double _left;
        private double _top;
        private double _right;
        private double _bottom;
        private int _count;
        private bool _vertical;

        public Line(Rect first)
        {
            _last = first;
            _left = first.X;
            _top = first.Y;
            _right = first.Right;
            _bottom = first.Bottom;
            _count = 1;
        }

        /// <summary>直前の文字と同じ行（または列）に続く文字かどうか。2文字目で向きを確定する。</summary>
        public bool Accepts(Rect next)
        {
            var sameRow = SameRow(_last, next);
            var sameColumn = SameColumn(_last, next);
            // For the second character a row is preferred. The assignment to _vertical runs only
            // when sameRow is false and sameColumn is true, and it fixes the direction for all
            // later characters.
            return _count >= 2 ? (_vertical ? sameColumn : sameRow)
                : sameRow || (sameColumn && (_vertical = true));
        }

        public void Add(Rect box)
        {
            _left = Math.Min(_left, box.X);
            _top = Math.Min(_top, box.Y);
            _right = Math.Max(_right, box.Right);
            _bottom = Math.Max(_bottom, box.Bottom);
            _last = box;
            _count++;
        }

        public PdfRedactionGeometry.NormalizedRect ToBand(double widthPt, double heightPt)
        {
            // 向きが確定した行は行の太さ（横書きは高さ、縦書きは幅）を、1文字だけなら長い方の辺を
            // パディングの基準にする。
            var thickness = _count >= 2 ? (_vertical ? _right - _left : _bottom - _top)
                : Math.Max(_right - _left, _bottom - _top);
            var pad = Math.Max(MinBandPaddingPt, thickness * BandPaddingRatio);
            // The padding is applied on every side, so width and height each grow by twice pad
            // before being converted back to page fractions.
            return new PdfRedactionGeometry.NormalizedRect(
                (_left - pad) / widthPt,
                (_top - pad) / heightPt,
                (_right - _left + pad * 2.0) / widthPt,
                (_bottom - _top + pad * 2.0) / heightPt);
        }

        /// <summary>縦方向に半分以上重なり、横の隙間が文字高さの3倍以内なら同じ行とみなす。</summary>
        private static bool SameRow(Rect a, Rect b)
        {
            var overlap = Math.Min(a.Bottom, b.Bottom) - Math.Max(a.Y, b.Y);
            var pitch = Math.Max(a.Height, b.Height);
            var gap = Math.Max(0.0, Math.Max(a.X, b.X) - Math.Min(a.Right, b.Right));
            // Boxes 10pt high at Y 0 and Y 4 overlap by 6pt, which is at least 5pt, so they share
            // a row if the horizontal gap is at most 30pt.
            return overlap >= 0.5 * Math.Min(a.Height, b.Height) && gap <= 3.0 * pitch;
        }

        /// <summary>横方向に半分以上重なり、縦の隙間が文字幅の3倍以内なら同じ列とみなす。</summary>
        private static bool SameColumn(Rect a, Rect b)
        {
            var overlap = Math.Min(a.Right, b.Right) - Math.Max(a.X, b.X);
            var extent = Math.Max(a.Width, b.Width);
            var gap = Math.Max(0.0, Math.Max(a.Y, b.Y) - Math.Min(a.Bottom, b.Bottom));
            return overlap >= 0.5 * Math.Min(a.Width, b.Width) && gap <= 3.0 * extent;
        }
    }

    private readonly record struct Rect(double X, double Y, double Width, double Height)
    {
        public double Right => X + Width;
        public double Bottom => Y + Height;
    }

    /// <summary>
    /// 行の太さに対する帯のパディングの比率。
    /// </summary>
    public const double BandPaddingRatio = 0.15;

    /// <summary>帯のパディングの下限（pt）。</summary>
    public const double MinBandPaddingPt = 1.0;

    /// <summary>
    /// Counts visible characters on each side of the match; collapsed spaces are not counted.
    /// </summary>
    public const int ContextLength = 10;

    public static bool CanUseSourceText(PdfEditPage page) => page.SpreadCrop == null && !page.Binarize;

    /// <summary>
    /// 一致箇所と前後 N 文字。生成文字と空白類は1つの空白にまとめ、前後に続きがあれば「…」を付ける。
    /// </summary>
    public static (string Before, string Match, string After) Context(PdfPageText page, int first, int last)
    {
        var chars = page.Chars;
        // Generated or blank characters all render as a single space, so runs of them can be
        // collapsed below.
        Func<int, string> piece = t => !chars[t].IsGenerated && !string.IsNullOrWhiteSpace(chars[t].Text) ? chars[t].Text : " ";
        var sb = new StringBuilder();
        var i = first - 1;
        var n = 0;
        while (i >= 0 && n < ContextLength)
        {
            var p = piece(i);
            // Text is built backwards with Insert(0), and a space is added only when the text so
            // far starts with a non-space. This collapses runs and drops a space directly before
            // the match.
            if (p != " " || (sb.Length > 0 && sb[0] != ' '))
            {
                sb.Insert(0, p);
                if (p != " ")
                {
                    n++;
                }
            }

            i--;
        }

        var before = sb.ToString().TrimStart();
        // i is the first index not consumed, or -1; the ellipsis appears only if a visible
        // character remains at or before it.
        if (HasVisibleChar(chars, 0, i))
        {
            before = "…" + before;
        }

        var matchSb = new StringBuilder();
        // The match is collapsed the same way, and j < chars.Count guards a last index past the
        // end.
        for (var j = first; j <= last && j < chars.Count; j++)
        {
            var p = piece(j);
            if (p != " " || (matchSb.Length > 0 && matchSb[^1] != ' '))
            {
                matchSb.Append(p);
            }
        }

        var afterSb = new StringBuilder();
        var k = last + 1;
        n = 0;
        while (k < chars.Count && n < ContextLength)
        {
            var p = piece(k);
            if (p != " " || (afterSb.Length > 0 && afterSb[^1] != ' '))
            {
                afterSb.Append(p);
                if (p != " ")
                {
                    n++;
                }
            }

            k++;
        }

        var after = afterSb.ToString().TrimEnd();
        // k is the first index after the consumed context, so the ellipsis marks visible text
        // beyond it.
        if (HasVisibleChar(chars, k, chars.Count - 1))
        {
            after += "…";
        }

        return (before, matchSb.ToString().Trim(), after);
    }

    private static bool HasVisibleChar(IReadOnlyList<PdfTextChar> chars, int from, int to)
    {
        // An empty or inverted range, such as to = -1, returns false.
        for (var i = Math.Max(0, from); i <= to && i < chars.Count; i++)
        {
            if (!chars[i].IsGenerated && !string.IsNullOrWhiteSpace(chars[i].Text))
            {
                return true;
            }
        }

        return false;
    }

    public sealed record PageRange(int First, int Last)
    {
        /// <summary>「16」か「5〜17」。</summary>
        public string Label => First == Last ? First.ToString(CultureInfo.InvariantCulture) : $"{First}〜{Last}";
    }

    /// <summary>
    /// ページ番号を重複なく昇順に並べ、3ページ以上連続する部分は範囲に、それ以外は単独ページにまとめる。
    /// </summary>
    public static IReadOnlyList<PageRange> CollapseRanges(IEnumerable<int> pageNumbers)
    {
        // Duplicates are removed before sorting; empty input gives an empty list.
        var all = pageNumbers.Distinct().OrderBy(n => n).ToList();
        var ranges = new List<PageRange>();
        var i = 0;
        while (i < all.Count)
        {
            var j = i;
            while (j + 1 < all.Count && all[j + 1] == all[j] + 1)
            {
                j++;
            }

            // A run needs three or more pages: 5,6,7,9,10 gives "5〜7", "9" and "10".
            if (j - i >= 2)
            {
                ranges.Add(new PageRange(all[i], all[j]));
            }
            else
            {
                for (var k = i; k <= j; k++)
                {
                    ranges.Add(new PageRange(all[k], all[k]));
                }
            }

            i = j + 1;
        }

        return ranges;
    }
}
