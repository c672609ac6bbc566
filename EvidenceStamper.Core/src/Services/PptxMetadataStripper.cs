/*
 * Opens the presentation in place, editable, and blanks every core document property shown here,
 * clearing the created and modified dates. It deletes the extended and custom property parts when
 * the package has them, then saves.
 */
using DocumentFormat.OpenXml.Packaging;

namespace EvidenceStamper.Core.Services;

/// <summary>
/// PowerPoint保存の後始末（PdfXmpRemoverのPPTX版）。
///
/// 文書情報（docProps/core.xml）の値を空にし、作成日時・更新日時も外す。
/// 拡張プロパティ（docProps/app.xml＝ExtendedFilePropertiesPart）と
/// 独自プロパティ（CustomFilePropertiesPart）は、部分ごと消す。
/// </summary>
public static class PptxMetadataStripper
{
    public static void Strip(string workingCopyPath)
    {
        // Disposing the document at the end of the method closes the package after the save.
        using var document = PresentationDocument.Open(workingCopyPath, isEditable: true);

        var properties = document.PackageProperties;
        properties.Creator = string.Empty;
        properties.LastModifiedBy = string.Empty;
        properties.Title = string.Empty;
        properties.Subject = string.Empty;
        properties.Keywords = string.Empty;
        properties.Description = string.Empty;
        properties.Category = string.Empty;
        properties.ContentStatus = string.Empty;
        // Null removes these dates rather than writing an empty value.
        properties.Created = null;
        properties.Modified = null;

        var extended = document.ExtendedFilePropertiesPart;
        // Absent parts are skipped, since there is nothing to delete.
        if (extended is not null) document.DeletePart(extended);

        var custom = document.CustomFilePropertiesPart;
        if (custom is not null) document.DeletePart(custom);

        document.Save();
    }
}
