/*
 * Supplies the one object that PDFium native calls lock on, chosen once in the static constructor
 * and read by the repairer and the text extractor.
 */
using System.Reflection;

namespace EvidenceStamper.Desktop.Services;

/// <summary>
/// PDFium のネイティブ呼び出しを直列化するロックの実体。
/// PDFtoImage 内部のロック文字列を取得できればそれを共有し、取得できなければ
/// 同じ値のインターン文字列をロック対象にする。
/// </summary>
internal static class PdfiumLock
{
    private const string PdfToImageLockValue = "e362349b-001d-4cb2-bf55-a71606a3e36f";
    public static readonly object Gate;
    public static readonly bool SharedWithPdfToImage;

    static PdfiumLock()
    {
        object? shared = null;
        try
        {
            // A missing type or field leaves shared null, and the empty catch stops reflection
            // errors from failing type initialization.
            shared = typeof(PDFtoImage.Conversion).Assembly
                .GetType("PDFtoImage.Internals.NativeMethods")
                ?.GetField("LockString", BindingFlags.NonPublic | BindingFlags.Static)
                ?.GetValue(null);
        }
        catch
        {
        }

        SharedWithPdfToImage = shared is not null;
        // Interning returns the pooled instance for this value, so every lock on an equal interned
        // string uses the same object.
        Gate = shared ?? string.Intern(PdfToImageLockValue);
    }
}
