/*
 * Computes where scanned page content goes on A4 or A3 paper, returned as the paper size plus a
 * placed rectangle in top-left, y-down points. Compute first swaps the source sides for quarter
 * turns. It then either fits the image bounds, mapped by RotateBounds, into the paper centre with
 * an even margin, or falls back to FitContent. FitContent leaves content that is already
 * paper-sized as it is. Other content is fitted inside margins whose top size comes from the paper
 * width via FitTopMarginPoint, while ComputeActualSize only shrinks content that would overflow.
 */
using PdfSharp.Drawing;
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;
using EvidenceStamper.Core.Models;

namespace EvidenceStamper.Core.Services;

/// <summary>
/// スキャン PDF ページを指定の用紙（A4／A3 × 縦／横）へ置くときの配置を計算する。
/// 座標は左上原点・y 下向き（pt）。
/// <list type="number">
/// <item>「枠に合わせる」: 画像の外接矩形が <see cref="FitMarginPoint"/> を残して用紙中央に最大に収まるよう、
///       内容物全体を拡縮・移動する。</item>
/// <item>それ以外: 上 <see cref="FitTopMarginPoint"/>・下左右 <see cref="FitSideMarginPoint"/> を残して
///       内容物を収める（<see cref="FitContent"/>）。</item>
/// </list>
/// </summary>
public static class PdfPaperPlacement
{
    /// <summary>「枠に合わせる」時の用紙端からの余白（pt。上下左右とも同じ）。</summary>
    public const double FitMarginPoint = 14;

    /// <summary>全体を収める時の上余白（pt）。用紙幅で切り替える（<see cref="FitTopMarginPoint"/>）。</summary>
    public const double FitTopMarginA4PortraitPoint = 76.53543307086615; // 2.7 cm
    public const double FitTopMarginA4LandscapePoint = 93.54330708661418; // 3.3 cm
    public const double FitTopMarginA3LandscapePoint = 116.22047244094489; // 4.1 cm

    /// <summary>全体を収める時の下・左右の余白（pt）。</summary>
    public const double FitSideMarginPoint = 28.34645669291339; // 1.0 cm

    /// <summary>
    /// 用紙 × 向きの寸法（点）。
    /// A4 縦=595.28×841.89、横=841.89×595.28、A3 縦=841.89×1190.55、横=1190.55×841.89。横向きは縦横入れ替え。
    /// </summary>
    public static (double Width, double Height) PaperPoints(
        EvidencePaperSize size,
        EvidencePaperOrientation orientation)
    {
        var (width, height) = size == EvidencePaperSize.A3
            ? (841.89, 1190.55)   // A3: 縦 841.89 × 1190.55 pt
            : (595.28, 841.89);   // A4: 縦 595.28 × 841.89 pt

        return orientation == EvidencePaperOrientation.Landscape
            ? (height, width)
            : (width, height);
    }

