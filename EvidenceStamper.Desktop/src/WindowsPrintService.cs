/*
 * Prints a PDF on Windows in two stages. First, IPdfRenderer renders the selected pages to PNG
 * byte arrays, with the render width taken from the paper's short edge and the DPI. Then a
 * System.Drawing.Printing PrintDocument sends them to the printer inside Task.Run. The nested Gdi
 * class wraps the PrinterSettings queries that serve both the public printer and capability
 * methods and the print path. Off Windows, those public methods return an empty list, null or
 * Unknown, and PrintAsync throws.
 */
using System.Drawing;
using EvidenceStamper.Core.Services;

namespace EvidenceStamper.Desktop.Services;

/// <summary>Windows の印刷。PDF をページ画像に描画し、System.Drawing.Printing（GDI）でプリンタへ送る。</summary>
public sealed class WindowsPrintService(IPdfRenderer renderer) : IPrintService
{
    /// <summary>Print-To-File の出力先。null なら通常どおりプリンタへ出力する。</summary>
    internal string? PrintToFilePath { get; init; }

    public PrintMethod Method => OperatingSystem.IsWindows() ? PrintMethod.AppDialog : PrintMethod.Unsupported;

    /// <summary>プリンタ一覧を同期で返す。既定プリンタを先頭に寄せる。</summary>
    public IReadOnlyList<string> GetPrinters() => !OperatingSystem.IsWindows()
        ? []
        : Gdi.GetPrinters();

    public string? GetDefaultPrinter() => !OperatingSystem.IsWindows() ? null : Gdi.GetDefaultPrinter();

    public PrinterCapabilities GetCapabilities(string printerName) => !OperatingSystem.IsWindows()
        ? PrinterCapabilities.Unknown
        : Gdi.GetCapabilities(printerName);

    /// <summary>
    /// Always throws; on Windows printing goes through PrintAsync.
    /// </summary>
    public Task OpenInViewerAsync(string pdfPath, CancellationToken cancellationToken = default) =>
        throw new NotSupportedException("Windowsではアプリの印刷ダイアログから印刷します。");

    public async Task PrintAsync(PrintRequest request, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(request);
        if (!OperatingSystem.IsWindows())
        {
            throw new PlatformNotSupportedException("この印刷はWindowsでのみ利用できます。");
        }

        // 用紙の短辺と DPI から描画幅（ピクセル）を決める。
        var targetWidthPixels = PrintPageLayout.RenderWidthPixels(
            Gdi.GetPaperShortEdgeInches(request.PrinterName, request.PaperSizeName),
            request.Dpi);

        // All pages are rendered before any print job starts. If none remain, for example when
        // every requested number is out of range, no job is created.
        var pages = await RenderPagesAsync(request, targetWidthPixels, cancellationToken).ConfigureAwait(false);
        if (pages.Count == 0)
        {
            return;
        }

        var printToFile = PrintToFilePath;
        // The token only stops the task from starting; once Gdi.Print is running, cancellation
        // does not interrupt it.
        await Task.Run(
            () =>
            {
                if (OperatingSystem.IsWindows())
                {
                    Gdi.Print(request, pages, printToFile);
                }
            },
            cancellationToken).ConfigureAwait(false);
    }

    private async Task<List<byte[]>> RenderPagesAsync(
        PrintRequest request,
        int targetWidthPixels,
        CancellationToken cancellationToken)
    {
        // The rendered document is disposed by await using when this method returns, after every
        // page has been turned into bytes.
        var pages = new List<byte[]>();
        // 範囲外のページ番号は捨て、指定が無ければ全ページ。
        await using var document = await renderer.OpenAsync(request.FilePath, cancellationToken).ConfigureAwait(false);
        // Requested numbers keep their order and duplicates, so with 2 pages a request of [0, 2,
        // 5, 2] renders page 2 twice.
        var pagesToPrint = request.Pages is { Count: > 0 } requestedPages
            ? requestedPages.Where(pageNumber => pageNumber >= 1 && pageNumber <= document.PageCount)
            : Enumerable.Range(1, document.PageCount);

        foreach (var pageNumber in pagesToPrint)
        {
            // Cancellation is checked before each page, so a cancelled request stops between
            // renders.
            cancellationToken.ThrowIfCancellationRequested();
            // Every page uses the same pixel width, so page height follows each page's own aspect
            // ratio.
            pages.Add(await document.RenderPageAsync(pageNumber, targetWidthPixels, 0, cancellationToken).ConfigureAwait(false));
        }

        return pages;
    }

