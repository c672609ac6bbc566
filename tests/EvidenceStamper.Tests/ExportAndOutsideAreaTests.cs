/*
 * Follows PdfOutsideVisibleArea from finding cropped pages, through deciding which pages hold
 * content outside their visible box, to flattening them and verifying the result. It also
 * round-trips bookmark outlines through PdfOutlines. No PDF engine is involved. The inspector
 * answers per window from a function and keeps the windows it was given, and FakeRenderer paints
 * every page white. As a result, flattening can be checked by content streams and page sizes
 * alone.
 */
using System.Text;
using Xunit;
using EvidenceStamper.Core.Models;
using EvidenceStamper.Core.Services;
using PdfSharp.Drawing;
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;
using SkiaSharp;

namespace EvidenceStamper.Tests;

public sealed class ExportAndOutsideAreaTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("es-outside-").FullName;

    public void Dispose() => Directory.Delete(_dir, recursive: true);

    [Fact]
    public async Task CroppedPageWithOutsideContent_IsFoundAndFlattenedToItsVisibleBox()
    {
        // Page 1 shows only 100..400 x 100..500; its text sits at (72, 700), outside that box.
        var path = TextPdf("cropped.pdf", "INSIDE", "SECRET");
        using (var cropped = PdfReader.Open(path, PdfDocumentOpenMode.Modify))
        {
            // A crop box at (100,100) of size 300×400, which as corners is (100,100)–(400,500).
            cropped.Pages[1].CropBox = new PdfRectangle(new XRect(100, 100, 300, 400));
            cropped.Save(path);
        }
        var inspector = new FakeInspector(w => w.PageIndex == 1 ? PdfOutsideContentStatus.Found : PdfOutsideContentStatus.Clear);

        // Only page 1's crop box differs from its full box; the out parameter still counts both
        // pages.
        Assert.Equal([1], PdfOutsideVisibleArea.FindCroppedPages(path, out var pageCount));
        Assert.Equal(2, pageCount);
        // Both pages are candidates, but the inspector reports content outside only for page 1.
        Assert.Equal([1], await PdfOutsideVisibleArea.FindPagesWithOutsideContentAsync(path, [0, 1], inspector));
        // The window sent for page 1 is its crop box in corner form.
        Assert.Equal(new PdfPageWindow(1, 100, 100, 400, 500), inspector.Seen[1]);
        // Without an inspector nothing can be measured, so every candidate is flattened.
        Assert.Equal([1], await PdfOutsideVisibleArea.FindPagesWithOutsideContentAsync(path, [1], null));
        // Before flattening, the page still carries its text.
        Assert.NotEmpty(await PdfOutsideVisibleArea.VerifyAsync(path, [1], [], null));

        // The outline is written before flattening, so the test can show that flattening keeps it.
        PdfOutlines.Write(path, [new PdfOutlineEntry("B", 0, 1)]);
        // Page 1 is re-rendered through FakeRenderer, so its text is replaced by a white image.
        await PdfOutsideVisibleArea.FlattenPagesAsync(path, [1], new FakeRenderer());

        Assert.Empty(await PdfOutsideVisibleArea.VerifyAsync(path, [1], [0], inspector));
        Assert.Empty(PdfRedactionVerifier.VerifyNoHiddenPages(path));
        using var document = PdfReader.Open(path, PdfDocumentOpenMode.Import);
        // The flattened page takes the size of its former visible box, 300×400 pt.
        Assert.Equal((300.0, 400.0), (document.Pages[1].Width.Point, document.Pages[1].Height.Point));
        Assert.DoesNotContain("SECRET", ContentText(document.Pages[1]));
        Assert.Contains("INSIDE", ContentText(document.Pages[0]));
        Assert.Equal([new PdfOutlineEntry("B", 0, 1)], PdfOutlines.Read(document));
    }

    [Fact]
    public void Outlines_WriteReadVerify_RoundTrip()
    {
        var path = TextPdf("outline.pdf", "1", "2", "3");
        PdfOutlineEntry[] entries =
            [new("第1章", 0, 0), new("1-1", 1, 1), new("1-1-1", 2, 2), new("第2章", 0, 2)];

        PdfOutlines.Write(path, entries);

        Assert.Equal(entries, PdfOutlines.Read(path));
        Assert.Empty(PdfOutlines.Verify(path, entries));
        // Verify must flag both an entry pointing at the wrong page and an entry that is missing.
        Assert.NotEmpty(PdfOutlines.Verify(path, [.. entries[..3], new("第2章", 0, 1)]));
        Assert.NotEmpty(PdfOutlines.Verify(path, entries[..3]));
    }

    private string TextPdf(string name, params string[] texts) => TestFiles.TextPdf(Path.Combine(_dir, name), texts);

    /// <summary>
    /// Joins the decoded content streams of a page as ASCII, so that drawn text can be found by a
    /// substring search.
    /// </summary>
    private static string ContentText(PdfPage page)
    {
        var text = new StringBuilder();
        foreach (PdfSharp.Pdf.Advanced.PdfContent content in page.Contents)
            text.Append(Encoding.ASCII.GetString(content.Stream.UnfilteredValue));
        return text.ToString();
    }

    /// <summary>Renders every page as a plain white square PNG of the asked width.</summary>
    private sealed class FakeRenderer : IPdfRenderer, IPdfDocument
    {
        public int PageCount => 0;

        /// <summary>
        /// The renderer returns itself as the opened document.
        /// </summary>
        public Task<IPdfDocument> OpenAsync(string filePath, CancellationToken cancellationToken = default)
            => Task.FromResult<IPdfDocument>(this);

        public Task<byte[]> RenderPageAsync(int pageNumber, int targetWidthPixels, int rotationDegrees = 0, CancellationToken cancellationToken = default)
        {
            // A square of the requested width, whatever the page's real proportions.
            using var bitmap = new SKBitmap(targetWidthPixels, targetWidthPixels);
            bitmap.Erase(SKColors.White);
            return Task.FromResult(bitmap.Encode(SKEncodedImageFormat.Png, 100).ToArray());
        }

        public ValueTask DisposeAsync() => ValueTask.CompletedTask;
    }
}
