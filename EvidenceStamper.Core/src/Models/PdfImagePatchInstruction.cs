namespace EvidenceStamper.Core.Models
{
    /// <summary>
    /// Replaces a rectangular region of a PDF page with the pixels of an
    /// inserted image. Z-order relative to other instructions is decided
    /// only by list order (see <see cref="PdfEditInstruction"/>).
    ///
    /// X/Y/Width/Height are in the page's own native, pre-rotation
    /// coordinate space (y-DOWN points).
    ///
    /// <see cref="Png"/> is the INSERTED image's own bytes.
    /// </summary>
    public sealed record PdfImagePatchInstruction : PdfEditInstruction
    {
        /// <summary>
        /// Record equality compares the byte array by reference, so two patches are equal only if
        /// they share the same array. This Id still tells copies with equal geometry apart.
        /// </summary>
        public System.Guid Id { get; init; } = System.Guid.NewGuid();

        public required double X { get; init; }
        public required double Y { get; init; }
        public required double Width { get; init; }
        public required double Height { get; init; }

        /// <summary>
        /// This is init-only, but the array itself stays mutable. Equality checks the array
        /// reference, not its contents.
        /// </summary>
        public required byte[] Png { get; init; }
    }
}
