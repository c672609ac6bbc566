/*
 * Holds one bookmark entry: its title, nesting level and optional page index.
 */
namespace EvidenceStamper.Core.Services;

public sealed record PdfOutlineEntry(string Title, int Level, int? PageIndex);
