/*
 * Blanks out metadata in a saved PDF without changing its length or any byte offset. ReadXref
 * finds the single classic xref table through the last startxref and records each entry with the
 * position of its line. Remove cuts the text into per-object ranges from those offsets. It picks
 * the objects whose dictionary part carries /Type /Metadata or /Subtype /XML, plus the /Info
 * object named in the trailer, and overwrites them and the references to them with spaces. It then
 * rewrites their xref lines in place as free entries.
 */
using System.Text;
using System.Text.RegularExpressions;

namespace EvidenceStamper.Core.Services;

/// <summary>
/// PDF埋め込みの後始末。
///
/// 保存したPDFから、XMPメタデータの物体と、最後のtrailerが指す文書情報辞書を取り除く。
/// ファイルの長さもオフセットも変えない。消す部分は空白で埋め、相互参照表では消した物体の行を
/// 自由（f）の行にする。扱うのは、追記（/Prev）のない1つのxref表だけのPDF。
/// </summary>
internal static class PdfXmpRemover
{
    /// <summary>
    /// The negative lookahead keeps longer names that merely begin with Metadata or XML from
    /// matching.
    /// </summary>
    private static readonly Regex MetadataType = new(
        @"/(?:Type\s*/Metadata|Subtype\s*/XML)(?![A-Za-z0-9])",
        System.Text.RegularExpressions.RegexOptions.CultureInvariant);

    private static readonly Regex MetadataReference = new(
        @"/Metadata\s+(\d+)\s+(\d+)\s+R",
        System.Text.RegularExpressions.RegexOptions.CultureInvariant);

    private static readonly Regex InfoReference = new(
        @"/Info\s+(\d+)\s+(\d+)\s+R",
        System.Text.RegularExpressions.RegexOptions.CultureInvariant);

    /// <summary>
    /// Applied only to the text after the xref offset, so the %PDF header is never touched, and a
    /// line starting with %%EOF is kept.
    /// </summary>
    private static readonly Regex TrailingComment = new(
        @"(?m)^%(?!%EOF)[^\r\n]*",
        System.Text.RegularExpressions.RegexOptions.CultureInvariant);

    /// <summary>
    /// The captured end-of-line lets HeaderEnd step back from the match end to the 's' of the
    /// stream keyword.
    /// </summary>
    private static readonly Regex StreamKeyword = new(
        @">>\s*stream(\r\n|\n|\r)",
        System.Text.RegularExpressions.RegexOptions.CultureInvariant);

    public static void RemoveFromFile(string pdfPath)
    {
        var bytes = File.ReadAllBytes(pdfPath);
        // The file is rewritten only when some byte changed.
        if (Remove(bytes))
            File.WriteAllBytes(pdfPath, bytes);
    }

