/*
 * Maps between PDF user space (unrotated, y up) and the visual space used for stamps: points with
 * the origin at the top-left of the visible box and y downward, oriented as the page is displayed
 * after /Rotate. VisibleBox takes the CropBox clipped to the MediaBox, and VisualSize swaps its
 * sides for 90/270°. VisualToXGraphics and PdfToVisual convert in opposite directions using the
 * same box and rotation. DrawVisible uses these to place an XPdfForm copy of a page into visual
 * space.
 */
using PdfSharp.Drawing;
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;

namespace EvidenceStamper.Core.Services;

/// PDFページの回転・トリム枠の幾何。
internal static class PdfPageGeometry {
    /// <summary>
    /// The switches below test for 90, 180 and 270, and treat any other value like 0.
    /// </summary>
    public static int SourceRotation(PdfPage page) => PdfRedactionGeometry.NormalizeDegrees(page.Rotate);

    /// トリム枠（CropBox）。
    public static PdfRectangle VisibleBox(PdfPage page) {
        var media = page.MediaBox;
        if (!page.Elements.ContainsKey("/CropBox")) return media;
        try {
            var crop = page.Elements.GetRectangle("/CropBox");
            // This is the intersection of the normalized boxes; for example, media x 0..600 and
            // crop x 50..700 give 50..600.
            double x1 = Math.Max(Math.Min(media.X1, media.X2), Math.Min(crop.X1, crop.X2));
            double y1 = Math.Max(Math.Min(media.Y1, media.Y2), Math.Min(crop.Y1, crop.Y2));
            double x2 = Math.Min(Math.Max(media.X1, media.X2), Math.Max(crop.X1, crop.X2));
            double y2 = Math.Min(Math.Max(media.Y1, media.Y2), Math.Max(crop.Y1, crop.Y2));
            // If the intersection is under 1 pt wide or high, including when the boxes do not
            // overlap, the MediaBox is used.
            return x2 - x1 >= 1 && y2 - y1 >= 1
                ? new PdfRectangle(new XPoint(x1, y1), new XPoint(x2, y2))
                : media;
        } catch {
            // 不正な CropBox は MediaBox にフォールバックする。
            return media;
        }
    }

    /// ページ図形（印・ページ番号）が座標系とする**表示向きのトリム枠の実寸**（pt）。
    /// 回転 90/270° ではトリム枠の幅と高さが入れ替わる。
    /// `page.Width/Height`（回転前の MediaBox 寸法）を直接使わない
    ///（90/270° 回転で x が幅範囲を超えて描画を欠くため）。
    public static (double Width, double Height) VisualSize(PdfPage page) =>
        RotatedSize(page, VisibleBox(page));

    private static (double Width, double Height) RotatedSize(PdfPage page, PdfRectangle box) {
        int rotation = SourceRotation(page);
        return rotation is 90 or 270 ? (box.Height, box.Width) : (box.Width, box.Height);
    }

    /// 原本ファイルのページの視覚寸法（pt）。読めなければ null。
    public static (double Width, double Height)? TryReadVisualSize(string pdfPath, int pageIndex) {
        try {
            // Any failure while opening the file or reading the page yields null, and so does an
            // index past the last page.
            using var document = PdfReader.Open(pdfPath, PdfDocumentOpenMode.Import);
            return pageIndex >= document.PageCount
                ? null : VisualSize(document.Pages[pageIndex]);
        } catch {
            return null;
        }
    }

