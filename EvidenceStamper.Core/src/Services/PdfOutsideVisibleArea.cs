/*
 * Deals with data that lies outside a page's visible box. FindCroppedPages lists pages whose
 * visible box is smaller than the MediaBox, and FindPagesWithOutsideContentAsync narrows them with
 * an optional inspector. FlattenPagesAsync then replaces each chosen page with one image of its
 * visible area, VerifyAsync rechecks the saved file, and DescribeRemovedPages builds the user
 * message. Page indexes are zero-based throughout; only the renderer call and the messages use
 * page numbers from 1. When an inspector's answer is missing or not Clear, the page is treated as
 * unconfirmed, so it is flattened or reported rather than passed.
 */
using PdfSharp.Drawing;
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;

namespace EvidenceStamper.Core.Services;

/// <summary>
/// ページの表示範囲（トリム枠）の外に置かれたデータを見つけ、そのページを見えている範囲だけの画像にし、
/// 出力で確かめる。
/// </summary>
public static class PdfOutsideVisibleArea
{
    /// <summary>トリム枠と MediaBox の差をずれとみなさない幅（pt）。</summary>
    private const double BoxTolerancePt = 0.01;

    /// <summary>トリム枠が MediaBox より小さいページの番号（0 始まり）を返す。</summary>
    public static IReadOnlyList<int> FindCroppedPages(string pdfPath, out int pageCount)
    {
        // The file is opened read-only; only its boxes are read.
        using var document = PdfReader.Open(pdfPath, PdfDocumentOpenMode.Import);
        pageCount = document.PageCount;
        var cropped = new List<int>();
        for (var i = 0; i < document.PageCount; i++)
        {
            if (IsCropped(document.Pages[i]))
                cropped.Add(i);
        }
        return cropped;
    }

    /// <summary>トリム枠（CropBox）が MediaBox より小さいか。</summary>
    public static bool IsCropped(PdfPage page)
    {
        var media = page.MediaBox;
        var visible = PdfPageGeometry.VisibleBox(page);
        // Only the sizes are compared, with a small tolerance so that float rounding does not flag
        // a page. Absolute values cover boxes whose corners are given in reverse order.
        return Math.Abs(visible.Width) < Math.Abs(media.Width) - BoxTolerancePt
            || Math.Abs(visible.Height) < Math.Abs(media.Height) - BoxTolerancePt;
    }

    /// <summary>
    /// ページの表示範囲（回転前の PDF 座標、pt）。PDFium のページ枠（CropBox と MediaBox の重なり）と同じ矩形。
    /// </summary>
    public static PdfPageWindow Window(int pageIndex, PdfPage page)
    {
        // Corners are sorted so that the window always runs from low to high, even when the box is
        // stored reversed.
        var box = PdfPageGeometry.VisibleBox(page);
        return new PdfPageWindow(pageIndex,
            Math.Min(box.X1, box.X2), Math.Min(box.Y1, box.Y2), Math.Max(box.X1, box.X2), Math.Max(box.Y1, box.Y2));
    }

    /// <summary>
    /// 候補のページのうち、表示範囲の外にデータのあるページを返す。調べる手段（inspector）が無いときは、
    /// 確かめられないため候補すべてを返す。
    /// </summary>
    public static async Task<IReadOnlyList<int>> FindPagesWithOutsideContentAsync(
        string pdfPath,
        IReadOnlyList<int> candidates,
        IPdfOutsideContentInspector? inspector,
        CancellationToken cancellationToken = default)
    {
        // No candidates means no file access and no call to the inspector.
        if (candidates.Count == 0)
            return Array.Empty<int>();
        // Without an inspector every candidate is flattened; duplicates are removed and the list
        // is sorted.
        if (inspector is null)
            return candidates.Distinct().OrderBy(i => i).ToList();

        var windows = ReadWindows(pdfPath, candidates);
        // Windows follow candidate order, duplicates included. If the number of statuses differs
        // from the number of windows, every candidate is returned. For example, 3 windows with 2
        // statuses return all 3 pages.
        var statuses = await inspector.InspectAsync(pdfPath, windows, cancellationToken).ConfigureAwait(false);
        // Only a Clear status keeps a page; a missing result counts as not verified.
        return Enumerable.Range(0, windows.Count)
            .Where(k => statuses.Count != windows.Count || statuses[k] != PdfOutsideContentStatus.Clear)
            .Select(k => windows[k].PageIndex)
            .Distinct()
            .OrderBy(i => i)
            .ToList();
    }

