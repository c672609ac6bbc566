using System;
using System.Collections.Generic;
using System.Linq;

namespace EvidenceStamper.Core.Models
{
    /// <summary>
    /// One page in a <see cref="PdfEditDocument"/> — its own source PDF
    /// and source-page index (not a position in a shared document, so
    /// mixed-source sessions are possible), the user's rotation on top,
    /// an optional paper layout override, and the ordered list of edit
    /// operations attached to it.
    ///
    /// Rotation is stored as a display transform, not burned into the
    /// source PDF's own /Rotate key.
    /// </summary>
    public sealed record PdfEditPage
    {
        /// <summary>
        /// A fresh Id is drawn per construction, and a `with` copy keeps it. An edited page stays
        /// the same page, while a page added twice from the same source still gets two Ids.
        /// </summary>
        public Guid Id { get; init; } = Guid.NewGuid();

        /// <summary>
        /// Stored per page rather than per session, so one session can mix pages from different
        /// files.
        /// </summary>
        public required string SourcePdfPath { get; init; }

        /// <summary>
        /// The page's own POSITION IN <see cref="SourcePdfPath"/> (0-based).
        /// </summary>
        public required int SourcePageIndex { get; init; }

        /// <summary>
        /// Whole source page rotated this many degrees clockwise on top
        /// of its own /Rotate value.
        /// </summary>
        public int RotationDegrees { get; init; }

        /// <summary>
        /// Paper layout override, or null to leave the source PDF's own
        /// geometry untouched — see <see cref="PageLayout"/>.
        /// </summary>
        public PageLayout? PaperLayout { get; init; }

        /// <summary>
        /// The source page's own visible width/height at the moment this
        /// page was added to the session — captured once so instruction
        /// coordinates stay in a stable space.
        /// </summary>
        public double SourceWidthPt { get; init; }

        /// <summary>
        /// This is paired with SourceWidthPt. Instruction coordinates are measured against these
        /// stored values rather than the source page's current size.
        /// </summary>
        public double SourceHeightPt { get; init; }

        /// <summary>
        /// In authored order (index 0 drawn first/bottom-most) — list
        /// order is z-order.
        /// </summary>
        public IReadOnlyList<PdfEditInstruction> EditInstructions { get; init; } = Array.Empty<PdfEditInstruction>();

        /// <summary>
        /// Convenience views onto <see cref="EditInstructions"/> by type,
        /// for renderer/UI code that wants "all redactions" without
        /// repeating its own OfType filter — purely derived, nothing
        /// extra is stored to keep in sync.
        /// </summary>
        public IEnumerable<PdfRedactionInstruction> Redactions => EditInstructions.OfType<PdfRedactionInstruction>();
        /// <summary>
        /// Each of these views runs OfType again on every enumeration. Since EditInstructions is
        /// init-only, the result only changes when a new record is built.
        /// </summary>
        public IEnumerable<PdfMarkerInstruction> Markers => EditInstructions.OfType<PdfMarkerInstruction>();
        public IEnumerable<PdfTextInstruction> Texts => EditInstructions.OfType<PdfTextInstruction>();
        /// <summary>
        /// Image patches attached to this page.
        /// </summary>
        public IEnumerable<PdfImagePatchInstruction> Patches => EditInstructions.OfType<PdfImagePatchInstruction>();

        /// <summary>
        /// Any single patch forces the page onto the whole-page raster path via HasRasterEdits.
        /// </summary>
        public bool HasImagePatches => EditInstructions.Any(i => i is PdfImagePatchInstruction);

        /// <summary>
        /// Per-page binarize toggle + its OWN per-page threshold (default
        /// 128).
        /// </summary>
        public bool Binarize { get; init; }
        /// <summary>
        /// Only new pages get 128. `with` copies carry the current threshold, whether or not
        /// Binarize is set.
        /// </summary>
        public int BinarizeThreshold { get; init; } = Services.PdfBinarizer.DefaultThreshold;

        /// <summary>
        /// Non-null when the user has chosen to crop this page into two
        /// halves — applied on top of whatever <see cref="PaperLayout"/>
        /// already produces.
        /// </summary>
        public PdfSpreadCrop? SpreadCrop { get; init; }

        /// <summary>
        /// Keeps the source page's own actual dimensions, placed on the
        /// destination paper rather than stretched to fill it.
        /// </summary>
        public bool KeepActualSizeOnPaper { get; init; }

        /// <summary>
        /// This can only be set from inside this assembly. When true, it alone makes HasRasterEdits
        /// true.
        /// </summary>
        internal bool DiscardsOutsideVisibleOnSave { get; init; }

        /// <summary>
        /// Internal save-pipeline compression DPI (0 = off).
        /// </summary>
        internal int CompressionDpiOnSave { get; init; }

        /// <summary>
        /// Any single redaction forces the whole page onto the raster path via HasRasterEdits.
        /// </summary>
        public bool HasRedactions => EditInstructions.Any(i => i is PdfRedactionInstruction);

        /// <summary>
        /// Does this page need its OWN whole-page raster instead of just
        /// being stamped with independent overlays?
        /// </summary>
        public bool HasRasterEdits =>
            HasRedactions || Binarize || SpreadCrop != null || DiscardsOutsideVisibleOnSave || CompressionDpiOnSave > 0 || HasImagePatches;

        /// <summary>
        /// This is independent of HasRasterEdits, so a page can need both a raster and overlays.
        /// Redactions and patches do not count here.
        /// </summary>
        public bool HasOverlays => EditInstructions.Any(i => i is PdfMarkerInstruction || i is PdfTextInstruction);

    }
}