    /// <summary>
    /// 出力用紙に対する配置。<paramref name="fitImage"/> で <paramref name="imageBounds"/> が有効なら、
    /// その矩形の中心を用紙中央へ合わせ、四辺に <see cref="FitMarginPoint"/> を残して最大に収まるよう
    /// 内容物全体を拡縮する。それ以外は <see cref="FitContent"/>。
    /// 内容物の回転は <paramref name="rotationDegrees"/> で指定する（90/270 なら縦横を入れ替える）。
    /// </summary>
    public static Placement Compute(
        EvidencePaperSize size,
        EvidencePaperOrientation orientation,
        bool fitImage,
        PdfImageBoundsService.Rect? imageBounds,
        int rotationDegrees,
        double srcWidthPt,
        double srcHeightPt)
    {
        // Maps any angle into 0..359; e.g., -90 becomes 270 and 450 becomes 90, and both swap the
        // sides.
        var normalizedRotation = ((rotationDegrees % 360) + 360) % 360;
        var rotatePlaced = normalizedRotation is 90 or 270;

        // 回転後の内容物の寸法。
        var contentWidthPt = rotatePlaced ? srcHeightPt : srcWidthPt;
        var contentHeightPt = rotatePlaced ? srcWidthPt : srcHeightPt;

        var (paperW, paperH) = PaperPoints(size, orientation);

        if (fitImage && imageBounds is { Width: > 0, Height: > 0 } bounds)
        {
            // RotateBounds receives the raw angle and normalises it itself, giving bounds in the
            // same turned frame as contentWidthPt and contentHeightPt.
            var visual = RotateBounds(bounds, srcWidthPt, srcHeightPt, rotationDegrees);
            var maxW = Math.Max(1, paperW - (2 * FitMarginPoint));
            var maxH = Math.Max(1, paperH - (2 * FitMarginPoint));
            // The smaller ratio makes the whole image rectangle fit inside the margin box.
            var scale = Math.Min(maxW / visual.Width, maxH / visual.Height);

            // The content origin is offset so that the scaled bounds centre lands on the paper
            // centre; e.g., A4 portrait, bounds at X 100 with width 400 and scale 1.42 give x =
            // 297.64 - 300 × 1.42 = -128.36, so the origin can sit off the paper.
            var x = (paperW / 2) - ((visual.X + (visual.Width / 2)) * scale);
            var y = (paperH / 2) - ((visual.Y + (visual.Height / 2)) * scale);

            // Width and height are the whole content scaled, not just the bounds, so content
            // around the image can extend past the paper edges.
            return new Placement(paperW, paperH, x, y, contentWidthPt * scale, contentHeightPt * scale);
        }

        return FitContent(paperW, paperH, contentWidthPt, contentHeightPt);
    }

    /// <summary>
    /// 用紙幅からの上余白（pt）。幅 700 pt 未満（A4 縦）は <see cref="FitTopMarginA4PortraitPoint"/>、
    /// 1000 pt 未満（A4 横・A3 縦）は <see cref="FitTopMarginA4LandscapePoint"/>、
    /// それ以上（A3 横）は <see cref="FitTopMarginA3LandscapePoint"/>。
    /// </summary>
    public static double FitTopMarginPoint(double paperWidthPt)
    {
        // Examples: 595.28 (A4 portrait) takes the first margin, 841.89 (A4 landscape or A3
        // portrait) the second, and 1190.55 (A3 landscape) the third.
        return paperWidthPt < 700.0
            ? FitTopMarginA4PortraitPoint
            : paperWidthPt < 1000.0
                ? FitTopMarginA4LandscapePoint
                : FitTopMarginA3LandscapePoint;
    }

    /// <summary>
    /// 内容物の寸法が用紙の寸法と（±1pt で）一致するか。
    /// </summary>
    public static bool MatchesPaper(double paperW, double paperH, double contentWidthPt, double contentHeightPt)
    {
        // The 1pt tolerance lets sizes rounded on an earlier save, such as 595×842 against
        // 595.28×841.89, still count as paper-sized.
        return Math.Abs(contentWidthPt - paperW) <= 1.0
               && Math.Abs(contentHeightPt - paperH) <= 1.0;
    }

    /// <summary>
    /// 内容物全体を用紙へ収める配置。内容物が用紙と同寸（<see cref="MatchesPaper"/>）なら余白を足さずに置く。
    /// それ以外は上 <see cref="FitTopMarginPoint"/>・下左右 <see cref="FitSideMarginPoint"/> を残し、
    /// 等比で最大に拡縮して余白の内側の中央に置く。
    /// </summary>
    public static Placement FitContent(
        double paperW,
        double paperH,
        double contentWidthPt,
        double contentHeightPt)
    {
        // 用紙と同寸の内容物はそのまま置く（再取り込みで縮まないように）。
        if (MatchesPaper(paperW, paperH, contentWidthPt, contentHeightPt))
        {
            // Within the tolerance the scale stays next to 1 and the content stays inside the
            // paper and centred; e.g., 595×842 on A4 portrait gives min(1.00047, 0.99987) ≈
            // 0.99987.
            var identityScale = Math.Min(paperW / contentWidthPt, paperH / contentHeightPt);
            var placedW = contentWidthPt * identityScale;
            var placedH = contentHeightPt * identityScale;
            return new Placement(paperW, paperH, (paperW - placedW) / 2, (paperH - placedH) / 2, placedW, placedH);
        }

        var topMargin = FitTopMarginPoint(paperW);
        const double sideMargin = FitSideMarginPoint;
        // Math.Max(1, …) keeps the box positive on very small paper; on A4 portrait the box is
        // 538.59 wide and 841.89 - 76.54 - 28.35 = 737.00 high.
        var maxW = Math.Max(1, paperW - (2 * sideMargin));
        var maxH = Math.Max(1, paperH - topMargin - sideMargin);

        // Example on A4 portrait: 612×792 content gives min(0.880, 0.931) = 0.880, placed as
        // 538.59×696.99.
        var scale = Math.Min(maxW / contentWidthPt, maxH / contentHeightPt);
        var placedWidth = contentWidthPt * scale;
        var placedHeight = contentHeightPt * scale;

        // Centres the content inside the margin box; in the example x = 28.35 and y = 76.54 +
        // (737.00 - 696.99) / 2 ≈ 96.55.
        var x = sideMargin + ((maxW - placedWidth) / 2);
        var y = topMargin + ((maxH - placedHeight) / 2);

        return new Placement(paperW, paperH, x, y, placedWidth, placedHeight);
    }

