/*
 * Decides, for each requested page window of a PDF, whether any page object, character or
 * annotation reaches outside it, and reports Clear, Found or Unknown per window in request order.
 * InspectAsync reads the file on a worker thread and hands the bytes to Inspect. Inspect loads the
 * document once through PDFium and runs InspectPage for each window while holding the shared
 * PdfiumLock.Gate. InspectPage checks page objects first, then text characters, then annotation
 * rectangles, and stops at the first result that is not Clear. Page objects are checked
 * recursively through form XObjects, with their matrices combined and the window narrowed by each
 * clip. Every comparison ends in Check, and a failed read, load or native call becomes Unknown
 * rather than a pass.
 */
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using EvidenceStamper.Core.Services;

namespace EvidenceStamper.Desktop.Services;

/// <summary>
/// Checks whether the drawn objects, text and annotations of PDF pages stay inside the
/// given page windows, through direct PDFium P/Invoke.
/// </summary>
[SupportedOSPlatform("windows")]
[SupportedOSPlatform("linux")]
[SupportedOSPlatform("macos")]
public sealed class PdfiumOutsideContentInspector : IPdfOutsideContentInspector {
    /// <summary>
    /// Slack, in PDF points, that Check adds on each side of the window so that coordinates rounded
    /// near an edge still pass.
    /// </summary>
    internal const double EdgeTolerancePt = 0.1;
    /// <summary>
    /// Largest difference, in points, allowed between each edge of the page bounding box and the
    /// caller's window. With a window left edge of 0, a box left edge of 0.3 agrees, while 0.6
    /// makes the page Unknown.
    /// </summary>
    private const double WindowAgreementPt = 0.5;
    /// <summary>
    /// Deepest form nesting that is followed. InspectObject starts at depth 0 and returns Unknown
    /// once depth exceeds 32, so 33 levels are inspected.
    /// </summary>
    private const int MaxFormDepth = 32;

    /// <summary>
    /// Runs on the thread pool. The token can cancel the task before it starts, and Inspect also
    /// checks it between windows.
    /// </summary>
    public Task<IReadOnlyList<PdfOutsideContentStatus>> InspectAsync(
        string pdfPath, IReadOnlyList<PdfPageWindow> windows, CancellationToken cancellationToken = default)
        => Task.Run<IReadOnlyList<PdfOutsideContentStatus>>(() => {
            byte[] bytes;
            // Any read failure, such as a missing file, yields one Unknown per window instead of
            // throwing.
            try { bytes = File.ReadAllBytes(pdfPath); } catch { return [.. windows.Select(_ => PdfOutsideContentStatus.Unknown)]; }
            return Inspect(bytes, windows, cancellationToken);
        }, cancellationToken);

    internal static IReadOnlyList<PdfOutsideContentStatus> Inspect(
        byte[] bytes, IReadOnlyList<PdfPageWindow> windows, CancellationToken cancellationToken) {
        // Every slot starts as Unknown, so a window that is skipped or never reached keeps
        // Unknown. Results line up with windows by index.
        var results = windows.Select(_ => PdfOutsideContentStatus.Unknown).ToArray();
        int pageCount;
        // The page count comes from PDFtoImage rather than PDFium. If that library cannot parse
        // the bytes, every window stays Unknown.
        try { pageCount = PDFtoImage.Conversion.GetPageCount(bytes); } catch { return results; }
        // FPDF_LoadMemDocument reads from the buffer's address, so the array stays pinned until
        // the document is closed. The inner finally closes the document before the outer one frees
        // the pin.
        var pin = GCHandle.Alloc(bytes, GCHandleType.Pinned);
        try {
            nint document;
            // Each PDFium call here is made while holding PdfiumLock.Gate, the lock this class
            // shares with other code that calls PDFium.
            lock (PdfiumLock.Gate) document = Native.FPDF_LoadMemDocument(pin.AddrOfPinnedObject(), bytes.Length, null);
            // A zero handle means the load failed, which leaves every window Unknown.
            if (document == nint.Zero) return results;
            try {
                for (var index = 0; index < windows.Count; index++) {
                    // Cancellation throws between windows, and the results gathered so far are
                    // discarded. The finally blocks still close the document and free the pin.
                    cancellationToken.ThrowIfCancellationRequested();
                    var window = windows[index];
                    // A window whose page index falls outside 0 to pageCount - 1 stays Unknown.
                    // Two windows on the same page are inspected independently.
                    if (window.PageIndex < 0 || window.PageIndex >= pageCount) continue;
                    // The lock is held for the whole page, so page, text and annotation handles
                    // are never used by two threads at once.
                    lock (PdfiumLock.Gate) results[index] = InspectPage(document, window);
                }
            } finally { lock (PdfiumLock.Gate) Native.FPDF_CloseDocument(document); }
        } finally { pin.Free(); }
        return results;
    }

