/*
 * Finds where each embedded image is drawn on a PDF page by replaying the page's content stream
 * and tracking only the transformation matrix. Walk follows q, Q, cm and Do operators and descends
 * into Form XObjects through WalkForm, which adds the form's /Matrix and resources before walking
 * its stream. Every image Do records a copy of the current matrix in one shared placement list.
 * The list is either returned as public Matrix values or reduced by TryGetImageBounds to one
 * visual-space rectangle covering every image.
 */
using PdfSharp.Pdf;
using PdfSharp.Pdf.Content;
using PdfSharp.Pdf.Content.Objects;

namespace EvidenceStamper.Core.Services;

/// <summary>
/// 掃描頁面的 content stream（含 XObject Form 巢狀），找出每個嵌入影像的放置位姿，
/// 並可回傳所有影像在視覺座標中的外框矩形。
/// </summary>
public static class PdfImageBoundsService
{
    public readonly record struct Rect(double X, double Y, double Width, double Height);

    public readonly record struct Matrix(double A, double B, double C, double D, double E, double F)
    {
        /// <summary>以列向量 p' = p · M 轉換點（PDF 規格：x' = a*x + c*y + e）。</summary>
        public (double X, double Y) Transform(double x, double y)
            => (A * x + C * y + E, B * x + D * y + F);
    }

    /// <summary>
    /// 依繪製順序回傳每個影像在 PDF 使用者空間中的放置矩陣（即繪製該影像時的 CTM，
    /// 把 unit square 映射到影像所佔區域）。
    /// </summary>
    public static IReadOnlyList<Matrix> GetImagePlacements(PdfPage page)
    {
        // Copies each private state into the public Matrix type; unlike TryGetImageBounds, parse
        // errors are not caught here.
        return CollectImagePlacements(page).Select(s => new Matrix(
            s.A, s.B, s.C, s.D, s.E, s.F)).ToList();
    }

    /// <summary>
    /// 所有影像外框的聯集，經 PdfPageGeometry.PdfToVisual 轉為視覺座標。
    /// 無影像或解析失敗時回傳 null。
    /// </summary>
    public static Rect? TryGetImageBounds(PdfPage page)
    {
        try
        {
            var placements = CollectImagePlacements(page);
            if (placements.Count == 0)
                return null;

            // Sentinels guarantee the first corner overwrites all four bounds.
            double minX = double.MaxValue, minY = double.MaxValue, maxX = double.MinValue, maxY = double.MinValue;
            foreach (var s in placements)
            {
                // Each placement maps the unit square onto the image, so its four corners are
                // needed; under rotation or skew any corner can be the extreme one.
                foreach (var (ux, uy) in new[] { (0.0, 0.0), (1.0, 0.0), (0.0, 1.0), (1.0, 1.0) })
                {
                    var px = s.A * ux + s.C * uy + s.E;
                    var py = s.B * ux + s.D * uy + s.F;
                    var (vx, vy) = PdfPageGeometry.PdfToVisual(page, px, py);
                    minX = Math.Min(minX, vx);
                    minY = Math.Min(minY, vy);
                    maxX = Math.Max(maxX, vx);
                    maxY = Math.Max(maxY, vy);
                }
            }
            // Example: cm 100 0 0 50 10 20 under identity gives PDF corners (10,20) to (110,70),
            // which are then passed through PdfToVisual.
            return new Rect(minX, minY, maxX - minX, maxY - minY);
        }
        catch
        {
            // Any failure while reading or walking the content yields null, the same result as a
            // page without images.
            return null;
        }
    }

    private static List<GraphicsState> CollectImagePlacements(PdfPage page)
    {
        var sequence = ContentReader.ReadContent(page);
        // The page's resources are where Do names are looked up; a form may later replace them
        // with its own.
        var resources = page.Elements.GetDictionary("/Resources");
        var placements = new List<GraphicsState>();
        Walk(sequence, new GraphicsState(), new Stack<GraphicsState>(),
            resources, 0, placements);
        return placements;
    }

