using System;
using System.Collections.Generic;
using CommunityToolkit.Mvvm.ComponentModel;
using EvidenceStamper.Core.Models;
using EvidenceStamper.Core.Services;

namespace EvidenceStamper.App.ViewModels;

/// <summary>
/// View model for the PDF edit tool.
/// </summary>
public sealed partial class PdfEditViewModel : ObservableObject
{
    /// <summary>What a save produced.</summary>
    private sealed partial record SaveOutcome
    {
    }

    /// <summary>A password as typed, with its confirmation and whether it is switched on.</summary>
    private sealed class PasswordEntry
    {
        public bool Enabled { get; set; }
        /// <summary>
        /// Starts empty rather than null, so reading the password needs no null check.
        /// </summary>
        public string Password { get; set; } = string.Empty;
        /// <summary>
        /// Also starts empty, so an untouched entry has equal password and confirmation.
        /// </summary>
        public string Confirm { get; set; } = string.Empty;
    }

    /// <summary>One search hit — the character range found, the text around it, and the page bands it
    /// covers.</summary>
    private sealed record FoundHit(Guid PageId, int PageNumber, int FirstChar, string Before, string Hit, string After,
        IReadOnlyList<PdfRedactionGeometry.NormalizedRect> Bands);

    /// <summary>Everything the search hands back: the hits found plus the pages that had no text to
    /// read.</summary>
    private sealed record SearchOutcome(IReadOnlyList<FoundHit> Hits, IReadOnlyList<int> NoTextPages);

    /// <summary>
    /// A record struct compares all five fields by value, so a cached text layer matches only when
    /// page, its number, the total, page-number settings and compression all match. Page is
    /// compared by PdfEditPage's own equality.
    /// </summary>
    private readonly record struct TextLayerPredictionKey(
        PdfEditPage Page,
        int Number,
        int Total,
        PdfPageNumberSettings PageNumbers,
        PdfCompressionSettings Compression);
}
