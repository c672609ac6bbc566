/*
 * Extracts per-character text and boxes from chosen pages of a PDF. The file is read on the thread
 * pool, the page count comes from the conversion library, and the document is loaded natively from
 * pinned bytes. The load, each page's extraction and the close each take the shared PDFium lock
 * separately, so other PDFium work can run between pages. Results line up one to one with the
 * requested indexes, and any entry that cannot be filled keeps the Empty value. Each character's
 * box is turned into fractions of the page through PDFium's page-to-device mapping.
 */
using System.Runtime.InteropServices;
using EvidenceStamper.Core.Models;
using EvidenceStamper.Core.Services;
using PDFtoImage;

namespace EvidenceStamper.Desktop.Services;

/// <summary>
/// PDFium（PDFtoImage 同梱ネイティブ）の FPDFText_* で文字単位テキストを取る既定実装。
/// 取得不能・文字なし・読取失敗のページは <see cref="PdfPageText.Empty"/>（安全側）。
/// PDFium 仕様: FPDFText_CountChars は hyphen/pending-hypen/bullet の生成文字（位置なし視覚記号）を含む。
/// </summary>
[System.Runtime.Versioning.SupportedOSPlatform("linux")]
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
[System.Runtime.Versioning.SupportedOSPlatform("macos")]
public sealed class PdfiumTextExtractor : IPdfTextExtractor
{
    /// <summary>
    /// Pages are mapped onto a square of 1,000,000 by 1,000,000 device units, so dividing integer
    /// device coordinates by this gives page fractions to six decimal places.
    /// </summary>
    private const int DeviceScale = 1_000_000;

    /// <summary>
    /// Indexed directly by BMP code point (65,536 slots) and filled lazily by ToText, so a repeated
    /// character reuses one string.
    /// </summary>
    private static readonly string[] BmpStrings = new string[1 << 16];

    [DllImport("pdfium")]
    private static extern IntPtr FPDF_LoadMemDocument(IntPtr dataBuffer, int size, [MarshalAs(UnmanagedType.LPStr)] string? password);

    [DllImport("pdfium")]
    private static extern void FPDF_CloseDocument(IntPtr document);

    [DllImport("pdfium")]
    private static extern IntPtr FPDF_LoadPage(IntPtr document, int pageIndex);

    [DllImport("pdfium")]
    private static extern void FPDF_ClosePage(IntPtr page);

    [DllImport("pdfium")]
    private static extern float FPDF_GetPageWidthF(IntPtr page);

    [DllImport("pdfium")]
    private static extern float FPDF_GetPageHeightF(IntPtr page);

    [DllImport("pdfium")]
    private static extern int FPDF_PageToDevice(IntPtr page, int startX, int startY, int sizeX, int sizeY, int rotate, double pageX, double pageY, out int deviceX, out int deviceY);

    [DllImport("pdfium")]
    private static extern IntPtr FPDFText_LoadPage(IntPtr page);

    [DllImport("pdfium")]
    private static extern void FPDFText_ClosePage(IntPtr textPage);

    [DllImport("pdfium")]
    private static extern int FPDFText_CountChars(IntPtr textPage);

    [DllImport("pdfium")]
    private static extern uint FPDFText_GetUnicode(IntPtr textPage, int index);

    [DllImport("pdfium")]
    private static extern int FPDFText_IsGenerated(IntPtr textPage, int index);

    /// <summary>
    /// Field order is left, top, right, bottom, matching the float rectangle that
    /// FPDFText_GetLooseCharBox fills.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct FsRectF
    {
        public float Left;
        public float Top;
        public float Right;
        public float Bottom;
    }

    [DllImport("pdfium")]
    private static extern int FPDFText_GetLooseCharBox(IntPtr textPage, int index, out FsRectF rect);

    /// <summary>
    /// The out parameters come in the order left, right, bottom, top, which differs from FsRectF.
    /// </summary>
    [DllImport("pdfium")]
    private static extern int FPDFText_GetCharBox(IntPtr textPage, int index, out double left, out double right, out double bottom, out double top);

