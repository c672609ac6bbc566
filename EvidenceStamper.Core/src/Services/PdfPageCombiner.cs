/*
 * Immutable records describe placing two pages into two rectangular slots on one sheet, with a
 * shared scale, and pair the resulting page with its layout.
 */
using EvidenceStamper.Core.Models;

namespace EvidenceStamper.Core.Services;

public readonly record struct PdfCombineSlot(double X, double Y, double Width, double Height);

public sealed record PdfCombineLayout(
    PdfCombinePaper Paper,
    double PageWidthPt,
    double PageHeightPt,
    bool SideBySide,
    double Scale,
    PdfCombineSlot First,
    PdfCombineSlot Second);

public sealed record PdfCombineResult(PdfEditPage Page, PdfCombineLayout Layout);
