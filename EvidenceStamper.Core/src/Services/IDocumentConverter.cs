/*
 * CanConvert tells whether a file type is handled; ConvertToPdfAsync writes that file as a PDF at
 * the output path.
 */
using EvidenceStamper.Core.Models;

namespace EvidenceStamper.Core.Services;

public interface IDocumentConverter
{
    bool CanConvert(EvidenceFileType fileType);

    Task ConvertToPdfAsync(
        string sourcePath,
        EvidenceFileType fileType,
        string outputPdfPath,
        CancellationToken cancellationToken = default);
}