    private static PdfOutsideContentStatus InspectPage(nint document, PdfPageWindow window) {
        // Loads the page and confirms that the caller's window matches PDFium's page bounding box
        // before running the three checks. Any exception becomes Unknown, and the page handle is
        // closed in every case.
        var page = Native.FPDF_LoadPage(document, window.PageIndex);
        if (page == nint.Zero) return PdfOutsideContentStatus.Unknown;
        try {
            var stampWindow = new Bounds(window.Left, window.Bottom, window.Right, window.Top);
            if (Native.FPDF_GetPageBoundingBox(page, out var box) == 0 || !Agrees(box, window))
                return PdfOutsideContentStatus.Unknown; // No window: do not invent a pass.

            // Objects, text and annotations are checked in that order, and the first status that
            // is not Clear is returned.
            var status = InspectObjects(page, stampWindow);
            if (status != PdfOutsideContentStatus.Clear) return status;
            status = InspectText(page, stampWindow);
            return status != PdfOutsideContentStatus.Clear ? status : InspectAnnotations(page, stampWindow);
        } catch { return PdfOutsideContentStatus.Unknown; }
        finally { Native.FPDF_ClosePage(page); }
    }

    /// <summary>
    /// Walks the top-level page objects with the identity matrix because their bounds are already
    /// in page space. A page with no objects is Clear, and a missing object handle makes it
    /// Unknown.
    /// </summary>
    private static PdfOutsideContentStatus InspectObjects(nint page, Bounds window) {
        var total = Native.FPDFPage_CountObjects(page);
        if (total < 0) return PdfOutsideContentStatus.Unknown;
        for (var index = 0; index < total; index++) {
            var obj = Native.FPDFPage_GetObject(page, index);
            var status = obj == nint.Zero ? PdfOutsideContentStatus.Unknown : InspectObject(obj, Matrix.Identity, window, 0);
            if (status != PdfOutsideContentStatus.Clear) return status;
        }
        return PdfOutsideContentStatus.Clear;
    }

    /// <summary>
    /// The object's clip path narrows the visible window before its own bounds are checked.
    /// Form XObject children are checked recursively with the form's matrix applied.
    /// </summary>
    private static PdfOutsideContentStatus InspectObject(
        nint obj, Matrix toPage, Bounds visible, int depth) {
        // Content beyond the depth limit is not verified, so Unknown is returned instead of Clear.
        if (depth > MaxFormDepth) return PdfOutsideContentStatus.Unknown;
        var (clipStatus, clipBounds) = ClipBounds(obj, toPage);
        if (clipStatus != PdfOutsideContentStatus.Clear) return clipStatus;
        // The narrowed window is also passed down to form children, so a form's clip limits
        // everything drawn inside it.
        if (clipBounds is { } clip) visible = visible.Intersect(clip);

        var type = Native.FPDFPageObj_GetType(obj);
        // Path objects are measured from their segment points. If that fails, PDFium's general
        // object bounds are used instead, and both results are mapped through toPage.
        var bounds = type == Native.FPDF_PAGEOBJ_PATH ? PathBounds(obj, toPage) : null;
        bounds ??= Native.FPDFPageObj_GetBounds(obj, out var l, out var b, out var r, out var t) != 0
            ? toPage.TransformBounds(l, b, r, t) : null;
        if (bounds is null) return PdfOutsideContentStatus.Unknown;
        var status = Check(bounds.Value, visible);
        // A form whose own bounds are already outside the window is reported Found without its
        // children being visited. Non-form objects stop here.
        if (status != PdfOutsideContentStatus.Clear || type != Native.FPDF_PAGEOBJ_FORM) return status;
        if (Native.FPDFPageObj_GetMatrix(obj, out var m) == 0) return PdfOutsideContentStatus.Unknown;
        // The form's own matrix is applied first and the parent transform after it, so a child's
        // coordinates reach page space through every enclosing form.
        var formToPage = new Matrix(m.A, m.B, m.C, m.D, m.E, m.F).Then(toPage);
        var count = Native.FPDFFormObj_CountObjects(obj);
        if (count < 0) return PdfOutsideContentStatus.Unknown;
        for (var index = 0; index < count; index++) {
            var child = Native.FPDFFormObj_GetObject(obj, (uint)index);
            // A missing child handle makes the whole form Unknown.
            status = child == nint.Zero ? PdfOutsideContentStatus.Unknown : InspectObject(child, formToPage, visible, depth + 1);
            if (status != PdfOutsideContentStatus.Clear) return status;
        }
        return PdfOutsideContentStatus.Clear;
    }