    /// <summary>System.Drawing.Printing（GDI）によるプリンタ操作。</summary>
    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    private static class Gdi
    {
        public static IReadOnlyList<string> GetPrinters()
        {
            var names = System.Drawing.Printing.PrinterSettings.InstalledPrinters
                .Cast<string>()
                .ToList();
            var defaultPrinter = GetDefaultPrinter();
            if (defaultPrinter is null)
            {
                return names;
            }

            // The OrderByDescending here is stable, so only the default printer moves to the front
            // and the rest keep InstalledPrinters order.
            return names
                .OrderByDescending(printer => string.Equals(printer, defaultPrinter, StringComparison.Ordinal))
                .ToList();
        }

        public static string? GetDefaultPrinter()
        {
            // A new PrinterSettings targets the default printer; when it is not valid, null is
            // returned.
            var settings = new System.Drawing.Printing.PrinterSettings();
            return settings.IsValid ? settings.PrinterName : null;
        }

        public static PrinterCapabilities GetCapabilities(string printerName)
        {
            var settings = new System.Drawing.Printing.PrinterSettings { PrinterName = printerName };
            if (!settings.IsValid)
            {
                return PrinterCapabilities.Unknown;
            }

            // Custom sizes and blank names are excluded, and duplicate names are collapsed by
            // ordinal comparison.
            var sizes = settings.PaperSizes
                .Cast<System.Drawing.Printing.PaperSize>()
                .Where(paper => paper.Kind != System.Drawing.Printing.PaperKind.Custom
                                && !string.IsNullOrWhiteSpace(paper.PaperName))
                .Select(paper => paper.PaperName)
                .Distinct(StringComparer.Ordinal)
                .ToList();

            return new PrinterCapabilities(
                sizes,
                settings.DefaultPageSettings.PaperSize?.PaperName,
                settings.CanDuplex,
                settings.SupportsColor);
        }

        /// <summary>用紙の短辺の実寸（インチ）。用紙を特定できなければ null。</summary>
        public static double? GetPaperShortEdgeInches(string printerName, string? paperSizeName)
        {
            var settings = new System.Drawing.Printing.PrinterSettings { PrinterName = printerName };
            if (!settings.IsValid)
            {
                return null;
            }

            // Falls back to the printer's default paper when the name is blank or not found. For
            // example, A4 at 827 × 1169 hundredths gives 8.27.
            var paper = FindPaperSize(settings, paperSizeName) ?? settings.DefaultPageSettings.PaperSize;
            // PaperSize の単位は 1/100 インチ。
            return paper is not null && paper.Width > 0 && paper.Height > 0
                ? Math.Min(paper.Width, paper.Height) / 100d
                : null;
        }

        private static System.Drawing.Printing.PaperSize? FindPaperSize(
            System.Drawing.Printing.PrinterSettings settings,
            string? paperSizeName)
        {
            // The name must match exactly (ordinal) and the first match wins; blank names give
            // null.
            if (string.IsNullOrWhiteSpace(paperSizeName))
            {
                return null;
            }

            return settings.PaperSizes
                .Cast<System.Drawing.Printing.PaperSize>()
                .FirstOrDefault(paper => string.Equals(paper.PaperName, paperSizeName, StringComparison.Ordinal));
        }

        /// <summary>
        /// Each PNG is decoded here only to read its pixel size, without validating image data. The
        /// sizes decide each page's orientation before the page is drawn.
        /// </summary>
        public static void Print(PrintRequest request, IReadOnlyList<byte[]> pngPages, string? printToFile)
        {
            var sizes = new List<Size>(pngPages.Count);
            foreach (var png in pngPages)
            {
                using var image = Image.FromStream(new MemoryStream(png), useEmbeddedColorManagement: false, validateImageData: false);
                sizes.Add(image.Size);
            }

            PrintPages(request, pngPages, sizes, printToFile);
        }

        /// <summary>白背景の 24bpp 画像へ複製する（透過を除いてプリンタへ渡す）。</summary>
        private static Bitmap DecodeForPrinting(byte[] png)
        {
            // The image is drawn onto a white-cleared 24bpp copy, so transparent areas print
            // white. On success the caller owns the copy; on failure it is disposed before
            // rethrowing.
            using var image = Image.FromStream(new MemoryStream(png));
            var copy = new Bitmap(image.Width, image.Height, System.Drawing.Imaging.PixelFormat.Format24bppRgb);
            try
            {
                copy.SetResolution(image.HorizontalResolution, image.VerticalResolution);
                using var graphics = Graphics.FromImage(copy);
                graphics.Clear(Color.White);
                graphics.DrawImage(image, new Rectangle(0, 0, image.Width, image.Height));
                return copy;
            }
            catch
            {
                copy.Dispose();
                throw;
            }
        }

        private static void PrintPages(
            PrintRequest request,
            IReadOnlyList<byte[]> pngPages,
            IReadOnlyList<Size> sizes,
            string? printToFile)
        {
            // Both event handlers share paper and index. QueryPageSettings runs before each
            // PrintPage for the same index, and index advances only after a page is drawn.
            System.Drawing.Printing.PaperSize? paper;
            var index = 0;
            using var document = new System.Drawing.Printing.PrintDocument
            {
                DocumentName = "これを「甲」するアプリ",
            };
            document.PrinterSettings.PrinterName = request.PrinterName;
            if (printToFile is not null)
            {
                document.PrinterSettings.PrintToFile = true;
                document.PrinterSettings.PrintFileName = printToFile;
            }

            // Clamped to the short range, so 0 becomes 1 and 100000 becomes 32767.
            document.PrinterSettings.Copies = (short)Math.Clamp(request.Copies, 1, short.MaxValue);
            document.PrinterSettings.Collate = true;
            document.DefaultPageSettings.Color = request.Color;
            // 原点は印刷可能領域の左上（OriginAtMargins==false）。
            document.OriginAtMargins = false;

            // Duplex is set only when the printer reports support. LongEdge maps to Vertical,
            // ShortEdge to Horizontal, and anything else to Simplex.
            if (document.PrinterSettings.CanDuplex)
            {
                document.PrinterSettings.Duplex = request.Duplex switch
                {
                    Core.Models.PrintDuplex.LongEdge => System.Drawing.Printing.Duplex.Vertical,
                    Core.Models.PrintDuplex.ShortEdge => System.Drawing.Printing.Duplex.Horizontal,
                    _ => System.Drawing.Printing.Duplex.Simplex,
                };
            }

            // An unknown or blank paper name leaves the printer's default paper in place.
            paper = FindPaperSize(document.PrinterSettings, request.PaperSizeName);
            if (paper is not null)
            {
                document.DefaultPageSettings.PaperSize = paper;
            }

            document.QueryPageSettings += (_, e) =>
            {
                if (index >= sizes.Count)
                {
                    return;
                }

                if (paper is not null)
                {
                    e.PageSettings.PaperSize = paper;
                }

                // Landscape is decided per page from the requested orientation and that page's
                // pixel width and height.
                e.PageSettings.Landscape = PrintPageLayout.ResolveLandscape(
                    request.Orientation,
                    sizes[index].Width,
                    sizes[index].Height);
            };
            document.PrintPage += (_, e) =>
            {
                // Missing Graphics or no pages left ends the job.
                if (e.Graphics is null || index >= pngPages.Count)
                {
                    e.HasMorePages = false;
                    return;
                }

                // Each page is decoded just before drawing and disposed right after, so only one
                // full bitmap is held at a time.
                using (var bitmap = DecodeForPrinting(pngPages[index]))
                {
                    DrawFitted(e.Graphics, bitmap, e.PageBounds);
                }

                index++;
                e.HasMorePages = index < pngPages.Count;
            };

            // Blocks until every page has been handed to the spooler or file.
            document.Print();
        }

        private static void DrawFitted(Graphics graphics, Image page, Rectangle pageBounds)
        {
            // The printable area is rounded inward: left and top round up, right and bottom round
            // down. Example: clip X 12.4 and Right 838.7 give left 13 and width 825.
            var visibleClip = graphics.VisibleClipBounds;
            var left = (int)Math.Ceiling(visibleClip.X);
            var top = (int)Math.Ceiling(visibleClip.Y);
            var width = (int)Math.Floor(visibleClip.Right) - left;
            var height = (int)Math.Floor(visibleClip.Bottom) - top;
            if (width <= 0 || height <= 0)
            {
                // 印刷可能領域が取れない場合はページ全体に合わせる。
                width = pageBounds.Width;
                height = pageBounds.Height;
                left = 0;
                top = 0;
            }

            // PrintPageLayout.Fit places the image within the chosen box; the pixel rectangle it
            // returns is used as is.
            var placement = PrintPageLayout.Fit(page.Width, page.Height, left, top, width, height);
            graphics.DrawImage(page, new Rectangle(placement.X, placement.Y, placement.Width, placement.Height));
        }
    }
}
