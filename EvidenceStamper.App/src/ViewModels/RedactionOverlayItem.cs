using EvidenceStamper.Core.Models;
using EvidenceStamper.Core.Services;

namespace EvidenceStamper.App.ViewModels;

/// <summary>
/// One redaction rectangle in display points with its fill.
/// </summary>
public sealed record RedactionOverlayItem(
    PdfRedactionGeometry.NormalizedRect Rect,
    PdfRedactionFill Fill);