    /// <summary>
    /// Returns the box around the path's segment points, mapped through the path's own matrix and
    /// then through toPage. It returns null when there are no segments, the matrix is unavailable,
    /// or any point cannot be read, which sends the caller to FPDFPageObj_GetBounds.
    /// </summary>
    private static Bounds? PathBounds(nint obj, Matrix toPage) {
        var total = Native.FPDFPath_CountSegments(obj);
        if (total <= 0 || Native.FPDFPageObj_GetMatrix(obj, out var m) == 0) return null;
        var pathToPage = new Matrix(m.A, m.B, m.C, m.D, m.E, m.F).Then(toPage);
        // The accumulators start inverted so that the first point sets every edge.
        double left = double.MaxValue, bottom = double.MaxValue, right = double.MinValue, top = double.MinValue;
        for (var index = 0; index < total; index++) {
            var segment = Native.FPDFPath_GetPathSegment(obj, index);
            if (segment == nint.Zero || Native.FPDFPathSegment_GetPoint(segment, out var x, out var y) == 0) return null;
            // Each point is passed as a zero-size box so that TransformBounds can map it.
            var p = pathToPage.TransformBounds(x, y, x, y);
            left = Math.Min(left, p.Left); bottom = Math.Min(bottom, p.Bottom);
            right = Math.Max(right, p.Right); top = Math.Max(top, p.Top);
        }
        return new Bounds(left, bottom, right, top);
    }

    /// <summary>
    /// Returns Clear with null when there is no clip to apply, and Unknown when a clip point cannot
    /// be read. Otherwise it returns Clear with the intersection of the clip paths' boxes in page
    /// space.
    /// </summary>
    private static (PdfOutsideContentStatus Status, Bounds? Bounds) ClipBounds(nint obj, Matrix toPage) {
        var clip = Native.FPDFPageObj_GetClipPath(obj);
        if (clip == nint.Zero) return (PdfOutsideContentStatus.Clear, null);
        var pathCount = Native.FPDFClipPath_CountPaths(clip);
        if (pathCount <= 0) return (PdfOutsideContentStatus.Clear, null);
        Bounds? intersection = null;
        for (var path = 0; path < pathCount; path++) {
            var segmentCount = Native.FPDFClipPath_CountPathSegments(clip, path);
            double l = double.MaxValue, b = double.MaxValue, r = double.MinValue, t = double.MinValue;
            for (var seg = 0; seg < segmentCount; seg++) {
                var segment = Native.FPDFClipPath_GetPathSegment(clip, path, seg);
                if (segment == 0 || Native.FPDFPathSegment_GetPoint(segment, out var x, out var y) == 0)
                    return (PdfOutsideContentStatus.Unknown, null);
                // Clip points are mapped through toPage alone, without the object's own matrix.
                var p = toPage.TransformBounds(x, y, x, y);
                l = Math.Min(l, p.Left); b = Math.Min(b, p.Bottom); r = Math.Max(r, p.Right); t = Math.Max(t, p.Top);
            }
            var pathBounds = segmentCount <= 0 ? Bounds.Empty : new Bounds(l, b, r, t);
            // Each clip path narrows what can be seen, so successive paths are intersected, not
            // unioned. A path with no segments contributes Bounds.Empty, which makes the window
            // empty, so Check then reports any object under it as Found.
            intersection = intersection is { } existing ? existing.Intersect(pathBounds) : pathBounds;
        }
        return (PdfOutsideContentStatus.Clear, intersection);
    }

