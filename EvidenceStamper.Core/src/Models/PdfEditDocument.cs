using System;
using System.Collections.Generic;

namespace EvidenceStamper.Core.Models
{
    /// <summary>
    /// An editable PDF session — a user-built sequence of pages, each
    /// pointing back at a source PDF file and carrying its own edit
    /// instructions (redaction / marker / text). The pure session model
    /// only.
    /// </summary>
    public sealed record PdfEditDocument
    {
        /// <summary>
        /// Each construction draws a fresh Id, but a `with` copy keeps the existing one. Edited
        /// copies of a session therefore share one identity, while two sessions built separately
        /// never do, even with identical content.
        /// </summary>
        public Guid Id { get; init; } = Guid.NewGuid();

        /// <summary>
        /// The PDF's file name (or an explicit new name for a brand-new
        /// session) — NOT a full path. Shown as the session's name.
        /// </summary>
        public required string DisplayName { get; init; }

        /// <summary>
        /// In saved sequence order (index 0 renders first).
        /// </summary>
        public IReadOnlyList<PdfEditPage> Pages { get; init; } = Array.Empty<PdfEditPage>();

        /// <summary>
        /// Session-level page-number overlay — ONE running page-number
        /// sequence across the whole session. null means no page-number
        /// overlay is rendered at all on Save.
        /// </summary>
        public PdfPageNumberSettings? PageNumbers { get; init; }

        /// <summary>
        /// Session-level save-output compression.
        /// </summary>
        public PdfCompressionSettings Compression { get; init; } = PdfCompressionSettings.Off;

        /// <summary>
        /// Session table-of-contents entries.
        /// </summary>
        public IReadOnlyList<PdfEditBookmark> Bookmarks { get; init; } = Array.Empty<PdfEditBookmark>();
    }
}
