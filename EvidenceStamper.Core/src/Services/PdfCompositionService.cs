/*
 * Applies page rotation, then resizing, then stamps, directly to a PDF file on disk.
 * BuildComposedCopy runs these steps on a fresh copy of WorkingPdfPath in the preview work folder
 * and leaves the source file as it is. ApplyForExportAsync also finds pages with content outside
 * the visible area and turns them into images before stamping.
 */
using System.IO;
using EvidenceStamper.Core.Models;

namespace EvidenceStamper.Core.Services;

/// <summary>
/// PDF に回転・リサイズ・スタンプを適用する共通処理。WorkingPdfPath を一時コピーしてプレビュー用の合成版も作る。
/// </summary>
public static class PdfCompositionService
{
    private static string PreviewTempDirectory => AppWorkFolder.GetSubdirectory("preview");

    /// <summary>pdfPath のファイルを直接書き替えて回転・リサイズを適用し、applyStamp のときはスタンプも描く。</summary>
    public static void ApplyRotationResizeStamp(string pdfPath, EvidenceItemData item, StampColor stampColor, bool applyStamp)
    {
        // Stamps are drawn after rotation and resizing, so they go onto the final page layout.
        ApplyRotationResize(pdfPath, item);
        if (applyStamp)
        {
            ApplyStamp(pdfPath, item, stampColor);
        }
    }

    /// <summary>
    /// 出力用に回転・リサイズを適用し、表示範囲の外にデータのあるページを画像化してからスタンプを描く。
    /// 検査対象にしたページと画像化したページを返す。
    /// </summary>
    internal static async Task<(IReadOnlyList<int>, IReadOnlyList<int>)> ApplyForExportAsync(
        string pdfPath,
        EvidenceItemData item,
        StampColor stampColor,
        bool applyStamp,
        IPdfRenderer? renderer,
        IPdfOutsideContentInspector? inspector,
        CancellationToken cancellationToken)
    {
        // Cropped pages are found on the file before rotation and resizing change it.
        IReadOnlyList<int> croppedPages = PdfOutsideVisibleArea.FindCroppedPages(pdfPath, out int pageCount);
        // With an inspector every page is checked. Without one, only cropped and FitImage pages
        // are checked, deduplicated, limited to existing pages and sorted: cropped [2], FitImage
        // {0, 2, 7} and 5 pages give [0, 2].
        IReadOnlyList<int> candidates = inspector != null
            ? Enumerable.Range(0, pageCount).ToList()
            : croppedPages
                .Union(item.GetPageLayoutByPageIndex().Where(p => p.Value.FitImage).Select(p => p.Key))
                .Where(i => i < pageCount)
                .OrderBy(i => i)
                .ToList();

        ApplyRotationResize(pdfPath, item);
        IReadOnlyList<int> flatten = await PdfOutsideVisibleArea.FindPagesWithOutsideContentAsync(
            pdfPath, candidates, inspector, cancellationToken).ConfigureAwait(false);
        // A renderer is required only when at least one page must be turned into an image.
        if (flatten.Count > 0)
        {
            if (renderer == null)
            {
                throw new InvalidOperationException("表示範囲の外にデータのあるページを出力するには、ページを画像にするためのレンダラーが必要です。");
            }

            await PdfOutsideVisibleArea.FlattenPagesAsync(pdfPath, flatten, renderer, cancellationToken).ConfigureAwait(false);
        }

        // Stamping after flattening keeps the stamp out of the page images.
        if (applyStamp)
        {
            ApplyStamp(pdfPath, item, stampColor);
        }

        // Returns the checked candidate pages first and the flattened pages second.
        return (candidates, flatten);
    }

    private static void ApplyRotationResize(string pdfPath, EvidenceItemData item)
    {
        Dictionary<int, int> rotations = item.GetRotationByPageIndex();
        // Rotation is skipped when no page has one, but resizing runs every time.
        if (rotations.Count > 0)
        {
            PdfPageRotator.RotatePages(pdfPath, rotations);
        }

        PdfPageResizer.ResizePages(pdfPath, item.GetPageLayoutByPageIndex(), null);
    }

    private static void ApplyStamp(string pdfPath, EvidenceItemData item, StampColor stampColor)
    {
        EvidenceStampService.StampMultiple(
            pdfPath,
            EvidenceStampService.BuildStampPlan(item),
            stampColor,
            EvidenceStampService.StampAppearance.FromItem(item));
    }

    /// <summary>WorkingPdfPath 本体には触れず、一時コピーに回転・リサイズ・スタンプを適用してそのパスを返す。</summary>
    public static string BuildComposedCopy(EvidenceItemData item, StampColor stampColor, bool applyStamp)
    {
        if (item.WorkingPdfPath == null || !File.Exists(item.WorkingPdfPath))
        {
            throw new InvalidOperationException("WorkingPdfPathが未設定、またはファイルが見つかりません。");
        }

        Directory.CreateDirectory(PreviewTempDirectory);
        // Each call gets a new GUID name, so copies don't collide; they are not deleted here.
        string copyPath = Path.Combine(PreviewTempDirectory, $"{Guid.NewGuid():N}.pdf");
        File.Copy(item.WorkingPdfPath, copyPath, true);
        ApplyRotationResizeStamp(copyPath, item, stampColor, applyStamp);
        return copyPath;
    }
}
