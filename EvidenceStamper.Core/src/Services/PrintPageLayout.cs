using EvidenceStamper.Core.Models;

namespace EvidenceStamper.Core.Services;

/// <summary>Where one page's artwork goes on a printed page; the margin around it is left blank.</summary>
public readonly record struct PrintPagePlacement(int X, int Y, int Width, int Height);

/// <summary>
/// Placement, orientation and render size of pages when printing.
/// </summary>
public static class PrintPageLayout
{
    /// <summary>Short edge of A4 in inches; used when the paper size is not known.</summary>
    public const double A4ShortEdgeInches = 8.27;

    /// <summary>
    /// The page fitted inside the given area keeping its own proportions, centred in it.
    /// When the page or the area has no size, the area itself is returned.
    /// </summary>
    public static PrintPagePlacement Fit(int pageWidth, int pageHeight, int areaX, int areaY, int areaWidth, int areaHeight)
    {
        // Returns the whole area with negative sizes raised to 0, so callers never see a negative
        // width or height.
        if (pageWidth <= 0 || pageHeight <= 0 || areaWidth <= 0 || areaHeight <= 0)
            return new PrintPagePlacement(areaX, areaY, Math.Max(areaWidth, 0), Math.Max(areaHeight, 0));

        // The smaller ratio keeps both sides inside the area; e.g. a 1000x500 page in a 400x400
        // area scales by 0.4 to 400x200 at Y+100.
        double scale = Math.Min(areaWidth / (double)pageWidth, areaHeight / (double)pageHeight);
        // At least 1 pixel, so a very thin page still gets a drawable size after rounding.
        int width = Math.Max(1, (int)Math.Round(pageWidth * scale));
        int height = Math.Max(1, (int)Math.Round(pageHeight * scale));
        // Integer halving puts an odd leftover pixel on the right or bottom.
        return new PrintPagePlacement(areaX + (areaWidth - width) / 2, areaY + (areaHeight - height) / 2, width, height);
    }

    /// <summary>Whether the page is wider than it is tall.</summary>
    public static bool IsLandscape(int pageWidth, int pageHeight) => pageWidth > pageHeight;

    /// <summary>
    /// Whether the page is printed landscape. <see cref="PrintOrientation.Portrait"/> and
    /// <see cref="PrintOrientation.Landscape"/> decide it directly; any other choice follows the page's own proportions.
    /// </summary>
    public static bool ResolveLandscape(PrintOrientation orientation, int pageWidth, int pageHeight) => orientation switch
    {
        PrintOrientation.Portrait => false,
        PrintOrientation.Landscape => true,
        _ => IsLandscape(pageWidth, pageHeight),
    };

    /// <summary>
    /// The width in pixels to render a page at: the paper's short edge (<paramref name="paperShortEdgeInches"/>,
    /// or A4 when it is not known or not positive) times <paramref name="dpi"/>.
    /// </summary>
    public static int RenderWidthPixels(double? paperShortEdgeInches, int dpi) =>
        (int)Math.Round((paperShortEdgeInches is > 0 ? paperShortEdgeInches.Value : A4ShortEdgeInches) * dpi);
}
