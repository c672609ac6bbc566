using EvidenceStamper.Core.Services;

namespace EvidenceStamper.Core.Models;

/// <summary>
/// Crop of a scanned page: a rotation plus a rectangle in normalized 0..1 units of the source
/// after it is turned by that rotation.
/// </summary>
public sealed record PdfSpreadCrop(int RotationDegrees, double X, double Y, double Width, double Height)
{
    /// <summary>
    /// The identity crop: no rotation, full page.
    /// </summary>
    public static readonly PdfSpreadCrop Whole = new(0, 0, 0, 1, 1);

    public (double Width, double Height) CroppedSize(double visualWidthPt, double visualHeightPt)
    {
        // Folds any rotation into 0..359, so -90 becomes 270.
        var rotation = (RotationDegrees % 360 + 360) % 360;
        var rotated = rotation == 90 || rotation == 270;
        // At 90 or 270 degrees the visual width is the source height; a 600x800 pt view at 90 with
        // Width 0.5 gives 400 pt wide.
        var sourceWidth = rotated ? visualHeightPt : visualWidthPt;
        var sourceHeight = rotated ? visualWidthPt : visualHeightPt;
        return (sourceWidth * Width, sourceHeight * Height);
    }

    /// <summary>
    /// Narrows the crop to a rectangle selected on the rotated display, composing
    /// the display rotation with the crop's own rotation.
    /// </summary>
    public PdfSpreadCrop Narrow(int displayRotationDegrees, PdfRedactionGeometry.NormalizedRect displayRect)
    {
        // Maps the current crop into display coordinates so the selected rectangle, which is
        // relative to that view, can be composed onto it.
        var sourceRect = PdfRedactionGeometry.ToDisplay(
            new PdfRedactionGeometry.NormalizedRect(X, Y, Width, Height),
            displayRotationDegrees);
        return new PdfSpreadCrop(
            PdfRedactionGeometry.NormalizeDegrees(RotationDegrees + displayRotationDegrees),
            sourceRect.X + sourceRect.Width * displayRect.X,
            sourceRect.Y + sourceRect.Height * displayRect.Y,
            sourceRect.Width * displayRect.Width,
            sourceRect.Height * displayRect.Height);
    }
}
