/*
 * Keeps the on-screen evidence list, renumbers it whenever its order or the numbering settings
 * change, and drives conversion, merging, preview and export. AddFilesAsync turns paths into items
 * and ProcessPendingAsync converts the pending ones in list order through
 * EvidenceConversionService. Any change to Items or to Numbering ends in RenumberAll, which
 * rewrites the symbol, number and branch fields on each item's data from its position and then
 * reloads the preview. Marking items as branches opens a session: each marked item is queued,
 * moved under the previous one, and finishing the session merges the queue into one item whose PDF
 * joins the children's PDFs. Bulk list edits raise _suppressAutoRenumber so the collection handler
 * skips renumbering until a single RenumberAll at the end, and each preview load cancels the one
 * before it through the shared _previewCts.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using Avalonia.Media.Imaging;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using EvidenceStamper.Core.Models;
using EvidenceStamper.Core.Services;

namespace EvidenceStamper.App.ViewModels;

public sealed partial class MainViewModel : ObservableObject
{
    public string Title { get; } = "これを「甲」するアプリ";
    /// <summary>
    /// Read on every access rather than cached; converted files, merged PDFs and other working
    /// output are written into this folder.
    /// </summary>
    private static string WorkingDirectory => AppWorkFolder.GetSubdirectory("work");

    /// <summary>
    /// Added at most once per ProcessPendingAsync run, however many text files were imported as
    /// page images.
    /// </summary>
    private const string NoJapaneseFontNotice =
        "この環境には、PDFへ文字として入れられる日本語フォントが無いため、テキストファイルは各ページを画像にして取り込みました（文字の検索・コピーはできません）。";

    public IDocumentConverter DocumentConverter { get; }

    /// <summary>
    /// List position is the evidence order: RenumberAll copies each item's index into its SortIndex
    /// and numbers the items in this order.
    /// </summary>
    public ObservableCollection<EvidenceItemViewModel> Items { get; } = new();
    public NumberingSettingsViewModel Numbering { get; } = new();
    /// <summary>
    /// The bitmaps belong to this view model; ClearPreviewImages disposes them before emptying the
    /// collection, so nothing else should remove entries directly.
    /// </summary>
    public ObservableCollection<Bitmap> PreviewImages { get; } = new();

    private readonly IPdfRenderer _pdfRenderer;
    public IPdfRenderer PdfRenderer => _pdfRenderer;
    private readonly EvidenceConversionService _conversionService;
    public EvidenceConversionService ConversionService => _conversionService;
    public IPdfTextExtractor? PdfTextExtractor { get; }
    public IPdfOutsideContentInspector? OutsideContentInspector { get; }

    /// <summary>証拠（取り込んだ書類）から PDF 編集を始めます（画面と結び付いているので、呼び出し側が与えます）。</summary>
    public Func<IReadOnlyList<string>, IReadOnlyList<string>, Task>? SendToPdfEditRequested { get; set; }

    /// <summary>パスワード付きPDFを開くためのパスワード入力欄を問い合わせる窓口（画面と結ぶのは実行側で行います）。</summary>
    public IPdfPasswordPrompt? PasswordPrompt { get; set; }

    /// <summary>
    /// The top-level item picked in the list; the preview always renders this item, even when a
    /// branch inside it is picked.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(OperationTarget))]
    private EvidenceItemViewModel? _selectedItem;

    /// <summary>
    /// A branch inside a merged item; choosing one also selects its parent through
    /// OnSelectedChildChanged.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(OperationTarget))]
    [NotifyPropertyChangedFor(nameof(HasSelectedChild))]
    [NotifyPropertyChangedFor(nameof(OperationTargetLabel))]
    private EvidenceItemViewModel? _selectedChild;

    /// <summary>
    /// Raised only while OnSelectedChildChanged switches SelectedItem to the parent, so
    /// OnSelectedItemChanged does not clear the child that was just chosen.
    /// </summary>
    private bool _suppressChildReset;

    /// <summary>
    /// Rotation commands act on this, so they reach a single branch when one is picked and the
    /// whole item otherwise.
    /// </summary>
    public EvidenceItemViewModel? OperationTarget => SelectedChild ?? SelectedItem;

    public bool HasSelectedChild => SelectedChild != null;

    /// <summary>
    /// Empty when no branch is picked.
    /// </summary>
    public string OperationTargetLabel =>
        SelectedChild is { } child ? $"枝番{child.Data.BranchNumber}「{child.DisplayName}」に適用" : string.Empty;

    /// <summary>
    /// Updates HasSelection, clears any picked branch, moves the property-change subscription from
    /// the old item to the new one, and starts loading the new preview without waiting for it.
    /// </summary>
    partial void OnSelectedItemChanged(EvidenceItemViewModel? value)
    {
        HasSelection = value != null;

        if (!_suppressChildReset)
        {
            SelectedChild = null;
        }

        // The old item is unsubscribed first so that edits to an item no longer selected cannot
        // reload the preview.
        if (_previewSubscribedItem != null)
        {
            _previewSubscribedItem.PropertyChanged -= OnSelectedItemPropertyChanged;
        }
        _previewSubscribedItem = value;
        if (_previewSubscribedItem != null)
        {
            _previewSubscribedItem.PropertyChanged += OnSelectedItemPropertyChanged;
        }

        // Not awaited; rendering errors are caught inside LoadPreviewAsync, and a later call
        // cancels this one.
        _ = LoadPreviewAsync(value);
    }

    /// <summary>
    /// Selects the merged item that owns the chosen branch, then watches the branch itself so that
    /// its stamp or layout edits refresh the preview.
    /// </summary>
    partial void OnSelectedChildChanged(EvidenceItemViewModel? value)
    {
        if (value != null)
        {
            // 枝番を選んだときは、その枝番を含む結合済みの証拠も選んだ状態にする。
            EvidenceItemViewModel? parent = Items.FirstOrDefault(i => i.ChildItems.Contains(value));
            // Skipping the assignment when the parent is already selected avoids a needless
            // preview reload; a child with no parent in Items leaves SelectedItem as it is.
            if (parent != null && !ReferenceEquals(parent, SelectedItem))
            {
                // The flag must wrap the assignment, because setting SelectedItem runs
                // OnSelectedItemChanged synchronously and would otherwise set SelectedChild back
                // to null.
                _suppressChildReset = true;
                SelectedItem = parent;
                _suppressChildReset = false;
            }
        }

        // Same swap of subscriptions as for the selected item, so at most one branch is watched at
        // a time.
        if (_previewSubscribedChild != null)
        {
            _previewSubscribedChild.PropertyChanged -= OnSelectedChildPropertyChanged;
        }
        _previewSubscribedChild = value;
        if (_previewSubscribedChild != null)
        {
            _previewSubscribedChild.PropertyChanged += OnSelectedChildPropertyChanged;
        }
    }

    /// <summary>
    /// Reloads the preview of SelectedItem rather than of the branch, since the preview shows the
    /// parent's composed PDF.
    /// </summary>
    private void OnSelectedChildPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName is not null && PreviewAffectingPropertyNames.Contains(e.PropertyName))
        {
            _ = LoadPreviewAsync(SelectedItem);
        }
    }

    /// <summary>
    /// Only the properties in PreviewAffectingPropertyNames trigger a reload; changes such as
    /// IsSelected do not.
    /// </summary>
    private void OnSelectedItemPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName is not null && PreviewAffectingPropertyNames.Contains(e.PropertyName))
        {
            _ = LoadPreviewAsync(SelectedItem);
        }
    }

    /// <summary>
    /// Properties whose change alters the composed PDF; any other property change on the watched
    /// items is ignored by the preview.
    /// </summary>
    private static readonly HashSet<string> PreviewAffectingPropertyNames = new()
    {
        nameof(EvidenceItemViewModel.IsA3),
        nameof(EvidenceItemViewModel.IsLandscape),
        nameof(EvidenceItemViewModel.RotationDegrees),
        nameof(EvidenceItemViewModel.FitImageToPage),
        nameof(EvidenceItemViewModel.StampEnabled),
        nameof(EvidenceItemViewModel.StampWhiteBackground),
        nameof(EvidenceItemViewModel.StampScale),
        nameof(EvidenceItemViewModel.StampOffsetX),
        nameof(EvidenceItemViewModel.StampOffsetY),
    };

    [ObservableProperty]
    private bool _hasItems;

    [ObservableProperty]
    private bool _hasSelection;

    [ObservableProperty]
    private bool _isBranchSessionActive;

    [ObservableProperty]
    private string? _previewMessage;

    /// <summary>
    /// Items marked as branches in the current session, in the order they were marked; that order
    /// becomes their PendingBranchOrder and, on finishing, their branch order.
    /// </summary>
    private readonly List<EvidenceItemViewModel> _pendingBranchItems = new();
    /// <summary>
    /// Owned by the newest LoadPreviewAsync call; each call cancels and disposes the previous
    /// source before creating its own.
    /// </summary>
    private CancellationTokenSource? _previewCts;
    /// <summary>
    /// The item whose PropertyChanged currently has OnSelectedItemPropertyChanged attached, kept so
    /// it can be detached on the next selection change.
    /// </summary>
    private EvidenceItemViewModel? _previewSubscribedItem;
    private EvidenceItemViewModel? _previewSubscribedChild;
    /// <summary>
    /// Raised around bulk inserts and removals so the CollectionChanged handler skips renumbering
    /// until the caller renumbers once.
    /// </summary>
    private bool _suppressAutoRenumber;
    /// <summary>
    /// Raised while MergeByDragAsync sets BranchEnabled, so the drag merge does not also add both
    /// items to a branch session.
    /// </summary>
    private bool _suppressBranchHandling;

    /// <summary>プレビューの表示倍率（0.1＝10% ずつ、上限 300%）。</summary>
    [ObservableProperty]
    private double _previewZoom = 0.5;

    /// <summary>画面に並ぶプレビュー画像の幅（ピクセル）。</summary>
    private const int PreviewPageWidthPixels = 900;

    [ObservableProperty]
    private bool _isBusy;

    [ObservableProperty]
    private string? _statusMessage;

    /// <summary>
    /// The renderer, converter and HEIC decoder are required and throw ArgumentNullException when
    /// null; the text extractor, outside-content inspector and structure repairer may be left null.
    /// </summary>
    public MainViewModel(
        IPdfRenderer pdfRenderer,
        IDocumentConverter documentConverter,
        IHeicDecoder heicDecoder,
        IPdfTextExtractor? pdfTextExtractor = null,
        IPdfOutsideContentInspector? outsideContentInspector = null,
        IPdfStructureRepairer? pdfStructureRepairer = null)
    {
        ArgumentNullException.ThrowIfNull(pdfRenderer);
        ArgumentNullException.ThrowIfNull(documentConverter);
        ArgumentNullException.ThrowIfNull(heicDecoder);

        _pdfRenderer = pdfRenderer;
        PdfTextExtractor = pdfTextExtractor;
        OutsideContentInspector = outsideContentInspector;
        // The conversion service is built here from the given converter, decoder and repairer
        // rather than injected.
        _conversionService = new EvidenceConversionService(documentConverter, heicDecoder, pdfStructureRepairer);
        DocumentConverter = documentConverter;

        // HasItems is updated even while renumbering is suppressed, so the empty-list state stays
        // right during bulk edits.
        Items.CollectionChanged += (_, _) =>
        {
            HasItems = Items.Count > 0;
            if (_suppressAutoRenumber)
            {
                return;
            }
            RenumberAll();
        };
        // Changing the symbol, start number or stamp options renumbers every item at once.
        Numbering.Changed += RenumberAll;
    }

    /// <summary>
    /// 甲号・乙号・丙号欄の番号を、現在の並びに合わせて採番し直します。
    /// 連続する枝番付きの証拠は、同じ番号の下にまとめて並びます。
    /// </summary>
    private void RenumberAll()
    {
        // Numbering walks the list once: a plain item takes the next number, and a run of adjacent
        // branch-enabled items shares one number with branch numbers counting from 1.
        NumberingSettingsData numbering = Numbering.Data;
        string symbol = numbering.EffectiveSymbol;
        int nextNumber = numbering.StartNumber;

        int i = 0;
        while (i < Items.Count)
        {
            EvidenceItemViewModel item = Items[i];
            EvidenceItemData d = item.Data;
            d.SortIndex = i;
            d.Symbol = symbol;
            d.SubSymbolEnabled = numbering.SubSymbolEnabled;
            d.SubSymbol = numbering.SubSymbolValue;
            d.UseSimpleStampFormat = numbering.UseSimpleStampFormat;
            d.NumberingEnabled = numbering.NumberingEnabled;

            // Example with start number 1 and items A (plain), B, C (branch), D (plain): A gets 1,
            // B gets 2 branch 1, C gets 2 branch 2, D gets 3.
            if (d.BranchEnabled)
            {
                // 連続する枝番付きの証拠を、同じ番号の枝番としてまとめる。
                int branch = 1;
                // This inner loop advances i itself, so the outer loop resumes at the first item
                // after the run.
                while (i < Items.Count && Items[i].Data.BranchEnabled)
                {
                    EvidenceItemData branchData = Items[i].Data;
                    branchData.SortIndex = i;
                    branchData.Symbol = symbol;
                    branchData.SubSymbolEnabled = numbering.SubSymbolEnabled;
                    branchData.SubSymbol = numbering.SubSymbolValue;
                    branchData.UseSimpleStampFormat = numbering.UseSimpleStampFormat;
                    branchData.NumberingEnabled = numbering.NumberingEnabled;
                    branchData.Number = nextNumber;
                    branchData.BranchNumber = branch;
                    branch++;
                    Items[i].NotifyDataChanged();
                    i++;
                }
                // The whole run uses up one number.
                nextNumber++;
            }
            else
            {
                d.Number = nextNumber;
                // Clearing BranchNumber matters when an item leaves a branch run, so its stamp no
                // longer shows the old branch.
                d.BranchNumber = null;
                nextNumber++;
                item.NotifyDataChanged();
                i++;
            }
        }

        // Stamp text may have changed, so the selected preview is rebuilt.
        _ = LoadPreviewAsync(SelectedItem);
    }

    [RelayCommand]
    private void ToggleSelectAll()
    {
        if (Items.Count == 0)
        {
            return;
        }

        // If any item is unchecked every item gets checked; only when all are already checked does
        // this uncheck them all.
        bool selectAll = Items.Any(i => !i.IsSelected);
        foreach (EvidenceItemViewModel item in Items)
        {
            item.IsSelected = selectAll;
        }
    }

    /// <summary>
    /// Called from the SubscribeItem handler: turning BranchEnabled on joins the session, turning
    /// it off leaves it and renumbers.
    /// </summary>
    private void OnItemBranchEnabledChanged(EvidenceItemViewModel item)
    {
        if (item.BranchEnabled)
        {
            AddToBranchSession(item);
        }
        else
        {
            // 枝番取り消し
            _pendingBranchItems.Remove(item);
            // The session stays active while any marked item remains.
            IsBranchSessionActive = _pendingBranchItems.Count > 0;
            RefreshPendingBranchOrder();
            RenumberAll();
        }
    }

    /// <summary>
    /// Clears the order on every item first, so items dropped from the session show 0, then numbers
    /// the remaining queue from 1.
    /// </summary>
    private void RefreshPendingBranchOrder()
    {
        foreach (EvidenceItemViewModel item in Items)
        {
            item.PendingBranchOrder = 0;
        }
        for (int i = 0; i < _pendingBranchItems.Count; i++)
        {
            _pendingBranchItems[i].PendingBranchOrder = i + 1;
        }
    }

    /// <summary>
    /// Marking the same item twice is ignored; the first item of a session stays where it is.
    /// </summary>
    private void AddToBranchSession(EvidenceItemViewModel item)
    {
        if (_pendingBranchItems.Contains(item))
        {
            return;
        }

        if (_pendingBranchItems.Count > 0)
        {
            // 直前に枝番を付けた証拠の下に並べる。
            int lastIndex = Items.IndexOf(_pendingBranchItems[^1]);
            int itemIndex = Items.IndexOf(item);
            // Example: last marked item at index 2 and the new one at 5 gives insertIndex 3, so it
            // lands right below; from index 0 it gives 2, because removing index 0 moves the last
            // marked item up to 1.
            int insertIndex = itemIndex < lastIndex ? lastIndex : lastIndex + 1;
            if (itemIndex != insertIndex)
            {
                // The clamp keeps the target inside the list; the move also fires
                // CollectionChanged, which renumbers before the explicit RenumberAll below.
                Items.Move(itemIndex, Math.Min(insertIndex, Items.Count - 1));
            }
        }

        _pendingBranchItems.Add(item);
        IsBranchSessionActive = true;
        RefreshPendingBranchOrder();
        RenumberAll();
    }

    [RelayCommand]
    private async Task FinishBranchSessionAsync()
    {
        var ordered = _pendingBranchItems.ToList();
        _pendingBranchItems.Clear();
        IsBranchSessionActive = false;
        RefreshPendingBranchOrder();

        if (ordered.Count < 2)
        {
            StatusMessage = ordered.Count == 1
                ? "枝番を1件のみ設定しました（結合は2件以上のときのみ自動で行われます）。"
                : null;
            RenumberAll();
            return;
        }

        await MergeItemsCoreAsync(ordered);
    }

    /// <summary>
    /// Dropping an item onto another merges the two; dropping an item onto itself does nothing.
    /// </summary>
    public async Task MergeByDragAsync(EvidenceItemViewModel dragged, EvidenceItemViewModel target)
    {
        if (ReferenceEquals(dragged, target))
        {
            return;
        }

        // The flags are set with branch handling muted, so neither item joins a branch session;
        // the finally block restores handling even if a setter throws.
        _suppressBranchHandling = true;
        try
        {
            dragged.BranchEnabled = true;
            target.BranchEnabled = true;
        }
        finally
        {
            _suppressBranchHandling = false;
        }

        int targetIndex = Items.IndexOf(target);
        int draggedIndex = Items.IndexOf(dragged);
        // Same placement rule as AddToBranchSession: the dragged item ends up directly below the
        // target.
        int insertIndex = draggedIndex < targetIndex ? targetIndex : targetIndex + 1;
        Items.Move(draggedIndex, Math.Min(insertIndex, Items.Count - 1));
        RenumberAll();

        // RenumberAll has just refreshed SortIndex, so ordering by it puts the two items in their
        // new list order before merging.
        await MergeItemsCoreAsync(new List<EvidenceItemViewModel> { target, dragged }.OrderBy(i => i.Data.SortIndex).ToList());
    }

    [RelayCommand]
    private async Task MergeSelectedAsync()
    {
        // Checked items are merged in list order, whatever order they were checked in.
        List<EvidenceItemViewModel> selected = Items
            .Where(i => i.IsSelected)
            .OrderBy(i => i.Data.SortIndex)
            .ToList();

        if (selected.Count < 2)
        {
            StatusMessage = "結合するファイルを「選択」で2件以上チェックしてください。";
            return;
        }

        // Checks are cleared before merging, so they do not stay on items that the merge takes out
        // of the list.
        foreach (EvidenceItemViewModel item in selected)
        {
            item.IsSelected = false;
        }

        await MergeItemsCoreAsync(selected);
    }

    [RelayCommand]
    private void MoveItemUp(EvidenceItemViewModel? item)
    {
        if (item == null)
        {
            return;
        }
        // IndexOf returns -1 for an item not in the list, which the same check as for the first
        // position rejects.
        int i = Items.IndexOf(item);
        if (i <= 0)
        {
            return;
        }
        Items.Move(i, i - 1);
    }

    [RelayCommand]
    private void MoveItemDown(EvidenceItemViewModel? item)
    {
        if (item == null)
        {
            return;
        }
        int i = Items.IndexOf(item);
        // Rejects items not in the list and the last item.
        if (i < 0 || i >= Items.Count - 1)
        {
            return;
        }
        Items.Move(i, i + 1);
    }

    [RelayCommand]
    private void RemoveItem(EvidenceItemViewModel? item)
    {
        if (item == null)
        {
            return;
        }

        int index = Items.IndexOf(item);
        if (index < 0)
        {
            return;
        }

        // The list's binding clears SelectedItem during the removal, so it is read before.
        bool wasSelected = ReferenceEquals(SelectedItem, item);
        Items.RemoveAt(index);

        // A removed item also leaves the branch session, so its queue position is not kept.
        if (_pendingBranchItems.Remove(item))
        {
            IsBranchSessionActive = _pendingBranchItems.Count > 0;
            RefreshPendingBranchOrder();
        }

        if (wasSelected)
        {
            // Selects the item that moved into the removed slot, or the new last item when the
            // removed one was last.
            SelectedItem = Items.Count == 0 ? null : Items[Math.Min(index, Items.Count - 1)];
        }
    }

    [RelayCommand]
    private void RemoveSelected()
    {
        // A snapshot is needed because RemoveItem changes Items while the loop runs.
        List<EvidenceItemViewModel> toRemove = Items.Where(i => i.IsSelected).ToList();
        if (toRemove.Count == 0)
        {
            StatusMessage = "取り除くファイルを選んでください（各カードの「選択」にチェックを入れてください）。";
            return;
        }

        foreach (EvidenceItemViewModel item in toRemove)
        {
            RemoveItem(item);
        }
        StatusMessage = $"{toRemove.Count} 件を一覧から取り除きました。";
    }

    [RelayCommand]
    private async Task SendToPdfEditAsync()
    {
        // Only checked items are sent, in list order.
        List<EvidenceItemViewModel> selected = Items.Where(i => i.IsSelected).ToList();
        if (selected.Count == 0)
        {
            StatusMessage = "PDF編集へ送る証拠を選んでください（各カードの「選択」にチェックを入れてください）。";
            return;
        }

        // Nothing happens, not even a status message, when no handler has been set.
        if (SendToPdfEditRequested is null)
        {
            return;
        }

        // 変換が済んでいない（失敗した）ものは送らない。順番（並び替え）のまま送る。
        List<EvidenceItemViewModel> ready = selected
            .Where(i => i.Data.Status == ProcessingStatus.Ready && i.Data.WorkingPdfPath is { } p && File.Exists(p))
            .ToList();

        if (ready.Count == 0)
        {
            StatusMessage = "送れる証拠がありませんでした（変換が終わっていないか、変換に失敗しています）。";
            return;
        }

        try
        {
            // Paths and display names are passed as two lists in the same order, so index n of
            // each describes the same item.
            await SendToPdfEditRequested(
                ready.Select(i => i.Data.WorkingPdfPath!).ToList(),
                ready.Select(i => i.DisplayName).ToList());

            // Items that were checked but not ready are counted in the message rather than sent.
            int skipped = selected.Count - ready.Count;
            StatusMessage = $"{ready.Count} 件をPDF編集タブへ送りました。"
                + (skipped > 0 ? $"（変換が済んでいない {skipped} 件は送っていません）" : string.Empty);
        }
        catch (Exception ex)
        {
            StatusMessage = $"PDF編集タブへ送れませんでした: {ex.Message}";
        }
    }

    [RelayCommand]
    private void ZoomIn()
    {
        // Rounding to two decimals removes binary drift such as 0.5 + 0.1 giving
        // 0.6000000000000001, so repeated steps stay on tenths up to the 3.0 cap.
        PreviewZoom = Math.Min(3.0, Math.Round(PreviewZoom + 0.1, 2));
    }

    [RelayCommand]
    private void ZoomOut()
    {
        // From 0.3 one step gives 0.2, which the floor raises to 0.25.
        PreviewZoom = Math.Max(0.25, Math.Round(PreviewZoom - 0.1, 2));
    }

    [RelayCommand]
    private void ResetZoom()
    {
        PreviewZoom = 0.5;
    }

    /// <summary>ファイル一覧／枝番対応一覧で選んでいるファイルを右回転・左回転させます。</summary>
    [RelayCommand]
    private void RotateSelectedClockwise()
    {
        OperationTarget?.Rotate(90);
    }

    [RelayCommand]
    private void RotateSelectedCounterClockwise()
    {
        OperationTarget?.Rotate(-90);
    }

    /// <summary>選んでいるファイルの甲号・乙号・丙号欄を、矢印の向きに 2mm ずらします。</summary>
    [RelayCommand]
    private void NudgeStamp(string? direction)
    {
        // Nudging moves the whole selected item's stamp; direction strings other than the four
        // cases below are ignored.
        if (SelectedItem == null || direction == null)
        {
            return;
        }

        // 2mm をポイント（1ポイント=1/72インチ）に直した値で動かす。
        const double step = 5.6693;
        // The step is 2 / 25.4 × 72 ≈ 5.6693 points; "Up" passes a negative Y offset and "Down" a
        // positive one.
        switch (direction)
        {
            case "Left":
                SelectedItem.NudgeStampOffset(-step, 0);
                break;
            case "Right":
                SelectedItem.NudgeStampOffset(step, 0);
                break;
            case "Up":
                SelectedItem.NudgeStampOffset(0, -step);
                break;
            case "Down":
                SelectedItem.NudgeStampOffset(0, step);
                break;
        }
    }

    [RelayCommand]
    private void ResetStampOffset()
    {
        SelectedItem?.ResetStampOffset();
    }

    /// <summary>
    /// An empty list returns before anything changes; otherwise every path becomes an item and all
    /// pending items in the list are converted, including any left pending earlier.
    /// </summary>
    public async Task AddFilesAsync(IReadOnlyList<string> paths, CancellationToken cancellationToken = default)
    {
        if (paths.Count == 0)
        {
            return;
        }

        var newItems = new List<EvidenceItemViewModel>();
        foreach (string path in paths)
        {
            string displayName = Path.GetFileNameWithoutExtension(path);

            // Unsupported files get Failed status rather than Pending, so ProcessPendingAsync
            // skips them and the preview shows their error message.
            if (!FileTypeDetector.TryDetect(path, out EvidenceFileType fileType))
            {
                // 対応外の形式はファイルを開かずに「失敗」として登録する。
                var unsupported = new EvidenceItemData
                {
                    SourceFilePath = path,
                    OriginalFileNameWithoutExt = displayName,
                    DisplayName = displayName,
                    Status = ProcessingStatus.Failed,
                    ErrorMessage = "対応していない形式のファイルです。"
                };
                newItems.Add(new EvidenceItemViewModel(unsupported));
                continue;
            }

            var data = new EvidenceItemData
            {
                SourceFilePath = path,
                OriginalFileNameWithoutExt = displayName,
                DisplayName = displayName,
                FileType = fileType
            };
            newItems.Add(new EvidenceItemViewModel(data));
        }

        foreach (EvidenceItemViewModel item in newItems)
        {
            // Subscribing before the item enters the list means BranchEnabled changes are routed
            // from the start; each Add renumbers the list.
            SubscribeItem(item);
            Items.Add(item);
        }

        // The selection moves to the first new item only when nothing is selected yet.
        SelectedItem ??= newItems.FirstOrDefault();

        // The continuation stays on the caller's context because the work afterward changes bound
        // collections and properties.
        await ProcessPendingAsync(cancellationToken).ConfigureAwait(true);
    }

    /// <summary>
    /// The handler is never detached here; it forwards only BranchEnabled changes and stays silent
    /// while _suppressBranchHandling is set.
    /// </summary>
    private void SubscribeItem(EvidenceItemViewModel item)
    {
        item.PropertyChanged += (sender, e) =>
        {
            if (_suppressBranchHandling)
            {
                return;
            }

            if (sender is EvidenceItemViewModel changed && e.PropertyName == nameof(EvidenceItemViewModel.BranchEnabled))
            {
                OnItemBranchEnabledChanged(changed);
            }
        };
    }

    /// <summary>
    /// Merges the given items, in the given order, into one item that keeps their leaf data as
    /// children; nested merged items are flattened rather than nested.
    /// </summary>
    private async Task MergeItemsCoreAsync(List<EvidenceItemViewModel> topLevel)
    {
        foreach (EvidenceItemViewModel item in topLevel)
        {
            // The merged items leave any branch session before the checks below, so the queue is
            // emptied of them even when the merge is refused.
            _pendingBranchItems.Remove(item);
        }
        IsBranchSessionActive = _pendingBranchItems.Count > 0;
        RefreshPendingBranchOrder();

        // A merge needs every item's converted PDF; if one is missing nothing is merged and the
        // items stay as they are.
        if (topLevel.Any(i => i.Data.WorkingPdfPath == null))
        {
            StatusMessage = "変換が完了していないファイルが含まれています。";
            return;
        }

        // 表示上は1つの証拠にまとめます。中のファイル自体は残しておき、取り消しもできるようにします。
        var leaves = new List<EvidenceItemData>();
        // Example: merging M (children a, b) with c gives leaves a, b, c and the range label
        // "1～3".
        foreach (EvidenceItemViewModel item in topLevel)
        {
            List<EvidenceItemData>? children = item.Data.MergedChildren;
            if (children is { Count: > 0 })
            {
                leaves.AddRange(children);
            }
            else
            {
                leaves.Add(item.Data);
            }
        }

        EvidenceItemData first = leaves[0];
        // A fresh GUID name keeps each merge's output from overwriting an earlier one.
        string mergedPath = Path.Combine(WorkingDirectory, $"{Guid.NewGuid():N}.pdf");
        // Joining and stripping run on the thread pool, then the continuation returns to the
        // caller's context to update the list.
        await Task.Run(() =>
        {
            // 結合したPDFから日付などのメタデータを取り除く。
            PdfMergeService.Merge(leaves.Select(i => i.WorkingPdfPath!), mergedPath);
            PdfMetadataStripper.Strip(mergedPath);
        }).ConfigureAwait(true);

        string rangeLabel = leaves.Count == 1 ? "1" : $"1～{leaves.Count}";

        // この結合の証拠類では、それぞれ何件目（枝番）のとき何ページ目に載るか。
        var branchPageMap = new List<(int Branch, int Page)>();
        // Each entry holds a branch number and the zero-based page where that leaf starts; with
        // page counts 3, 0 and 2 the map is (1,0), (2,3), (3,4) and the total is 6, since a leaf
        // reporting 0 pages is counted as one.
        int page = 0;
        for (int n = 0; n < leaves.Count; n++)
        {
            EvidenceItemData leaf = leaves[n];
            // The leaf data is renumbered in merged order, so branch numbers follow the merge
            // order rather than any earlier numbering.
            leaf.BranchEnabled = true;
            leaf.BranchNumber = n + 1;
            branchPageMap.Add((n + 1, page));
            page += Math.Max(leaf.PageCount, 1);
        }

        // Source path, file type, stamp setting and name come from the first leaf; SortIndex comes
        // from the first top-level item.
        var mergedData = new EvidenceItemData
        {
            SourceFilePath = first.SourceFilePath,
            DisplayName = first.DisplayName + "等",
            BranchRangeLabel = rangeLabel,
            BranchPageMap = branchPageMap,
            MergedChildren = leaves,
            WorkingPdfPath = mergedPath,
            FileType = first.FileType,
            SortIndex = topLevel[0].Data.SortIndex,
            StampEnabled = first.StampEnabled,
            Status = ProcessingStatus.Ready,
            PageCount = page,
            FileSizeBytes = new FileInfo(mergedPath).Length
        };

        var mergedItem = new EvidenceItemViewModel(mergedData)
        {
            IsExpanded = true
        };
        SubscribeItem(mergedItem);

        // Index and selection are read before any removal changes positions or clears the
        // selection.
        int insertAt = Items.IndexOf(topLevel[0]);
        bool wasSelected = SelectedItem != null && topLevel.Contains(SelectedItem);

        // Renumbering is held back until the old items are gone and the merged one is in, then
        // done once below.
        _suppressAutoRenumber = true;
        try
        {
            foreach (EvidenceItemViewModel item in topLevel)
            {
                Items.Remove(item);
            }
            // The clamp handles removals that left the list shorter than the saved index.
            Items.Insert(Math.Min(insertAt, Items.Count), mergedItem);
        }
        finally
        {
            _suppressAutoRenumber = false;
        }

        RenumberAll();

        if (wasSelected)
        {
            SelectedItem = mergedItem;
        }

        StatusMessage = $"{leaves.Count} 件のファイルを1つに結合しました。";
    }

    /// <summary>結合の解除：まとめた証拠をもとのファイル（証拠類）の並びに戻します。</summary>
    [RelayCommand]
    private void Unmerge(EvidenceItemViewModel? mergedItem)
    {
        List<EvidenceItemData>? children = mergedItem?.Data.MergedChildren;
        if (children is not { Count: > 0 })
        {
            return;
        }

        // The existing child view models are reinserted rather than new ones built from the data
        // list.
        IReadOnlyList<EvidenceItemViewModel> childItems = mergedItem!.ChildItems;
        int index = Items.IndexOf(mergedItem);
        bool wasSelected = ReferenceEquals(SelectedItem, mergedItem);
        bool wasSelectedChild = SelectedChild != null && childItems.Contains(SelectedChild);
        EvidenceItemViewModel? firstChild = null;

        _suppressAutoRenumber = true;
        try
        {
            Items.Remove(mergedItem);
            int insertAt = index;
            foreach (EvidenceItemViewModel child in childItems)
            {
                // Clearing the branch flags on the data makes RenumberAll give each restored child
                // its own number.
                child.Data.BranchEnabled = false;
                child.Data.BranchNumber = null;
                child.PendingBranchOrder = 0;
                _pendingBranchItems.Remove(child);
                firstChild ??= child;
                // Children reinserted at the top level are subscribed here so their BranchEnabled
                // changes reach the session handling.
                SubscribeItem(child);
                Items.Insert(Math.Min(insertAt, Items.Count), child);
                insertAt++;
            }
        }
        finally
        {
            _suppressAutoRenumber = false;
        }

        RenumberAll();

        if (wasSelected)
        {
            SelectedItem = firstChild;
        }
        // The picked branch no longer belongs to a merged item, so the branch selection is
        // cleared.
        if (wasSelectedChild)
        {
            SelectedChild = null;
        }

        StatusMessage = $"{childItems.Count} 件のファイルの結合を解除しました。";
    }

    /// <summary>
    /// まだ変換していない証拠を、並び順に変換します。
    /// Office ファイルの変換はひとまとめにして、アプリの起動を最小限にします。
    /// </summary>
    private async Task ProcessPendingAsync(CancellationToken cancellationToken)
    {
        // IsBusy is set for the whole run and cleared in the outer finally, even if a conversion
        // throws or is cancelled.
        IsBusy = true;
        var notices = new List<string>();

        try
        {
            // One batch spans all items so Office conversions can share an application; the
            // service may return null, in which case nothing is disposed.
            IAsyncDisposable? officeBatch = _conversionService.BeginBatch();
            try
            {
                // Iterating a snapshot lets InsertSheetItems add to Items during the loop; items
                // inserted that way are not visited in this run.
                foreach (EvidenceItemViewModel item in Items.ToList())
                {
                    if (item.Data.Status != ProcessingStatus.Pending)
                    {
                        continue;
                    }

                    // The password prompt may be null; it is passed on for password-protected
                    // PDFs.
                    EvidenceProcessResult processed = await _conversionService
                        .ProcessAsync(item.Data, WorkingDirectory, cancellationToken, PasswordPrompt)
                        .ConfigureAwait(true);

                    // 変換できなかった場合も「ファイル」の中に失敗として並びます。
                    item.NotifyDataChanged();

                    // 変換で追加の証拠が返ってきた場合、その証拠のすぐ後ろに並べます。
                    InsertSheetItems(item, processed.AdditionalItems);

                    // お知らせは、一連の処理をまるごと終えてからまとめて表示するため、
                    // いったん集めておきます。
                    string? notice = processed.Notice;
                    if (notice != null)
                    {
                        // Each notice is prefixed with the item's file name so the combined
                        // message shows which file it concerns.
                        notices.Add(item.FileName + "：" + notice);
                    }

                    // The font notice is checked only for text files that converted successfully.
                    if (item.Data.FileType == EvidenceFileType.Text
                        && item.Data.Status == ProcessingStatus.Ready)
                    {
                        // 日本語フォントを埋め込めない環境では、テキストファイルを画像として取り込んだことを一度だけ案内する。
                        if (!TextToPdfConverter.CanEmbedText
                            && !notices.Contains(NoJapaneseFontNotice))
                        {
                            notices.Add(NoJapaneseFontNotice);
                        }
                    }

                    // An item still selected when its conversion finishes gets its preview
                    // reloaded, replacing the earlier "not finished" message.
                    if (ReferenceEquals(SelectedItem, item))
                    {
                        _ = LoadPreviewAsync(item);
                    }
                }
            }
            finally
            {
                // 使った Office アプリケーション（Word／Excel）の終了までここで行います。
                if (officeBatch != null)
                {
                    await officeBatch.DisposeAsync();
                }
            }
        }
        finally
        {
            IsBusy = false;
            // Notices replace the status message only when there are any; otherwise the earlier
            // message stays.
            if (notices.Count > 0)
            {
                StatusMessage = string.Join("\n", notices);
            }
        }
    }

    /// <summary>
    /// Places the extra items returned by a conversion directly after the item that produced them,
    /// in the order returned.
    /// </summary>
    private void InsertSheetItems(EvidenceItemViewModel item, IReadOnlyList<EvidenceItemData> sheetItems)
    {
        if (sheetItems.Count == 0)
        {
            return;
        }

        // Example: the source item at index 4 with three extra items puts them at 5, 6 and 7.
        int anchor = Items.IndexOf(item);
        // If the source item left the list during conversion, the extra items are not added.
        if (anchor < 0)
        {
            return;
        }

        // The inserts are batched under suppression so the list is renumbered once, after all of
        // them are in.
        _suppressAutoRenumber = true;
        try
        {
            foreach (EvidenceItemData sheetData in sheetItems)
            {
                var viewModel = new EvidenceItemViewModel(sheetData);
                SubscribeItem(viewModel);
                Items.Insert(++anchor, viewModel);
            }
        }
        finally
        {
            _suppressAutoRenumber = false;
        }

        RenumberAll();
    }

    /// <summary>
    /// Builds a stamped copy of the item's PDF, renders each page to a bitmap for PreviewImages and
    /// deletes the copy; each call cancels the previous one so only the newest selection fills the
    /// preview.
    /// </summary>
    private async Task LoadPreviewAsync(EvidenceItemViewModel? item)
    {
        _previewCts?.Cancel();
        _previewCts?.Dispose();
        var cts = new CancellationTokenSource();
        _previewCts = cts;
        CancellationToken token = cts.Token;

        // Old pages are cleared straight away, so another item's pages are never shown while this
        // one loads or fails.
        ClearPreviewImages();
        PreviewMessage = null;

        if (item == null)
        {
            return;
        }

        if (item.Data.Status == ProcessingStatus.Failed)
        {
            PreviewMessage = item.Data.ErrorMessage ?? "この証拠は表示できません。";
            return;
        }

        if (item.Data.WorkingPdfPath == null)
        {
            PreviewMessage = item.Data.Status == ProcessingStatus.Converting
                ? "変換中です…"
                : "変換が完了していません。";
            return;
        }

        string? tempPreviewPath = null;
        try
        {
            StampColor previewStampColor = Numbering.Data.SelectedStampColor;
            // The stamp is drawn only when numbering is on in the settings and the item itself has
            // stamping enabled.
            bool applyStamp = Numbering.Data.NumberingEnabled && item.Data.StampEnabled;

            tempPreviewPath = await Task.Run(() =>
                PdfCompositionService.BuildComposedCopy(item.Data, previewStampColor, applyStamp))
                .ConfigureAwait(true);

            IPdfDocument document = await _pdfRenderer.OpenAsync(tempPreviewPath, token).ConfigureAwait(true);
            try
            {
                for (int pageNumber = 1; pageNumber <= document.PageCount; pageNumber++)
                {
                    // Checking before and after each render stops a cancelled load from adding
                    // pages after a newer load has cleared the collection.
                    token.ThrowIfCancellationRequested();
                    byte[] pngBytes = await document.RenderPageAsync(
                        pageNumber,
                        PreviewPageWidthPixels,
                        0,
                        token).ConfigureAwait(true);
                    token.ThrowIfCancellationRequested();

                    using var ms = new MemoryStream(pngBytes);
                    PreviewImages.Add(new Bitmap(ms));
                }
            }
            finally
            {
                await document.DisposeAsync();
            }
        }
        catch (OperationCanceledException)
        {
            // 新しい選択に切り替わっただけなので何もしない。
        }
        catch (Exception ex)
        {
            // A failure is shown only if this call is still the newest; a superseded call leaves
            // the preview to the newer one.
            if (!token.IsCancellationRequested)
            {
                ClearPreviewImages();
                PreviewMessage = $"プレビューを表示できません: {ex.Message}";
            }
        }
        finally
        {
            if (tempPreviewPath != null && File.Exists(tempPreviewPath))
            {
                // Failing to delete the temporary copy is ignored so it cannot hide the preview
                // result.
                try { File.Delete(tempPreviewPath); } catch { }
            }
        }
    }

    private void ClearPreviewImages()
    {
        foreach (Bitmap bmp in PreviewImages)
        {
            bmp.Dispose();
        }
        PreviewImages.Clear();
    }

    /// <summary>
    /// A blank folder returns without changing IsBusy or the status; otherwise only items with
    /// Ready status are exported, in list order.
    /// </summary>
    public async Task ExportAsync(string outputFolder)
    {
        if (string.IsNullOrWhiteSpace(outputFolder))
        {
            return;
        }

        IsBusy = true;
        StatusMessage = null;
        try
        {
            var readyItems = Items
                .Where(i => i.Data.Status == ProcessingStatus.Ready)
                .Select(i => i.Data)
                .ToList();

            if (readyItems.Count == 0)
            {
                StatusMessage = "出力できる証拠がありません（変換が完了したファイルがありません）。";
                return;
            }

            // The export runs on the thread pool and its result is awaited back on the caller's
            // context before the message is set.
            ExportResult result = await Task.Run(() =>
                ExportService.ExportAllAsync(readyItems, Numbering.Data, outputFolder, _pdfRenderer, OutsideContentInspector))
                .ConfigureAwait(true);

            StatusMessage = DescribeExport(result, outputFolder);
        }
        catch (Exception ex)
        {
            StatusMessage = $"出力に失敗しました: {ex.Message}";
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// 出力し終えたあとの案内文を作ります。
    /// </summary>
    internal static string DescribeExport(ExportResult result, string outputFolder)
    {
        var lines = new List<string>
        {
            result.Skipped.Count == 0
                ? $"{result.OutputFiles.Count}件を出力しました。保存先: {outputFolder}"
                : $"{result.OutputFiles.Count}件を出力しました（{result.Skipped.Count}件は出力していません）。保存先: {outputFolder}"
        };

        foreach (ExportOutsideRemoved removed in result.OutsideRemoved)
        {
            string? note = PdfOutsideVisibleArea.DescribeRemovedPages(removed.PageNumbers);
            if (note != null)
            {
                lines.Add(Path.GetFileName(removed.OutputFile) + "：" + note);
            }
        }

        if (result.Skipped.Count > 0)
        {
            lines.Add($"次の{result.Skipped.Count}件は、出力の検証で問題が見つかったため出力していません（ファイルは作っていません）。");
            lines.AddRange(result.Skipped.Select(s => "・" + s.DisplayName + "："
                + string.Join(" ／ ", s.Problems)));
        }

        return string.Join("\n", lines);
    }

    /// <summary>
    /// Produces one row per evidence entry in SortIndex order: a merged item gives one row per
    /// child, each with the parent's number and the child's branch number, and any other item gives
    /// one row with no branch number.
    /// </summary>
    public List<EvidenceStatementRow> BuildStatementRows()
    {
        var rows = new List<EvidenceStatementRow>();
        foreach (EvidenceItemViewModel item in Items.OrderBy(i => i.Data.SortIndex))
        {
            EvidenceItemData d = item.Data;
            // The sub-symbol goes into the number only when it is enabled.
            string? subSymbol = d.SubSymbolEnabled ? d.SubSymbol : null;

            List<EvidenceItemData>? children = d.MergedChildren;
            if (children is { Count: > 0 })
            {
                foreach (EvidenceItemData child in children)
                {
                    rows.Add(new EvidenceStatementRow
                    {
                        Number = EvidenceLabelFormatter.FormatStatementNumber(d.Symbol, subSymbol, d.Number, child.BranchNumber),
                        Title = child.DisplayName
                    });
                }
            }
            else
            {
                rows.Add(new EvidenceStatementRow
                {
                    Number = EvidenceLabelFormatter.FormatStatementNumber(d.Symbol, subSymbol, d.Number, null),
                    Title = d.DisplayName
                });
            }
        }
        return rows;
    }
}