    internal static bool Remove(byte[] bytes)
    {
        // Latin1 maps each byte to exactly one char, so string indexes equal byte offsets and Fill
        // can use them directly.
        var text = Encoding.Latin1.GetString(bytes);
        var xref = ReadXref(text);

        // Sorting by offset lets each object's range end where the next object in the file starts.
        var used = xref.Entries.Where(e => e.InUse).OrderBy(e => e.Offset).ToList();
        if (used.Count == 0) return false;

        // 物体ごとの文章の範囲（相互参照表のオフセットから次の物体まで。最後の物体は相互参照表まで）。
        var blocks = new Dictionary<int, (int start, int end, int headerEnd)>();
        for (int i = 0; i < used.Count; i++)
        {
            int start = used[i].Offset;
            // For example, objects at offsets 15 and 80 with the xref at 200 give the ranges 15–80
            // and 80–200.
            int end = i + 1 < used.Count ? used[i + 1].Offset : xref.Offset;
            if (start < 0 || end > text.Length || end <= start)
                throw new InvalidOperationException("PDFの相互参照表の位置が壊れています。");
            blocks[used[i].Number] = (start, end, HeaderEnd(text, start, end));
        }

        // 消す物体：辞書の部分に/Type /Metadataか/Subtype /XMLがあるもの。
        var removedObjects = new HashSet<int>();
        foreach (var (number, block) in blocks)
        {
            // Only the dictionary part is checked, so stream bytes that happen to contain these
            // names do not select an object.
            if (MetadataType.IsMatch(text.AsSpan(block.start, block.headerEnd - block.start).ToString()))
                removedObjects.Add(number);
        }
        // A snapshot taken before the /Info object is added, so the /Metadata references blanked
        // later are only those pointing to metadata objects.
        var metadataObjects = new HashSet<int>(removedObjects);

        // Records whether any byte changed even when no object is removed, so the caller still
        // writes the file back.
        bool touched = false;

        // 最後のtrailerにある文書情報への参照：参照を空白で埋め、その物体も消す。
        var lastTrailer = text.IndexOf("trailer", xref.Offset, StringComparison.Ordinal);
        if (lastTrailer >= 0)
        {
            var eof = text.IndexOf("startxref", lastTrailer, StringComparison.Ordinal);
            if (eof < 0) eof = text.Length;
            // The search is limited to the span between the trailer and the following startxref.
            var infoMatch = InfoReference.Match(text, lastTrailer, eof - lastTrailer);
            if (infoMatch.Success)
            {
                var infoNumber = int.Parse(infoMatch.Groups[1].Value);
                // The reference is blanked regardless, but the object itself is removed only when
                // it is an in-use xref entry.
                if (blocks.ContainsKey(infoNumber)) removedObjects.Add(infoNumber);
                Fill(bytes, infoMatch.Index, infoMatch.Length);
                touched = true;
            }
        }

        // 相互参照表より後ろのコメント行（%%EOFを除く）を空白で埋める。
        foreach (Match comment in TrailingComment.Matches(text[xref.Offset..]))
        {
            // Match indexes are relative to the substring, so the xref offset is added back.
            Fill(bytes, xref.Offset + comment.Index, comment.Length);
            touched = true;
        }

        // With no objects removed there is nothing to blank or to free in the xref table.
        if (removedObjects.Count == 0) return touched;

        // 残す物体の辞書にある、消すメタデータ物体への/Metadata参照を空白で埋める（長さもオフセットも変えない）。
        foreach (var (number, block) in blocks)
        {
            // Removed objects are blanked whole below, so their references need no separate
            // handling.
            if (removedObjects.Contains(number)) continue;
            var body = text[block.start..block.headerEnd];
            foreach (Match match in MetadataReference.Matches(body))
            {
                if (metadataObjects.Contains(int.Parse(match.Groups[1].Value)))
                    Fill(bytes, block.start + match.Index, match.Length);
            }
        }

        // 消す物体：範囲の最後の1バイトを残して空白で埋める。
        foreach (var removed in removedObjects)
        {
            var block = blocks[removed];
            // The last byte of the range is left as it was, so the byte just before the next
            // object, or before the xref keyword, is unchanged.
            Fill(bytes, block.start, (block.end - block.start) - 1);
        }

        // 相互参照表：消した物体の行を自由（f）の行にし、0番から始まる自由リストを番号順につなぎ直す。
        // 消した物体の世代番号は1つ上げる。
        var freeNumbers = xref.Entries.Where(e => !e.InUse || removedObjects.Contains(e.Number))
                       .Select(e => e.Number).Where(n => n != 0).OrderBy(n => n).ToList();
        foreach (var entry in xref.Entries)
        {
            // Entry 0 is always rewritten as the head of the free list; in-use entries that are
            // kept are skipped.
            if (entry.Number != 0 && !freeNumbers.Contains(entry.Number)) continue;
            // Free numbers [3, 7] give 0→3, 3→7 and 7→0, ending the chain.
            int next = entry.Number == 0
                ? (freeNumbers.Count > 0 ? freeNumbers[0] : 0)
                : (freeNumbers.IndexOf(entry.Number) + 1 < freeNumbers.Count ? freeNumbers[freeNumbers.IndexOf(entry.Number) + 1] : 0);
            // Entry 0 gets 65535; a newly removed object gets its generation plus one, capped at
            // 65535; an entry that was already free keeps its generation.
            int generation = entry.Number == 0 ? 65535 : removedObjects.Contains(entry.Number)
                ? Math.Min(entry.Generation + 1, 65535) : entry.Generation;
            // This produces 18 characters, the same width as the digits and type letter of an
            // entry line, so the line's two end bytes stay in place.
            var replacement = $"{next:D10} {generation:D5} f";
            Encoding.ASCII.GetBytes(replacement, 0, replacement.Length, bytes, entry.LinePosition);
        }

        return true;
    }

