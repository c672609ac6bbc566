/*
 * Maps a path's extension to an EvidenceFileType using one table, which also produces the file
 * picker patterns, so one new row changes both detection and the filter. The lookup dictionary is
 * built once from that table with case-insensitive keys. Because of this, ".PDF" and ".pdf" match
 * the same row.
 */
namespace EvidenceStamper.Core.Services;

using EvidenceStamper.Core.Models;

/// <summary>
/// ファイルパスの拡張子から対応種別を判定する。OSの開発者モード等には依存せず、
/// 拡張子のみで判定する。大文字小文字は無視し、
/// ファイルピッカーのフィルタ（FilePickerPatterns）も同じ対応表から組み立てる。
/// </summary>
public static class FileTypeDetector
{
    /// <summary>
    /// Every entry keeps the leading dot, because that is the form Path.GetExtension returns and
    /// the form the dictionary is searched with.
    /// </summary>
    private static readonly string[] PdfExtensions = [".pdf"];
    private static readonly string[] WordExtensions = [".doc", ".docx"];
    private static readonly string[] ExcelExtensions = [".xls", ".xlsx"];
    private static readonly string[] PowerPointExtensions = [".ppt", ".pptx"];
    private static readonly string[] ImageExtensions =
        [".jpg", ".jpeg", ".png", ".bmp", ".gif", ".tif", ".tiff", ".heic", ".heif"];
    private static readonly string[] TextExtensions = [".txt"];

    /// <summary>
    /// The row order sets the order of FilePickerPatterns, so PDF patterns come first and text
    /// comes last.
    /// </summary>
    private static readonly (string[] Extensions, EvidenceFileType Type)[] Table =
    [
        (PdfExtensions, EvidenceFileType.Pdf),
        (WordExtensions, EvidenceFileType.Word),
        (ExcelExtensions, EvidenceFileType.Excel),
        (PowerPointExtensions, EvidenceFileType.PowerPoint),
        (ImageExtensions, EvidenceFileType.Image),
        (TextExtensions, EvidenceFileType.Text),
    ];

    /// <summary>
    /// ToDictionary throws during type initialization if an extension appears in two rows, even
    /// when the two differ only in case. Each extension must therefore stay in exactly one array.
    /// </summary>
    private static readonly Dictionary<string, EvidenceFileType> ByExtension = Table
        .SelectMany(row => row.Extensions.Select(ext => (Ext: ext, Type: row.Type)))
        .ToDictionary(x => x.Ext, x => x.Type, StringComparer.OrdinalIgnoreCase);

    /// <summary>OpenFilePicker に渡すフィルタ用の拡張子パターン（例: "*.pdf"）。</summary>
    public static IReadOnlyList<string> FilePickerPatterns { get; } =
        Table.SelectMany(row => row.Extensions).Select(ext => "*" + ext).ToArray();

    /// <summary>
    /// 対応拡張子なら true。大文字小文字は無視する。
    /// </summary>
    public static bool TryDetect(string path, out EvidenceFileType fileType)
        => ByExtension.TryGetValue(Path.GetExtension(path), out fileType);
}
