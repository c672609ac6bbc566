/*
 * Redraws the listed pages of a PDF onto A4 or A3 paper in the wanted orientation and then
 * replaces the original file in place. ResizePages first calls NeedsAnyChange, which opens the
 * file once and uses IsAlreadySatisfied, ShouldAutoRotate and TargetSize to skip the rewrite when
 * every listed page already has the wanted size and needs no turn or fit. Otherwise each listed
 * page is drawn as a form onto a new page. DrawFitToBounds fits it around its image bounds, or
 * PdfPaperPlacement.FitContent fits the whole page, and DrawContent adds the quarter turn in
 * either case. Unlisted pages are copied as they are, the result is saved to a work file and
 * copied over the source, and the work file is deleted even on failure.
 */
using PdfSharp;
using PdfSharp.Drawing;
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;
using EvidenceStamper.Core.Models;

namespace EvidenceStamper.Core.Services;

/// <summary>
/// PDF の各ページを指定の用紙サイズ・向きへ描き直す。
///
/// <para><b>方針</b>: 作業用ファイルへ書き出してから元のパスへコピーして置き換える。
/// 見た目の向きが用紙と食い違うページは 90° 回して描く。</para>
/// </summary>
public static class PdfPageResizer
{
    /// <summary>
    /// 「枠に合わせる」時の用紙端からの余白（pt。上下左右とも同じ）。
    /// </summary>
    private const double FitMarginPoint = 14;

    /// <summary>
    /// 各ページを指定サイズ・向きにリサイズして置き換える。
    /// layouts のインデックスは PDF ページ（0 始まり）に対応。指定の無いページはそのまま通す。
    ///
    /// <para>変更が必要なページが 1 つも無ければ PDF を触らない（無用な再保存を避ける）。</para>
    ///
    /// <para><paramref name="imageBoundsOverrides"/>: ページインデックス（0 始まり）→ 貼り付け対象画像の矩形。
    /// キーがあれば「枠に合わせる」はその矩形に対して効く（値が null なら内容物全体を収める）。
    /// キーが無ければ <see cref="PdfImageBoundsService.TryGetImageBounds"/> で求める。</para>
    /// </summary>
    public static void ResizePages(
        string pdfPath,
        IReadOnlyDictionary<int, PageLayout> layouts,
        IReadOnlyDictionary<int, PdfImageBoundsService.Rect?>? imageBoundsOverrides = null)
    {
        // An empty map can never ask for a change, so the file is not even opened.
        if (layouts.Count == 0)
        {
            return;
        }

        // NeedsAnyChange answers true when it cannot judge the file, so such a file still goes on
        // to the full rewrite below.
        if (!NeedsAnyChange(pdfPath, layouts))
        {
            return;
        }

        // A separate work file is needed because srcDoc and every XPdfForm read pdfPath while the
        // new document is built; pdfPath is overwritten only after the save succeeds.
        var work = AppWorkFolder.NewFilePath("resize", ".pdf");
        try
        {
            using (var srcDoc = PdfReader.Open(pdfPath, PdfDocumentOpenMode.Import))
            using (var outDoc = new PdfDocument())
            {
                var total = srcDoc.PageCount;

                for (var i = 0; i < total; i++)
                {
                    // Only indexes from 0 to total-1 are looked up, so layout keys for pages the
                    // PDF does not have are ignored.
                    if (!layouts.TryGetValue(i, out var layout))
                    {
                        // 対象外ページはそのまま通す。
                        outDoc.AddPage(srcDoc.Pages[i]);
                        continue;
                    }

                    // A form over the same file is opened for each resized page and disposed at
                    // the end of that loop iteration.
                    using var xform = XPdfForm.FromFile(pdfPath);
                    xform.PageNumber = i + 1; // 1 始まりで対象ページを指定

                    // 先に用紙サイズ・向きを決めてから描画先を取る。
                    var destPage = outDoc.AddPage();
                    // Every size value other than A3 gives A4, the same rule TargetSize uses.
                    destPage.Size = layout.Size == EvidencePaperSize.A3 ? PageSize.A3 : PageSize.A4;
                    destPage.Orientation = layout.Orientation == EvidencePaperOrientation.Landscape
                        ? PageOrientation.Landscape
                        : PageOrientation.Portrait;

                    using var gfx = XGraphics.FromPdfPage(destPage);

                    // 元ページの見た目どおりの寸法。
                    var srcPage = srcDoc.Pages[i];
                    var (srcWidthPt, srcHeightPt) = PdfPageGeometry.VisualSize(srcPage);

                    // Example: an A4 portrait layout (595.28×841.89) with an 842×595 page and no
                    // explicit rotation gives true, because 842 is within 6 of 841.89 and 595 is
                    // within 6 of 595.28.
                    var autoRotate = ShouldAutoRotate(layout, srcWidthPt, srcHeightPt);

                    // 描く内容物の寸法（90° 回すなら縦横が入れ替わる）。
                    double contentW, contentH;
                    // Under a quarter turn the drawn width is the source height; contentH is also
                    // the downward shift DrawContent needs after the turn.
                    if (autoRotate)
                    {
                        contentW = srcHeightPt;
                        contentH = srcWidthPt;
                    }
                    else
                    {
                        contentW = srcWidthPt;
                        contentH = srcHeightPt;
                    }

                    // 「枠に合わせる」: 貼り付け対象の画像の外接矩形を基準に用紙へ収める。
                    // 外接矩形が無ければ内容物全体を収める。
                    // overrides にキーがあればその値を使い、無ければ TryGetImageBounds で求める。
                    if (layout.FitImage)
                    {
                        PdfImageBoundsService.Rect? imageBounds;
                        // An override key wins even when its value is null; in that case the image
                        // bounds are not computed and the whole content is fitted.
                        if (imageBoundsOverrides is not null
                            && imageBoundsOverrides.TryGetValue(i, out var overrideBounds))
                        {
                            imageBounds = overrideBounds;
                        }
                        else
                        {
                            imageBounds = PdfImageBoundsService.TryGetImageBounds(srcPage);
                        }

                        // A null or zero-sized rectangle falls through to the whole-content fit
                        // below, which keeps DrawFitToBounds from dividing by zero.
                        if (imageBounds is { Width: > 0, Height: > 0 } bounds)
                        {
                            // Bounds are measured on the unturned source page, so under autoRotate
                            // they are mapped with the 270° case of RotateBounds, which lands them
                            // where DrawContent's -90° turn puts the content.
                            var visual = autoRotate
                                ? PdfPaperPlacement.RotateBounds(bounds, srcWidthPt, srcHeightPt, 270)
                                : bounds;
                            DrawFitToBounds(gfx, xform, srcPage, destPage, visual, autoRotate, contentH);
                            // Skips the whole-content drawing below, so each page is drawn once.
                            continue;
                        }
                    }

                    // destPage.Width and Height already reflect the Size and Orientation set
                    // above, and contentW/contentH reflect any turn.
                    var placement = PdfPaperPlacement.FitContent(destPage.Width.Point, destPage.Height.Point, contentW, contentH);
                    // FitContent keeps the aspect ratio, so the width ratio alone is the uniform
                    // scale; e.g., content 842 wide placed 538.59 wide on A4 portrait gives about
                    // 0.64.
                    var scale = placement.Width / contentW;

                    // Save and Restore keep this translate and scale from affecting anything drawn
                    // later with gfx.
                    var saved = gfx.Save();
                    gfx.TranslateTransform(placement.X, placement.Y);
                    gfx.ScaleTransform(scale, scale);
                    DrawContent(gfx, xform, srcPage, autoRotate, contentH);
                    gfx.Restore(saved);
                }

                PdfImportedPageSanitizer.Sanitize(outDoc);
                outDoc.Save(work);
            }

            // The copy runs only after outDoc has been saved and both documents have been disposed
            // at the end of the using block.
            File.Copy(work, pdfPath, overwrite: true);
        }
        finally
        {
            // Removes the work file whether the rewrite finished or threw.
            if (File.Exists(work)) File.Delete(work);
        }
    }

