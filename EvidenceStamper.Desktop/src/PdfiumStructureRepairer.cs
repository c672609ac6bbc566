/*
 * Rebuilds a PDF's structure by rewriting it through PDFium. The bytes are first parsed by the
 * conversion library to get a page count, then loaded natively from pinned memory under the shared
 * PDFium lock, saved as a complete non-incremental copy through a write callback, and finally
 * stripped of the trailer's /Info reference. Repair returns null when any stage fails or the two
 * page counts differ, and TryRepair maps that to false. On an exception TryRepair also deletes
 * whatever file sits at the output path.
 */
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using EvidenceStamper.Core.Services;
using PDFtoImage;

namespace EvidenceStamper.Desktop.Services;

/// <summary>
/// PDFium のロード+再保存（救済フルリライト）で catalog/page 構造の破損 PDF を救済する。
/// </summary>
[System.Runtime.Versioning.SupportedOSPlatform("linux")]
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
[System.Runtime.Versioning.SupportedOSPlatform("macos")]
public sealed class PdfiumStructureRepairer : IPdfStructureRepairer
{
    /// <summary>
    /// Passed as the save flags so PDFium writes a full new file rather than appending to the
    /// loaded one.
    /// </summary>
    private const uint FpdfNoIncremental = 2u;

    /// <summary>トレーラ内の /Info 参照エントリ。</summary>
    private static readonly Regex InfoEntry = new(@"/Info\s*\d+\s+\d+\s+R", System.Text.RegularExpressions.RegexOptions.CultureInvariant);

    public bool TryRepair(string sourcePath, string outputPath)
    {
        try
        {
            // A null result writes no output file at all.
            byte[]? repaired = Repair(File.ReadAllBytes(sourcePath));
            if (repaired is null)
            {
                return false;
            }

            File.WriteAllBytes(outputPath, repaired);
            return true;
        }
        catch
        {
            // Covers a WriteAllBytes that failed after creating or partly writing the file.
            TryDelete(outputPath);
            return false;
        }
    }

    internal static byte[]? Repair(byte[] bytes)
    {
        int pageCount;
        try
        {
            // This first parse acts as a gate: a throw or a count of zero ends the attempt before
            // any native handle exists.
            pageCount = Conversion.GetPageCount(bytes);
        }
        catch
        {
            return null;
        }

        if (pageCount <= 0)
        {
            return null;
        }

        // PDFium reads the array in place while the document is open, so it must not move; it is
        // unpinned only after the document has been closed.
        GCHandle pin = GCHandle.Alloc(bytes, GCHandleType.Pinned);
        try
        {
            // Load, count, save and close all run inside one hold of the gate, so no other PDFium
            // call interleaves with them.
            lock (PdfiumLock.Gate)
            {
                IntPtr document = Native.FPDF_LoadMemDocument(pin.AddrOfPinnedObject(), bytes.Length, null);
                if (document == IntPtr.Zero)
                {
                    return null;
                }

                try
                {
                    // Both parses must agree, e.g. 5 and 5; a mismatch such as 5 and 4 returns
                    // null rather than saving a copy with a different set of pages.
                    if (Native.FPDF_GetPageCount(document) != pageCount)
                    {
                        return null;
                    }

                    return SaveAsCopy(document);
                }
                finally
                {
                    Native.FPDF_CloseDocument(document);
                }
            }
        }
        finally
        {
            pin.Free();
        }
    }

    private static byte[]? SaveAsCopy(IntPtr document)
    {
        using var output = new MemoryStream();
        bool failed = false;
        // PDFium may call this for several blocks, and each one is copied from native memory into
        // the stream. Any exception, including a size too large for int under checked, sets failed
        // and returns 0 to signal a failed write.
        Native.WriteBlockCallback write = (_, data, size) =>
        {
            try
            {
                int length = checked((int)size.Value);
                if (length > 0)
                {
                    var block = new byte[length];
                    Marshal.Copy(data, block, 0, length);
                    output.Write(block, 0, length);
                }

                return 1;
            }
            catch
            {
                failed = true;
                return 0;
            }
        };
        var fileWrite = new Native.FpdfFileWrite
        {
            Version = 1,
            WriteBlock = Marshal.GetFunctionPointerForDelegate(write),
        };
        int result = Native.FPDF_SaveAsCopy(document, ref fileWrite, new CULong(FpdfNoIncremental));
        // Native code holds only the function pointer, which does not keep the delegate alive, so
        // this keeps it reachable until the save has returned.
        GC.KeepAlive(write);
        // Output counts only if the save reports success, no callback failed and at least one byte
        // was written.
        return result != 0 && !failed && output.Length > 0
            ? DropTrailerInfo(output.ToArray())
            : null;
    }

    /// <summary>
    /// 再保存結果のトレーラから /Info（文書メタ情報ディクショナリへの参照）エントリを落とす。
    /// 該当エントリがなければ元の配列をそのまま返す。
    /// </summary>
    internal static byte[] DropTrailerInfo(byte[] pdf)
    {
        // Latin-1 はバイト値と文字が1対1に対応するので可逆
        string text = Encoding.Latin1.GetString(pdf);
        // Only the last trailer before the last startxref is edited; a file missing either keyword
        // is returned as is.
        int startXref = text.LastIndexOf("startxref", StringComparison.Ordinal);
        int trailer = startXref < 0 ? -1 : text.LastIndexOf("trailer", startXref, StringComparison.Ordinal);
        if (trailer < 0)
        {
            return pdf;
        }

        // Text is removed only inside this range, so everything before the trailer keeps its byte
        // offsets.
        string tail = text[trailer..startXref];
        // Removes every match in the range, e.g. "/Info 7 0 R".
        string stripped = InfoEntry.Replace(tail, "");
        // An unchanged length means nothing matched, so the original array is returned without
        // re-encoding.
        if (stripped.Length == tail.Length)
        {
            return pdf;
        }

        return Encoding.Latin1.GetBytes(text[..trailer] + stripped + text[startXref..]);
    }

    /// <summary>
    /// Deletion is best effort; a failure is swallowed so TryRepair can still return false.
    /// </summary>
    private static void TryDelete(string path)
    {
        try
        {
            if (File.Exists(path))
            {
                File.Delete(path);
            }
        }
        catch
        {
        }
    }

    /// <summary>
    /// P/Invoke entry points resolved from a native library named pdfium.
    /// </summary>
    private static class Native
    {
        private const string Library = "pdfium";

        [DllImport(Library, EntryPoint = "FPDF_LoadMemDocument")]
        public static extern IntPtr FPDF_LoadMemDocument(IntPtr dataBuffer, int size, [MarshalAs(UnmanagedType.LPStr)] string? password);

        [DllImport(Library, EntryPoint = "FPDF_CloseDocument")]
        public static extern void FPDF_CloseDocument(IntPtr document);

        [DllImport(Library, EntryPoint = "FPDF_GetPageCount")]
        public static extern int FPDF_GetPageCount(IntPtr document);

        [DllImport(Library, EntryPoint = "FPDF_SaveAsCopy")]
        public static extern int FPDF_SaveAsCopy(IntPtr document, ref FpdfFileWrite fileWrite, CULong flags);

        /// <summary>
        /// Sequential layout matches the native write structure: the version comes first, followed
        /// by the pointer to the block-writing callback.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct FpdfFileWrite
        {
            public int Version;
            public IntPtr WriteBlock;
        }

        /// <summary>
        /// size is a CULong so it matches the width of native unsigned long on each platform.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate int WriteBlockCallback(IntPtr fileWrite, IntPtr data, CULong size);
    }
}
