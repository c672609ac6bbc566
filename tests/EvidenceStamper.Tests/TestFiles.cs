using System.Text;
using EvidenceStamper.Core.Models;
using EvidenceStamper.Core.Services;
using PdfSharp.Drawing;
using PdfSharp.Pdf;
using SkiaSharp;

namespace EvidenceStamper.Tests;

/// <summary>The input files the tests make for themselves, each written to the given path.</summary>
internal static class TestFiles
{
    /// <summary>Writes a PDF whose pages are the given raw content streams (Helvetica as /F1).</summary>
    public static string HelveticaPdf(string path, double width, double height, params string[] contents)
    {
        using var document = new PdfDocument();
        var font = new PdfDictionary(document);
        font.Elements["/Type"] = new PdfName("/Font");
        font.Elements["/Subtype"] = new PdfName("/Type1");
        font.Elements["/BaseFont"] = new PdfName("/Helvetica");
        document.Internals.AddObject(font);
        foreach (var content in contents)
        {
            var page = document.AddPage();
            page.Width = XUnit.FromPoint(width);
            page.Height = XUnit.FromPoint(height);
            var fonts = new PdfDictionary(document);
            fonts.Elements["/F1"] = font.Reference;
            page.Resources.Elements["/Font"] = fonts;
            page.Contents.AppendContent().CreateStream(Encoding.ASCII.GetBytes(content));
        }
        document.Save(path);
        return path;
    }

    /// <summary>A4 pages, each showing one string in Helvetica.</summary>
    public static string TextPdf(string path, params string[] texts)
        => HelveticaPdf(path, 595.28, 841.89, texts.Select(t => $"BT /F1 24 Tf 72 700 Td ({t}) Tj ET").ToArray());

    /// <summary>A4 pages, each showing one filled box, lower on each page.</summary>
    public static string BoxPdf(string path, int pages)
    {
        using var document = new PdfDocument();
        for (var i = 0; i < pages; i++)
        {
            using var graphics = XGraphics.FromPdfPage(document.AddPage());
            graphics.DrawRectangle(XBrushes.SteelBlue, 100, 100 + i * 50, 300, 200);
        }
        document.Save(path);
        return path;
    }

    public static string Png(string path, int width, int height, SKColor color)
    {
        using var bitmap = new SKBitmap(width, height);
        bitmap.Erase(color);
        File.WriteAllBytes(path, bitmap.Encode(SKEncodedImageFormat.Png, 100).ToArray());
        return path;
    }
}

/// <summary>Answers with the given passwords in turn, then cancels; records each question.</summary>
internal sealed class PasswordPrompt(params string[] answers) : IPdfPasswordPrompt
{
    public List<(string FileName, bool PreviousAttemptWasWrong)> Asked { get; } = [];

    public Task<string?> AskAsync(string fileName, bool previousAttemptWasWrong, CancellationToken cancellationToken = default)
    {
        Asked.Add((fileName, previousAttemptWasWrong));
        return Task.FromResult(Asked.Count <= answers.Length ? answers[Asked.Count - 1] : null);
    }
}

/// <summary>Stands in for PDFium's outside-content check with the given answer; records the windows asked about.</summary>
internal sealed class FakeInspector(Func<PdfPageWindow, PdfOutsideContentStatus> status) : IPdfOutsideContentInspector
{
    public List<PdfPageWindow> Seen { get; } = [];

    public Task<IReadOnlyList<PdfOutsideContentStatus>> InspectAsync(
        string pdfPath, IReadOnlyList<PdfPageWindow> windows, CancellationToken cancellationToken = default)
    {
        Seen.AddRange(windows);
        return Task.FromResult<IReadOnlyList<PdfOutsideContentStatus>>(windows.Select(status).ToList());
    }
}
