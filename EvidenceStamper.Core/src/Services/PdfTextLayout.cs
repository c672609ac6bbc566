/*
 * Measures multi-line stamp text with a Skia paint built from the regular stamp typeface, giving
 * per-line baselines and widths plus the overall box size. It also maps a text instruction's
 * anchor and rotation into a rotated display frame. BoundsInFrame joins the two: it takes the
 * Layout from Measure and the anchor and draw rotation from PlaceInFrame, and returns the rotated
 * box's axis-aligned bounds as fractions of the frame size.
 */
using EvidenceStamper.Core.Models;
using SkiaSharp;

namespace EvidenceStamper.Core.Services;

/// <summary>
/// Measures and places stamp text using Skia with the Japanese stamp font.
///
/// Layout conventions:
/// - Y increases downward from the text box anchor.
/// - The first baseline is <c>AscentPt</c> below the anchor (Skia baseline convention).
/// </summary>
public static class PdfTextLayout
{
    public static string FontFamilyName => JapaneseStampFont.ResolveRegular().FamilyName;

    /// <summary>
    /// CRLF must be replaced before lone CR, or "a\r\nb" would become "a\n\nb" with an extra empty
    /// line.
    /// </summary>
    public static string NormalizeLineEndings(string text) => text
        .Replace("\r\n", "\n", StringComparison.Ordinal)
        .Replace("\r", "\n", StringComparison.Ordinal);

    public static Layout Measure(string text, double fontSizePt)
    {
        using var paint = CreatePaint(fontSizePt);
        var metrics = paint.FontMetrics;
        // Skia reports ascent as a negative offset above the baseline, so it is negated to get a
        // positive distance.
        var ascentPt = -metrics.Ascent;
        var descentPt = metrics.Descent;
        var lineHeightPt = paint.FontSpacing;
        var lines = new List<Line>();

        // Split keeps empty entries, so empty text still yields one zero-width line and a trailing
        // newline adds an empty last line.
        foreach (var raw in NormalizeLineEndings(text).Split('\n'))
        {
            var width = raw.Length == 0 ? 0 : paint.MeasureText(raw);
            // With ascent 8 and line height 12, baselines fall at 8, 20 and 32.
            lines.Add(new Line(raw, ascentPt + lines.Count * lineHeightPt, width));
        }

        var widthPt = lines.Count == 0 ? 0 : lines.Max(l => l.WidthPt);
        // Spans the first line's ascent to the last line's descent: three lines with ascent 8,
        // descent 2 and line height 12 give 8 + 2 + 24 = 34.
        var heightPt = ascentPt + descentPt + (lines.Count - 1) * lineHeightPt;
        return new Layout(lines, widthPt, heightPt, lineHeightPt, ascentPt);
    }

    /// <summary>
    /// Each call returns a new paint that the caller must dispose, as Measure does with using.
    /// </summary>
    internal static SKPaint CreatePaint(double fontSizePt) => new()
    {
        Typeface = JapaneseStampFont.ResolveRegular(),
        TextSize = (float)fontSizePt,
        IsAntialias = true,
        SubpixelText = true,
        HintingLevel = SKPaintHinting.NoHinting,
    };

    public static Placement PlaceInFrame(PdfTextInstruction text, int frameRotationDegrees)
    {
        var (anchorX, anchorY) = PdfRedactionGeometry.PointToDisplay(
            text.X,
            text.Y,
            frameRotationDegrees);
        // A frame at 90 with text at 90 draws at 0.
        var drawRotation = PdfRedactionGeometry.NormalizeDegrees(
            frameRotationDegrees - text.RotationDegrees);
        return new Placement(anchorX, anchorY, drawRotation);
    }

    /// <summary>Rotates an unrotated box offset (x right, y down) by the given rotation.</summary>
    public static (double X, double Y) RotateOffset(double u, double v, int rotationDegrees) =>
        PdfRedactionGeometry.NormalizeDegrees(rotationDegrees) switch
        {
            90 => (-v, u),
            180 => (-u, -v),
            270 => (v, -u),
            _ => (u, v),
        };

    /// <summary>
    /// Rotating by the complement undoes RotateOffset: at 90, (u, v) becomes (-v, u) and then
    /// returns to (u, v).
    /// </summary>
    public static (double X, double Y) UnrotateOffset(double x, double y, int rotationDegrees) =>
        RotateOffset(x, y, 360 - PdfRedactionGeometry.NormalizeDegrees(rotationDegrees));

    /// <summary>
    /// Axis-aligned bounding box of the drawn text after rotation, in frame-normalized
    /// coordinates.
    /// </summary>
    public static PdfRedactionGeometry.NormalizedRect BoundsInFrame(
        PdfTextInstruction text,
        Layout layout,
        int frameRotationDegrees,
        double frameWidthPt,
        double frameHeightPt)
    {
        var placement = PlaceInFrame(text, frameRotationDegrees);
        // Rotates the box's far corner relative to its anchor.
        var (dx, dy) = RotateOffset(layout.WidthPt, layout.HeightPt, placement.RotationDegrees);
        var ax = placement.AnchorX * frameWidthPt;
        var ay = placement.AnchorY * frameHeightPt;
        // Rotated offsets can be negative, e.g. at 180 dx is -width, so the box starts that far
        // left of the anchor.
        var x0 = Math.Min(ax, ax + dx);
        var y0 = Math.Min(ay, ay + dy);
        return new PdfRedactionGeometry.NormalizedRect(
            x0 / frameWidthPt,
            y0 / frameHeightPt,
            Math.Abs(dx) / frameWidthPt,
            Math.Abs(dy) / frameHeightPt);
    }

    /// <summary>
    /// Anchor values are fractions of the frame size, which BoundsInFrame scales by the frame
    /// dimensions in points.
    /// </summary>
    public readonly record struct Placement(double AnchorX, double AnchorY, int RotationDegrees);

    /// <param name="BaselinePt">Baseline offset from the text box anchor corner (Skia convention).</param>
    public sealed record Line(string Text, double BaselinePt, double WidthPt);

    public sealed record Layout(
        IReadOnlyList<Line> Lines,
        double WidthPt,
        double HeightPt,
        double LineHeightPt,
        double AscentPt);
}
