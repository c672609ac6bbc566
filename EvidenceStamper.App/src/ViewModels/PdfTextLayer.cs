using EvidenceStamper.Core.Models;
using EvidenceStamper.Core.Services;

namespace EvidenceStamper.App.ViewModels;

/// <summary>
/// Display-space text boxes for one page — the selectable/findable layer.
/// </summary>
public sealed class PdfTextLayer
{
    private PdfTextLayer(Guid pageId, PdfPageText source,
        IReadOnlyList<PdfRedactionGeometry.NormalizedRect?> boxes)
    {
        PageId = pageId;
        Source = source;
        Boxes = boxes;
    }

    public Guid PageId { get; }

    public PdfPageText Source { get; }

    /// <summary>One slot per char: the box in display points, or null where
    /// there is none (generated chars or chars without a box). Folded through
    /// the page rotation.</summary>
    public IReadOnlyList<PdfRedactionGeometry.NormalizedRect?> Boxes { get; }

    /// <summary>
    /// The rotation is passed through unnormalised; ToDisplay receives it exactly as given.
    /// </summary>
    public static PdfTextLayer Build(Guid pageId, PdfPageText source, int displayRotationDegrees)
    {
        // One entry per char keeps Boxes index-aligned with Source.Chars; generated or boxless
        // chars get null instead of being dropped, so that alignment holds.
        return new PdfTextLayer(pageId, source, source.Chars
            .Select(c => !c.IsGenerated && c.HasBox
                ? (PdfRedactionGeometry.NormalizedRect?)
                    PdfRedactionGeometry.ToDisplay(c.Box, displayRotationDegrees)
                : null)
            .ToList());
    }
}