    /// <summary>
    /// 等倍で用紙中央に置く配置。用紙からはみ出すときだけ等比で縮める（拡大はしない）。
    /// </summary>
    public static Placement ComputeActualSize(
        EvidencePaperSize size,
        EvidencePaperOrientation orientation,
        int rotationDegrees,
        double srcWidthPt,
        double srcHeightPt)
    {
        var normalizedRotation = ((rotationDegrees % 360) + 360) % 360;
        var rotatePlaced = normalizedRotation is 90 or 270;

        var contentWidthPt = rotatePlaced ? srcHeightPt : srcWidthPt;
        var contentHeightPt = rotatePlaced ? srcWidthPt : srcHeightPt;

        var (paperW, paperH) = PaperPoints(size, orientation);

        // The outer Math.Min caps the scale at 1, so small content stays at its own size; e.g.,
        // 300×400 on A4 portrait stays 300×400 at x 147.64, y 220.95.
        var scale = Math.Min(1.0, Math.Min(paperW / contentWidthPt, paperH / contentHeightPt));
        var placedWidth = contentWidthPt * scale;
        var placedHeight = contentHeightPt * scale;

        var x = (paperW - placedWidth) / 2;
        var y = (paperH - placedHeight) / 2;

        return new Placement(paperW, paperH, x, y, placedWidth, placedHeight);
    }

    /// <summary>
    /// ページを <paramref name="rotationDegrees"/>（90 単位）回したときの矩形を、回転後のページ座標
    /// （左上原点）で返す。
    /// </summary>
    public static PdfImageBoundsService.Rect RotateBounds(
        PdfImageBoundsService.Rect r,
        double srcWidthPt,
        double srcHeightPt,
        int rotationDegrees)
    {
        // Example for 90 on a 600×800 page: X 10, Y 20, 100×50 becomes X 800 - 20 - 50 = 730, Y
        // 10, 50×100. Angles that are not multiples of 90 fall to the default arm and return the
        // rectangle unchanged.
        return ((rotationDegrees % 360 + 360) % 360) switch
        {
            90 => new PdfImageBoundsService.Rect(
                X: srcHeightPt - r.Y - r.Height,
                Y: r.X,
                Width: r.Height,
                Height: r.Width),
            180 => new PdfImageBoundsService.Rect(
                X: srcWidthPt - r.X - r.Width,
                Y: srcHeightPt - r.Y - r.Height,
                Width: r.Width,
                Height: r.Height),
            270 => new PdfImageBoundsService.Rect(
                X: r.Y,
                Y: srcWidthPt - r.X - r.Width,
                Width: r.Height,
                Height: r.Width),
            _ => r, // 0 度: そのまま
        };
    }

    /// <summary>
    /// 出力用紙の寸法と、内容物を置く矩形（左上原点・y 下向き、pt）。
    /// </summary>
    public readonly record struct Placement(
        double PageWidth,
        double PageHeight,
        double X,
        double Y,
        double Width,
        double Height)
    {
        /// <summary>内容物が原点から用紙いっぱいに置かれるなら true。</summary>
        public bool IsIdentity =>
            X == 0 && Y == 0 && Width == PageWidth && Height == PageHeight;
    }
}
