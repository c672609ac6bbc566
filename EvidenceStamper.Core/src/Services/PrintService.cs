/*
 * Printing contract: an implementation reports its print method, lists printers, gives a printer's
 * capabilities, prints a request or opens a PDF in the default viewer.
 */
using EvidenceStamper.Core.Models;

namespace EvidenceStamper.Core.Services;

/// <summary>
/// Whether printing goes through the app's own dialog, the system viewer, or is unsupported.
/// </summary>
public enum PrintMethod
{
    Unsupported,

    AppDialog,

    SystemViewer,
}

public interface IPrintService
{
    PrintMethod Method { get; }

    IReadOnlyList<string> GetPrinters();
    string? GetDefaultPrinter();
    PrinterCapabilities GetCapabilities(string printerName);

    Task PrintAsync(PrintRequest request, CancellationToken cancellationToken = default);

    /// <summary>
    /// Opens the PDF in the default viewer.
    /// </summary>
    Task OpenInViewerAsync(string pdfPath, CancellationToken cancellationToken = default);
}
