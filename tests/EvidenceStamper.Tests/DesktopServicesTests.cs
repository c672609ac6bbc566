/*
 * Tests the PDFium-based desktop services: the renderer, text extractor, structure repairer and
 * outside-content inspector. Their inputs are tiny PDFs whose pages are raw content-stream
 * operators written by TestFiles.HelveticaPdf. Every content string passed to MakePdf appears to
 * become one page, as the two-page repaired file shows. The last two tests decode HEIC through
 * LibheifHeicDecoder, which runs heif-convert through MagicImageProcessor; encoding the sample
 * also needs heif-enc on the path. Each instance owns a temporary folder that Dispose deletes
 * recursively.
 */
using System.Diagnostics;
using System.Text;
using EvidenceStamper.Core.Models;
using EvidenceStamper.Core.Services;
using EvidenceStamper.Desktop.Services;
using PdfSharp.Pdf.IO;
using SkiaSharp;

namespace EvidenceStamper.Tests;

/// <summary>The PDFium services of the Desktop part, and HEIC decoding through the MagicScaler stand-in.</summary>
public sealed class DesktopServicesTests : IDisposable
{
    private readonly string _folder = Directory.CreateTempSubdirectory("desktop-services-").FullName;

    public void Dispose() => Directory.Delete(_folder, recursive: true);

    private string MakePdf(string name, double width, double height, params string[] contents)
        => TestFiles.HelveticaPdf(Path.Combine(_folder, name), width, height, contents);

    [Theory]
    [InlineData(0, 400, 200)] // the red left half stays on the left
    [InlineData(90, 200, 400)] // turned clockwise after scaling, the left half comes to the top
    public async Task Renderer_scales_the_page_to_the_asked_width_then_turns_it(int rotation, int width, int height)
    {
        // A 200×100 pt page with a red 100×100 square over its left half. At 400 px wide the scale
        // is 2, so the bitmap is 400×200, or 200×400 once turned 90 degrees. Pixel (100,100) is
        // red in both cases. The second probe lands in the white half: (300,100) unturned,
        // (100,300) turned.
        var pdf = MakePdf("render.pdf", 200, 100, "1 0 0 rg 0 0 100 100 re f");

        await using var document = await new PdfiumPdfRenderer().OpenAsync(pdf);
        // Page numbers here start at 1; the width is in pixels and the rotation in degrees.
        using var bitmap = SKBitmap.Decode(await document.RenderPageAsync(1, 400, rotation));

        Assert.Equal(1, document.PageCount);
        Assert.Equal((width, height), (bitmap.Width, bitmap.Height));
        Assert.Equal(SKColors.Red, bitmap.GetPixel(100, 100));
        Assert.Equal(SKColors.White, bitmap.GetPixel(width - 100, height - 100));
    }

    [Fact]
    public async Task Text_extractor_gives_characters_with_page_boxes_and_empty_for_missing_pages()
    {
        var pdf = MakePdf("text.pdf", 200, 100, "BT /F1 20 Tf 20 40 Td (AB) Tj ET");

        // Page indices here start at 0. Index 3 does not exist and comes back as the shared Empty
        // instance rather than throwing.
        var pages = await new PdfiumTextExtractor().ExtractAsync(pdf, [0, 3]);

        var page = pages[0];
        Assert.Equal((200, 100), (page.WidthPt, page.HeightPt));
        Assert.Equal("AB", string.Concat(page.Chars.Select(c => c.Text)));
        // 'A' starts 20 pt from the left; its box lies about the baseline 40 pt from the bottom (y grows downward).
        var a = page.Chars[0].Box;
        // Boxes are fractions of the page size: 20/200 = 0.1 across. The baseline is 40 pt up a
        // 100 pt page, that is 0.6 from the top, so a 20 pt glyph spans roughly 0.35–0.5 to
        // 0.55–0.7.
        Assert.InRange(a.X, 0.09, 0.11);
        Assert.InRange(a.Y, 0.35, 0.5);
        Assert.InRange(a.Y + a.Height, 0.55, 0.7);
        Assert.True(page.HasText);
        Assert.Same(PdfPageText.Empty, pages[1]);
    }

