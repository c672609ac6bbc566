/*
 * Keeps the app-internal clip clipboard in step with the selected document, and captures a picture
 * of a boxed region of the page being edited. It works out how two checked pages would share one
 * sheet and runs that combine, and it holds the constructor, document renaming, timed status
 * messages and the refresh fan-out that follows any change to the edited page. Region captures are
 * cached by page object, rectangle and rotation, so the save and paste actions share one render.
 * The combine plan is cached by the identity of the two chosen page models, and the combine only
 * writes its pages into the document that was selected when it started. Each status message gets a
 * generation number, so a delayed fade only clears the message it belongs to.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using EvidenceStamper.App.Services;
using EvidenceStamper.Core.Models;
using EvidenceStamper.Core.Services;
using static EvidenceStamper.Core.Services.PdfRedactionGeometry;

namespace EvidenceStamper.App.ViewModels;

public sealed partial class PdfEditViewModel : ObservableObject
{
    /// <summary>選んでいる書類がコピー元でなければ、アプリ内のコピー（保存はしない）を捨てる。</summary>
    private void ClearClipClipboardIfOtherDocument()
    {
        var clip = _clipClipboard;
        if (clip == null)
        {
            return;
        }
        // コピー元の書類がなくなっていたら、はりつけ不能なので残さない（ほかの書類には置かない）。
        var gone = SelectedDocument is not { } doc || doc.Id != clip.DocumentId || _documents.All(d => d.Id != clip.DocumentId);
        if (!gone)
        {
            return;
        }
        // The thumbnail is cleared with the data, and NotifyClipClipboardChanged then refreshes
        // the derived properties and the enabled state of the copy, paste and delete commands.
        _clipClipboard = null;
        ClipClipboardThumbnail = null;
        NotifyClipClipboardChanged();
    }

    /// <summary>
    /// Call after every change to _clipClipboard, because HasClipClipboard, the label and the
    /// thumbnail height are computed from it and raise no notification themselves.
    /// </summary>
    private void NotifyClipClipboardChanged()
    {
        OnPropertyChanged(nameof(HasClipClipboard));
        OnPropertyChanged(nameof(ClipClipboardLabel));
        OnPropertyChanged(nameof(ClipClipboardThumbnailHeight));
        NotifyClipCommandsChanged();
    }

    private void NotifyClipCommandsChanged()
    {
        CopyClipCommand.NotifyCanExecuteChanged();
        PasteClipCommand.NotifyCanExecuteChanged();
        DeleteClipCommand.NotifyCanExecuteChanged();
    }

    /// <summary>範囲を書き出した小さな絵を切る（保存はしない）。同じ範囲・向きなら保存ボタンとはり付けボタンで 1 回だけ。</summary>
    private Task<PdfClip?> GetRegionClipAsync(ClipSelectionState selection)
    {
        // A selection from another page, or no page in edit mode, yields a completed task with
        // null instead of a capture.
        var page = EditingPage;
        if (page == null || page.Id != selection.PageId)
        {
            return Task.FromResult<PdfClip?>(null);
        }
        // One cache entry: the same page object (by reference), rectangle and rotation reuse the
        // same task, whether it is still running or done. CaptureClipAsync turns every failure
        // into null, so a failed capture is also reused until the key changes.
        if (_clipCapture is { } remembered
            && ReferenceEquals(remembered.Page, page.Data)
            && remembered.Rect == selection.DisplayRect
            && remembered.Rotation == selection.Rotation)
        {
            return remembered.Task;
        }
        var task = CaptureClipAsync(page.Data, selection.DisplayRect, selection.Rotation);
        // The new key and task replace the single remembered entry.
        _clipCapture = (page.Data, selection.DisplayRect, selection.Rotation, task);
        return task;
    }

    /// <summary>表示のまま切り取ったもの。取れないときは null。</summary>
    private async Task<PdfClip?> CaptureClipAsync(PdfEditPage page, NormalizedRect rect, int rotation)
    {
        try
        {
            // When ClipCaptureOverride is set, it replaces PdfClipService entirely for every
            // capture.
            if (ClipCaptureOverride is { } capture)
            {
                return await capture(page, rect, rotation).ConfigureAwait(false);
            }
            return await PdfClipService.CaptureAsync(_pdfRenderer, page, rect, rotation).ConfigureAwait(false);
        }
        catch
        {
            // 取れないときふたつを重ねず、枠だけで進む（出力の取得と同じ考え方）。
            return null;
        }
    }

    /// <summary>囲った範囲の見本画像を左下に見せる（保存はしない）。</summary>
    private async Task ShowRegionClipImageAsync(ClipSelectionState selection)
    {
        // ConfigureAwait(true) resumes on the captured context before ClipImage is assigned.
        var clip = await GetRegionClipAsync(selection).ConfigureAwait(true);
        // If the user has boxed a new region while this one rendered, _clipSelection is a
        // different object and the stale picture is dropped.
        if (clip != null && ReferenceEquals(_clipSelection, selection))
        {
            // 表示のまま書き出したものは、画面のページと同じ向きなので回さない。
            ClipImage = TryCreateBitmap(clip.Png);
        }
    }

    /// <summary>変換済みの画像から見本画像を作る。作れなければ囲った枠だけで進む。</summary>
    private static Bitmap? TryCreateBitmap(byte[] png)
    {
        // Any decode failure of the PNG bytes gives null, and the caller then just leaves
        // ClipImage unchanged.
        try
        {
            using var stream = new MemoryStream(png);
            return new Bitmap(stream);
        }
        catch
        {
            // 画面の編集に影響しないよう、取れなかった見本は出さない。
            return null;
        }
    }

    /// <summary>2 ページをどうまとめるかの説明（常設するためモデル側に持つ）。</summary>
    public bool HasCombinePlan => CombinePlan != null;

    /// <summary>
    /// These three texts are empty strings whenever there is no plan, so bindings never see null.
    /// </summary>
    public string CombinePlanTitle
    {
        get
        {
            var plan = CombinePlan;
            return plan == null ? string.Empty : PlanTitle(plan);
        }
    }

    public string CombinePlanDetail
    {
        get
        {
            var plan = CombinePlan;
            return plan == null ? string.Empty : PlanDetail(plan, _combinePlanSizes);
        }
    }

    public string CombinePaperLabel
    {
        get
        {
            var plan = CombinePlan;
            return plan == null ? string.Empty : PaperLabel(plan.Paper);
        }
    }

    /// <summary>ページのチェック変更。残すページが 2 枚のあいだだけ、どうまとめるかの説明を出す。</summary>
    /// <remarks>
    /// 2 枚目を選んだその瞬間に説明が出ないと意味が薄いので、毎回数え直す。
    /// 本体の計算は、選んだ 2 ページが変わったときだけ。
    /// </remarks>
    private void OnPageSelectionChanged(object? sender, EventArgs e) => RefreshCombinePlan();

    /// <summary>
    /// The result follows the order of Pages, not the order the boxes were checked, so "first" is
    /// always the earlier page in the list.
    /// </summary>
    private List<PdfEditPageViewModel> SelectedPagesInOrder()
        => Pages.Where(p => p.IsSelected).ToList();

    private void RefreshCombinePlan()
    {
        // The command state depends only on the checked count, so it is refreshed before the panel
        // check that may hide the plan.
        CombineSelectedPagesCommand.NotifyCanExecuteChanged();
        var chosen = SelectedPagesInOrder();
        // The plan is shown only while the combine panel is open and exactly two pages are
        // checked. Three checks, or another panel, clear it.
        if (OpenDocumentPanelKey != CombineFeatureKey || chosen.Count != 2)
        {
            CombinePlan = null;
            return;
        }
        var first = chosen[0].Data;
        var second = chosen[1].Data;
        // The cache key is the reference identity of the two page data objects, so an edited page
        // (a new data object) or a changed pair forces the layout to be computed again.
        if (_combinePlanCache is not { } cached || !ReferenceEquals(cached.First, first) || !ReferenceEquals(cached.Second, second))
        {
            var sizes = Array.Empty<(double, double)>();
            PdfCombineLayout? layout = null;
            // If either page's final size is unknown, the layout stays null and the sizes empty.
            // That result is still cached, so HasCombinePlan stays false for this pair without
            // retrying.
            if (PdfEditCombineService.TryFinalSize(first) is (var width1, var height1)
                && PdfEditCombineService.TryFinalSize(second) is (var width2, var height2))
            {
                layout = PdfEditCombineService.ComputeLayout(width1, height1, width2, height2);
                sizes = new[] { (width1, height1), (width2, height2) };
            }
            cached = (first, second, layout, sizes);
            _combinePlanCache = cached;
        }
        // The page numbers are set again even on a cache hit, because the same pages can be
        // checked in a new combination.
        CombineFirstNumber = chosen[0].DisplayIndex.ToString();
        CombineSecondNumber = chosen[1].DisplayIndex.ToString();
        _combinePlanSizes = cached.Sizes;
        // 同じ案でも説明を出し直すため、いったん空にしてから入れる。
        CombinePlan = null;
        CombinePlan = cached.Plan;
    }

    /// <summary>
    /// The command needs only two checked pages, a document and an idle state. It does not need the
    /// combine panel to be open or a plan to exist.
    /// </summary>
    private bool CanCombineSelectedPages()
        => !IsBusy && SelectedDocument != null && Pages.Count(p => p.IsSelected) == 2;

    /// <summary>チェックした 2 ページを、説明どおりの配置で 1 枚の紙面にまとめる（1件の変更）。</summary>
    [RelayCommand(CanExecute = nameof(CanCombineSelectedPages))]
    private async Task CombineSelectedPagesAsync()
    {
        // Checked again here because the selection can change between the CanExecute check and the
        // run.
        var chosen = SelectedPagesInOrder();
        if (chosen.Count != 2 || SelectedDocument is not { } tab)
        {
            return;
        }
        var first = chosen[0];
        var second = chosen[1];
        IsBusy = true;
        try
        {
            // The "N" format gives 32 hex digits with no hyphens, so each combined sheet gets its
            // own file in the pdfedit working folder.
            var outputPath = Path.Combine(WorkingDirectory, $"combined-{Guid.NewGuid():N}.pdf");
            var result = await PdfEditCombineService.CombineAsync(
                first.Data, second.Data, outputPath, _pdfRenderer, _outsideContentInspector).ConfigureAwait(true);
            // Another document may have been chosen while the sheet was being written; the pages
            // then no longer belong to the selected one and nothing is changed.
            if (!ReferenceEquals(SelectedDocument, tab))
            {
                return;
            }
            // replaced is filled through the out parameter inside the first lambda, and the second
            // lambda reads it. This relies on ApplyDocumentPagesChange running the page function
            // before asking for replacedPageIds.
            IReadOnlyDictionary<Guid, Guid>? replaced = null;
            ApplyDocumentPagesChange(
                pages => PdfEditDocumentService.ReplaceWithCombined(pages, first.Id, second.Id, result.Page, out replaced),
                replacedPageIds: () => replaced!);
            StatusMessage = $"{first.DisplayIndex}ページと{second.DisplayIndex}ページを1枚にまとめました（{ResultLabel(result.Layout)}）";
        }
        catch (PdfRedactionVerificationException ex)
        {
            // The two verification exceptions are caught before the general one, so their full
            // Problems lists are shown, joined with " ／ ", instead of a single message.
            ShowProblemStatus("まとめられませんでした（黒塗り・白塗りの検証：" + string.Join(" ／ ", ex.Problems) + "）");
        }
        catch (PdfEditSaveVerificationException ex)
        {
            ShowProblemStatus("まとめられませんでした（出力の検証：" + string.Join(" ／ ", ex.Problems) + "）");
        }
        catch (Exception ex)
        {
            ShowProblemStatus("まとめられませんでした: " + ex.Message);
        }
        finally
        {
            // Runs on every path, including the early return when the selected document changed
            // during the write.
            IsBusy = false;
        }
    }

    /// <summary>
    /// Any paper value other than the two landscape cases is labelled A4 portrait.
    /// </summary>
    private static string PaperLabel(PdfCombinePaper paper) => paper switch
    {
        PdfCombinePaper.A3Landscape => "A3横",
        PdfCombinePaper.A4Landscape => "A4横",
        _ => "A4縦",
    };

    /// <summary>縮めずに原寸で収まるか（わずかな誤差は原寸とみなす）。</summary>
    private static bool IsActualSize(PdfCombineLayout plan)
        => plan.Scale >= 0.9995;

    /// <summary>
    /// For example, a scale of 0.707 gives 70.7, which rounds to 71.
    /// </summary>
    private static int Percent(PdfCombineLayout plan) => (int)Math.Round(plan.Scale * 100);

    /// <summary>
    /// The A3 title ignores Scale. Only A4 plans switch between the actual-size and shrunk wording.
    /// </summary>
    private static string PlanTitle(PdfCombineLayout plan)
        => plan.Paper switch
        {
            PdfCombinePaper.A3Landscape => "A3横に原寸で並べます",
            _ => IsActualSize(plan) ? "A4に原寸で収めます" : "A4に縮めて収めます",
        };

    private static string PlanDetail(PdfCombineLayout plan, (double Width, double Height)[] sizes)
    {
        if (plan.Paper == PdfCombinePaper.A3Landscape)
        {
            return "A4縦が2枚なので、縮めずに左右に";
        }
        // Uniform means both pages are wider than tall, or both taller than wide. A square page,
        // or unknown sizes (an empty array), falls back to the plain "2枚".
        var uniform = sizes.Length == 2 && (sizes.All(s => s.Width > s.Height) || sizes.All(s => s.Height > s.Width));
        var kind = sizes.Length == 2 && uniform
            ? (sizes[0].Width > sizes[0].Height ? "横長2枚" : "縦長2枚")
            : "2枚";
        var axis = plan.SideBySide ? "左右" : "上下";
        var scale = IsActualSize(plan) ? "原寸" : $"{Percent(plan)}%";
        // Example: two pages of 842×595 pt, stacked vertically at scale 0.7, give "横長2枚を上下に（70%）".
        return $"{kind}を{axis}に（{scale}）";
    }

    /// <summary>
    /// Example: A4 landscape at scale 0.5 gives "A4横・50%に縮小", and at scale 1 gives "A4横・原寸".
    /// </summary>
    private static string ResultLabel(PdfCombineLayout plan)
        => IsActualSize(plan) ? PaperLabel(plan.Paper) + "・原寸" : $"{PaperLabel(plan.Paper)}・{Percent(plan)}%に縮小";


    /// <summary>
    /// Looked up again on every access rather than stored.
    /// </summary>
    private static string WorkingDirectory => AppWorkFolder.GetSubdirectory("pdfedit");

    public ObservableCollection<PdfBookmarkRowViewModel> BookmarkRows { get; } = new();

    // まとめる 2 ページの番号（選び直すたびに入れ直す）。
    [ObservableProperty] private string combineFirstNumber = string.Empty;
    [ObservableProperty] private string combineSecondNumber = string.Empty;

    /// <summary>
    /// Copied from the cache entry by RefreshCombinePlan and read by CombinePlanDetail, so it
    /// always describes the pair behind the current plan.
    /// </summary>
    private (double Width, double Height)[] _combinePlanSizes = Array.Empty<(double Width, double Height)>();

    private readonly PdfEditHistory _history = new();
    /// <summary>
    /// Document models, kept parallel to the tab view models in Documents and matched to them by
    /// Id.
    /// </summary>
    private System.Collections.Generic.List<EvidenceStamper.Core.Models.PdfEditDocument> _documents = new();

    /// <summary>書類ごとのタブ（ファイル名・ページ数・「複数書類を合体」の選択）。</summary>
    public ObservableCollection<PdfEditDocumentTabViewModel> Documents { get; } = new();

    /// <summary>操作の結果メッセージの消し時刻のものさし（既定は実際に待つ・テストでは短く入れ替える）。</summary>
    internal Func<TimeSpan, Task> StatusFlashDelay { get; set; } = static duration => Task.Delay(duration);
    /// <summary>
    /// The first option, with null size and orientation, keeps the original paper, and the
    /// constructor selects it by default.
    /// </summary>
    public IReadOnlyList<PdfEditPaperModeOption> PaperModeOptions { get; } = new[]
    {
        new PdfEditPaperModeOption("元のまま", null, null),
        new PdfEditPaperModeOption("A4 縦", EvidencePaperSize.A4, EvidencePaperOrientation.Portrait),
        new PdfEditPaperModeOption("A4 横", EvidencePaperSize.A4, EvidencePaperOrientation.Landscape),
        new PdfEditPaperModeOption("A3 縦", EvidencePaperSize.A3, EvidencePaperOrientation.Portrait),
        new PdfEditPaperModeOption("A3 横", EvidencePaperSize.A3, EvidencePaperOrientation.Landscape),
    };
    private int _requestedPreviewRenderWidth = EditPreviewWidthPixels;
    private double _customPreviewScale = ActualSizeScale;

    // 文字の色と塗り（マーカー）の色の候補。
    public IReadOnlyList<ColorSwatchViewModel> TextSwatches { get; } = new[]
    {
        new ColorSwatchViewModel(0xFF000000, "黒", isMarker: false),
        new ColorSwatchViewModel(0xFFC81E1E, "赤", isMarker: false),
        new ColorSwatchViewModel(0xFF1E50C8, "青", isMarker: false),
        new ColorSwatchViewModel(0xFF1E7D32, "緑", isMarker: false),
    };

    public IReadOnlyList<ColorSwatchViewModel> MarkerSwatches { get; } = new[]
    {
        new ColorSwatchViewModel(0xFFFFE63C, "黄", isMarker: true),
        new ColorSwatchViewModel(0xFFFF6EB4, "ピンク", isMarker: true),
        new ColorSwatchViewModel(0xFF5AE65A, "緑", isMarker: true),
        new ColorSwatchViewModel(0xFF50C8FF, "水色", isMarker: true),
        new ColorSwatchViewModel(0xFFFFA028, "橙", isMarker: true),
    };

    [ObservableProperty] private uint markerColor = PdfAnnotationColors.DefaultMarkerColor; // 黄
    /// <summary>
    /// Each custom color starts at the same value as a swatch: the yellow marker and the red text
    /// color.
    /// </summary>
    [ObservableProperty] private Color markerCustomColor = Color.FromUInt32(0xFFFFE63C);
    [ObservableProperty] private double textFontSize = PdfAnnotationColors.DefaultTextFontSize;
    [ObservableProperty] private uint textColor = PdfAnnotationColors.DefaultTextColor;   // 黒
    [ObservableProperty] private Color textCustomColor = Color.FromUInt32(0xFFC81E1E);

    // 前回のページ番号の体裁（起動中だけ覚える）。
    private PdfPageNumberSettings _lastPageNumberSettings = new();
    [ObservableProperty] private double spreadCutPosition = 0.5;   // 見開きページを割る位置の割合。
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsSpreadLeftFirst))]
    [NotifyPropertyChangedFor(nameof(IsSpreadRightFirst))]
    private bool spreadLeftFirst = true;      // 読む順が左→右なら true。

    // 編集できる大きさの上限（50 MB）。
    internal long SizeLimitBytes { get; set; } = 50L * 1024 * 1024;

    private readonly Dictionary<Guid, PasswordEntry> _passwords = new();

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(PagePreviewZoomLabel))]
    [NotifyPropertyChangedFor(nameof(IsPagePreviewFitWidth))]
    private double pagePreviewZoomPercent = 100;

    public ObservableCollection<PdfEditPagePreviewRow> PagePreviewRows { get; } = new();

    private int _previewFirstVisible = -1;
    private int _previewLastVisible = -1;
    /// <summary>
    /// Each bitmap is charged width × height × 4 bytes against the budget. The cast to long happens
    /// before the multiply, so large previews cannot overflow int.
    /// </summary>
    private readonly PagePreviewCache<Bitmap> _pagePreviewCache = new(
        PreviewCacheBudgetBytes,
        static bitmap => (long)bitmap.PixelSize.Width * bitmap.PixelSize.Height * 4L);
    // 今枠に出している絵が作られたときの印（後着順の迷子と、下げたときの始末に使う）。
    private readonly Dictionary<PdfEditPageViewModel, PagePreviewKey> _shownPreviewKeys = new();
    private readonly HashSet<PagePreviewKey> _failedPreviewKeys = new();

    [ObservableProperty]
    private string searchQuery = string.Empty;

    public ObservableCollection<PdfSearchHitViewModel> SearchHits { get; } = new();
    public ObservableCollection<PdfSearchPageLink> NoTextPageLinks { get; } = new();

    private readonly Dictionary<TextLayerPredictionKey, bool> _textLayerPredictions = new();

    /// <summary>検索で文字を読む本作業の約束（書類を開く確認が、ページの開く直し込みでもう一度読まずに済むように）。</summary>
    internal Task TextLayerRefreshTask { get; private set; } = Task.CompletedTask;

    /// <summary>
    /// Only pdfRenderer is required. A missing conversion service is replaced by one built from the
    /// unsupported converter and HEIC decoder.
    /// </summary>
    public PdfEditViewModel(
        IPdfRenderer pdfRenderer,
        EvidenceConversionService? conversionService = null,
        IPdfTextExtractor? textExtractor = null,
        IPdfOutsideContentInspector? outsideContentInspector = null,
        IPrintService? printService = null)
    {
        ArgumentNullException.ThrowIfNull(pdfRenderer);
        _pdfRenderer = pdfRenderer;
        _outsideContentInspector = outsideContentInspector;
        _printService = printService;
        _textCache = new PdfPageTextCache(textExtractor);
        _conversionService = conversionService ?? new(new UnsupportedDocumentConverter(), new UnsupportedHeicDecoder());
        // The merge command's enabled state depends on the tab list, so it is re-evaluated on
        // every add, remove or reset of Documents.
        Documents.CollectionChanged += OnDocumentsCollectionChanged;
        // Assigns the backing field directly, so no change notification is raised during
        // construction.
        selectedPaperModeOption = PaperModeOptions[0];
        MarkSelected(MarkerSwatches, MarkerColor);
        MarkSelected(TextSwatches, TextColor);
    }

    private void OnDocumentsCollectionChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        MergeSelectedDocumentsCommand.NotifyCanExecuteChanged();
    }

    private void LeaveEditScreenForTabSwitch()
    {
        IsEditingPage = false;
        EditingPage = null;
        IsSplitModeActive = false;
        // Pages and SelectedDocumentName are derived from SelectedDocument and raise no
        // notification of their own, so they are raised here by hand.
        OnPropertyChanged(nameof(Pages));
        OnPropertyChanged(nameof(SelectedDocumentName));
        NotifyPageNumberPanelChanged();
    }

    /// <summary>選んでいる書類の表題（タブに出している名と同じもの・手で変えられる）。</summary>
    public string SelectedDocumentName
    {
        get
        {
            if (SelectedDocument is not { } tab)
            {
                return string.Empty;
            }
            // Prefers the model's name and falls back to the tab's name when no model has that Id.
            return _documents.FirstOrDefault(d => d.Id == tab.Id)?.DisplayName ?? tab.DisplayName;
        }
        // A null assignment is treated as renaming to an empty string.
        set => RenameSelectedDocument(value ?? string.Empty);
    }

    private void RenameSelectedDocument(string name)
    {
        if (SelectedDocument is { } tab)
        {
            RenameDocument(tab, name, RenameCoalesceKey);
        }
    }

    private void RenameDocument(PdfEditDocumentTabViewModel tab, string name, string? coalesceKey)
    {
        var index = _documents.FindIndex(d => d.Id == tab.Id);
        // An unknown tab or an unchanged name returns before anything is recorded, so no empty
        // undo step appears.
        if (index < 0 || _documents[index].DisplayName == name)
        {
            return;
        }
        // Without a coalesce key, coalescing is reset first, so this rename becomes its own undo
        // step.
        if (coalesceKey == null)
        {
            ResetHistoryCoalescing();
        }
        // The snapshot is taken before the model changes, so undo restores the old name.
        RecordHistory(SnapshotWorkspace(), coalesceKey);
        _documents[index] = PdfEditWorkspaceService.Rename(_documents[index], name);
        tab.DisplayName = name;
        UpdateHistoryFlags();
        OnPropertyChanged(nameof(SelectedDocumentName));
    }

    // 選んでいる書類のページ（書類がなければ空）。
    public ObservableCollection<PdfEditPageViewModel> Pages => SelectedDocument?.Pages ?? EmptyPages;

    public string? StatusMessage
    {
        get => _statusMessage;
        set => SetStatus(value, false);
    }

    /// <summary>
    /// A problem message stays as a toast after its fresh period ends. An ordinary message shows
    /// only while it is fresh.
    /// </summary>
    public bool ShowStatusToast => !string.IsNullOrEmpty(StatusMessage) && (IsStatusMessageFresh || IsStatusMessageProblem);

    [RelayCommand]
    private void DismissStatusMessage() => StatusMessage = null;

    /// <summary>問題のお知らせを出す（出した以上は自動で消さない）。</summary>
    private void ShowProblemStatus(string message) => SetStatus(message, true);

    private void SetStatus(string? message, bool isProblem)
    {
        SetProperty(ref _statusMessage, message, nameof(StatusMessage));
        IsStatusMessageProblem = isProblem && !string.IsNullOrEmpty(message);
        // The generation is bumped on every call, including clearing to null, which cancels any
        // pending fade.
        var generation = ++_statusFlashGeneration;
        IsStatusMessageFresh = !string.IsNullOrEmpty(message);
        OnPropertyChanged(nameof(ShowStatusToast));
        if (IsStatusMessageFresh)
        {
            // Not awaited. The fade finishes on its own after StatusFlashDelay.
            _ = EndStatusFlashAsync(generation);
        }
    }

    private async Task EndStatusFlashAsync(int generation)
    {
        await StatusFlashDelay(StatusFlashDuration).ConfigureAwait(true);
        // Example: message A gets generation 5, then message B gets 6 before A's delay ends. A's
        // fade sees 6 ≠ 5 and leaves B fresh.
        if (generation == _statusFlashGeneration)
        {
            IsStatusMessageFresh = false;
        }
    }

    private void UpdateHistoryFlags()
    {
        CanUndo = _history.CanUndo;
        CanRedo = _history.CanRedo;
    }

    private void OnEditingPagePropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // かぶせる絵・回転・ページの中身が変わったらプレビューへ出し直す。
        if (e.PropertyName is nameof(PdfEditPageViewModel.ThumbnailOverlay)
                           or nameof(PdfEditPageViewModel.RotationDegrees)
                           or nameof(PdfEditPageViewModel.Data))
        {
            NotifyOverlayChanged();
        }
    }

    /// <summary>本文とおなじ向きで出すための回転角度（Core が決めたもの・既定は 0）。</summary>
    public int EditingDisplayRotation => EditingPage is { } page ? DisplayRotationOf(page.Data) : 0;

    /// <summary>本文を出すときの向き（Core の計算を使う）。元の大きさが分からなければページの回転のまま。</summary>
    private static int DisplayRotationOf(PdfEditPage page)
        => page.SourceWidthPt > 0 && page.SourceHeightPt > 0
            ? PdfEditPreviewLayout.ContentRotationDegrees(page, page.SourceWidthPt, page.SourceHeightPt)
            : page.RotationDegrees;

    /// <summary>詳細編集中のページにかぶせる絵（ページがなければ空）。</summary>
    public PdfOverlayContent EditingOverlay
        => _editingOverlay ??= EditingPage != null
            ? PdfOverlayContent.Build(EditingPage.Data, EditingDisplayRotation)
            : PdfOverlayContent.Empty;

    private void NotifyOverlayChanged()
    {
        // Cleared first so the notifications below rebuild the overlay from the new page data.
        _editingOverlay = null;
        // 変えたページが持っていない文字を指したままにしない（戻る・進む・取り消しの直後）。
        if (SelectedTextId is { } selected
            && (EditingPage is not { } page || page.Data.Texts.All(t => t.Id != selected)))
        {
            SelectedTextId = null;
        }
        // 切った範囲も、ページを向け直したあとに置かない（表示と向きが変わると当てはまらない）。
        if (TrimRect is { } && EditingDisplayRotation != _trimRectRotation)
        {
            TrimRect = null;
        }
        // 囲った範囲を指したままにしない（ページを変えたあと・取り消したあと）。
        RevalidateClipSelection();
        base.OnPropertyChanged(nameof(EditingDisplayRotation));
        base.OnPropertyChanged(nameof(EditingOverlay));
        base.OnPropertyChanged(nameof(EditingPageNumberMark));
        NotifyPreviewZoomChanged();
        NotifyRedactionPanelChanged();
        NotifyMarkerPanelChanged();
        NotifyTextPanelChanged();
        NotifyBinarizePanelChanged();
        NotifySearchHighlightsChanged();
        // Started without awaiting, so the text layer fills in after this method returns.
        RefreshEditingTextLayerAsync();
    }

    public bool ShowPreviewPlaceholder => EditingPreview == null;

    public async Task OpenEditScreenAsync(PdfEditPageViewModel page)
    {
        // The or-chain is a single pattern on OpenFeatureKey, so this reads as IsEditingPage &&
        // (key is one of the split features).
        var wasSplitView = IsEditingPage && OpenFeatureKey is RedactFeatureKey
            or MarkerFeatureKey
            or SpreadFeatureKey
            or TextFeatureKey
            or TrimFeatureKey
            or ClipFeatureKey
            or BinarizeFeatureKey
            or PageNumberFeatureKey;
        EditingPage = page;
        IsEditingPage = true;
        IsBookmarkModeActive = false;
        // Moving from page to page inside a split feature keeps that panel open. Otherwise the
        // feature panel is closed.
        if (!wasSplitView) OpenFeatureKey = null;
        // The fit panel is synced from the new page before the preview is rendered, so the render
        // uses that page's settings.
        SyncFitPagePanelFromEditingPage();
        await RefreshEditingPreviewAsync().ConfigureAwait(true);
    }
}
