/*
 * Turns a text file into A4 portrait pages. Line endings are normalized, tabs become spaces, and
 * each line is wrapped by its measured width using a SkiaSharp paint. The wrapped lines are then
 * cut into pages by a fixed line height. When the Japanese font can be embedded each line is drawn
 * as text; otherwise each page's lines are drawn into a PNG placed inside the margins. Both paths
 * take their ascent, line height and widths from the same paint, so text and image pages lay out
 * alike.
 */
using System.Globalization;
using System.Text;
using PdfSharp;
using PdfSharp.Drawing;
using PdfSharp.Pdf;
using SkiaSharp;

namespace EvidenceStamper.Core.Services;

/// <summary>
/// テキストファイルを A4 縦のPDFにする。<see cref="JapaneseStampFont"/> の日本語フォントで組み、
/// 長い行は余白の内側で折り返し、入りきらない行は次のページへ送る。
/// フォントを埋め込めない環境では、各ページを画像にして置く（文字の検索・コピーはできない）。
/// </summary>
public static class TextToPdfConverter
{
    private const double FontSizePoint = 10.5;
    private const double MarginPoint = 56.7; // 2cm
    private const double LineSpacing = 1.5; // times the font's own line height
    /// <summary>
    /// About 4.17 pixels per point.
    /// </summary>
    private const double ImageScale = 300.0 / 72.0; // 300 dpi for pages drawn as images
    private const string TabSpaces = "    ";

    /// <summary>日本語フォントをPDFへ埋め込んで文字として置けるか（false なら各ページを画像にする）。</summary>
    public static bool CanEmbedText => PdfOverlayPainter.TextFont.TryGet(FontSizePoint) is not null;

    public static void Convert(string sourceTxt, string outputPdf)
    {
        // Tabs become four spaces after line endings are normalized, so splitting on '\n' below
        // sees every line, and widths are measured on plain spaces.
        var text = PdfTextLayout.NormalizeLineEndings(File.ReadAllText(sourceTxt)).Replace("\t", TabSpaces, StringComparison.Ordinal);
        using var paint = PdfTextLayout.CreatePaint(FontSizePoint);
        paint.Color = SKColors.Black;
        // Skia gives ascent as a negative offset above the baseline; negating it gives the
        // distance from the top of a line to its baseline.
        var ascent = -paint.FontMetrics.Ascent;
        var lineHeight = paint.FontSpacing * LineSpacing;
        // A null font sends every page down the image path.
        var font = PdfOverlayPainter.TextFont.TryGet(FontSizePoint);

        var a4 = PageSizeConverter.ToSize(PageSize.A4);
        var textWidth = a4.Width - 2 * MarginPoint;
        var textHeight = a4.Height - 2 * MarginPoint;
        // Example: A4 is about 842 pt tall, which leaves about 728.6 pt inside the margins; with a
        // 21 pt line height that fits 34 lines. A page always gets at least one line, even if a
        // line is taller than the area.
        var linesPerPage = Math.Max(1, (int)(textHeight / lineHeight));
        var lines = new List<string>();
        foreach (var line in text.Split('\n'))
        {
            Wrap(line, paint, textWidth, lines);
        }

        // Wrap adds at least one line, so even an empty file gives one (blank) page.
        using var document = new PdfDocument();
        for (var start = 0; start < lines.Count; start += linesPerPage)
        {
            var pageLines = lines.Skip(start).Take(linesPerPage).ToList();
            var page = document.AddPage();
            page.Size = PageSize.A4;
            using var gfx = XGraphics.FromPdfPage(page);
            if (font is not null)
            {
                for (var i = 0; i < pageLines.Count; i++)
                {
                    if (pageLines[i].Length > 0)
                    {
                        // Each baseline is at the margin plus the ascent plus i line heights.
                        // Empty lines are not drawn but still take their slot.
                        gfx.DrawString(pageLines[i], font, XBrushes.Black, MarginPoint, MarginPoint + ascent + i * lineHeight, XStringFormats.BaseLineLeft);
                    }
                }
            }
            else
            {
                DrawLinesAsImage(gfx, pageLines, paint, textWidth, textHeight, ascent, lineHeight);
            }
        }

        document.Save(outputPdf);
    }

    /// <summary>1行を、幅に収まるところで折り返して lines へ足す（空行は空行のまま）。</summary>
    private static void Wrap(string line, SKPaint paint, double maxWidth, List<string> lines)
    {
        var current = new StringBuilder();
        var width = 0.0;
        var elements = StringInfo.GetTextElementEnumerator(line);
        while (elements.MoveNext())
        {
            var element = elements.GetTextElement();
            var elementWidth = paint.MeasureText(element);
            // Text elements keep surrogate pairs and combining marks whole. The Length check lets
            // a single element wider than the line sit on its own line instead of producing an
            // empty line.
            if (current.Length > 0 && width + elementWidth > maxWidth)
            {
                lines.Add(current.ToString());
                current.Clear();
                width = 0;
            }
            current.Append(element);
            width += elementWidth;
        }
        // The remainder is always added, so an empty input line yields one empty output line.
        lines.Add(current.ToString());
    }

    /// <summary>日本語フォントを埋め込めないときの代わり：ページの文字を画像にして余白の内側へ置く。</summary>
    private static void DrawLinesAsImage(XGraphics gfx, IReadOnlyList<string> lines, SKPaint paint,
        double widthPt, double heightPt, double ascent, double lineHeight)
    {
        // Sizes are rounded up so that the bitmap covers the whole text area; for example, 481.9
        // pt becomes 2008 px.
        var bw = Math.Max(1, (int)Math.Ceiling(widthPt * ImageScale));
        var bh = Math.Max(1, (int)Math.Ceiling(heightPt * ImageScale));
        using var bitmap = new SKBitmap(bw, bh, SKColorType.Rgba8888, SKAlphaType.Premul);
        using (var canvas = new SKCanvas(bitmap))
        {
            // A transparent background leaves only the glyphs covering the page.
            canvas.Clear(SKColors.Transparent);
            // After scaling, drawing coordinates are in points, so the same ascent and line height
            // as the text path apply.
            canvas.Scale((float)ImageScale);
            for (var i = 0; i < lines.Count; i++)
            {
                if (lines[i].Length > 0)
                {
                    canvas.DrawText(lines[i], 0f, (float)(ascent + i * lineHeight), paint);
                }
            }
        }

        using var image = SKImage.FromBitmap(bitmap);
        using var data = image.Encode(SKEncodedImageFormat.Png, 100);
        using var stream = new MemoryStream(data.ToArray());
        using var xImage = XImage.FromStream(stream);
        // The image is placed at the pixel size divided back by the scale, so it is not stretched
        // and only differs from the text area by the rounding.
        gfx.DrawImage(xImage, MarginPoint, MarginPoint, bw / ImageScale, bh / ImageScale);
    }
}
