/*
 * Runs the PDF edit tab's jobs end to end through the Core services and checks what lands in the
 * saved files. Each test builds small PDFs in its own temporary folder, loads them into page
 * lists, applies edits, then saves, combines, trims or prints. The output is reopened with
 * PdfSharp and checked through its content operators, image placements and decoded pixel colours.
 * FakeRenderer renders a page from its one embedded picture, so the paths that need rendering run
 * without PDFium; one test uses PdfiumPdfRenderer directly. Dispose deletes the folder after each
 * test.
 */
using EvidenceStamper.Core.Models;
using EvidenceStamper.Core.Services;
using EvidenceStamper.Desktop.Services;
using PdfSharp.Drawing;
using PdfSharp.Pdf;
using PdfSharp.Pdf.Content;
using PdfSharp.Pdf.Content.Objects;
using PdfSharp.Pdf.IO;
using SkiaSharp;
using Xunit;

namespace EvidenceStamper.Tests;

/// <summary>
/// The PDF編集 tab's jobs through Core as the program joins them: load a PDF into a workspace, edit it,
/// save, split and merge, combine, trim, split a spread, print.
/// </summary>
public sealed class PdfEditJobsTests : IDisposable
{
    /// <summary>
    /// Shared by every test; it has no fields and each call reopens the file by path, so nothing
    /// carries over between tests.
    /// </summary>
    private static readonly FakeRenderer Renderer = new();
    /// <summary>
    /// xUnit makes a new instance per test, so each test gets its own uniquely named folder for all
    /// generated inputs and outputs.
    /// </summary>
    private readonly string _dir = Directory.CreateTempSubdirectory("pdfedit-jobs").FullName;

    /// <summary>
    /// The recursive delete removes every file a test wrote into its folder.
    /// </summary>
    public void Dispose() => Directory.Delete(_dir, recursive: true);

    [Fact]
    public async Task SaveBurnsRedactionAndDrawsMarkerTextPageNumbersAndBookmarks()
    {
        var pages = PdfEditDocumentService.Load(TextPdf("edit.pdf", "SECRET", "PUBLIC"));
        // Edits do not change the list in place; they return a new list, which is why pages is
        // reassigned. Rectangles are fractions of the page: this box covers 5% to 95% of the width
        // and 5% to 25% of the height.
        pages = PdfEditDocumentService.AddRedaction(pages, pages[0].Id, new(0.05, 0.05, 0.9, 0.2), PdfRedactionFill.Black);
        // A mis-click (a box too small to see) adds nothing.
        Assert.Same(pages, PdfEditDocumentService.AddRedaction(pages, pages[0].Id, new(0.5, 0.5, 0.0005, 0.1), PdfRedactionFill.Black));
        // The marker rectangle and the text both go on the second page, which has no redaction and
        // so keeps its vector content.
        pages = PdfEditDocumentService.AddMarker(pages, pages[1].Id, new(0.1, 0.1, 0.5, 0.1), 0xFFFFFF00);
        pages = PdfEditDocumentService.AddText(pages, pages[1].Id, new PdfTextInstruction { X = 0.5, Y = 0.5, Text = "メモ" });
        var document = new PdfEditDocument
        {
            DisplayName = "edit",
            Pages = pages,
            PageNumbers = new PdfPageNumberSettings { Position = PdfPageNumberPosition.BottomCenter },
            Bookmarks = [new() { Title = "一", PageId = pages[0].Id }, new() { Title = "二", PageId = pages[1].Id, Level = 1 }],
        };
        var output = Path.Combine(_dir, "out.pdf");

        // FakeRenderer is passed for the redaction burn; the inspector argument is null.
        await PdfEditSaveService.SaveAsync(document, output, Renderer, null);

        using var saved = PdfReader.Open(output, PdfDocumentOpenMode.Import);
        // The redacted page is one picture: its text is gone and the box is black.
        Assert.DoesNotContain(Operators(saved.Pages[0]), IsTextShow);
        // One image placement means the whole redacted page was replaced by a single picture.
        Assert.Single(PdfImageBoundsService.GetImagePlacements(saved.Pages[0]));
        // Half the width and 15% of the height fall inside the box (5%–95% wide, 5%–25% high), so
        // that pixel must be burned black.
        using (var image = PageImage(saved.Pages[0]))
            Assert.Equal(SKColors.Black, image.GetPixel(image.Width / 2, image.Height * 15 / 100));
        // The other page keeps its text and gains the marker, the added text and its page number.
        var kept = Operators(saved.Pages[1]);
        Assert.Contains(kept, o => o.OpCode.OpCodeName == OpCodeName.Tj && o.Operands[0] is CString { Value: "PUBLIC" });
        Assert.Contains(kept, o => o.OpCode.OpCodeName == OpCodeName.re);
        // Three text shows on the second page: PUBLIC, the added メモ and the page number.
        Assert.Equal(3, kept.Count(IsTextShow));
        // Each bookmark's PageId is resolved to that page's position in the saved file, and its
        // level is kept.
        Assert.Equal([new PdfOutlineEntry("一", 0, 0), new PdfOutlineEntry("二", 1, 1)], PdfOutlines.Read(output));
    }

