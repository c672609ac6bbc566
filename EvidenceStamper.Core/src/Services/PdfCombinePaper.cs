/*
 * Three paper layouts: A3 landscape, A4 portrait or A4 landscape.
 */
namespace EvidenceStamper.Core.Services;

public enum PdfCombinePaper
{
    A3Landscape,
    A4Portrait,
    A4Landscape,
}