    /// <summary>
    /// Compares character origins and boxes from the text page against the page window as given,
    /// not against any clip-narrowed window. A character whose origin cannot be read is still
    /// checked by its box, and one whose box is missing or zero-size is checked by its origin only.
    /// </summary>
    private static PdfOutsideContentStatus InspectText(nint page, Bounds window) {
        var text = Native.FPDFText_LoadPage(page);
        if (text == nint.Zero) return PdfOutsideContentStatus.Unknown;
        try {
            var count = Native.FPDFText_CountChars(text);
            if (count < 0) return PdfOutsideContentStatus.Unknown;
            for (var index = 0; index < count; index++) {
                if (Native.FPDFText_IsGenerated(text, index) == 1) continue; // generated characters draw nothing
                if (Native.FPDFText_GetCharOrigin(text, index, out var x, out var y) != 0) {
                    var status = Check(new Bounds(x, y, x, y), window);
                    if (status != PdfOutsideContentStatus.Clear) return status;
                }
                // The origin alone misses the extent of the glyph.
                if (Native.FPDFText_GetCharBox(text, index, out var left, out var right, out var bottom, out var top) != 0
                    && (right - left > 0.0001 || top - bottom > 0.0001)) {
                    // The box edges are reordered with Min and Max, so a box reported with swapped
                    // corners still compares correctly.
                    var status = Check(new Bounds(Math.Min(left, right), Math.Min(bottom, top), Math.Max(left, right), Math.Max(bottom, top)), window);
                    if (status != PdfOutsideContentStatus.Clear) return status;
                }
            }
            return PdfOutsideContentStatus.Clear;
        } finally { Native.FPDFText_ClosePage(text); }
    }

    /// <summary>
    /// Normalizes and checks each annotation's rectangle. A failed handle or rectangle read makes
    /// the page Unknown, and every opened annotation is closed before the loop moves on. A page
    /// with no annotations is Clear.
    /// </summary>
    private static PdfOutsideContentStatus InspectAnnotations(nint page, Bounds window) {
        var total = Native.FPDFPage_GetAnnotCount(page);
        if (total < 0) return PdfOutsideContentStatus.Unknown;
        for (var index = 0; index < total; index++) {
            var annot = Native.FPDFPage_GetAnnot(page, index);
            if (annot == nint.Zero) return PdfOutsideContentStatus.Unknown;
            try {
                if (Native.FPDFAnnot_GetRect(annot, out var r) == 0) return PdfOutsideContentStatus.Unknown;
                var status = Check(new Bounds(Math.Min(r.Left, r.Right), Math.Min(r.Bottom, r.Top), Math.Max(r.Left, r.Right), Math.Max(r.Bottom, r.Top)), window);
                if (status != PdfOutsideContentStatus.Clear) return status;
            } finally { Native.FPDFPage_CloseAnnot(annot); }
        }
        return PdfOutsideContentStatus.Clear;
    }

    /// <summary>
    /// Compares one box with the visible window and yields Clear, Found or Unknown. The finite
    /// check runs before the empty-window check, so a NaN box under an empty window is Unknown, not
    /// Found.
    /// </summary>
    private static PdfOutsideContentStatus Check(Bounds b, Bounds visible) {
        // A NaN or infinite coordinate cannot be placed, so it yields Unknown rather than
        // Found.
        if (!double.IsFinite(b.Left) || !double.IsFinite(b.Bottom) || !double.IsFinite(b.Right) || !double.IsFinite(b.Top))
            return PdfOutsideContentStatus.Unknown;
        // An empty intersection is definite external ink, not lack of verification.
        if (visible.IsEmpty) return PdfOutsideContentStatus.Found;
        // The window is widened by EdgeTolerancePt on every side. Example: with a window right
        // edge of 100, a right edge of 100.08 passes and 100.2 is Found.
        return b.Left >= visible.Left - EdgeTolerancePt && b.Bottom >= visible.Bottom - EdgeTolerancePt
            && b.Right <= visible.Right + EdgeTolerancePt && b.Top <= visible.Top + EdgeTolerancePt
            ? PdfOutsideContentStatus.Clear : PdfOutsideContentStatus.Found;
    }

    /// <summary>
    /// Requires each normalized edge of the bounding box to lie within WindowAgreementPt of the
    /// matching window edge. With a window right edge of 612, a box right edge of 612.4 agrees and
    /// 612.6 does not.
    /// </summary>
    private static bool Agrees(Native.FsRectF box, PdfPageWindow window)
        // Normalize the box corners before comparing them with the window.
        => Math.Abs(Math.Min(box.Left, box.Right) - window.Left) <= WindowAgreementPt
            && Math.Abs(Math.Max(box.Left, box.Right) - window.Right) <= WindowAgreementPt
            && Math.Abs(Math.Min(box.Bottom, box.Top) - window.Bottom) <= WindowAgreementPt
            && Math.Abs(Math.Max(box.Bottom, box.Top) - window.Top) <= WindowAgreementPt;