    private static void Fill(byte[] bytes, int start, int length)
    {
        for (int i = start; i < start + length; i++) bytes[i] = (byte)' ';
    }

    /// <summary>
    /// 物体の文章のうち、/Type /Metadataがあるか見る部分の終わり。
    /// 辞書にストリームが続く文章では'stream'の直前までで、ストリームにその文字列がたまたまあっても巻き込まない。
    /// </summary>
    private static int HeaderEnd(string text, int start, int end)
    {
        // For ">> stream\n" matched at 100, this gives 100 + 10 − 6 − 1 = 103, the index of the
        // 's'; with no stream, the whole range counts.
        var match = StreamKeyword.Match(text, start, end - start);
        // 'stream'の直前（'>>'とその後の空白を含む）。
        return match.Success ? match.Index + match.Length - "stream".Length - match.Groups[1].Length : end;
    }

    private sealed record Xref(int Offset, IReadOnlyList<XrefEntry> Entries);

    /// <summary>
    /// LinePosition is the offset of the entry's first digit, which is where the replacement line
    /// is written.
    /// </summary>
    private sealed record XrefEntry(int Number, int Offset, int Generation, bool InUse, int LinePosition);

    private static Xref ReadXref(string text)
    {
        // The last startxref is used, since it is the one nearest the end of the file.
        var position = text.LastIndexOf("startxref", StringComparison.Ordinal);
        if (position < 0) throw new InvalidOperationException("PDFにstartxrefがありません。");

        var offsetMatch = Regex.Match(text.Substring(position + "startxref".Length), @"^\s*(\d+)");
        if (!offsetMatch.Success) throw new InvalidOperationException("PDFのstartxrefが読めません。");

        var xrefOffset = int.Parse(offsetMatch.Groups[1].Value);
        // The offset must land on the literal keyword xref; anything else, such as a
        // cross-reference stream object, is rejected.
        if (xrefOffset < 0 || xrefOffset + 4 > text.Length || string.CompareOrdinal(text, xrefOffset, "xref", 0, 4) != 0)
            throw new InvalidOperationException("PDFの相互参照表が、この処理の扱える形（xrefの表）ではありません。");

        // 追記（Prev）の表へつながっていたら扱わない：表が1つだけであることが、行の書き換えの前提。
        var prevIndex = text.IndexOf("/Prev", xrefOffset, StringComparison.Ordinal);
        var eofIndex = text.IndexOf("startxref", xrefOffset, StringComparison.Ordinal);
        // A /Prev before the final startxref means an earlier table exists, which would leave the
        // rewritten lines incomplete.
        if (prevIndex >= 0 && prevIndex < eofIndex)
            throw new InvalidOperationException("PDFに追記の相互参照表があります（この処理の扱える形ではありません）。");

        var entries = new List<XrefEntry>();
        int pos = xrefOffset + 4; // 'xref'
        var sectionHeader = new Regex(@"\G\s*(\d+)\s+(\d+)[ \t]*\r?\n", System.Text.RegularExpressions.RegexOptions.CultureInvariant);
        // An entry is exactly 20 bytes: 10 digits, a space, 5 digits, a space, n or f, and two
        // end-of-line bytes.
        var entryLine = new Regex(@"\G(\d{10}) (\d{5}) ([nf])[ \r\n]{2}", System.Text.RegularExpressions.RegexOptions.CultureInvariant);
        while (true)
        {
            var header = sectionHeader.Match(text, pos);
            // The loop stops at the first text that is not a subsection header, such as the
            // trailer keyword.
            if (!header.Success) break;
            int first = int.Parse(header.Groups[1].Value);
            int count = int.Parse(header.Groups[2].Value);
            pos = header.Index + header.Length;
            for (int i = 0; i < count; i++)
            {
                var line = entryLine.Match(text, pos);
                if (!line.Success) throw new InvalidOperationException("PDFの相互参照表の行が読めません。");
                // Entries take consecutive object numbers starting at the subsection's first
                // number.
                entries.Add(new XrefEntry(first + i, int.Parse(line.Groups[1].Value), int.Parse(line.Groups[2].Value),
                    line.Groups[3].Value == "n", line.Index));
                pos = line.Index + line.Length;
            }
        }
        if (entries.Count == 0) throw new InvalidOperationException("PDFの相互参照表が空です。");
        return new Xref(xrefOffset, entries);
    }
}
