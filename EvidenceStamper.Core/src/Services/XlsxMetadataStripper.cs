/*
 * Opens an .xlsx working copy for editing, blanks the core document properties and clears their
 * dates, deletes the extended and custom property parts when present, and saves the result in
 * place.
 */
using DocumentFormat.OpenXml.Packaging;

namespace EvidenceStamper.Core.Services;

/// <summary>
/// OpenXmlSDKを使い、.xlsxのプロパティ（docProps/core.xml、docProps/app.xml、docProps/custom.xml）から
/// 作者・更新日時などのメタデータを削除する。
/// 旧バイナリ形式（.xls）にはOpen XMLのプロパティが無いので、.xlsx専用。
/// 作業用コピーに対して使い、元ファイルは変更しない。
/// </summary>
public static class XlsxMetadataStripper
{
    public static void Strip(string workingCopyPath)
    {
        using var document = SpreadsheetDocument.Open(workingCopyPath, isEditable: true);
        var props = document.PackageProperties;
        // Text fields are set to empty strings, while the two dates are cleared to null below.
        props.Creator = string.Empty;
        props.LastModifiedBy = string.Empty;
        props.Title = string.Empty;
        props.Subject = string.Empty;
        props.Keywords = string.Empty;
        props.Description = string.Empty;
        props.Category = string.Empty;
        props.ContentStatus = string.Empty;
        props.Created = null;
        props.Modified = null;

        // app.xml and the custom properties are removed whole, as for Word and PowerPoint.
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

        // Changes are written back into the same file that was opened.
        document.Save();
    }
}
