/*
 * Combines two edited pages onto one sheet. ComputeLayout is pure: it chooses the paper, whether
 * the pages sit side by side or stacked, and one scale shared by both pages, and returns a slot
 * for each page in points. CombineAsync first writes both pages through PdfEditSaveService to a
 * work file and measures their sizes from that file. It then draws each page there as an XPdfForm,
 * translated and scaled into its slot. It strips metadata, runs the checks, copies the result to
 * outputPath and reloads it. Both work files are deleted in finally.
 */
using EvidenceStamper.Core.Models;
using PdfSharp.Drawing;
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;

namespace EvidenceStamper.Core.Services;

/// <summary>
/// 編集した 2 ページを 1 枚の紙面（A3 横、A4 縦または A4 横）にまとめる。
/// 配置の計算と PDF への描画を行う。
/// </summary>
public static class PdfEditCombineService
{
    /// <summary>A4（210mm x 297mm）の短辺・長辺（point）。</summary>
    public const double A4ShortPt = 595.28;
    public const double A4LongPt = 841.89;

    /// <summary>A3（420mm x 297mm）の長辺（point）。</summary>
    public const double A3LongPt = 1190.55;

    /// <summary>A4 と見なす誤差（point）。</summary>
    public const double A4TolerancePt = 8.5;

    /// <summary>
    /// 2 ページのサイズから配置を決める（純粋関数）。
    /// 両ページが A4 縦なら A3 横へ等倍で左右に並べる。それ以外は A4 縦・A4 横の
    /// 左右並び・上下並びから倍率の最も大きい配置を選ぶ（同率なら先の候補）。
    /// 各ページは割り当てた半分に収まる最大倍率（1 を上限）で、アスペクト比を保ち中央に置く。
    /// </summary>
    public static PdfCombineLayout ComputeLayout(
        double firstWidthPt, double firstHeightPt, double secondWidthPt, double secondHeightPt)
    {
        // Two A4 portrait pages (about 595 pt wide each) fit exactly across the 1190.55 pt A3 long
        // side, so they are placed at scale 1.
        if (IsA4Portrait(firstWidthPt, firstHeightPt) && IsA4Portrait(secondWidthPt, secondHeightPt))
        {
            return Arrange(
                PdfCombinePaper.A3Landscape,
                pageWidth: A3LongPt,
                pageHeight: A4LongPt,
                sideBySide: true,
                scale: 1.0,
                firstWidthPt, firstHeightPt, secondWidthPt, secondHeightPt);
        }

        // Candidate order matters: when scales tie, the earlier candidate is kept.
        var candidates = new[]
        {
            (PdfCombinePaper.A4Portrait, A4ShortPt, A4LongPt),
            (PdfCombinePaper.A4Landscape, A4LongPt, A4ShortPt),
        };
        PdfCombineLayout? best = null;
        foreach (var (paper, width, height) in candidates)
        {
            foreach (var sideBySide in new[] { true, false })
            {
                var cellWidth = sideBySide ? width / 2 : width;
                var cellHeight = sideBySide ? height : height / 2;
                // Both pages share the smaller fit, capped at 1, so pages are never enlarged. For
                // example, with two A4 landscape pages, A4 portrait stacked gives cells of 595.28
                // x 420.945 and scale ≈ 0.707. Side by side on A4 portrait gives ≈ 0.354, and
                // either A4 landscape arrangement gives 0.5, so stacked A4 portrait wins.
                var scale = Math.Min(1.0, Math.Min(
                    Fit(cellWidth, cellHeight, firstWidthPt, firstHeightPt),
                    Fit(cellWidth, cellHeight, secondWidthPt, secondHeightPt)));
                // The 1e-9 margin stops a nearly equal later candidate from replacing an earlier
                // one.
                if (best is null || scale > best.Scale + 1e-9)
                {
                    best = Arrange(paper, width, height, sideBySide, scale,
                        firstWidthPt, firstHeightPt, secondWidthPt, secondHeightPt);
                }
            }
        }
        // best is never null because the loops always run at least once.
        return best!;
    }

    private static bool IsA4Portrait(double width, double height)
        => Math.Abs(width - A4ShortPt) <= A4TolerancePt
            && Math.Abs(height - A4LongPt) <= A4TolerancePt;

    private static double Fit(double cellWidth, double cellHeight, double width, double height)
        => width <= 0 || height <= 0 ? 0 : Math.Min(cellWidth / width, cellHeight / height);

    private static PdfCombineLayout Arrange(
        PdfCombinePaper paper, double pageWidth, double pageHeight, bool sideBySide, double scale,
        double firstWidth, double firstHeight, double secondWidth, double secondHeight)
    {
        var cellWidth = sideBySide ? pageWidth / 2 : pageWidth;
        var cellHeight = sideBySide ? pageHeight : pageHeight / 2;
        PdfCombineSlot Slot(int index, double width, double height)
        {
            var slotWidth = width * scale;
            var slotHeight = height * scale;
            // Index 0 takes the left or upper cell in XGraphics' top-left coordinates. Each slot
            // is centered in its cell.
            var originX = sideBySide ? index * cellWidth : 0;
            var originY = sideBySide ? 0 : index * cellHeight;
            return new PdfCombineSlot(
                originX + (cellWidth - slotWidth) / 2,
                originY + (cellHeight - slotHeight) / 2,
                slotWidth, slotHeight);
        }
        return new PdfCombineLayout(
            paper, pageWidth, pageHeight, sideBySide, scale,
            Slot(0, firstWidth, firstHeight), Slot(1, secondWidth, secondHeight));
    }

