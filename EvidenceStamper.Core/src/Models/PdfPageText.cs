/*
 * Extracted page text as characters, each with a normalized box and a generated flag; HasText
 * counts only non-generated, boxed, non-blank characters.
 */
using System.Linq;

namespace EvidenceStamper.Core.Models;

public readonly record struct PdfTextChar(
    string Text,
    Services.PdfRedactionGeometry.NormalizedRect Box,
    bool IsGenerated)
{
    /// <summary>
    /// A zero or negative width or height counts as no box.
    /// </summary>
    public bool HasBox => Box.Width > 0 && Box.Height > 0;
}

public sealed record PdfPageText(double WidthPt, double HeightPt, System.Collections.Generic.IReadOnlyList<PdfTextChar> Chars)
{
    public static readonly PdfPageText Empty = new(0, 0, System.Array.Empty<PdfTextChar>());
    public bool HasText => Chars.Any(c => !c.IsGenerated && c.HasBox && !string.IsNullOrWhiteSpace(c.Text));
}
