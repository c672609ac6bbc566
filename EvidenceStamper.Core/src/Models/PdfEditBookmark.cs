/*
 * Outline entry tied to a page by its Guid. Level defaults to zero.
 */
namespace EvidenceStamper.Core.Models;

public sealed record PdfEditBookmark
{
    public Guid Id { get; init; } = Guid.NewGuid();

    public required string Title { get; init; }

    public required Guid PageId { get; init; }

    public int Level { get; init; }
}