    /// 視覚空間 →XGraphics 座標（**作図寸法はトリム枠**。VisibleBox 基準）。
    /// 回転は /Rotate 値に従う。
    public static XMatrix VisualToXGraphics(PdfPage page) {
        var box = VisibleBox(page);
        double l = box.X1, bY = box.Y1, r = box.X2, t = box.Y2;
        // h converts the PDF's upward y into XGraphics' downward y. At rotation 0, visual (vx, vy)
        // maps to XGraphics (l + vx, h - t + vy), so visual y 0 lands on the crop top t.
        double h = page.Height.Point;
        return SourceRotation(page) switch {
            90 => new XMatrix(0, -1, 1, 0, l, h - bY),
            180 => new XMatrix(-1, 0, 0, -1, r, h - bY),
            270 => new XMatrix(0, 1, -1, 0, r, h - t),
            _ => new XMatrix(1, 0, 0, 1, l, h - t)
        };
    }

    /// PDF 幾何空間（回転前）→ 表示空間（トリム相対・左上原点）。
    public static (double X, double Y) PdfToVisual(PdfPage page, double px, double py) {
        var box = VisibleBox(page);
        // Example at rotation 0 with box X1=0 and Y2=792: PDF point (100, 700) becomes visual
        // (100, 92).
        return SourceRotation(page) switch {
            90 => (py - box.Y1, px - box.X1),
            180 => (box.X2 - px, py - box.Y1),
            270 => (box.Y2 - py, box.X2 - px),
            _ => (px - box.X1, box.Y2 - py)
        };
    }

    /// 表示座標系で作図したフォームを元ページへ重ねる（**作図寸法はトリム枠**）。
    /// ずれのない原本はそのまま描き、それ以外は表示枠でクリップして
    /// MediaBox の像の位置へ補正して描く。
    public static void DrawVisible(XGraphics gfx, XPdfForm form, PdfPage page) {
        var (visualW, visualH) = VisualSize(page);
        var (srcW, srcH) = RotatedSize(page, page.MediaBox);
        var media = page.MediaBox;
        // The smallest X and Y among the four mapped MediaBox corners give the top-left of the
        // whole page image in visual space; this is negative when the crop cuts into the media.
        var srcCornerImages = new[] {
            PdfToVisual(page, media.X1, media.Y1), PdfToVisual(page, media.X2, media.Y1),
            PdfToVisual(page, media.X1, media.Y2), PdfToVisual(page, media.X2, media.Y2)
        };
        var (formTranslateX, formTranslateY) = XPdfFormRotationError(page);
        double unclippedImageX = srcCornerImages.Min(c => c.X) - formTranslateX;
        double unclippedImageY = srcCornerImages.Min(c => c.Y) - formTranslateY;
        // Drawing is treated as aligned when both offsets are under 0.01 pt and the rotated media
        // size matches the visual size within 0.01 pt.
        bool alreadyAligned = Math.Abs(unclippedImageX) < 0.01
            && Math.Abs(unclippedImageY) < 0.01 && Math.Abs(srcW - visualW) < 0.01
            && Math.Abs(srcH - visualH) < 0.01;
        if (alreadyAligned) {
            gfx.DrawImage(form, 0, 0, visualW, visualH);
            return;
        }
        var state = gfx.Save();
        // Example at rotation 0 with media 612×792 and crop 36..576 by 36..756: the image is drawn
        // at (-36, -36) at 612×792 and clipped to 540×720.
        gfx.IntersectClip(new XRect(0, 0, visualW, visualH));
        gfx.DrawImage(form, unclippedImageX, unclippedImageY, srcW, srcH);
        gfx.Restore(state);
    }

    /// <summary>
    /// This depends only on the MediaBox lower-left corner and the rotation, so it is zero when
    /// that corner is the origin; for example, 180° with X1=10 and Y1=20 gives (-20, 40).
    /// </summary>
    private static (double X, double Y) XPdfFormRotationError(PdfPage page) {
        var media = page.MediaBox;
        double mediaX = media.X1, mediaY = media.Y1;
        return SourceRotation(page) switch {
            90 => (mediaY - mediaX, mediaX + mediaY),
            180 => (-2 * mediaX, 2 * mediaY),
            270 => (-mediaX - mediaY, mediaY - mediaX),
            _ => (0.0, 0.0)
        };
    }
}
