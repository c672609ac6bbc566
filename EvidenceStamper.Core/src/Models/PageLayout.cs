/*
 * Immutable page setup: paper size, orientation, image fitting and content rotation.
 */
namespace EvidenceStamper.Core.Models;

public readonly record struct PageLayout(
    EvidencePaperSize Size,
    EvidencePaperOrientation Orientation,
    bool FitImage = false,
    int ContentRotationDegrees = 0);
