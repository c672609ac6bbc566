/*
 * Works out, for one edit page, the clockwise angle its content is turned by and, when paper is
 * set, where it sits on the paper. Compute first measures the source page after spread split and
 * trimming. From that size it derives the rotation, and then asks PdfPaperPlacement for either an
 * actual-size or a fitted placement; a fitted placement can be steered by the image bounds.
 * TryComputePreview wraps this with opening the source file and turns any failure into null.
 * FinalPageSize turns a Preview into the output page size. Everything is static and shares no
 * state.
 */
using EvidenceStamper.Core.Models;
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;

namespace EvidenceStamper.Core.Services;

/// <summary>
/// 編集ページが用紙のどこにどの向きで載るかを決める唯一の場所。
/// プレビュー、画像にして保存する経路、そのまま保存する経路（<see cref="PdfPageRotator"/> のあと
/// <see cref="PdfPageResizer"/>）が同じ結果になるよう、回転と配置をここで求める。
/// </summary>
public static class PdfEditPreviewLayout
{
    /// <summary>
    /// 本文の回転（時計回り・0〜359°）と用紙への配置（用紙指定がなければ null）。
    /// <paramref name="SourceWidthPt"/>・<paramref name="SourceHeightPt"/> は回す前の本文の寸法（見開き分割・トリミング後）。
    /// </summary>
    public readonly record struct Preview(
        int ContentRotationDegrees,
        PdfPaperPlacement.Placement? Placement,
        double SourceWidthPt,
        double SourceHeightPt);

    /// <summary>元ページ <paramref name="source"/> に載る編集ページ <paramref name="page"/> の回転と配置。</summary>
    public static Preview Compute(PdfPage source, PdfEditPage page)
    {
        // The size is taken before any rotation; both the rotation choice and the placement are
        // computed from these unrotated sides.
        var (width, height) = SourceSize(source, page);
        var rotation = ContentRotationDegrees(page, width, height);
        // With no paper layout there is no placement, and FinalPageSize later falls back to the
        // turned source size.
        if (page.PaperLayout is not { } layout)
            return new Preview(rotation, null, width, height);
        // KeepActualSizeOnPaper wins over FitImage, and the page is scanned for image bounds only
        // when FitImage is set, since only the fit uses them.
        var placement = page.KeepActualSizeOnPaper
            ? PdfPaperPlacement.ComputeActualSize(layout.Size, layout.Orientation, rotation, width, height)
            : PdfPaperPlacement.Compute(layout.Size, layout.Orientation, layout.FitImage,
                layout.FitImage ? ImageBounds(source, page) : null, rotation, width, height);
        return new Preview(rotation, placement, width, height);
    }

    /// <summary>元の PDF を開いて <see cref="Compute"/> する。読めなければ null。</summary>
    public static Preview? TryComputePreview(PdfEditPage page)
    {
        try
        {
            // Import mode is used because the file is only read here and never saved back.
            using var document = PdfReader.Open(page.SourcePdfPath, PdfDocumentOpenMode.Import);
            // An index past the last page gives null instead of an exception; anything thrown
            // while opening or computing is caught below and also gives null.
            return page.SourcePageIndex < document.PageCount
                ? Compute(document.Pages[page.SourcePageIndex], page)
                : null;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>出来上がるページの寸法（pt）。配置があれば用紙、なければ回した本文の寸法。</summary>
    public static (double Width, double Height) FinalPageSize(Preview preview)
    {
        if (preview.Placement is { } placement)
            return (placement.PageWidth, placement.PageHeight);
        // Only exactly 90 or 270 swaps the sides; for example, a 595×842 source turned 90° gives a
        // 842×595 page.
        return preview.ContentRotationDegrees is 90 or 270
            ? (preview.SourceHeightPt, preview.SourceWidthPt)
            : (preview.SourceWidthPt, preview.SourceHeightPt);
    }

    /// <summary>元ページの見た目の寸法（pt）に、ページの見開き分割・トリミングを当てたもの。</summary>
    public static (double Width, double Height) SourceSize(PdfPage source, PdfEditPage page)
    {
        var (width, height) = PdfPageGeometry.VisualSize(source);
        // With no SpreadCrop the visual size is returned unchanged.
        return page.SpreadCrop?.CroppedSize(width, height) ?? (width, height);
    }

    /// <summary>
    /// 本文を回す角度（時計回り・0〜359°）。ページ自身の回転に、用紙指定があるときは
    /// <see cref="PdfPageResizer.ShouldAutoRotate"/> が選ぶ -90° の自動回転を足す。
    /// </summary>
    public static int ContentRotationDegrees(PdfEditPage page, double srcWidth, double srcHeight)
    {
        // The page's own angle comes first; the auto-rotation below is added on top of it. For
        // example, angle 0 with auto-rotate becomes NormalizeDegrees(-90).
        var rotation = PdfRedactionGeometry.NormalizeDegrees(page.RotationDegrees);
        if (page.PaperLayout is not { } layout)
            return rotation;
        // The resizer decides on the page as the rotator left it, so the sides are swapped first.
        var (width, height) = rotation is 90 or 270 ? (srcHeight, srcWidth) : (srcWidth, srcHeight);
        // Example: a 842×595 source with page rotation 90 is passed as 595×842, the shape the
        // resizer will see after the rotator has run.
        return PdfPageResizer.ShouldAutoRotate(layout, width, height)
            ? PdfRedactionGeometry.NormalizeDegrees(rotation - 90)
            : rotation;
    }

    /// <summary>
    /// 画像の外接矩形（回す前の本文の座標）。見開き分割・トリミングがあれば切り出した範囲に移し、
    /// 範囲に掛からなければ null。
    /// </summary>
    private static PdfImageBoundsService.Rect? ImageBounds(PdfPage source, PdfEditPage page)
    {
        // Bounds are in unrotated content coordinates; with no crop they are returned as found,
        // null included.
        var found = PdfImageBoundsService.TryGetImageBounds(source);
        if (found is not { } bounds || page.SpreadCrop is not { } crop)
            return found;
        var (visualWidth, visualHeight) = PdfPageGeometry.VisualSize(source);
        // The crop is given as fractions of the page turned by the crop's own angle, so the bounds
        // are turned into that frame before being cut.
        var turned = PdfPaperPlacement.RotateBounds(bounds, visualWidth, visualHeight, crop.RotationDegrees);
        var (frameWidth, frameHeight) = PdfRedactionGeometry.NormalizeDegrees(crop.RotationDegrees) is 90 or 270
            ? (visualHeight, visualWidth)
            : (visualWidth, visualHeight);
        // The crop is in fractions of the turned page; the bounds are cut to it and measured from its corner.
        double cropLeft = crop.X * frameWidth, cropTop = crop.Y * frameHeight;
        // The image box is intersected with the crop. Example: frame 600 wide, crop X 0.5 and
        // Width 0.5 give a crop from 300 to 600. An image at X 100, width 300 then becomes left
        // 300 and right 400, which is stored as X 0, width 100.
        var left = Math.Max(turned.X, cropLeft);
        var top = Math.Max(turned.Y, cropTop);
        var right = Math.Min(turned.X + turned.Width, cropLeft + (crop.Width * frameWidth));
        var bottom = Math.Min(turned.Y + turned.Height, cropTop + (crop.Height * frameHeight));
        // An empty or negative overlap means no image lies in the cut part, so null is returned.
        return right > left && bottom > top
            ? new PdfImageBoundsService.Rect(left - cropLeft, top - cropTop, right - left, bottom - top)
            : null;
    }
}
