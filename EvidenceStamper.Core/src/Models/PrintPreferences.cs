/*
 * Mutable print settings; printer and paper names may be null, and defaults are one copy, simplex
 * and Auto orientation.
 */
namespace EvidenceStamper.Core.Models;

public sealed class PrintPreferences
{
    public string? PrinterName { get; set; }
    public int Copies { get; set; } = 1;
    public bool Color { get; set; }
    public PrintDuplex Duplex { get; set; } = PrintDuplex.Simplex;

    public PrintOrientation Orientation { get; set; } = PrintOrientation.Auto;

    public string? PaperSizeName { get; set; }
}
