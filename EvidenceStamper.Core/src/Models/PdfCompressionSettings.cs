/*
 * Compression options for PDF output. Off is one shared instance with Enabled false and quality
 * High.
 */
namespace EvidenceStamper.Core.Models;

public sealed record PdfCompressionSettings
{
    public static PdfCompressionSettings Off { get; } = new();

    public bool Enabled { get; init; }

    public PdfCompressionQuality Quality { get; init; } = PdfCompressionQuality.High;

    /// <summary>
    /// High gives 300 DPI. Any other quality gives 200 DPI.
    /// </summary>
    public int Dpi => Quality == PdfCompressionQuality.High ? HighDpi : StandardDpi;

    public const int StandardDpi = 200;
    public const int HighDpi = 300;
    public const int JpegQuality = 80;
}