    [Fact]
    public async Task SaveWithOpenPasswordNeedsThePassword()
    {
        // Passing null for the renderer and the inspector is enough here because nothing on the
        // page needs rendering.
        var document = new PdfEditDocument { DisplayName = "lock", Pages = PdfEditDocumentService.Load(TextPdf("lock.pdf", "TEXT")) };
        var output = Path.Combine(_dir, "locked.pdf");

        // An empty password is rejected with ArgumentException rather than producing an
        // unprotected file.
        await Assert.ThrowsAsync<ArgumentException>(() => PdfEditSaveService.SaveAsync(document, output, null, null, ""));
        await PdfEditSaveService.SaveAsync(document, output, null, null, "pw");

        // Opening without the password must fail, which proves the open password was applied.
        Assert.ThrowsAny<Exception>(() => PdfReader.Open(output, PdfDocumentOpenMode.Import).Dispose());
        using var opened = PdfReader.Open(output, "pw", PdfDocumentOpenMode.Import);
        Assert.Equal(1, opened.PageCount);
    }

    [Fact]
    public async Task CompressionShrinksALargeImagePage()
    {
        // An A4 page in points, filled by a 1400 × 1980 noisy picture that Flate keeps large.
        var source = ImagePdf("scan.pdf", 595.28, 841.89, Grain(1400, 1980));
        var document = new PdfEditDocument
        {
            DisplayName = "scan",
            Pages = PdfEditDocumentService.Load(source),
            Compression = new PdfCompressionSettings { Enabled = true, Quality = PdfCompressionQuality.Standard },
        };
        var output = Path.Combine(_dir, "small.pdf");

        await PdfEditSaveService.SaveAsync(document, output, Renderer, null);

        // The compressed output has to be less than half the size of the source.
        Assert.True(new FileInfo(output).Length * 2 < new FileInfo(source).Length);
    }

    [Fact]
    public async Task SplitAndMergeDocuments()
    {
        var document = new PdfEditDocument { DisplayName = "三枚", Pages = PdfEditDocumentService.Load(TextPdf("three.pdf", "A", "B", "C")) };

        // The split happens at index 1: page A goes to the first part and B and C go to the
        // second. The third argument lists names already in use.
        var (before, after) = PdfEditWorkspaceService.SplitDocument(document, 1, ["三枚"]);
        // Merging follows the list order, so the second part's pages come first and the result
        // takes its name, giving "三枚_2等".
        var merged = PdfEditWorkspaceService.MergeDocuments([after, before]);

        Assert.Equal("三枚_2", after.DisplayName);
        Assert.Equal(["A"], await SavedTexts(before));
        Assert.Equal(["B", "C"], await SavedTexts(after));
        Assert.Equal("三枚_2等", merged.DisplayName);
        Assert.Equal(["B", "C", "A"], await SavedTexts(merged));
        // Merging an empty list is refused.
        Assert.Throws<ArgumentException>(() => PdfEditWorkspaceService.MergeDocuments([]));
    }

    [Fact]
    public async Task CombineTwoPagesOnOneSheet()
    {
        // Two A4 pages, one filled solid red and one solid blue.
        var pages = PdfEditDocumentService.Load(ImagePdf("two.pdf", 595.28, 841.89, Solid(SKColors.Red), Solid(SKColors.Blue)));
        var output = Path.Combine(_dir, "sheet.pdf");

        var result = await PdfEditCombineService.CombineAsync(pages[0], pages[1], output, Renderer, null);

        // Two portrait A4 pages side by side need 2 × 595.28 ≈ 1190.55 pt of width at the A4
        // height, which is A3 landscape.
        Assert.Equal(PdfCombinePaper.A3Landscape, result.Layout.Paper);
        using var saved = PdfReader.Open(output, PdfDocumentOpenMode.Import);
        Assert.Equal(1, saved.PageCount);
        Assert.Equal(1190.55, saved.Pages[0].Width.Point, 0.5);
        Assert.Equal(841.89, saved.Pages[0].Height.Point, 0.5);
    }