    /// <summary>
    /// Axis-aligned box in page points. Left &lt;= Right and Bottom &lt;= Top hold unless the box
    /// is empty.
    /// </summary>
    private readonly record struct Bounds(double Left, double Bottom, double Right, double Top) {
        /// <summary>
        /// Uses inverted extremes so that IsEmpty is true and any intersection with it also stays
        /// empty.
        /// </summary>
        public static readonly Bounds Empty = new(double.MaxValue, double.MaxValue, double.MinValue, double.MinValue);
        public bool IsEmpty => Left > Right || Bottom > Top;
        /// <summary>
        /// Keeps the larger of the low edges and the smaller of the high edges, so disjoint boxes
        /// give an inverted result. Example: spans 0 to 10 and 20 to 30 give Left 20 and Right 10,
        /// which IsEmpty reports as empty.
        /// </summary>
        public Bounds Intersect(Bounds other) => new(Math.Max(Left, other.Left), Math.Max(Bottom, other.Bottom),
            Math.Min(Right, other.Right), Math.Min(Top, other.Top));
    }

    /// <summary>
    /// Affine transform in which a point maps to x' = A·x + C·y + E and y' = B·x + D·y + F.
    /// </summary>
    private readonly record struct Matrix(double A, double B, double C, double D, double E, double F) {
        public static readonly Matrix Identity = new(1, 0, 0, 1, 0, 0);
        /// <summary>
        /// Composes this transform followed by outer. Example: a translation with E = 10 followed
        /// by a uniform scale of 2 gives E = 20.
        /// </summary>
        public Matrix Then(Matrix outer) => new(A * outer.A + B * outer.C, A * outer.B + B * outer.D,
            C * outer.A + D * outer.C, C * outer.B + D * outer.D, E * outer.A + F * outer.C + outer.E,
            E * outer.B + F * outer.D + outer.F);
        /// <summary>
        /// Maps all four corners and returns their bounding box, so rotation and skew are covered.
        /// Example: a 90° rotation (A 0, B 1, C -1, D 0) of the box 0,0,10,5 gives -5,0,0,10.
        /// </summary>
        public Bounds TransformBounds(double left, double bottom, double right, double top) {
            double l = double.MaxValue, b = double.MaxValue, r = double.MinValue, t = double.MinValue;
            foreach (var p in new[] { (left, bottom), (left, top), (right, bottom), (right, top) }) {
                var x = A * p.Item1 + C * p.Item2 + E;
                var y = B * p.Item1 + D * p.Item2 + F;
                l = Math.Min(l, x); b = Math.Min(b, y); r = Math.Max(r, x); t = Math.Max(t, y);
            }
            return new Bounds(l, b, r, t);
        }
    }

    private static class Native {
        /// <summary>
        /// The runtime resolves the native library from this name through its usual probing.
        /// </summary>
        private const string Library = "pdfium";
        /// <summary>
        /// These values are compared with FPDFPageObj_GetType results to choose path bounds and
        /// form recursion.
        /// </summary>
        public const int FPDF_PAGEOBJ_PATH = 2;
        public const int FPDF_PAGEOBJ_FORM = 5;

