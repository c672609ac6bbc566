/*
 * Implements IDocumentConverter by refusing every type. CanConvert returns false, and
 * ConvertToPdfAsync throws the exception built by the public CreateNotSupportedException, so the
 * same guidance text can be raised elsewhere.
 */
namespace EvidenceStamper.Core.Services;

using EvidenceStamper.Core.Models;

/// <summary>文書変換ライブラリを束ねるまでの既定実装。CanConvert は常に false で、
/// Word/Excel/PowerPoint の変換は案内メッセージ付きの例外で失敗する。</summary>
public sealed class UnsupportedDocumentConverter : IDocumentConverter
{
    public bool CanConvert(EvidenceFileType fileType) => false;

    /// <summary>
    /// The exception is thrown during the call itself, not stored in a returned Task.
    /// </summary>
    public Task ConvertToPdfAsync(string sourcePath, EvidenceFileType fileType, string outputPdfPath, CancellationToken cancellationToken = default)
        => throw CreateNotSupportedException(fileType);

    public static NotSupportedException CreateNotSupportedException(EvidenceFileType fileType)
        => new(DescribeFileType(fileType) + "ファイルの変換には現在対応していません。Word等のアプリで一度PDFに保存してから取り込んでください。");

    /// <summary>
    /// Any type other than Word, Excel or PowerPoint falls back to its enum member name, for
    /// example "Pdf".
    /// </summary>
    private static string DescribeFileType(EvidenceFileType fileType) => fileType switch
    {
        EvidenceFileType.Word => "Word",
        EvidenceFileType.Excel => "Excel",
        EvidenceFileType.PowerPoint => "PowerPoint",
        _ => fileType.ToString(),
    };
}