    [Fact]
    public async Task RedactionOverTextOnACombinedSheetSaves()
    {
        // PDFium, as in the program: the A3 sheet is checked at 1000 px, where this box is 18 px high
        // and its top edge falls a quarter pixel into a row.
        var renderer = new PdfiumPdfRenderer();
        var inspector = new PdfiumOutsideContentInspector();
        var pages = PdfEditDocumentService.Load(TextPdf("two.pdf", "SECRET", "PUBLIC"));
        var sheet = (await PdfEditCombineService.CombineAsync(pages[0], pages[1], Path.Combine(_dir, "sheet.pdf"), renderer, inspector)).Page;
        var document = new PdfEditDocument
        {
            DisplayName = "sheet",
            Pages = PdfEditDocumentService.AddRedaction([sheet], sheet.Id, new(0.05, 0.146, 0.1, 0.025), PdfRedactionFill.Black),
        };
        var output = Path.Combine(_dir, "redacted.pdf");

        await PdfEditSaveService.SaveAsync(document, output, renderer, inspector);

        using var saved = PdfReader.Open(output, PdfDocumentOpenMode.Import);
        // Saving finishes, and the redacted sheet becomes one picture.
        Assert.Single(PdfImageBoundsService.GetImagePlacements(saved.Pages[0]));
    }

