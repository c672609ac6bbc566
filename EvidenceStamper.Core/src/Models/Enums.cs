/*
 * Option enums for PDF compression, page-number position, evidence paper size and orientation,
 * stamp colour, duplex printing and print orientation.
 */
namespace EvidenceStamper.Core.Models;

public enum PdfCompressionQuality
{
    Standard,
    High,
}

public enum PdfPageNumberPosition
{
    BottomRight,
    BottomCenter,
}

public enum EvidencePaperSize
{
    A4,
    A3,
}

public enum EvidencePaperOrientation
{
    Portrait,
    Landscape,
}

public enum StampColor
{
    Red,
    Black,
}

public enum PrintDuplex
{
    Simplex,
    /// <summary>
    /// LongEdge and ShortEdge name the edge a two-sided print flips on.
    /// </summary>
    LongEdge,
    ShortEdge,
}

/// <summary>Which paper the fitted pages are composed onto.</summary>
public enum PrintOrientation
{
    Auto,
    Portrait,
    Landscape,
}
