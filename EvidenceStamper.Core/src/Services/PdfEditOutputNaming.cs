/*
 * Turns display names into file name stems, and builds a warning that lists saved outputs larger
 * than a size limit, with advice that depends on whether each file was already compressed.
 */
namespace EvidenceStamper.Core.Services;

/// <summary>PDF 編集の出力ファイルの名前と大きさの案内。</summary>
public static class PdfEditOutputNaming
{
    /// <summary>名前が空になったときのファイル名。</summary>
    private const string UntitledStem = "無題";

    /// <summary>Windows のファイル名に使えない文字。</summary>
    private static readonly char[] InvalidChars = ['\\', '/', ':', '*', '?', '"', '<', '>', '|'];

    /// <summary>表示名から、ファイル名に使える名前（拡張子なし）を作る。使えない文字は「_」にする。</summary>
    public static string ToFileStem(string name)
    {
        // Each control character and each listed reserved character becomes one underscore, so the
        // length stays the same; for example, a:b becomes a_b.
        var replaced = new string(name.Select(c => char.IsControl(c) || InvalidChars.Contains(c) ? '_' : c).ToArray());
        // Windows drops trailing dots and spaces from file names, so they are trimmed here.
        var stem = replaced.Trim().TrimEnd('.', ' ');
        // A name that is empty after trimming, such as "..." or only spaces, becomes 無題.
        return stem.Length == 0 ? UntitledStem : stem;
    }

    /// <summary>
    /// 大きさが <paramref name="limitBytes"/> を超えた出力の案内文。超えたものが無ければ null。
    /// 保存できなかった出力（null）は数えない。
    /// </summary>
    public static string? OversizeWarning(IEnumerable<string?> paths, Func<string, bool> isCompressed, long limitBytes)
    {
        // Null paths and files not on disk are skipped before their sizes are read.
        var lines = paths
            .OfType<string>()
            .Where(File.Exists)
            .Select(path => (Path: path, Bytes: new FileInfo(path).Length))
            .Where(f => f.Bytes > limitBytes)
            .Select(f => $"・{Path.GetFileName(f.Path)}（{PdfCompressionEstimator.FormatBytes(f.Bytes)}）："
                + (isCompressed(f.Path) ? "圧縮しても超えています。文書を分けてください。" : "圧縮すると小さくできることがあります。"))
            .ToList();
        return lines.Count == 0
            ? null
            : $"{PdfCompressionEstimator.FormatBytes(limitBytes)}を超えたファイルがあります。提出先によっては受け付けられないことがあります。\n"
                + string.Join("\n", lines);
    }
}
