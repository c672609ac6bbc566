/*
 * Picks a Japanese-capable typeface for stamp text and extracts a standalone TrueType font to
 * embed. Both weights walk the candidate list through the default font manager and keep the first
 * face whose family name passes the name check. Each weight's choice is cached separately.
 * TryGetTrueTypeBytes reads the face's whole font stream and, for a collection file, splits out
 * the one face it refers to. It returns null unless the result has a glyf table.
 */
using System.Buffers.Binary;
using SkiaSharp;

namespace EvidenceStamper.Core.Services;

/// <summary>
/// 角印文字に使う日本語フォントの選び方と、埋め込み用の TrueType バイト列の取り出し。
/// </summary>
internal static class JapaneseStampFont
{
    /// <summary>
    /// Tried in order, so an earlier family wins whenever the font manager matches it and its
    /// reported name passes the check.
    /// </summary>
    private static readonly string[] CandidateFamilyNames =
    [
        "Yu Gothic",
        "Yu Gothic UI",
        "Meiryo",
        "MS Gothic",
        "Hiragino Sans",
        "Hiragino Kaku Gothic ProN",
        "Hiragino Kaku Gothic Pro",
        "Noto Sans CJK JP",
        "Noto Sans JP",
        "IPAGothic",
        "TakaoPGothic",
    ];

    private static SKTypeface? _cached;
    private static SKTypeface? _cachedRegular;

    /// <summary>
    /// 角印の文字に使う太字の書体を返す（初回に解決してキャッシュする）。
    /// </summary>
    public static SKTypeface Resolve() => _cached ??= ResolveCore(SKFontStyle.Bold);

    /// <summary>
    /// 標準の太さの書体を返す（初回に解決してキャッシュする）。
    /// </summary>
    public static SKTypeface ResolveRegular() => _cachedRegular ??= ResolveCore(SKFontStyle.Normal);

    private static SKTypeface ResolveCore(SKFontStyle style)
    {
        foreach (string familyName in CandidateFamilyNames)
        {
            SKTypeface? typeface = SKFontManager.Default.MatchFamily(familyName, style);
            if (typeface is not null && LooksLikeRequestedFamily(typeface, familyName))
            {
                return typeface;
            }
        }

        // When no candidate is accepted, the code falls back to the system default family at the
        // requested style. If that returns null, it uses SKTypeface.Default.
        return SKTypeface.FromFamilyName(null, style) ?? SKTypeface.Default;
    }

    /// <summary>
    /// 書体の TrueType（glyf 表を持つ）バイト列を返す。TTC の場合は書体が指す収録書体だけを取り出す。取れない（CFF 本体など）なら null。
    /// </summary>
    internal static byte[]? TryGetTrueTypeBytes(SKTypeface typeface)
    {
        try
        {
            using SKStreamAsset? stream = typeface.OpenStream(out int ttcIndex);
            // A stream of 12 bytes or less cannot hold even the offset table header, so it is
            // rejected before any field is read.
            if (stream is null || stream.Length <= 12)
            {
                return null;
            }

            byte[] data = new byte[stream.Length];
            if (stream.Read(data, data.Length) != data.Length)
            {
                return null;
            }

            // A file starting with the tag ttcf is a collection, and ttcIndex from OpenStream
            // selects the face inside it.
            byte[]? single = IsTag(data, 0, "ttcf") ? ExtractFromCollection(data, ttcIndex) : data;
            return single is not null && HasTable(single, "glyf") ? single : null;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>TTC から 1 書体ぶんを取り出して、単独の TrueType 本体に組み直す（各表のオフセットを書き換える）。</summary>
    private static byte[]? ExtractFromCollection(byte[] data, int index)
    {
        // In a collection header, the face count sits at byte 8 and the per-face offsets follow
        // from byte 12, four bytes each. For example, index 2 reads its offset at 12 + 8 = 20.
        int count = (int)ReadUInt32(data, 8);
        if (index < 0 || index >= count)
        {
            return null;
        }

        int offset = (int)ReadUInt32(data, 12 + 4 * index);
        ushort tableCount = ReadUInt16(data, offset + 4);

        var tables = new List<(uint Tag, uint Checksum, int Offset, int Length)>(tableCount);
        for (int i = 0; i < tableCount; i++)
        {
            int at = offset + 12 + 16 * i;
            tables.Add((ReadUInt32(data, at), ReadUInt32(data, at + 4), (int)ReadUInt32(data, at + 8), (int)ReadUInt32(data, at + 12)));
        }

        // The rebuilt file has a 12-byte header plus one 16-byte record per table, followed by
        // each table padded to four bytes. For example, 10 tables give headerEnd 172, and a
        // 13-byte table then takes 16 bytes.
        int headerEnd = 12 + 16 * tableCount;
        var output = new byte[headerEnd + tables.Sum(t => (t.Length + 3) & ~3)];
        // The face's 12-byte header is copied unchanged. Table records are rewritten below with
        // offsets into the new buffer, and their original checksums are kept.
        Array.Copy(data, offset, output, 0, 12);

        int writeAt = headerEnd;
        for (int i = 0; i < tableCount; i++)
        {
            var (tag, checksum, from, length) = tables[i];
            int entry = 12 + 16 * i;
            WriteUInt32(output, entry, tag);
            WriteUInt32(output, entry + 4, checksum);
            WriteUInt32(output, entry + 8, (uint)writeAt);
            WriteUInt32(output, entry + 12, (uint)length);
            Array.Copy(data, from, output, writeAt, length);
            writeAt += (length + 3) & ~3;   // 表は四バイト境界
        }

        return output;
    }

    private static bool HasTable(byte[] font, string tag)
    {
        ushort count = ReadUInt16(font, 4);
        for (int i = 0; i < count; i++)
        {
            if (IsTag(font, 12 + 16 * i, tag))
            {
                return true;
            }
        }

        return false;
    }

    private static bool IsTag(byte[] data, int at, string tag) =>
        data.Length >= at + 4 && data[at] == tag[0] && data[at + 1] == tag[1] && data[at + 2] == tag[2] && data[at + 3] == tag[3];

    private static uint ReadUInt32(byte[] data, int at) => BinaryPrimitives.ReadUInt32BigEndian(data.AsSpan(at, 4));

    private static ushort ReadUInt16(byte[] data, int at) => BinaryPrimitives.ReadUInt16BigEndian(data.AsSpan(at, 2));

    private static void WriteUInt32(byte[] data, int at, uint value) => BinaryPrimitives.WriteUInt32BigEndian(data.AsSpan(at, 4), value);

    /// <summary>
    /// SKFontManager の MatchFamily は、指定したファミリーが無くても既定フォントへ落とすことがあるため、選ばれたファミリー名で採否を判定する。
    /// </summary>
    private static bool LooksLikeRequestedFamily(SKTypeface typeface, string requestedName)
    {
        // This is a case-insensitive substring test in both directions, so a request for "Yu
        // Gothic" also accepts a face reporting "Yu Gothic UI".
        return typeface.FamilyName.Contains(requestedName, StringComparison.OrdinalIgnoreCase) ||
               requestedName.Contains(typeface.FamilyName, StringComparison.OrdinalIgnoreCase);
    }
}
