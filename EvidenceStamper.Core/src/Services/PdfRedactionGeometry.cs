/*
 * Maps normalized unit-square rectangles and points through quarter-turn rotations and back, and
 * clips rectangles to the page. ToDisplay does the rotation, FromDisplay undoes it, and the point
 * helpers pass zero-size rectangles through the same path.
 */
using EvidenceStamper.Core.Models;
using System;

namespace EvidenceStamper.Core.Services
{
    /// <summary>
    /// Maps normalized rectangles between the source page, current viewport display,
    /// and final PDF marker coordinates.
    /// </summary>
    public static class PdfRedactionGeometry
    {
        public const double MinimumSize = 0.001;

        public readonly record struct NormalizedRect(double X, double Y, double Width, double Height);

        public static NormalizedRect ToDisplay(NormalizedRect r, int rotationDegrees)
        {
            int angle = Normalize(rotationDegrees);
            // Width and height swap on 90 and 270. Example at 90: (0.1, 0.2, 0.3, 0.4) becomes
            // (0.4, 0.1, 0.4, 0.3). Any angle other than 90, 180 or 270 returns r unchanged.
            return angle switch
            {
                90 => new(1 - r.Y - r.Height, r.X, r.Height, r.Width),
                180 => new(1 - r.X - r.Width, 1 - r.Y - r.Height, r.Width, r.Height),
                270 => new(r.Y, 1 - r.X - r.Width, r.Height, r.Width),
                _ => r,
            };
        }

        /// <summary>
        /// Rotating by 360 minus the angle undoes ToDisplay, so 90 is undone by 270. An angle of 0
        /// gives 360, which normalizes back to 0.
        /// </summary>
        public static NormalizedRect FromDisplay(NormalizedRect r, int rotationDegrees)
            => ToDisplay(r, 360 - Normalize(rotationDegrees));

        public static NormalizedRect ToDisplay(PdfRedactionInstruction r, int rotationDegrees)
            => ToDisplay(new NormalizedRect(r.X, r.Y, r.Width, r.Height), rotationDegrees);
        public static NormalizedRect ToDisplay(PdfMarkerInstruction r, int rotationDegrees)
            => ToDisplay(new NormalizedRect(r.X, r.Y, r.Width, r.Height), rotationDegrees);
        public static (double X, double Y) PointToDisplay(double x, double y, int rotationDegrees)
        {
            NormalizedRect v = ToDisplay(new NormalizedRect(x, y, 0, 0), rotationDegrees);
            return (v.X, v.Y);
        }
        public static (double X, double Y) PointFromDisplay(double x, double y, int rotationDegrees)
        {
            NormalizedRect v = FromDisplay(new NormalizedRect(x, y, 0, 0), rotationDegrees);
            return (v.X, v.Y);
        }
        public static int NormalizeDegrees(int degrees) => Normalize(degrees);

        public static NormalizedRect ClampToPage(NormalizedRect r)
        {
            // Each edge is clamped separately, so X = -0.2 with Width 0.5 becomes X = 0 with Width
            // 0.3.
            double left = Math.Clamp(r.X, 0, 1);
            double top = Math.Clamp(r.Y, 0, 1);
            double right = Math.Clamp(r.X + r.Width, 0, 1);
            double bottom = Math.Clamp(r.Y + r.Height, 0, 1);
            return new(left, top,
                Math.Max(0, right - left), Math.Max(0, bottom - top));
        }

        /// <summary>
        /// Adding 360 before the second modulo maps negative input into 0..359, so -90 becomes 270.
        /// </summary>
        private static int Normalize(int degrees) => ((degrees % 360) + 360) % 360;
    }
}