    [Fact]
    public async Task TrimToNewDocumentKeepsTheFramedPartAtActualSize()
    {
        var document = new PdfEditDocument { DisplayName = "見開き", Pages = PdfEditDocumentService.Load(SpreadPdf()) };
        var pageId = document.Pages[0].Id;

        // A frame below the minimum size makes nothing.
        Assert.Null(PdfEditWorkspaceService.TrimToNewDocument([document], document.Id, pageId, new(0.5, 0.5, 0.001, 0.001)));
        // On the 842 × 595 spread this frame spans x 0.6–0.9 and y 0.2–0.7, which lies wholly in
        // the blue right half.
        var trimmed = PdfEditWorkspaceService.TrimToNewDocument([document], document.Id, pageId, new(0.6, 0.2, 0.3, 0.5))!;

        // The trimmed document is added after the source in the workspace and named with the _1
        // suffix.
        Assert.Equal(["見開き", "見開き_1"], trimmed.Workspace.Select(d => d.DisplayName));
        var output = Path.Combine(_dir, "trim.pdf");
        await PdfEditSaveService.SaveAsync(trimmed.Created, output, Renderer, null);
        using var saved = PdfReader.Open(output, PdfDocumentOpenMode.Import);
        // The frame is placed on a portrait A4 sheet rather than a sheet of the frame's own size.
        Assert.Equal(595.28, saved.Pages[0].Width.Point, 0.5);
        Assert.Equal(841.89, saved.Pages[0].Height.Point, 0.5);
        // The 253 x 298 pt frame sits unscaled in the middle of the A4 sheet.
        using var image = PageImage(saved.Pages[0]);
        // The 297.5 pt tall frame centred on 841.89 pt runs from about 32% to 68% of the height.
        // So 20% is white margin above it, while 35% and 50% fall inside the blue frame.
        AssertNear(SKColors.Blue, image.GetPixel(image.Width / 2, image.Height / 2));
        AssertNear(SKColors.White, image.GetPixel(image.Width / 2, image.Height / 5));
        AssertNear(SKColors.Blue, image.GetPixel(image.Width / 2, image.Height * 35 / 100));
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public async Task SpreadSplitsIntoLeftAndRight(bool leftFirst)
    {
        var pages = PdfEditDocumentService.Load(SpreadPdf());
        // The split is at the middle (0.5); leftFirst decides whether the left half becomes the
        // first page.
        pages = PdfEditDocumentService.SplitSpread(pages, [pages[0].Id], 0.5, leftFirst);
        var output = Path.Combine(_dir, "halves.pdf");

        await PdfEditSaveService.SaveAsync(new PdfEditDocument { DisplayName = "halves", Pages = pages }, output, Renderer, null);

        using var saved = PdfReader.Open(output, PdfDocumentOpenMode.Import);
        Assert.Equal(2, saved.PageCount);
        var expected = leftFirst ? new[] { SKColors.Red, SKColors.Blue } : [SKColors.Blue, SKColors.Red];
        for (var i = 0; i < 2; i++)
        {
            // Each half is 842 / 2 = 421 pt wide and keeps the full 595 pt height.
            Assert.Equal(421, saved.Pages[i].Width.Point, 0.5);
            Assert.Equal(595, saved.Pages[i].Height.Point, 0.5);
            using var image = PageImage(saved.Pages[i]);
            // Sampling near both side edges checks that each page holds only one half, with no
            // strip of the other colour.
            AssertNear(expected[i], image.GetPixel(image.Width / 10, image.Height / 2));
            AssertNear(expected[i], image.GetPixel(image.Width * 9 / 10, image.Height / 2));
        }
    }

    [Fact]
    public async Task PrintingHandsTheEditedPdfToTheViewer()
    {
        var document = new PdfEditDocument { DisplayName = "印刷", Pages = PdfEditDocumentService.Load(TextPdf("print.pdf", "A", "B")) };
        var printer = new FakePrintService(PrintMethod.SystemViewer);

        // The inspector reports every page as clear. With the SystemViewer method, PrintAsync
        // writes the edited PDF and hands its path to OpenInViewerAsync.
        var outcome = await PdfEditPrinting.PrintAsync(document, Renderer, new FakeInspector(_ => PdfOutsideContentStatus.Clear), printer, null);

        try
        {
            Assert.Equal(printer.Opened, outcome.ViewerFilePath);
            // The viewer file is named from the document's display name through ToFileStem.
            Assert.Equal(PdfEditOutputNaming.ToFileStem("印刷") + ".pdf", Path.GetFileName(outcome.ViewerFilePath));
            using var printed = PdfReader.Open(outcome.ViewerFilePath!, PdfDocumentOpenMode.Import);
            Assert.Equal(2, printed.PageCount);
        }
        finally
        {
            // The viewer file's folder is removed explicitly here, since Dispose only deletes
            // _dir.
            Directory.Delete(Path.GetDirectoryName(outcome.ViewerFilePath)!, recursive: true);
        }
    }

    [Fact]
    public void PrintPagesTypedWithSpacesAroundTheDashAreOneRange()
        => Assert.Equal([2, 3], PageRangeParser.Parse("2 - 3", 5).Pages);

    [Fact]
    public void PrintPagesWithATypoedEndAndNoKnownPageCountAreRefused()
        => Assert.Equal("ページ番号が大きすぎます。", PageRangeParser.Parse("1-2000000", null).Error);

    [Theory]
    [InlineData(PrintMethod.Unsupported, typeof(PlatformNotSupportedException))]
    [InlineData(PrintMethod.AppDialog, typeof(ArgumentNullException))]
    public async Task PrintingRefusesWithoutAWayToPrint(PrintMethod method, Type expected)
    {
        var document = new PdfEditDocument { DisplayName = "印刷", Pages = PdfEditDocumentService.Load(TextPdf("print.pdf", "A")) };

        // Record.ExceptionAsync captures the exception instead of throwing, so IsType can demand
        // the exact type for each print method.
        var error = await Record.ExceptionAsync(() =>
            PdfEditPrinting.PrintAsync(document, Renderer, new FakeInspector(_ => PdfOutsideContentStatus.Clear), new FakePrintService(method), null));

        Assert.IsType(expected, error);
    }

    private async Task<string[]> SavedTexts(PdfEditDocument document)
    {
        // A GUID file name lets several calls in one test save without overwriting each other.
        var output = Path.Combine(_dir, Guid.NewGuid().ToString("N") + ".pdf");
        await PdfEditSaveService.SaveAsync(document, output, null, null);
        using var saved = PdfReader.Open(output, PdfDocumentOpenMode.Import);
        // Each page becomes the concatenation of its shown strings, in content order.
        return saved.Pages.Cast<PdfPage>()
            .Select(p => string.Concat(Operators(p).Where(IsTextShow).Select(o => ((CString)o.Operands[0]).Value)))
            .ToArray();
    }

    /// <summary>
    /// Both Tj (one string) and TJ (an array with spacing) draw text.
    /// </summary>
    private static bool IsTextShow(COperator o) => o.OpCode.OpCodeName is OpCodeName.Tj or OpCodeName.TJ;

    /// <summary>
    /// ContentReader parses the page's content stream; operands and other objects are dropped and
    /// only operators are kept.
    /// </summary>
    private static List<COperator> Operators(PdfPage page) => ContentReader.ReadContent(page).OfType<COperator>().ToList();

    /// <summary>
    /// The tolerance is the sum of the absolute channel differences, which must stay under 60. For
    /// example, (10,10,230) against blue (0,0,255) gives 45 and passes, allowing for resampling and
    /// JPEG loss.
    /// </summary>
    private static void AssertNear(SKColor expected, SKColor actual) =>
        Assert.True(Math.Abs(expected.Red - actual.Red) + Math.Abs(expected.Green - actual.Green) + Math.Abs(expected.Blue - actual.Blue) < 60,
            $"{actual} is not near {expected}");

    /// <summary>
    /// Delegates to TestFiles with a path inside this test's folder.
    /// </summary>
    private string TextPdf(string name, params string[] texts) => TestFiles.TextPdf(Path.Combine(_dir, name), texts);

    /// <summary>Pages of the given size, each filled by one picture.</summary>
    private string ImagePdf(string name, double widthPt, double heightPt, params SKBitmap[] pictures)
    {
        // Each picture becomes one page of the given size, drawn to fill the whole page.
        using var document = new PdfDocument();
        foreach (var picture in pictures)
        {
            // The method takes ownership of the bitmaps passed in and disposes each one after
            // drawing it.
            using (picture)
            using (var png = new MemoryStream(SKImage.FromBitmap(picture).Encode(SKEncodedImageFormat.Png, 100).ToArray()))
            using (var image = XImage.FromStream(png))
            {
                var page = document.AddPage();
                page.Width = XUnit.FromPoint(widthPt);
                page.Height = XUnit.FromPoint(heightPt);
                using var gfx = XGraphics.FromPdfPage(page);
                gfx.DrawImage(image, 0, 0, widthPt, heightPt);
            }
        }
        return Save(document, name);
    }

    /// <summary>A landscape 842 x 595 pt spread: red on the left, blue on the right.</summary>
    private string SpreadPdf()
    {
        // One pixel per point: red over the whole 842 × 595 bitmap, then the right half is painted
        // blue.
        var picture = Solid(SKColors.Red, 842, 595);
        using (var canvas = new SKCanvas(picture))
        using (var blue = new SKPaint { Color = SKColors.Blue })
            canvas.DrawRect(421, 0, 421, 595, blue);
        return ImagePdf("spread.pdf", 842, 595, picture);
    }

    private string Save(PdfDocument document, string name)
    {
        var path = Path.Combine(_dir, name);
        document.Save(path);
        return path;
    }

    /// <summary>
    /// The default 60 × 85 size is close to A4's proportions.
    /// </summary>
    private static SKBitmap Solid(SKColor color, int width = 60, int height = 85)
    {
        var bitmap = new SKBitmap(width, height, SKColorType.Rgba8888, SKAlphaType.Opaque);
        bitmap.Erase(color);
        return bitmap;
    }

    /// <summary>A grey gradient with fine noise, as a scan looks: Flate keeps it large, JPEG does not.</summary>
    private static SKBitmap Grain(int width, int height)
    {
        // A fixed seed makes the noise, and so the file sizes, the same on every run.
        var random = new Random(1);
        var pixels = new SKColor[width * height];
        for (var i = 0; i < pixels.Length; i++)
        {
            // The grey level rises by column from 160 to 219 across the width, with noise of −12
            // to +12 added. For example, column 700 of 1400 gives 190 ± 12, and the result is
            // clamped to the byte range.
            var level = (byte)Math.Clamp(160 + (i % width) * 60 / width + random.Next(-12, 13), 0, 255);
            pixels[i] = new SKColor(level, level, level);
        }
        return new SKBitmap(width, height, SKColorType.Rgba8888, SKAlphaType.Opaque) { Pixels = pixels };
    }

    /// <summary>The one picture a page shows, decoded (JPEG as is, Flate from its RGB or grey samples).</summary>
    private static SKBitmap PageImage(PdfPage page)
    {
        // Takes the first image XObject in the page resources, resolving indirect references to
        // their objects.
        var image = page.Resources.Elements.GetDictionary("/XObject")!.Elements.Values
            .Select(v => v is PdfSharp.Pdf.Advanced.PdfReference r ? r.Value : v)
            .OfType<PdfDictionary>()
            .First(d => d.Elements.GetName("/Subtype") == "/Image");
        // A DCT stream is a complete JPEG, so Skia can decode it directly.
        if (image.Elements.GetName("/Filter") == "/DCTDecode")
            return SKBitmap.Decode(image.Stream.Value);
        int width = image.Elements.GetInteger("/Width"), height = image.Elements.GetInteger("/Height");
        var samples = image.Stream.UnfilteredValue;
        // The channel count is inferred from the sample count: 3 for RGB, 1 for grey, at one byte
        // per sample.
        var channels = samples.Length / (width * height);
        var pixels = new SKColor[width * height];
        for (var i = 0; i < pixels.Length; i++)
            pixels[i] = channels >= 3
                ? new SKColor(samples[i * channels], samples[(i * channels) + 1], samples[(i * channels) + 2])
                : new SKColor(samples[i], samples[i], samples[i]);
        return new SKBitmap(width, height, SKColorType.Rgba8888, SKAlphaType.Opaque) { Pixels = pixels };
    }

    /// <summary>
    /// Stands in for PDFium: draws a page's one picture where the page places it, on white; a page
    /// without a picture renders white.
    /// </summary>
    private sealed class FakeRenderer : IPdfRenderer
    {
        public Task<IPdfDocument> OpenAsync(string filePath, CancellationToken cancellationToken = default) =>
            Task.FromResult<IPdfDocument>(new Document(filePath));

        /// <summary>
        /// Holds only the path; each member reopens the file, so nothing stays open between calls.
        /// </summary>
        private sealed class Document(string path) : IPdfDocument
        {
            public int PageCount
            {
                get
                {
                    using var document = PdfReader.Open(path, PdfDocumentOpenMode.Import);
                    return document.PageCount;
                }
            }

            public Task<byte[]> RenderPageAsync(int pageNumber, int targetWidthPixels, int rotationDegrees = 0, CancellationToken cancellationToken = default)
            {
                using var document = PdfReader.Open(path, PdfDocumentOpenMode.Import);
                var page = document.Pages[pageNumber - 1];
                // The scale is pixels per point. The height follows the page's proportions and is
                // kept at least 1 pixel.
                var scale = targetWidthPixels / page.Width.Point;
                using var bitmap = new SKBitmap(targetWidthPixels, Math.Max(1, (int)Math.Round(page.Height.Point * scale)));
                using (var canvas = new SKCanvas(bitmap))
                {
                    canvas.Clear(SKColors.White);
                    // The picture is drawn into the rectangle the page places it in; a page
                    // without a picture stays white.
                    if (PdfImageBoundsService.TryGetImageBounds(page) is { } b)
                    {
                        using var picture = PageImage(page);
                        canvas.DrawBitmap(picture, new SKRect((float)(b.X * scale), (float)(b.Y * scale),
                            (float)((b.X + b.Width) * scale), (float)((b.Y + b.Height) * scale)));
                    }
                }
                // Returns PNG bytes, the form RenderPageAsync callers decode.
                return Task.FromResult(SKImage.FromBitmap(bitmap).Encode(SKEncodedImageFormat.Png, 100).ToArray());
            }

            /// <summary>
            /// Nothing is held open, so there is nothing to release.
            /// </summary>
            public ValueTask DisposeAsync() => ValueTask.CompletedTask;
        }
    }

    /// <summary>
    /// Records the path passed to OpenInViewerAsync. The other members return empty values or do
    /// nothing, and GetCapabilities throws.
    /// </summary>
    private sealed class FakePrintService(PrintMethod method) : IPrintService
    {
        public string? Opened { get; private set; }

        public PrintMethod Method => method;

        public IReadOnlyList<string> GetPrinters() => [];

        public string GetDefaultPrinter() => "";

        public PrinterCapabilities GetCapabilities(string printerName) => throw new NotSupportedException();

        public Task PrintAsync(PrintRequest request, CancellationToken cancellationToken = default) => Task.CompletedTask;

        public Task OpenInViewerAsync(string pdfPath, CancellationToken cancellationToken = default)
        {
            Opened = pdfPath;
            return Task.CompletedTask;
        }
    }
}
