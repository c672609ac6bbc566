using Avalonia;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Media.Imaging;

namespace EvidenceStamper.App.Views;

/// <summary>PDF編集タブの独自のマウスカーソル。</summary>
public static class PdfEditCursors
{
    private static Cursor? _scissors;

    /// <summary>ページの分割モードで、切れ目を選ぶときのはさみのカーソル。初めて使うときに作る。</summary>
    public static Cursor Scissors => _scissors ??= CreateScissors();

    /// <summary>
    /// Two crossed blades above two round handles on a 32 by 32 bitmap; the hot spot is where the
    /// blades cross. Each stroke is drawn white and wide first, then black, so the cursor shows on
    /// light and dark pages alike.
    /// </summary>
    private static Cursor CreateScissors()
    {
        const int size = 32;
        var figure = Geometry.Parse(
            "M12,3 L19,18 M20,3 L13,18 M13.5,23 A3.5,3.5 0 1 1 6.5,23 A3.5,3.5 0 1 1 13.5,23 M25.5,23 A3.5,3.5 0 1 1 18.5,23 A3.5,3.5 0 1 1 25.5,23");
        var bitmap = new RenderTargetBitmap(new PixelSize(size, size));
        using (var context = bitmap.CreateDrawingContext())
        {
            context.DrawGeometry(null, new Pen(Brushes.White, 4, lineCap: PenLineCap.Round), figure);
            context.DrawGeometry(null, new Pen(Brushes.Black, 2, lineCap: PenLineCap.Round), figure);
        }

        return new Cursor(bitmap, new PixelPoint(16, 12));
    }
}
