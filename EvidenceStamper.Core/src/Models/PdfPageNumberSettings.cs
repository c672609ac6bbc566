namespace EvidenceStamper.Core.Models
{
    /// <summary>
    /// Session-level page-number overlay settings (one running 1, 2, 3...
    /// sequence across the whole session). <see cref="Position"/> =
    /// <see cref="PdfPageNumberPosition.None"/> disables the overlay
    /// entirely.
    /// </summary>
    public sealed record PdfPageNumberSettings
    {
        public PdfPageNumberPosition Position { get; init; }

        /// <summary>
        /// Also shows a total in addition to the running page number,
        /// e.g. "1 / 27".
        /// </summary>
        public bool IncludeTotal { get; init; }

        /// <summary>
        /// Font size in points for the rendered number text;
        /// <see cref="DefaultFontSizePoint"/> is the default for new
        /// records.
        /// </summary>
        public double FontSizePoint { get; init; } = DefaultFontSizePoint;

        /// <summary>
        /// Nudge offsets from the chosen corner.
        /// </summary>
        public double OffsetXPoint { get; init; }

        /// <summary>
        /// Both offsets are in points and start at 0, so by default the number sits exactly at the
        /// chosen corner.
        /// </summary>
        public double OffsetYPoint { get; init; }

        /// <summary>
        /// This is a const, so callers in other assemblies embed 12 at compile time and must be
        /// rebuilt if it changes. Only new records pick it up; existing ones keep their stored
        /// size.
        /// </summary>
        public const double DefaultFontSizePoint = 12.0;

        /// <summary>
        /// Per-press step for the editor's offset nudge controls.
        /// </summary>
        public const double NudgeStepPoint = 5.67;
    }
}