    /// <summary>
    /// 変更が必要なページがあるか。全ページが希望レイアウトどおりなら false。
    /// 1 ページでも違えば true（再描画）。判定できないときも true。
    /// </summary>
    private static bool NeedsAnyChange(
        string pdfPath,
        IReadOnlyDictionary<int, PageLayout> layouts)
    {
        try
        {
            using var doc = PdfReader.Open(pdfPath, PdfDocumentOpenMode.Import);
            // Pages without a layout are skipped, and the scan stops at the first listed page that
            // is not already satisfied.
            for (var i = 0; i < doc.PageCount; i++)
            {
                if (!layouts.TryGetValue(i, out var layout))
                {
                    continue;
                }

                var (w, h) = PdfPageGeometry.VisualSize(doc.Pages[i]);
                if (!IsAlreadySatisfied(layout, w, h))
                {
                    return true;
                }
            }

            // Reached when every listed page already matches, which includes the case where no key
            // names an existing page.
            return false;
        }
        catch
        {
            // 判定できない（パスワード保護 PDF・想定外のページツリー等）ときは再描画へ回す。
            return true;
        }
    }

    /// <summary>
    /// そのページが変更不要か（希望サイズ・向きどおりで、回転も「枠に合わせる」も要らない）。
    /// </summary>
    private static bool IsAlreadySatisfied(
        PageLayout layout,
        double srcWidthPt,
        double srcHeightPt)
    {
        // 「枠に合わせる」を選んだら再描画する。
        if (layout.FitImage)
        {
            return false;
        }

        // 90° 回して描くなら再描画する。
        if (ShouldAutoRotate(layout, srcWidthPt, srcHeightPt))
        {
            return false;
        }

        var (targetW, targetH) = TargetSize(layout);

        // Size is compared within 1pt, tighter than the 6pt of ShouldAutoRotate; e.g., a 595×842
        // page meets A4 portrait, but a 600×842 page is 4.72 off in width and gets redrawn.
        return Math.Abs(srcWidthPt - targetW) <= 1.0
               && Math.Abs(srcHeightPt - targetH) <= 1.0;
    }

