/*
 * Blanks the core properties of a .docx in place, removes the extended and custom property parts,
 * and then saves. The file is opened for editing, so the caller must pass a writable working copy.
 */
using DocumentFormat.OpenXml.Packaging;

namespace EvidenceStamper.Core.Services;

/// <summary>
/// OpenXmlSDKを使い、.docxのプロパティ（docProps/core.xml、docProps/app.xml、docProps/custom.xml）から
/// 作者・更新日時などのメタデータを削除する。
/// 旧バイナリ形式（.doc）にはOpen XMLのプロパティが無いので、.docx専用。
/// 作業用コピーに対して使い、元ファイルは変更しない。
/// </summary>
public static class DocxMetadataStripper
{
    public static void Strip(string workingCopyPath)
    {
        using var document = WordprocessingDocument.Open(workingCopyPath, isEditable: true);
        var props = document.PackageProperties;
        props.Creator = string.Empty;
        props.LastModifiedBy = string.Empty;
        props.Title = string.Empty;
        props.Subject = string.Empty;
        props.Keywords = string.Empty;
        props.Description = string.Empty;
        props.Category = string.Empty;
        props.ContentStatus = string.Empty;
        // Created and Modified are nulled rather than set to a value, so the package keeps no
        // timestamp.
        props.Created = null;
        props.Modified = null;

        // Each optional part is deleted only when it is present. A document without the part is
        // left as it is.
        var extended = document.ExtendedFilePropertiesPart;
        if (extended is not null)
        {
            document.DeletePart(extended);
        }

        var custom = document.CustomFilePropertiesPart;
        if (custom is not null)
        {
            document.DeletePart(custom);
        }

        document.Save();
    }
}