    private static void Walk(CSequence sequence, GraphicsState state, Stack<GraphicsState> stateStack,
        PdfDictionary? resources, int depth, List<GraphicsState> placements)
    {
        // Caps Form recursion, so deep or self-referencing forms stop being walked instead of
        // recursing without end.
        if (depth > 8)
            return;
        // With no /XObject dictionary, every Do at this level is skipped.
        var xObjects = resources?.Elements.GetDictionary("/XObject");

        foreach (var item in sequence)
        {
            if (item is not COperator op) continue;
            switch (op.OpCode.OpCodeName)
            {
                case OpCodeName.q:
                    // GraphicsState is a struct, so a snapshot of the matrix is pushed and later
                    // cm operators do not alter it.
                    stateStack.Push(state);
                    break;
                case OpCodeName.Q:
                    // A Q with nothing saved is ignored rather than throwing.
                    if (stateStack.Count > 0) state = stateStack.Pop();
                    break;
                // The cm matrix is applied before the current CTM; with fewer than six operands
                // the operator is ignored.
                case OpCodeName.cm when op.Operands.Count >= 6:
                    state = Multiply(new GraphicsState
                    {
                        A = Num(op.Operands[0]),
                        B = Num(op.Operands[1]),
                        C = Num(op.Operands[2]),
                        D = Num(op.Operands[3]),
                        E = Num(op.Operands[4]),
                        F = Num(op.Operands[5])
                    }, state);
                    break;
                case OpCodeName.Do when op.Operands.Count >= 1 && op.Operands[0] is CName cn:
                    {
                        var xObject = xObjects?.Elements.GetDictionary(cn.Name);
                        if (xObject is null) break;
                        var subtype = xObject.Elements.GetName("/Subtype");
                        // Images record the CTM in force now; forms get a copy, so nothing a form
                        // does changes the state seen after it.
                        if (subtype == "/Image")
                            placements.Add(state);
                        else if (subtype == "/Form")
                            WalkForm(xObject, state, resources, depth, placements);
                        break;
                    }
            }
        }
    }

    private static void WalkForm(PdfDictionary form, GraphicsState state, PdfDictionary? parentResources,
        int depth, List<GraphicsState> placements)
    {
        if (form.Stream is null)
            return;
        // The form's own /Matrix is prepended to the CTM at the Do before its content runs.
        var matrix = form.Elements.GetArray("/Matrix");
        if (matrix is not null && matrix.Elements is { Count: >= 6 })
        {
            state = Multiply(new GraphicsState
            {
                A = matrix.Elements.GetReal(0),
                B = matrix.Elements.GetReal(1),
                C = matrix.Elements.GetReal(2),
                D = matrix.Elements.GetReal(3),
                E = matrix.Elements.GetReal(4),
                F = matrix.Elements.GetReal(5)
            }, state);
        }
        // Form XObjects may carry their own /Resources; fall back to the enclosing ones.
        var formResources = form.Elements.GetDictionary("/Resources") ?? parentResources;
        var sequence = ContentReader.ReadContent(form.Stream.UnfilteredValue);
        // A Form's content stream runs in isolated graphics state: any `q` left
        // unbalanced must not leak into the enclosing stream's `Q`.
        var nested = new Stack<GraphicsState>();
        Walk(sequence, state, nested, formResources, depth + 1, placements);
    }

    /// <summary>
    /// PDF 規格矩陣乘法（左列向量 p' = p·M）：新 CTM = M · CTM，亦即先作用 M 再作用 CTM。
    /// </summary>
    private static GraphicsState Multiply(GraphicsState m, GraphicsState s) => new()
    {
        A = m.A * s.A + m.B * s.C,
        B = m.A * s.B + m.B * s.D,
        C = m.C * s.A + m.D * s.C,
        D = m.C * s.B + m.D * s.D,
        E = m.E * s.A + m.F * s.C + s.E,
        F = m.E * s.B + m.F * s.D + s.F
    };

    /// <summary>
    /// Operands that are neither integer nor real count as 0.
    /// </summary>
    private static double Num(CObject obj) => obj switch
    {
        CInteger ci => ci.Value,
        CReal cr => cr.Value,
        _ => 0
    };

    private struct GraphicsState
    {
        public double A;
        public double B;
        public double C;
        public double D;
        public double E;
        public double F;

        /// <summary>
        /// Starts as the identity matrix [1 0 0 1 0 0], the CTM before any cm.
        /// </summary>
        public GraphicsState()
        {
            A = 1;
            B = 0;
            C = 0;
            D = 1;
            E = 0;
            F = 0;
        }
    }
}
