using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using EvidenceStamper.Core.Models;
using EvidenceStamper.Core.Services;

namespace EvidenceStamper.App.ViewModels;

public sealed partial class PdfEditViewModel : ObservableObject
{
    /// <summary>
    /// Shared empty collection so the page list is never null when no document is loaded; it is
    /// static, so nothing should ever be added to it.
    /// </summary>
    private static readonly ObservableCollection<PdfEditPageViewModel> EmptyPages = new();

    public static readonly TimeSpan StatusFlashDuration = TimeSpan.FromSeconds(4);

    /// <summary>
    /// Preview bitmap widths in pixels, ascending, so a larger zoom can pick the next wider render.
    /// </summary>
    private static readonly int[] PreviewRenderWidths = [900, 1400, 2000, 2800];
    /// <summary>
    /// Zoom choices in percent, ascending; 100 means the page at its natural preview size.
    /// </summary>
    public static readonly IReadOnlyList<double> PreviewZoomStepsPercent =
        [25, 33, 50, 67, 75, 100, 125, 150, 200, 300, 400];
    private static readonly double[] FontSizeSteps =
        [6, 7, 8, 9, 10, 11, 12, 14, 16, 18, 20, 24, 28, 32, 36, 40, 48, 56, 64, 72, 80, 96];
    public static readonly IReadOnlyList<double> PageNumberFontSizeSteps =
        [8, 9, 10, 11, 12, 14, 16, 18, 20, 24];

    /// <summary>
    /// Edits made within this interval of each other fold into one undo snapshot.
    /// </summary>
    private static readonly TimeSpan HistoryCoalesceWindow = TimeSpan.FromSeconds(1.5);

    /// <summary>The selection state captured while a clip selection is dragged:
    /// the page it belongs to, an optional patch, the rotation the rect was
    /// measured under, and the display-space rect.</summary>
    private sealed record ClipSelectionState(
        Guid PageId,
        Guid? PatchId,
        int Rotation,
        PdfRedactionGeometry.NormalizedRect DisplayRect);

    /// <summary>A copied clip together with the document and page it came from
    /// and its position on that page.</summary>
    private sealed record ClipClipboard(
        Guid DocumentId,
        PdfClip Clip,
        Guid SourcePageId,
        int SourcePageNumber,
        double LeftPt,
        double TopPt);

    private sealed partial record SaveOutcome(
        PdfEditDocument Document,
        string? Path,
        IReadOnlyList<string> Problems)
    {
        /// <summary>
        /// A save counts as succeeded exactly when it produced a path; Problems may still be
        /// non-empty on success.
        /// </summary>
        public bool Succeeded => Path is not null;

        /// <summary>
        /// Defaults to an empty list so callers can enumerate it without a null check.
        /// </summary>
        public IReadOnlyList<int> OutsideRemovedPages { get; init; } = Array.Empty<int>();

        public bool Locked { get; init; }

        public bool PasswordNotReady { get; init; }
    }
}