        [DllImport(Library, EntryPoint = "FPDF_LoadMemDocument")]
        public static extern nint FPDF_LoadMemDocument(nint dataBuffer, int size, [MarshalAs(UnmanagedType.LPStr)] string? password);
        [DllImport(Library, EntryPoint = "FPDF_CloseDocument")] public static extern void FPDF_CloseDocument(nint document);
        [DllImport(Library, EntryPoint = "FPDF_LoadPage")] public static extern nint FPDF_LoadPage(nint document, int pageIndex);
        [DllImport(Library, EntryPoint = "FPDF_ClosePage")] public static extern void FPDF_ClosePage(nint page);
        [DllImport(Library, EntryPoint = "FPDF_GetPageBoundingBox")] public static extern int FPDF_GetPageBoundingBox(nint page, out FsRectF rect);
        [DllImport(Library, EntryPoint = "FPDFPage_CountObjects")] public static extern int FPDFPage_CountObjects(nint page);
        [DllImport(Library, EntryPoint = "FPDFPage_GetObject")] public static extern nint FPDFPage_GetObject(nint page, int index);
        [DllImport(Library, EntryPoint = "FPDFPageObj_GetType")] public static extern int FPDFPageObj_GetType(nint pageObject);
        [DllImport(Library, EntryPoint = "FPDFPageObj_GetBounds")] public static extern int FPDFPageObj_GetBounds(nint pageObject, out float left, out float bottom, out float right, out float top);
        [DllImport(Library, EntryPoint = "FPDFPageObj_GetMatrix")] public static extern int FPDFPageObj_GetMatrix(nint pageObject, out FsMatrix matrix);
        [DllImport(Library, EntryPoint = "FPDFPageObj_GetClipPath")] public static extern nint FPDFPageObj_GetClipPath(nint pageObject);
        [DllImport(Library, EntryPoint = "FPDFClipPath_CountPaths")] public static extern int FPDFClipPath_CountPaths(nint clipPath);
        [DllImport(Library, EntryPoint = "FPDFClipPath_CountPathSegments")] public static extern int FPDFClipPath_CountPathSegments(nint clipPath, int pathIndex);
        [DllImport(Library, EntryPoint = "FPDFClipPath_GetPathSegment")] public static extern nint FPDFClipPath_GetPathSegment(nint clipPath, int pathIndex, int segmentIndex);
        [DllImport(Library, EntryPoint = "FPDFPathSegment_GetPoint")] public static extern int FPDFPathSegment_GetPoint(nint segment, out float x, out float y);
        [DllImport(Library, EntryPoint = "FPDFPath_CountSegments")] public static extern int FPDFPath_CountSegments(nint path);
        [DllImport(Library, EntryPoint = "FPDFPath_GetPathSegment")] public static extern nint FPDFPath_GetPathSegment(nint path, int index);
        [DllImport(Library, EntryPoint = "FPDFFormObj_CountObjects")] public static extern int FPDFFormObj_CountObjects(nint formObject);
        [DllImport(Library, EntryPoint = "FPDFFormObj_GetObject")] public static extern nint FPDFFormObj_GetObject(nint formObject, uint index);
        [DllImport(Library, EntryPoint = "FPDFText_LoadPage")] public static extern nint FPDFText_LoadPage(nint page);
        [DllImport(Library, EntryPoint = "FPDFText_ClosePage")] public static extern void FPDFText_ClosePage(nint textPage);
        [DllImport(Library, EntryPoint = "FPDFText_CountChars")] public static extern int FPDFText_CountChars(nint textPage);
        [DllImport(Library, EntryPoint = "FPDFText_IsGenerated")] public static extern int FPDFText_IsGenerated(nint textPage, int index);
        [DllImport(Library, EntryPoint = "FPDFText_GetCharOrigin")] public static extern int FPDFText_GetCharOrigin(nint textPage, int index, out double x, out double y);
        /// <summary>
        /// PDFium reports the character box as left, right, bottom, top, which is why the callers
        /// list the out parameters in that order.
        /// </summary>
        [DllImport(Library, EntryPoint = "FPDFText_GetCharBox")] public static extern int FPDFText_GetCharBox(nint textPage, int index, out double left, out double right, out double bottom, out double top);
        [DllImport(Library, EntryPoint = "FPDFPage_GetAnnotCount")] public static extern int FPDFPage_GetAnnotCount(nint page);
        [DllImport(Library, EntryPoint = "FPDFPage_GetAnnot")] public static extern nint FPDFPage_GetAnnot(nint page, int index);
        [DllImport(Library, EntryPoint = "FPDFPage_CloseAnnot")] public static extern void FPDFPage_CloseAnnot(nint annot);
        [DllImport(Library, EntryPoint = "FPDFAnnot_GetRect")] public static extern int FPDFAnnot_GetRect(nint annot, out FsRectF rect);

        /// <summary>
        /// The field order sets the native layout, so it must match the matrix struct that PDFium
        /// fills.
        /// </summary>
        public struct FsMatrix { public float A, B, C, D, E, F; }
        /// <summary>
        /// Left, Top, Right, Bottom is the native field order. Callers normalize with Min and Max
        /// rather than assume that Top exceeds Bottom.
        /// </summary>
        public struct FsRectF { public float Left, Top, Right, Bottom; }
    }
}
