/*
 * Builds the display-space overlay for one edit page by folding a display rotation into every
 * redaction, image patch, marker and text item. The source page size falls back to A4 points when
 * unset, and the frame swaps width and height for quarter turns. Redactions and patches go into
 * their own lists and also into one shared list that keeps instruction order, so they can be drawn
 * stacked as edited. Texts are measured, placed and bounded against the rotated frame.
 */
using EvidenceStamper.Core.Models;
using EvidenceStamper.Core.Services;

namespace EvidenceStamper.App.ViewModels;

/// <summary>
/// Display-space overlay geometry for one edit page: redactions, patches,
/// markers and text in page points, plus the rotated frame size they live in.
/// </summary>
public sealed record PdfOverlayContent(
    int DisplayRotationDegrees,
    double PageWidthPt,
    double PageHeightPt,
    IReadOnlyList<RedactionOverlayItem> Redactions,
    IReadOnlyList<MarkerOverlayItem> Markers,
    IReadOnlyList<TextOverlayItem> Texts)
{
    /// <summary>Redactions and image patches in instruction order.</summary>
    public IReadOnlyList<object> ContentLayer { get; init; } = Array.Empty<object>();

    /// <summary>Image patches in display space.</summary>
    public IReadOnlyList<PatchOverlayItem> Patches { get; init; } = Array.Empty<PatchOverlayItem>();

    /// <summary>
    /// Rotation 0 at A4 portrait size with no items; ContentLayer and Patches keep their empty
    /// defaults.
    /// </summary>
    public static readonly PdfOverlayContent Empty = new(
        0, PdfEditCombineService.A4ShortPt, PdfEditCombineService.A4LongPt,
        Array.Empty<RedactionOverlayItem>(),
        Array.Empty<MarkerOverlayItem>(),
        Array.Empty<TextOverlayItem>());

    /// <summary>
    /// Builds the display-space overlay for a page with its rotation folded
    /// in: the source rectangles are mapped through the rotation onto the
    /// rotated page frame.
    /// </summary>
    public static PdfOverlayContent Build(PdfEditPage page, int displayRotationDegrees)
    {
        // A zero or negative source size falls back to the A4 short or long side, so the frame
        // never has zero extent.
        double sourceWidth = page.SourceWidthPt > 0 ? page.SourceWidthPt : PdfEditCombineService.A4ShortPt;
        double sourceHeight = page.SourceHeightPt > 0 ? page.SourceHeightPt : PdfEditCombineService.A4LongPt;

        int rotation = PdfRedactionGeometry.NormalizeDegrees(displayRotationDegrees);
        // Example: with a 600 by 800 source and rotation 90, the frame is 800 wide and 600 high;
        // at 180 it stays 600 by 800.
        bool turned = rotation is 90 or 270;
        double frameWidth = turned ? sourceHeight : sourceWidth;
        double frameHeight = turned ? sourceWidth : sourceHeight;

        List<RedactionOverlayItem> redactions = new();
        List<PatchOverlayItem> patches = new();
        // Holds the same item objects as redactions and patches, interleaved in instruction order;
        // instructions of any other type are skipped.
        List<object> layers = new();
        foreach (PdfEditInstruction instruction in page.EditInstructions)
        {
            if (instruction is PdfRedactionInstruction redaction)
            {
                var item = new RedactionOverlayItem(
                    PdfRedactionGeometry.ToDisplay(redaction, rotation), redaction.Fill);
                redactions.Add(item);
                layers.Add(item);
            }
            else if (instruction is PdfImagePatchInstruction patch)
            {
                // The patch is wrapped as a NormalizedRect to reuse the redaction mapping, and the
                // rotation is kept so the image can be turned to match.
                var item = new PatchOverlayItem(
                    patch.Id,
                    PdfRedactionGeometry.ToDisplay(
                        new PdfRedactionGeometry.NormalizedRect(patch.X, patch.Y, patch.Width, patch.Height),
                        rotation),
                    rotation,
                    patch.Png);
                patches.Add(item);
                layers.Add(item);
            }
        }

        IReadOnlyList<MarkerOverlayItem> markers = page.Markers
            .Select(m => new MarkerOverlayItem(
                PdfRedactionGeometry.ToDisplay(m, rotation), m.ColorArgb))
            .ToList();

        IReadOnlyList<TextOverlayItem> texts = page.Texts
            .Select(t =>
            {
                PdfTextLayout.Layout layout = PdfTextLayout.Measure(t.Text, t.FontSizePoint);
                PdfTextLayout.Placement placement = PdfTextLayout.PlaceInFrame(t, rotation);
                // Bounds use the rotated frame size chosen above, unlike the measured layout and
                // the placement.
                PdfRedactionGeometry.NormalizedRect bounds =
                    PdfTextLayout.BoundsInFrame(t, layout, rotation, frameWidth, frameHeight);
                return new TextOverlayItem(
                    t.Id, t.Text, placement.AnchorX, placement.AnchorY,
                    placement.RotationDegrees, t.FontSizePoint, t.ColorArgb, layout, bounds);
            })
            .ToList();

        // Stores the rotation as returned by NormalizeDegrees, not the raw argument.
        return new PdfOverlayContent(rotation, frameWidth, frameHeight, redactions, markers, texts)
        {
            ContentLayer = layers,
            Patches = patches,
        };
    }
}
