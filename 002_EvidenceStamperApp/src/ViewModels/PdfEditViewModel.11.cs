using Avalonia.Media.Imaging;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using EvidenceStamper.Core.Monitoring;
using EvidenceStamper.Core.Services;
using EvidenceStamper.Core.Services.PdfRedactionGeometry;

namespace EvidenceStamper.App.ViewModels;

public sealed partial class PdfEditViewModel : ObservableObject
{
    [ObservableProperty]
    private double textFontSize = PdfEditTextDefaults.FontSize;

    [ObservableProperty]
    private uint textColor = PdfEditTextDefaults.ColorRgb;

    [ObservableProperty]
    private Avalonia.Media.Color textCustomColor = Core.Models.StampTextColorPalette.Custom.ToAvaloniaColor();

    [ObservableProperty]
    private Guid? selectedTextId;

    [ObservableProperty]
    private double spreadCutPosition = 0.5;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsSpreadLeftFirst))]
    [NotifyPropertyChangedFor(nameof(IsSpreadRightFirst))]
    private bool spreadLeftFirst;

    [ObservableProperty]
    private bool spreadApplyToAll;

    [ObservableProperty]
    private NormalizedRect? trimRect;

    [ObservableProperty]
    private bool isSplitModeActive;

    [ObservableProperty]
    private string alertMessage = string.Empty;

    [ObservableProperty]
    private bool isAlertWarning;

    [ObservableProperty]
    private bool isTocPaneShown;

    [ObservableProperty]
    private string openDocumentPanelKey = ToolRailPanelKeys.Pages;

    [ObservableProperty]
    private string compressionEstimateText = string.Empty;

    [ObservableProperty]
    private string compressionEstimateNote = string.Empty;

    [ObservableProperty]
    private string compressedPreviewLabel = string.Empty;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsPagePreviewMode))]
    [NotifyPropertyChangedFor(nameof(IsThumbnailViewChosen))]
    [NotifyPropertyChangedFor(nameof(IsOnePageViewChosen))]
    [NotifyPropertyChangedFor(nameof(IsFourPageViewChosen))]
    [NotifyPropertyChangedFor(nameof(IsNinePageViewChosen))]
    [NotifyPropertyChangedFor(nameof(ShowThumbnailGrid))]
    [NotifyPropertyChangedFor(nameof(ShowPagePreviewList))]
    [NotifyPropertyChangedFor(nameof(PageHintText))]
    [NotifyPropertyChangedFor(nameof(BookmarkFooterText))]
    private int pagePreviewColumns = Core.Services.PdfPreviewThumbnailGridProvider.DefaultColumns;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(PagePreviewZoomLabel))]
    [NotifyPropertyChangedFor(nameof(IsPagePreviewFitWidth))]
    private double pagePreviewZoomPercent = PdfEditPagePreviewGridMetrics.DefaultZoomPercent;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsPagePreviewFitWidth))]
    private bool isPagePreviewFitPage = true;

    [ObservableProperty]
    private PdfBookmarkRowViewModel? readingBookmarkRow;

    [ObservableProperty]
    private string searchQuery = string.Empty;

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(RedactSearchHitsCommand))]
    [NotifyCanExecuteChangedFor(nameof(MarkSearchHitsCommand))]
    private bool isSearching;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasSearchSummary))]
    private string searchSummary = string.Empty;

    [ObservableProperty]
    private PdfTextLayer? editingTextLayer;

    [ObservableProperty]
    private bool showTextLayer;

    /// <summary>
    /// Bookmark mode and split mode are exclusive, so turning bookmark mode on turns split mode
    /// off. In both directions any unsaved draft or edit in progress is discarded, and the TOC pane
    /// follows the mode.
    /// </summary>
    partial void OnIsBookmarkModeActiveChanged(bool value)
    {
        if (value)
        {
            IsSplitModeActive = false;
        }

        _bookmarkDraft = null;
        _editingBookmarkId = null;
        RefreshBookmarkRows();
        OnPropertyChanged(nameof(ShowPageHint));
        IsTocPaneShown = value;
    }

    /// <summary>
    /// The view model owns the clip bitmap. The replaced one is disposed so its native memory is
    /// freed at once. It must not be displayed after this point.
    /// </summary>
    partial void OnClipImageChanged(Bitmap? oldValue, Bitmap? newValue)
    {
        oldValue?.Dispose();
    }

    /// <summary>
    /// Same rule as the clip image: the old clipboard thumbnail is disposed as soon as it is
    /// replaced.
    /// </summary>
    partial void OnClipClipboardThumbnailChanged(Bitmap? oldValue, Bitmap? newValue)
    {
        oldValue?.Dispose();
    }

    /// <summary>
    /// Switching tabs resets all per-document state: edit screen, search, clip clipboard, bookmark
    /// draft and selection, text marks and preview visibility. Nothing from the previous document
    /// carries over.
    /// </summary>
    partial void OnSelectedDocumentChanged(PdfEditDocumentTabViewModel? oldValue, PdfEditDocumentTabViewModel? newValue)
    {
        // While the tabs are being rebuilt, the selection changes only as a side effect, so the
        // whole reset is skipped.
        if (_rebuildingDocumentTabs)
        {
            return;
        }

        LeaveEditScreenForTabSwitch();
        OnSelectedDocumentChangedForSearch();
        ClearClipClipboardIfOtherDocument();
        NotifyDocumentPanelsChanged();
        _bookmarkDraft = null;
        _editingBookmarkId = null;
        _selectedBookmarkId = null;
        RefreshBookmarkRows();
        RefreshTextLayerMarks();
        // The value -1 means no visible range is known yet. The preview recomputes it for the new
        // document.
        _previewFirstVisible = -1;
        _previewLastVisible = -1;
        _previewReadingPageId = null;
        OnPagesChangedForPreview();
    }

    partial void OnHasPagesChanged(bool value)
    {
        OnPropertyChanged(nameof(ShowPageHint));
        OnPropertyChanged(nameof(ShowThumbnailGrid));
        OnPropertyChanged(nameof(ShowPagePreviewList));
    }

    /// <summary>
    /// Combining pages must wait until the busy state ends, so its availability is checked again on
    /// each change.
    /// </summary>
    partial void OnIsBusyChanged(bool value)
    {
        CombineSelectedPagesCommand.NotifyCanExecuteChanged();
    }

    partial void OnIsEditingPageChanged(bool value)
    {
        NotifyToolModesChanged();
        RefreshEditingTextLayerAsync();

        // The mode hint is cleared only for tools that work inside the page editor. Leaving the
        // editor makes those hints stale, while hints for other tools stay.
        if (!value
            && (OpenFeatureKey == RedactFeatureKey
                || OpenFeatureKey == MarkerFeatureKey
                || OpenFeatureKey == TextFeatureKey
                || OpenFeatureKey == SpreadFeatureKey
                || OpenFeatureKey == TrimFeatureKey
                || OpenFeatureKey == ClipFeatureKey))
        {
            ClearModeHint();
        }
    }

    /// <summary>
    /// Only the current editing page is marked as editing and has a change handler attached. The
    /// old page is unhooked first so it stops raising overlay updates.
    /// </summary>
    partial void OnEditingPageChanged(PdfEditPageViewModel? oldValue, PdfEditPageViewModel? newValue)
    {
        if (oldValue is not null)
        {
            oldValue.IsCurrentlyEditing = false;
            oldValue.PropertyChanged -= OnEditingPagePropertyChanged;
        }

        if (newValue is not null)
        {
            newValue.IsCurrentlyEditing = true;
            newValue.PropertyChanged += OnEditingPagePropertyChanged;
        }

        // Text selection, trim rectangle and clip selection belong to one page. They are dropped
        // only when the page really changes, not when the same page is reassigned.
        if (!ReferenceEquals(oldValue, newValue))
        {
            SelectedTextId = null;
            TrimRect = null;
            ClearClipSelection();
        }

        NotifyOverlayChanged();
    }
}