    /// <summary>
    /// 希望サイズ・向きの用紙寸法（pt）。
    /// A4 縦=595.28×841.89pt、横=841.89×595.28pt、A3 縦=841.89×1190.55pt、A3 横=1190.55×841.89pt。
    /// </summary>
    private static (double W, double H) TargetSize(PageLayout layout)
    {
        var (W, H) = layout.Size == EvidencePaperSize.A3
            ? (841.89, 1190.55)     // A3: 縦 841.89 × 1190.55 pt
            : (595.28, 841.89);     // A4: 縦 595.28 × 841.89 pt

        return layout.Orientation == EvidencePaperOrientation.Landscape
            ? (H, W)                // 横向きは縦横を入れ替え
            : (W, H);
    }

    /// <summary>
    /// 内容物を 90° 回して描くかの判定。明示の回転（90/270 なら縦横を入れ替える）を加えた寸法が、
    /// 用紙の縦横を入れ替えた寸法に ±6pt で一致すれば true。
    /// </summary>
    /// <returns>true なら -90° 回して描く。</returns>
    internal static bool ShouldAutoRotate(
        PageLayout layout,
        double srcWidthPt,
        double srcHeightPt)
    {
        // 明示の回転が 90/270 なら見た目の縦横を入れ替える。
        var normalized = ((layout.ContentRotationDegrees % 360) + 360) % 360;
        // The normalisation maps negative or large angles into 0..359; e.g., -90 % 360 is -90,
        // adding 360 gives 270, so -90 swaps the sides like 270.
        if (normalized is 90 or 270)
        {
            (srcHeightPt, srcWidthPt) = (srcWidthPt, srcHeightPt);
        }

        var (targetW, targetH) = TargetSize(layout);

        // True only when the source matches the paper with its sides swapped; a page that already
        // fits the paper as is, or matches neither way, gives false.
        return Math.Abs(srcWidthPt - targetH) <= 6.0
               && Math.Abs(srcHeightPt - targetW) <= 6.0;
    }

    /// <summary>
    /// 元ページを gfx へ描く。autoRotate なら -90° 回し、内容物の高さ <paramref name="contentHeightPt"/> だけ
    /// 下げて左上に合わせる。
    /// </summary>
    private static void DrawContent(
        XGraphics gfx,
        XPdfForm form,
        PdfPage sourcePage,
        bool autoRotate,
        double contentHeightPt)
    {
        // Without a turn the form is drawn at the current origin, and callers have already set the
        // translation and scale.
        if (!autoRotate)
        {
            PdfPageGeometry.DrawVisible(gfx, form, sourcePage);
            return;
        }

        var saved = gfx.Save();
        // Turning by -90° sends a point (x, y) to (y, -x), which puts the content above y = 0; the
        // prior shift by the turned height (the source width) brings it back into
        // 0..contentHeightPt.
        gfx.TranslateTransform(0, contentHeightPt);
        gfx.RotateTransform(-90);
        PdfPageGeometry.DrawVisible(gfx, form, sourcePage);
        gfx.Restore(saved);
    }

    /// <summary>
    /// 画像の外接矩形（見た目どおり・左上原点）の中心を用紙中央へ合わせ、四辺に <see cref="FitMarginPoint"/>
    /// を残して最大に収まるよう等比で拡縮して描く。
    /// </summary>
    private static void DrawFitToBounds(
        XGraphics gfx,
        XPdfForm form,
        PdfPage sourcePage,
        PdfPage page,
        PdfImageBoundsService.Rect bounds,
        bool autoRotate,
        double contentHeightPt)
    {
        // Math.Max(1, …) keeps the available area positive on paper smaller than twice the margin.
        var maxW = Math.Max(1, page.Width.Point - (2 * FitMarginPoint));
        var maxH = Math.Max(1, page.Height.Point - (2 * FitMarginPoint));
        // The smaller ratio wins, so the whole rectangle fits; e.g., A4 portrait leaves
        // 567.28×813.89, and bounds of 400×300 give min(1.418, 2.713) ≈ 1.42.
        var scale = Math.Min(maxW / bounds.Width, maxH / bounds.Height);

        var centerX = bounds.X + (bounds.Width / 2);
        var centerY = bounds.Y + (bounds.Height / 2);

        var saved = gfx.Save();
        // Read from the last transform to the first: the bounds centre moves to the origin, is
        // scaled, then moves to the paper centre, so the rectangle ends up centred and content
        // outside it may run off the page.
        gfx.TranslateTransform(page.Width.Point / 2, page.Height.Point / 2);
        gfx.ScaleTransform(scale, scale);
        gfx.TranslateTransform(-centerX, -centerY);
        DrawContent(gfx, form, sourcePage, autoRotate, contentHeightPt);
        gfx.Restore(saved);
    }
}