    [Fact]
    public void Structure_repairer_rewrites_a_pdf_with_a_broken_cross_reference_and_drops_its_info()
    {
        var pdf = MakePdf("broken.pdf", 200, 100, "0 0 1 rg 10 10 50 50 re f", "BT /F1 12 Tf 20 40 Td (x) Tj ET");
        // Latin-1 maps each byte to one character, so the file can be cut as text and written back
        // byte for byte.
        var text = Encoding.Latin1.GetString(File.ReadAllBytes(pdf));
        // Point startxref nowhere, so the file no longer opens the ordinary way.
        var at = text.LastIndexOf("startxref", StringComparison.Ordinal) + "startxref".Length;
        // Keeps everything through the keyword, then writes an offset far beyond the end of the
        // file.
        File.WriteAllBytes(pdf, Encoding.Latin1.GetBytes(text[..at] + "\n999999\n%%EOF\n"));
        // Confirms the source trailer had /Info, so its absence after repair is meaningful.
        Assert.Contains("/Info", text);

        var output = Path.Combine(_folder, "repaired.pdf");
        Assert.True(new PdfiumStructureRepairer().TryRepair(pdf, output));

        using var repaired = PdfReader.Open(output, PdfDocumentOpenMode.Import);
        Assert.Equal(2, repaired.PageCount);
        var repairedText = Encoding.Latin1.GetString(File.ReadAllBytes(output));
        // Searches only from the last trailer keyword onward, that is, the final trailer.
        var trailer = repairedText.LastIndexOf("trailer", StringComparison.Ordinal);
        Assert.DoesNotContain("/Info", repairedText[trailer..]);
    }

    [Fact]
    public void Structure_repairer_refuses_what_pdfium_cannot_open()
    {
        var junk = Path.Combine(_folder, "junk.pdf");
        // A header with no objects at all: TryRepair must return false and write no output.
        File.WriteAllText(junk, "%PDF-1.7 nothing else");
        var output = Path.Combine(_folder, "junk-repaired.pdf");

        Assert.False(new PdfiumStructureRepairer().TryRepair(junk, output));
        Assert.False(File.Exists(output));
    }

    [Fact]
    public async Task Outside_content_inspector_finds_ink_past_the_page_and_leaves_unconfirmed_windows_unknown()
    {
        var pdf = MakePdf(
            "outside.pdf", 200, 200,
            "0 0 1 rg 20 20 50 50 re f",      // inside
            "0 0 1 rg -30 20 80 50 re f",     // runs past the left edge
            "BT /F1 20 Tf 180 100 Td (WW) Tj ET"); // text running past the right edge

        // Windows give a page index and corner coordinates matching the 200×200 page. Page 0 holds
        // only the inside square, so it is Clear. Page 1's rectangle starts at x = −30 and page
        // 2's text starts at x = 180, so both are Found. A window that disagrees with the page
        // box, or names a missing page, stays Unknown.
        var statuses = await new PdfiumOutsideContentInspector().InspectAsync(pdf,
        [
            new PdfPageWindow(0, 0, 0, 200, 200),
            new PdfPageWindow(1, 0, 0, 200, 200),
            new PdfPageWindow(2, 0, 0, 200, 200),
            new PdfPageWindow(0, 0, 0, 100, 100), // does not agree with the page box
            new PdfPageWindow(7, 0, 0, 200, 200), // no such page
        ]);

        Assert.Equal(
            [PdfOutsideContentStatus.Clear, PdfOutsideContentStatus.Found, PdfOutsideContentStatus.Found,
             PdfOutsideContentStatus.Unknown, PdfOutsideContentStatus.Unknown],
            statuses);
    }

#pragma warning disable CA1416 // LibheifHeicDecoder is marked for Windows; here it runs on the libheif stand-in.
    [Fact]
    public void Heic_decoder_turns_a_heic_photo_into_jpeg()
    {
        // A 64×32 solid red PNG, then encoded to HEIC at quality 90; the test waits for heif-enc
        // to finish before decoding.
        var png = TestFiles.Png(Path.Combine(_folder, "photo.png"), 64, 32, SKColors.Red);

        var heic = Path.Combine(_folder, "photo.heic");
        using (var encoder = Process.Start("heif-enc", ["-q", "90", png, "-o", heic])!)
        {
            encoder.WaitForExit();
        }

        using var jpeg = new LibheifHeicDecoder().DecodeToJpeg(heic);

        // The returned stream must already be rewound so callers read from the start.
        Assert.Equal(0, jpeg.Position);
        using var codec = SKCodec.Create(jpeg);
        Assert.Equal(SKEncodedImageFormat.Jpeg, codec.EncodedFormat);
        using var decoded = SKBitmap.Decode(codec);
        Assert.Equal((64, 32), (decoded.Width, decoded.Height));
        var pixel = decoded.GetPixel(32, 16);
        // HEIC and JPEG are both lossy, so the centre pixel only has to be near red, not exactly
        // red.
        Assert.True(pixel.Red > 200 && pixel.Green < 60 && pixel.Blue < 60, pixel.ToString());
    }

    [Fact]
    public void Heic_decoder_reports_a_file_it_cannot_decode()
    {
        var heic = Path.Combine(_folder, "broken.heic");
        File.WriteAllText(heic, "not an image");

        // A file that is not an image must surface as InvalidOperationException with this message
        // prefix.
        var error = Assert.Throws<InvalidOperationException>(() => new LibheifHeicDecoder().DecodeToJpeg(heic));
        Assert.StartsWith("HEIC/HEIF画像の読み込みに失敗しました", error.Message);
    }
#pragma warning restore CA1416
}