    /// <summary>
    /// 指定のページ（0 始まり）を、それぞれ見えている範囲を描いた画像1枚だけのページに置き換える。
    /// </summary>
    public static async Task FlattenPagesAsync(
        string pdfPath,
        IReadOnlyList<int> pages,
        IPdfRenderer renderer,
        CancellationToken cancellationToken = default)
    {
        // With nothing to flatten the file is not opened or saved.
        if (pages.Count == 0)
            return;

        // PNG streams and images are held until after the document is saved, and the finally block
        // disposes them even when an error occurs.
        var streams = new List<MemoryStream>();
        var images = new List<XImage>();
        try
        {
            using var document = PdfReader.Open(pdfPath, PdfDocumentOpenMode.Modify);
            var rendered = new List<(int Index, double Width, double Height, byte[] Png)>();
            // Every page is rendered from the file on disk, and the renderer is closed before any
            // page is changed or the same path is saved over.
            await using (var render = await renderer.OpenAsync(pdfPath, cancellationToken).ConfigureAwait(false))
            {
                foreach (var index in pages.Distinct().OrderBy(i => i))
                {
                    // The renderer draws what a reader sees: the visible box, turned by /Rotate.
                    var (width, height) = PdfPageGeometry.VisualSize(document.Pages[index]);
                    // The width in pixels is the point width at ExportDpi; for example, at 144 dpi
                    // a 595 pt page gives 1190 px. It is never less than 1.
                    var widthPx = Math.Max(1, (int)Math.Round(width * PdfRedactionRasterizer.ExportDpi / 72.0));
                    rendered.Add((index, width, height,
                        await render.RenderPageAsync(index + 1, widthPx, 0, cancellationToken).ConfigureAwait(false)));
                }
            }

            foreach (var (index, width, height, png) in rendered)
            {
                var original = document.Pages[index];
                // The new page is inserted in front of the original, which is removed later, so
                // page count and order stay the same and the other indexes stay valid.
                var flat = document.Pages.Insert(index);
                // The flat page takes the visual size after /Rotate, so the upright image fills it
                // exactly.
                flat.Width = XUnit.FromPoint(width);
                flat.Height = XUnit.FromPoint(height);
                // The stream wraps the PNG bytes directly rather than copying them.
                var stream = new MemoryStream(png, 0, png.Length, writable: false, publiclyVisible: true);
                streams.Add(stream);
                var image = XImage.FromStream(stream);
                images.Add(image);
                using (var g = XGraphics.FromPdfPage(flat))
                    g.DrawImage(image, 0, 0, width, height);
                // Bookmarks follow the page to its image, so they do not keep the original page in the file.
                if (document.Internals.Catalog.Elements.ContainsKey("/Outlines"))
                    Repoint(document.Outlines, original, flat);
                document.Pages.Remove(original);
            }

            document.Save(pdfPath);
        }
        finally
        {
            foreach (var image in images)
                image.Dispose();
            foreach (var stream in streams)
                stream.Dispose();
        }
    }

    /// <summary>
    /// Walks the whole bookmark tree and redirects every entry, at any depth, that points at the
    /// removed page.
    /// </summary>
    private static void Repoint(PdfOutlineCollection outlines, PdfPage from, PdfPage to)
    {
        foreach (var outline in outlines)
        {
            if (ReferenceEquals(outline.DestinationPage, from))
                outline.DestinationPage = to;
            Repoint(outline.Outlines, from, to);
        }
    }

    /// <summary>
    /// 出力を確かめる。画像にしたページ（flattened）は文字やフォームが残っていないかを、
    /// そのまま残したページ（kept）は表示範囲の外にデータが無いかを改めて調べる。
    /// </summary>
    public static async Task<IReadOnlyList<string>> VerifyAsync(
        string pdfPath,
        IReadOnlyList<int> flattened,
        IReadOnlyList<int> kept,
        IPdfOutsideContentInspector? inspector,
        CancellationToken cancellationToken = default)
    {
        var problems = new List<string>();
        IReadOnlyList<PdfPageWindow> windows;
        try
        {
            using var document = PdfReader.Open(pdfPath, PdfDocumentOpenMode.Import);
            // Flattening kept the page count and order, so the same zero-based indexes find the
            // image pages.
            foreach (var index in flattened)
                PdfRedactionVerifier.CheckFlattenedPage(document.Pages[index], index, problems);
            // Windows are read only when an inspector will use them, while the document is still
            // open.
            windows = inspector is null ? Array.Empty<PdfPageWindow>() : kept.Select(i => Window(i, document.Pages[i])).ToList();
        }
        catch (Exception ex)
        {
            // If the file cannot be read, only this message is returned and the inspector is not
            // called.
            problems.Add("出力PDFを検証のために読み直せませんでした（" + ex.Message + "）。");
            return problems;
        }

        // Without an inspector, kept pages are not rechecked and produce no message.
        if (inspector is null || windows.Count == 0)
            return problems;
        var statuses = await inspector.InspectAsync(pdfPath, windows, cancellationToken).ConfigureAwait(false);
        for (var k = 0; k < windows.Count; k++)
        {
            // A status list whose length does not match counts every page as Unknown, and each one
            // is reported as unconfirmed.
            var status = statuses.Count == windows.Count ? statuses[k] : PdfOutsideContentStatus.Unknown;
            if (status == PdfOutsideContentStatus.Found)
                problems.Add($"{windows[k].PageIndex + 1}ページ目：表示範囲の外にデータが残っています。");
            else if (status != PdfOutsideContentStatus.Clear)
                problems.Add($"{windows[k].PageIndex + 1}ページ目：表示範囲の外にデータが無いことを確かめられませんでした。");
        }
        return problems;
    }

    /// <summary>表示範囲の外のデータを取り除いたページ（1 始まり）の知らせ。無ければ null。</summary>
    public static string? DescribeRemovedPages(IReadOnlyList<int> pageNumbers)
    {
        // No pages gives null, so there is no message to show.
        if (pageNumbers.Count == 0)
            return null;
        // Example: [2, 5] gives "2・5ページ目…".
        return $"{string.Join("・", pageNumbers)}ページ目は、表示範囲の外にデータがあったため、見えている範囲だけを画像にしました（範囲の外のデータは取り除いています）。";
    }

    private static List<PdfPageWindow> ReadWindows(string pdfPath, IReadOnlyList<int> pageIndexes)
    {
        // This opens the file separately from the inspection, and each index must be within the
        // page count.
        using var document = PdfReader.Open(pdfPath, PdfDocumentOpenMode.Import);
        return pageIndexes.Select(i => Window(i, document.Pages[i])).ToList();
    }
}
