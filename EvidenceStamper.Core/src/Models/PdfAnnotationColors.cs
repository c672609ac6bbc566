/*
 * Shared colour defaults and font-size bounds for PDF annotations, with helpers that read 8-bit
 * channels from a packed 0xAARRGGBB value.
 */
namespace EvidenceStamper.Core.Models;

public static class PdfAnnotationColors
{
    public const byte MarkerAlpha = 0x66;
    public const uint DefaultMarkerColor = 0xFFFFE63C;
    public const uint DefaultTextColor = 0xFF000000;
    public const double DefaultTextFontSize = 14;
    public const double MinTextFontSize = 6;
    public const double MaxTextFontSize = 96;

    public static uint Opaque(uint argb)
    {
        // Setting the top byte forces alpha to 0xFF and keeps RGB, so 0x00FFE63C becomes
        // 0xFFFFE63C.
        return argb | DefaultTextColor;
    }

    /// <summary>
    /// Shift, then mask the low byte. For 0xFFFFE63C, R is 0xFF, G is 0xE6 and B is 0x3C.
    /// </summary>
    public static byte R(uint argb)
    {
        return (byte)((argb >> 16) & 0xFF);
    }

    public static byte G(uint argb)
    {
        return (byte)((argb >> 8) & 0xFF);
    }

    public static byte B(uint argb)
    {
        return (byte)(argb & 0xFF);
    }
}
