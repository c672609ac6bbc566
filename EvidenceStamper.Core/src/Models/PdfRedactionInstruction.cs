/*
 * A rectangle to cover on a PDF page, filled black or white.
 */
namespace EvidenceStamper.Core.Models;

public sealed record PdfRedactionInstruction : PdfEditInstruction
{
    public required double X { get; init; }
    public required double Y { get; init; }
    public required double Width { get; init; }
    public required double Height { get; init; }
    /// <summary>
    /// Left unset, Fill is Black, the enum's first value.
    /// </summary>
    public PdfRedactionFill Fill { get; init; }
}

public enum PdfRedactionFill
{
    Black,
    White,
}
