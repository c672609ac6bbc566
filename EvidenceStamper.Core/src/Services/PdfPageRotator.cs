/*
 * Turns the listed pages of a PDF by the given angle and rewrites the file in place. Each page
 * with a non-zero angle is drawn as a form onto a fresh page. That page's width and height are
 * swapped for quarter turns, and the content turns around the page centre. Other pages are copied
 * as they are. The output is built in a work file, sanitized, copied over the source, and the work
 * file is deleted whether or not this succeeded.
 */
using PdfSharp.Drawing;
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;

namespace EvidenceStamper.Core.Services;

/// <summary>
/// PDF の各ページを 90°単位で回転させて置き換える（ページの向きを揃えるのに使う）。
///
/// 作業用ファイルへ書き出してから元のパスへコピーする。回転しないページはそのまま通す。
/// </summary>
public static class PdfPageRotator
{
    /// <param name="rotationsByPageIndex">ページインデックス（0 始まり）→ 回転角度（90 の倍数）。
    /// 対象にないページと 0 のページは回転させない。</param>
    public static void RotatePages(string pdfPath, IReadOnlyDictionary<int, int> rotationsByPageIndex)
    {
        // An empty map returns without opening the file.
        if (rotationsByPageIndex.Count == 0)
        {
            return;
        }

        var work = AppWorkFolder.NewFilePath("rotate", ".pdf");

        try
        {
            using (var srcDoc = PdfReader.Open(pdfPath, PdfDocumentOpenMode.Import))
            using (var outDoc = new PdfDocument())
            {
                var total = srcDoc.PageCount;

                for (var i = 0; i < total; i++)
                {
                    // Angles other than 90, 180 and 270 are not normalised, but for example -90 or
                    // 450 still swaps the sides like the matching quarter turn.
                    if (!rotationsByPageIndex.TryGetValue(i, out var rotation) || rotation == 0)
                    {
                        outDoc.AddPage(srcDoc.Pages[i]);
                        continue;
                    }

                    // 元ページをフォームとして読み、回転後の寸法の新しいページへ描き直す。
                    using var xform = XPdfForm.FromFile(pdfPath);
                    xform.PageNumber = i + 1; // 1 始まりで対象ページを指す

                    var sourcePage = srcDoc.Pages[i];
                    var (srcW, srcH) = PdfPageGeometry.VisualSize(sourcePage);

                    // 180 gives a remainder of 0 and keeps the sides; Math.Abs lets negative
                    // quarter turns such as -270 also swap them.
                    var swap = Math.Abs(rotation % 180) == 90;
                    var newW = swap ? srcH : srcW;
                    var newH = swap ? srcW : srcH;

                    var destPage = outDoc.AddPage();
                    destPage.Width = XUnit.FromPoint(newW);
                    destPage.Height = XUnit.FromPoint(newH);

                    // 新しいページの中央を軸に回して描く。
                    using var gfx = XGraphics.FromPdfPage(destPage);
                    // Moving to the new page centre, rotating, then moving back by half the source
                    // size turns the source about its own centre; e.g., a 595×842 page turned 90
                    // lands on an 842×595 page centred at (421, 297.5).
                    gfx.TranslateTransform(newW / 2, newH / 2);
                    gfx.RotateTransform(rotation);
                    gfx.TranslateTransform(-srcW / 2, -srcH / 2);
                    PdfPageGeometry.DrawVisible(gfx, xform, sourcePage);
                }

                PdfImportedPageSanitizer.Sanitize(outDoc);
                outDoc.Save(work);
            }

            // The copy runs only after the output is saved and both documents have been disposed.
            File.Copy(work, pdfPath, overwrite: true);
        }
        finally
        {
            if (File.Exists(work))
            {
                File.Delete(work);
            }
        }
    }
}
