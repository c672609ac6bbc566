/*
 * Extracts positioned characters from selected pages of a PDF file as PdfPageText values.
 */
using EvidenceStamper.Core.Models;

namespace EvidenceStamper.Core.Services;

public interface IPdfTextExtractor
{
    Task<IReadOnlyList<PdfPageText>> ExtractAsync(string pdfPath, IReadOnlyList<int> pageIndexes, CancellationToken cancellationToken = default);
}
