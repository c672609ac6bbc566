/*
 * Bundles the settings for one print job; left at its defaults, it requests one monochrome,
 * single-sided copy at 300 dpi with automatic orientation.
 */
using EvidenceStamper.Core.Models;

namespace EvidenceStamper.Core.Services;

public sealed record PrintRequest(
    string FilePath,
    string PrinterName,
    int Copies = 1,
    bool Color = false,
    int Dpi = 300,
    IReadOnlyList<int>? Pages = null,
    PrintDuplex Duplex = PrintDuplex.Simplex,
    PrintOrientation Orientation = PrintOrientation.Auto,
    string? PaperSizeName = null);
