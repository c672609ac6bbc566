/*
 * Holds the shared state of a partial view model for editing PDF documents. It has observable
 * properties for the view to bind to, string keys that name each editing feature, and private
 * fields that cache costly results such as rendered previews, combine layouts, compression
 * estimates and text layers. A few computed properties here read that state directly. Counter
 * fields and cancellation token sources sit beside the asynchronous caches and searches.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Media.Imaging;
using Avalonia.Media.Immutable;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using EvidenceStamper.Core.Models;
using EvidenceStamper.Core.Services;

namespace EvidenceStamper.App.ViewModels;

public sealed partial class PdfEditViewModel : ObservableObject
{
    [ObservableProperty]
    private bool isBookmarkModeActive;

    /// <summary>
    /// True only when at least one page exists and bookmark mode is off.
    /// </summary>
    public bool ShowPageHint => HasPages && !IsBookmarkModeActive;

    /// <summary>
    /// Chooses the footer by priority: if any bookmark row is being edited, the Enter/Esc hint
    /// wins; otherwise the text depends on whether the multi-page preview list or the thumbnail
    /// grid is showing.
    /// </summary>
    public string BookmarkFooterText =>
        BookmarkRows.Any(r => r.IsEditing)
            ? "Enterで確定、Escで取り消し"
            : IsPagePreviewMode
                ? "行を押すとそのページへ移ります。ダブルクリックで見出しを書き換え。"
                : "行を押すとそのページを選びます。ダブルクリックで見出しを書き換え。";

    public bool HasBookmarkRows => BookmarkRows.Count > 0;

    /// <summary>
    /// Counts the current document's bookmarks, falling back to 0 when no document is open; three
    /// bookmarks give "3件".
    /// </summary>
    public string BookmarkCountText => $"{CurrentDocument?.Bookmarks.Count ?? 0}件";

    public const string BookmarkFeatureKey = "bookmark";

    /// <summary>
    /// Null when no bookmark draft is pending.
    /// </summary>
    private PdfEditBookmark? _bookmarkDraft;
    /// <summary>
    /// A null value on these two ids means no bookmark is being edited or selected.
    /// </summary>
    private Guid? _editingBookmarkId;
    private Guid? _selectedBookmarkId;

    public const string ClipFeatureKey = "clip";

    /// <summary>
    /// A distance in PDF points, 12 pt, which is one sixth of an inch.
    /// </summary>
    private const double SamePagePasteOffsetPt = 12;

    private ClipSelectionState _clipSelection;

    [ObservableProperty]
    private PdfRedactionGeometry.NormalizedRect? clipRect;

    [ObservableProperty]
    private Guid? clipPatchId;

    [ObservableProperty]
    private Bitmap? clipImage;

    /// <summary>
    /// Pairs a pending clip task with the page, normalized region and rotation it was started for,
    /// so a finished result can be checked against those inputs; null when no capture is pending.
    /// </summary>
    private (
        PdfEditPage Page,
        PdfRedactionGeometry.NormalizedRect Rect,
        int Rotation,
        Task<PdfClip?> Task
    )? _clipCapture;

    private ClipClipboard _clipClipboard;

    [ObservableProperty]
    private Bitmap? clipClipboardThumbnail;

    public const string CombineFeatureKey = "combine";

    /// <summary>
    /// Setting the plan raises change notifications for the four plan-derived display properties.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(
        nameof(HasCombinePlan), nameof(CombinePlanTitle), nameof(CombinePlanDetail), nameof(CombinePaperLabel))]
    private PdfCombineLayout? combinePlan;

    /// <summary>
    /// Stores a computed combine layout together with the two pages and their sizes that produced
    /// it.
    /// </summary>
    private (
        PdfEditPage First,
        PdfEditPage Second,
        PdfCombineLayout Plan,
        (double, double)[] Sizes
    )? _combinePlanCache;

    private readonly IPdfRenderer _pdfRenderer;
    private readonly IPdfOutsideContentInspector? _outsideContentInspector;
    /// <summary>
    /// A flag that guards the fit-page sync while it is set.
    /// </summary>
    private bool _suppressFitPageSync;
    private const int ThumbnailWidthPixels = 240;
    private const int EditPreviewWidthPixels = 900;
    private readonly EvidenceConversionService _conversionService;

    [ObservableProperty]
    private PdfEditDocumentTabViewModel? selectedDocument;

    /// <summary>
    /// Set while the document tabs are being rebuilt.
    /// </summary>
    private bool _rebuildingDocumentTabs;

    private const string RenameCoalesceKey = "rename";

    [ObservableProperty]
    private bool hasPages;

    /// <summary>
    /// Counts status flashes; it sits beside the message and its freshness and problem flags, and
    /// those flags drive ShowStatusToast.
    /// </summary>
    private int _statusFlashGeneration;
    private string _statusMessage = "";
    [ObservableProperty, NotifyPropertyChangedFor(nameof(ShowStatusToast))]
    private bool isStatusMessageProblem;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(ShowStatusToast))]
    private bool isStatusMessageFresh;
    [ObservableProperty]
    private bool isBusy;
    [ObservableProperty]
    private bool canUndo;
    [ObservableProperty]
    private bool canRedo;
    [ObservableProperty]
    private bool isEditingPage;

    [ObservableProperty]
    private PdfEditPageViewModel? editingPage;
    private PdfOverlayContent? _editingOverlay;
    [ObservableProperty]
    private Bitmap? editingPreview;
    /// <summary>
    /// A counter kept beside the editing preview and its cached base render.
    /// </summary>
    private int _previewGeneration;
    /// <summary>
    /// The rendered preview base is keyed by path, page index, rotation, crop and width; any
    /// change to one of these needs a new render.
    /// </summary>
    private (
        string Path,
        int Page,
        int Rotation,
        PdfSpreadCrop Crop,
        int Width,
        byte[] Png
    )? _previewBaseCache;
    private PdfEditPreviewLayout.Preview? _editingPreviewInfo;
    /// <summary>
    /// Remembers which page the current preview info belongs to.
    /// </summary>
    private Guid? _editingPreviewPageId;
    [ObservableProperty]
    private PdfPaperPlacement.Placement? paperPreview;

    public const double PreviewMargin = 16;

    /// <summary>
    /// The ratio of 96 pixels per inch to 72 points per inch, so a 612 pt wide page shows 816 units
    /// wide at actual size.
    /// </summary>
    public const double ActualSizeScale = 4.0 / 3.0;

    [ObservableProperty]
    private PdfPreviewZoomMode previewZoomMode = PdfPreviewZoomMode.FitPage;
    private double _previewViewportWidth;

    private double _previewViewportHeight;

    public const string FitPageFeatureKey = "fitpage";

    [ObservableProperty]
    private string? openFeatureKey;
    private string? _shownModeHint;
    [ObservableProperty]
    private PdfEditPaperModeOption selectedPaperModeOption;

    [ObservableProperty]
    private bool fitImageToPage = true;

    public const string RedactFeatureKey = "redact";

    /// <summary>
    /// One stored flag backs both fill-colour properties, so the two are always opposites and each
    /// gets a change notification.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsRedactionFillBlack), nameof(IsRedactionFillWhite))]
    private bool redactionFillWhite;

    public const string MarkerFeatureKey = "marker";

    public const string TextFeatureKey = "text";

    [ObservableProperty]
    private Guid? selectedTextId;

    public const string BinarizeFeatureKey = "binarize";

    public const string PageNumberFeatureKey = "pagenum";

    public const string SpreadFeatureKey = "spread";

    [ObservableProperty]
    private bool spreadApplyToAll;

    public const string TrimFeatureKey = "trim";


    [ObservableProperty]
    private PdfRedactionGeometry.NormalizedRect? trimRect;

    /// <summary>
    /// The page rotation kept alongside the trim rectangle.
    /// </summary>
    private int _trimRectRotation;

    public const string TextAsImageNotice =
        "この環境には、PDFへ文字として入れられる日本語フォントが無いため、テキストファイルは各ページを画像にして取り込みました（文字の検索・コピーはできません）。";

    [ObservableProperty]
    private bool isSplitModeActive;

    /// <summary>
    /// Null when the pointer is over no split position; the flag below tells whether the hover is
    /// on the right edge.
    /// </summary>
    private int? _splitHoverIndex;
    private bool _splitHoverOnRightEdge;

    [ObservableProperty]
    private string? alertMessage;

    [ObservableProperty]
    private bool isAlertWarning;

    /// <summary>
    /// A key and a time are kept together here, and RenameCoalesceKey is one such key.
    /// </summary>
    private string? _coalesceKey;
    private DateTime _coalesceAt;

    public const string CompressFeatureKey = "compress";
    public const string PasswordFeatureKey = "password";

    [ObservableProperty]
    private string? openDocumentPanelKey;

    [ObservableProperty]
    private string compressionEstimateText = "";

    /// <summary>
    /// Caches the last estimate text and note against the page list, page-number settings and DPI
    /// that produced them.
    /// </summary>
    private (
        System.Collections.Generic.IReadOnlyList<PdfEditPage> Pages,
        PdfPageNumberSettings PageNumbers,
        int Dpi,
        string Text,
        string Note
    )? _compressionEstimateCache;

    [ObservableProperty]
    private string compressionEstimateNote = "";

    private System.Threading.CancellationTokenSource? _compressionEstimateCts;

    private int _previewCompressionDpi = 200;

    [ObservableProperty]
    private string compressedPreviewLabel = "";

    /// <summary>
    /// A change in column count re-raises nine view properties, from the mode flags to the page
    /// hint and the bookmark footer.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(
        nameof(IsPagePreviewMode), nameof(IsThumbnailViewChosen), nameof(IsOnePageViewChosen),
        nameof(IsFourPageViewChosen), nameof(IsNinePageViewChosen), nameof(ShowThumbnailGrid),
        nameof(ShowPagePreviewList), nameof(PageHintText), nameof(BookmarkFooterText))]
    private int pagePreviewColumns;

    internal const double PagePreviewFrameExtra = 10;
    internal const double MinPagePreviewFitPercent = 10;

    private double _pagePreviewFitAreaWidth;
    private double _pagePreviewFitAreaHeight;

    /// <summary>
    /// Preview render widths are bounded from 320 to 2400 pixels, with 160 as the step size.
    /// </summary>
    internal const int PreviewWidthStep = 160;
    internal const int MinPreviewRenderWidth = 320;
    internal const int MaxPreviewRenderWidth = 2400;

    internal const int PreviewNeighborPages = 2;
    /// <summary>
    /// 160 MiB, which is 167,772,160 bytes.
    /// </summary>
    private const long PreviewCacheBudgetBytes = 160 * 1024 * 1024;

    /// <summary>
    /// The page being read in the preview, and a flag that is set while the render loop is running.
    /// </summary>
    private Guid? _previewReadingPageId;
    private bool _previewRenderLoopRunning;

    [ObservableProperty]
    private PdfBookmarkRowViewModel? readingBookmarkRow;

    private readonly IPrintService? _printService;
    private readonly PdfPageTextCache _textCache;

    /// <summary>
    /// Any change to the searching flag makes both search-hit commands re-check whether they can
    /// run.
    /// </summary>
    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(RedactSearchHitsCommand), nameof(MarkSearchHitsCommand))]
    private bool isSearching;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasSearchSummary))]
    private string searchSummary = "";

    /// <summary>
    /// Beside this counter, the document id, the query and a signature are kept for the last
    /// search.
    /// </summary>
    private int _searchGeneration;
    private Guid? _searchedDocumentId;
    private string _searchedQuery = "";
    private string _searchedSignature = "";

    public const string SearchingText = "検索中…";
    public const string NoTextAnywhereText = "文字情報が見つかりません。";

    /// <summary>
    /// A counter kept beside the text layer key and its cancellation source.
    /// </summary>
    private int _textLayerGeneration;
    /// <summary>
    /// The text layer is keyed by page id, path, page index, source-text usability and rotation; a
    /// change in any of them calls for a new text layer.
    /// </summary>
    private (Guid Id, string Path, int PageIndex, bool SourceTextUsable, int Rotation)? _textLayerKey;

    [ObservableProperty]
    private bool showTextLayer;

    /// <summary>
    /// An upper limit of 5000 on text-layer predictions.
    /// </summary>
    private const int MaxTextLayerPredictions = 5000;

    /// <summary>
    /// Cancels text-layer work that is still running.
    /// </summary>
    private System.Threading.CancellationTokenSource? _textLayerCts;
}
