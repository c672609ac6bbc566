using EvidenceStamper.Core.Models;

namespace EvidenceStamper.Core.Services;

/// <summary>
/// Unknown means the inspector could not decide, which is not the same as Clear.
/// </summary>
public enum PdfOutsideContentStatus
{
    Clear,
    Found,
    Unknown,
}

/// <summary>
/// Answers one question about the claimed area of a page: whether anything
/// lies outside it.
/// </summary>
public interface IPdfOutsideContentInspector
{
    /// <summary>
    /// Returns one status per window, in the order of the windows.
    /// </summary>
    Task<IReadOnlyList<PdfOutsideContentStatus>> InspectAsync(
        string pdfPath,
        IReadOnlyList<PdfPageWindow> windows,
        CancellationToken cancellationToken = default);
}
