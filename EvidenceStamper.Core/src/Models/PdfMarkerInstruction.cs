/*
 * Edit instruction for a marker rectangle, whose position and size must be given at creation.
 */
namespace EvidenceStamper.Core.Models;

public sealed record PdfMarkerInstruction : PdfEditInstruction
{
    public required double X { get; init; }

    public required double Y { get; init; }

    public required double Width { get; init; }

    public required double Height { get; init; }

    /// <summary>
    /// Packed ARGB value that defaults to the shared marker colour.
    /// </summary>
    public uint ColorArgb { get; init; } = PdfAnnotationColors.DefaultMarkerColor;
}