    /// <summary>ページのプレビュー配置から求めた完成紙面のサイズ。求められなければ null。</summary>
    public static (double Width, double Height)? TryFinalSize(PdfEditPage page)
    {
        var preview = PdfEditPreviewLayout.TryComputePreview(page);
        // Returns null when TryComputePreview gives no layout.
        return preview is { } layout ? PdfEditPreviewLayout.FinalPageSize(layout) : null;
    }

    /// <summary>
    /// 2 ページを 1 枚の紙面にまとめた PDF を書き出す（キャンセル可）。
    /// 2 ページをいったん保存経路で書き出し、その各ページを Form として
    /// 配置どおりに貼る。検査関数がないときは見えない範囲の外を捨てて保存する。
    /// </summary>
    /// <remarks>
    /// 出力はメタデータを除き、隠しページ・メタデータが残っていないことを確かめてから
    /// 保存先へ写す。途中の中間ファイルは消す。
    /// </remarks>
    public static async Task<PdfCombineResult> CombineAsync(
        PdfEditPage first, PdfEditPage second, string outputPath,
        IPdfRenderer renderer, IPdfOutsideContentInspector? inspector, CancellationToken cancellationToken = default)
    {
        // Without an inspector, the pages are copied with the flag to discard content outside the
        // visible area. The records passed in are left unchanged.
        var firstToSave = inspector is null ? first with { DiscardsOutsideVisibleOnSave = true } : first;
        var secondToSave = inspector is null ? second with { DiscardsOutsideVisibleOnSave = true } : second;
        var pages = new[] { firstToSave, secondToSave };
        var pagesPath = AppWorkFolder.NewFilePath("pdfedit-combine-src", ".pdf");
        var outPath = AppWorkFolder.NewFilePath("pdfedit-combine", ".pdf");
        try
        {
            await PdfEditSaveService.SaveAsync(pages, pagesPath, renderer, inspector, cancellationToken)
                .ConfigureAwait(false);
            PdfCombineLayout layout;
            using (var source = PdfReader.Open(pagesPath, PdfDocumentOpenMode.Import))
            using (var combined = new PdfDocument())
            {
                // Anything other than exactly two saved pages is reported through the same
                // verification exception used by the later checks.
                if (source.PageCount != 2)
                {
                    throw new PdfEditSaveVerificationException(new[]
                    {
                        $"まとめる2ページを書き出せませんでした（{source.PageCount}ページ）。",
                    });
                }
                // The sizes come from the saved file, not from the editing model.
                var (firstWidth, firstHeight) = PdfPageGeometry.VisualSize(source.Pages[0]);
                var (secondWidth, secondHeight) = PdfPageGeometry.VisualSize(source.Pages[1]);
                layout = ComputeLayout(firstWidth, firstHeight, secondWidth, secondHeight);
                var page = combined.AddPage();
                page.Width = XUnit.FromPoint(layout.PageWidthPt);
                page.Height = XUnit.FromPoint(layout.PageHeightPt);
                using (var graphics = XGraphics.FromPdfPage(page))
                {
                    for (var index = 0; index < 2; index++)
                    {
                        var slot = index == 0 ? layout.First : layout.Second;
                        using var form = XPdfForm.FromFile(pagesPath);
                        form.PageNumber = index + 1;
                        // Save and Restore stop the first slot's translate and scale from carrying
                        // over into the second.
                        var state = graphics.Save();
                        graphics.TranslateTransform(slot.X, slot.Y);
                        graphics.ScaleTransform(layout.Scale, layout.Scale);
                        PdfPageGeometry.DrawVisible(graphics, form, source.Pages[index]);
                        graphics.Restore(state);
                    }
                }
                combined.Save(outPath);
            }
            // Stripping and verification run after the using blocks have disposed both documents.
            PdfMetadataStripper.Strip(outPath);
            var hiddenProblems = new List<string>(PdfRedactionVerifier.VerifyNoHiddenPages(outPath));
            hiddenProblems.AddRange(PdfMetadataStripper.VerifyNoMetadata(outPath));
            if (hiddenProblems.Count > 0)
            {
                // Distinct removes messages reported by both checks.
                throw new PdfEditSaveVerificationException(hiddenProblems.Distinct().ToList());
            }
            // outputPath is written only after every check passes.
            File.Copy(outPath, outputPath, overwrite: true);
            var reloaded = PdfEditDocumentService.Load(outputPath);
            return new PdfCombineResult(reloaded[0], layout);
        }
        finally
        {
            // Runs on success, failure and cancellation, deleting whichever work files exist.
            foreach (var path in new[] { pagesPath, outPath })
            {
                if (File.Exists(path))
                {
                    File.Delete(path);
                }
            }
        }
    }
}
