using static EvidenceStamper.Core.Services.PdfPaperPlacement;
using static EvidenceStamper.Core.Services.PdfEditPreviewLayout;
namespace EvidenceStamper.Core.Services
{
    /// <summary>
    /// PDF-point model of a rasterized source page under source rotation
    /// and paper placement. Coordinates passed to SourceToPage are
    /// normalized and top-left-origin.
    /// </summary>
    internal readonly record struct PdfRasterPageGeometry(
        double PageWidthPt,
        double PageHeightPt,
        int ContentRotationDegrees,
        double ContentX,
        double ContentY,
        double ContentWidth,
        double ContentHeight)
    {
        public static PdfRasterPageGeometry From(Preview preview)
        {
            // Stored normalized so that -90 and 270 give the same geometry value.
            int rotation = PdfRedactionGeometry.NormalizeDegrees(preview.ContentRotationDegrees);
            // With a placement, the content sits inside a larger paper page at an offset.
            if (preview.Placement is { } p)
                return new(p.PageWidth, p.PageHeight, rotation,
                    p.X, p.Y, p.Width, p.Height);
            (double width, double height) = FinalPageSize(preview);
            // With no placement, the content fills the whole page from the origin.
            return new(width, height, rotation, 0.0, 0.0, width, height);
        }

        /// <summary>
        /// Converts normalized top-left source coordinates into normalized
        /// Y-down page coordinates.
        /// </summary>
        public (double X, double Y) SourceToPage(double u, double v)
        {
            (double displayX, double displayY) =
                PdfRedactionGeometry.PointToDisplay(u, v, ContentRotationDegrees);
            // Maps display fractions into the content box, then divides by the page size. Example:
            // ContentX 36, ContentWidth 540, PageWidthPt 612, displayX 0.5 gives (36 + 270) / 612
            // = 0.5.
            return ((ContentX + displayX * ContentWidth) / PageWidthPt,
                    (ContentY + displayY * ContentHeight) / PageHeightPt);
        }
    }
}