    public Task<IReadOnlyList<PdfPageText>> ExtractAsync(
        string pdfPath,
        IReadOnlyList<int> pageIndexes,
        CancellationToken cancellationToken = default)
    {
        // A read failure yields one Empty per requested index instead of throwing.
        return Task.Run(() =>
        {
            byte[] bytes;
            try
            {
                bytes = File.ReadAllBytes(pdfPath);
            }
            catch (Exception)
            {
                return pageIndexes.Select(_ => PdfPageText.Empty).ToList();
            }

            return Extract(bytes, pageIndexes, cancellationToken);
        }, cancellationToken);
    }

    internal static IReadOnlyList<PdfPageText> Extract(
        byte[] bytes,
        IReadOnlyList<int> pageIndexes,
        CancellationToken cancellationToken)
    {
        // Because every slot is filled in advance, each early return still gives a list the same
        // length as pageIndexes.
        var results = pageIndexes.Select(_ => PdfPageText.Empty).ToArray();
        int pageCount;
        try
        {
            pageCount = Conversion.GetPageCount(bytes);
        }
        catch (Exception)
        {
            return results;
        }

        // PDFium reads the array in place, so it stays pinned until the document is closed in the
        // inner finally.
        GCHandle pin = GCHandle.Alloc(bytes, GCHandleType.Pinned);
        try
        {
            IntPtr document;
            // The gate is held only for the load; it is taken again for each page and for the
            // close.
            lock (PdfiumLock.Gate)
            {
                document = FPDF_LoadMemDocument(pin.AddrOfPinnedObject(), bytes.Length, null);
            }

            if (document == IntPtr.Zero)
            {
                return results;
            }

            try
            {
                for (int i = 0; i < pageIndexes.Count; i++)
                {
                    // Cancellation is checked before each page, and the exception it throws still
                    // runs the finally blocks that close the document and unpin the bytes.
                    cancellationToken.ThrowIfCancellationRequested();
                    int pageIndex = pageIndexes[i];
                    // Indexes are 0-based and checked against the earlier count, e.g. with 3 pages
                    // the indexes -1 and 3 are skipped and stay Empty; a repeated index is
                    // extracted again.
                    if (pageIndex < 0 || pageIndex >= pageCount)
                    {
                        continue;
                    }

                    lock (PdfiumLock.Gate)
                    {
                        results[i] = ExtractPage(document, pageIndex);
                    }
                }
            }
            finally
            {
                lock (PdfiumLock.Gate)
                {
                    FPDF_CloseDocument(document);
                }
            }
        }
        finally
        {
            pin.Free();
        }

        return results;
    }

    private static PdfPageText ExtractPage(IntPtr document, int pageIndex)
    {
        IntPtr page = FPDF_LoadPage(document, pageIndex);
        if (page == IntPtr.Zero)
        {
            return PdfPageText.Empty;
        }

        try
        {
            // Sizes are read before the text page so that they are recorded even when text loading
            // fails.
            float pageWidth = FPDF_GetPageWidthF(page);
            float pageHeight = FPDF_GetPageHeightF(page);
            IntPtr textPage = FPDFText_LoadPage(page);
            if (textPage == IntPtr.Zero)
            {
                // テキストページを取れない場合も Empty ではなくページ寸法を記録する
                return new PdfPageText(pageWidth, pageHeight, Array.Empty<PdfTextChar>());
            }

            try
            {
                int count = FPDFText_CountChars(textPage);
                // Math.Max keeps the capacity valid if the count is negative, and a negative count
                // also makes the loop run zero times.
                var chars = new List<PdfTextChar>(Math.Max(0, count));
                for (int index = 0; index < count; index++)
                {
                    string text = ToText(FPDFText_GetUnicode(textPage, index));
                    // Characters PDFium generated are kept with a flag rather than dropped, so
                    // list positions stay equal to PDFium character indexes.
                    bool generated = FPDFText_IsGenerated(textPage, index) == 1;
                    chars.Add(new PdfTextChar(text, CharBox(page, textPage, index), generated));
                }

                return new PdfPageText(pageWidth, pageHeight, chars);
            }
            finally
            {
                FPDFText_ClosePage(textPage);
            }
        }
        finally
        {
            FPDF_ClosePage(page);
        }
    }

