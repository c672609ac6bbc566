namespace EvidenceStamper.Core.Models
{
    /// <summary>
    /// One edit operation attached to a <see cref="PdfEditPage"/>
    /// (redaction / marker / text / image patch). Every subtype is a
    /// distinct authored intent the renderer later replays in order, so
    /// the subtype itself records which kind of edit this is.
    ///
    /// Coordinates are in PDF POINTS (1/72 inch) measured in the
    /// source page's own native coordinate space (origin at the TOP-LEFT,
    /// Y increasing downward, applied to the ORIGINAL, pre-rotation page,
    /// not the rotated display image).
    /// </summary>
    public abstract record PdfEditInstruction
    {
    }
}
