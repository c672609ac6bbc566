/*
 * Edit instruction that places required text at a required point. Font size, colour and rotation
 * default to 14 points, opaque black and zero degrees.
 */
namespace EvidenceStamper.Core.Models;

public sealed record PdfTextInstruction : PdfEditInstruction
{
    /// <summary>
    /// Each instance gets a new Guid unless one is given, and record equality includes it, so two
    /// otherwise identical texts are not equal.
    /// </summary>
    public Guid Id { get; init; } = Guid.NewGuid();

    public required double X { get; init; }

    public required double Y { get; init; }

    public required string Text { get; init; }

    public double FontSizePoint { get; init; } = PdfAnnotationColors.DefaultTextFontSize;

    public uint ColorArgb { get; init; } = PdfAnnotationColors.DefaultTextColor;

    public int RotationDegrees { get; init; }
}