    /// <summary>
    /// 文字単位のページ正規化矩形。LooseCharBox（文字セル）と GetCharBox（ink）の和集合を取る。
    /// FPDF_PageToDevice の device 座標（x 右正、y 下正）由来。
    /// </summary>
    private static PdfRedactionGeometry.NormalizedRect CharBox(IntPtr page, IntPtr textPage, int index)
    {
        // Sentinel extremes let the first accepted box set all four edges; any records whether a
        // box was accepted at all.
        double left = double.MaxValue;
        double bottom = double.MaxValue;
        double right = double.MinValue;
        double top = double.MinValue;
        bool any = false;

        void Include(double l, double b, double r, double t)
        {
            // Boxes with a width or height of 0.0001 or less are ignored, and so is any box with
            // an infinite or NaN edge, since either makes the sum non-finite.
            if (r - l <= 0.0001 || t - b <= 0.0001 || !double.IsFinite(l + b + r + t))
            {
                return;
            }

            left = Math.Min(left, l);
            bottom = Math.Min(bottom, b);
            right = Math.Max(right, r);
            top = Math.Max(top, t);
            any = true;
        }

        if (FPDFText_GetLooseCharBox(textPage, index, out FsRectF loose) != 0)
        {
            Include(loose.Left, loose.Bottom, loose.Right, loose.Top);
        }

        // The ink box can fall inside the cell or stick out of it, so taking the union covers
        // both.
        if (FPDFText_GetCharBox(textPage, index, out double l, out double r, out double b, out double t) != 0)
        {
            Include(l, b, r, t);
        }

        // With neither box usable the character gets the default rectangle.
        if (!any)
        {
            return default;
        }

        double minDevX = double.MaxValue;
        double minDevY = double.MaxValue;
        double maxDevX = double.MinValue;
        double maxDevY = double.MinValue;
        // Mapping all four corners and taking the min and max gives an axis-aligned box whichever
        // way the mapping flips; PDF y grows upward, so the page-space top ends up as the smaller
        // device y.
        foreach ((double px, double py) in new[] { (left, bottom), (left, top), (right, bottom), (right, top) })
        {
            // If any corner fails to map, the whole box is discarded.
            if (FPDF_PageToDevice(page, 0, 0, DeviceScale, DeviceScale, 0, px, py, out int dx, out int dy) == 0)
            {
                return default;
            }

            minDevX = Math.Min(minDevX, dx);
            minDevY = Math.Min(minDevY, dy);
            maxDevX = Math.Max(maxDevX, dx);
            maxDevY = Math.Max(maxDevY, dy);
        }

        // Example: device x from 100000 to 150000 and y from 200000 to 230000 give x 0.1, y 0.2,
        // width 0.05, height 0.03.
        return new PdfRedactionGeometry.NormalizedRect(
            minDevX / DeviceScale,
            minDevY / DeviceScale,
            (maxDevX - minDevX) / DeviceScale,
            (maxDevY - minDevY) / DeviceScale);
    }

    /// <summary>
    /// PDFium の Unicode 値を文字列にする。0 と Unicode 範囲外は空文字列として扱う。
    /// </summary>
    private static string ToText(uint unicode)
    {
        if (unicode == 0)
        {
            return string.Empty;
        }

        if (unicode <= 0xFFFF)
        {
            // The ??= assignment builds each BMP string only once and returns the cached string on
            // later hits.
            return BmpStrings[unicode] ??= ((char)unicode).ToString();
        }

        // BMP 外はキャッシュせず毎回生成する
        return unicode > 0x10FFFF ? string.Empty : char.ConvertFromUtf32((int)unicode);
    }
}
