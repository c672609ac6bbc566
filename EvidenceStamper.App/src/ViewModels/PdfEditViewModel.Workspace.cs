/*
 * Keeps the edited documents (_documents) and their tab view models (Documents) in step, records
 * undo history before each change, and sends chosen documents to the evidence-numbering tab. Page
 * edits go through ApplyDocumentPagesChange and document-level edits go through
 * ApplyDocumentChange. Both snapshot the list into history via RecordHistory, build a new list by
 * replacing documents with `with`, and pass it to ReplaceWorkspace. ReplaceWorkspace reuses tab
 * and page view models by Id, chooses the tab to keep selected, re-notifies the dependent panels,
 * and renders thumbnails only for new or changed pages. Sending writes each target to its own new
 * folder under WorkingDirectory and forwards only the paths whose save succeeded.
 */
using System.Collections.ObjectModel;
using Avalonia.Media.Imaging;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using EvidenceStamper.Core.Models;
using EvidenceStamper.Core.Services;

namespace EvidenceStamper.App.ViewModels;

public sealed partial class PdfEditViewModel : ObservableObject
{
    /// <summary>証拠番号付けタブへ送る文書。
    /// 複数あるときは「証拠番号付けタブへ送る」のチェックで選ぶ。
    /// 空のない文書が1件だけならその1件。チェックの残骸はこの場合無視する。</summary>
    private List<PdfEditDocument> ResolveSendTargets()
    {
        // Documents without pages are never targets. When exactly one document has pages it is
        // returned whatever the check marks say, so a stale check on another tab cannot empty the
        // result. For example, with three documents of which one has pages, the result is that
        // one.
        var nonEmpty = _documents.Where(d => d.Pages.Count > 0).ToList();
        if (nonEmpty.Count == 1)
        {
            return nonEmpty;
        }
        // Check marks live on the tab view models, so they are matched to model documents by Id.
        // The result keeps the order of _documents.
        var checkedIds = Documents
            .Where(t => t.IsSelectedForMerge)
            .Select(t => t.Id)
            .ToHashSet();
        return nonEmpty.Where(d => checkedIds.Contains(d.Id)).ToList();
    }

    /// <summary>文書が2つ以上あるときだけ文書タブのペインを出す。</summary>
    public bool HasMultipleDocuments => Documents.Count >= 2;

    /// <summary>送る対象の文書を証拠番号付けタブへ送る（書き出してから送る。文書は残る）。</summary>
    [RelayCommand]
    private async Task SendToEvidenceAsync()
    {
        // With no handler attached there is nowhere to send, so nothing is written to disk.
        if (SendToEvidenceRequested is null)
        {
            return;
        }
        var targets = ResolveSendTargets();
        if (targets.Count == 0)
        {
            StatusMessage = "送る文書を、タブのチェックで選んでください";
            return;
        }
        // IsBusy is cleared in the finally block, so it is reset even when a save or the handler
        // throws.
        IsBusy = true;
        AlertMessage = null;
        try
        {
            var outcomes = new List<SaveOutcome>();
            foreach (var document in targets)
            {
                // A fresh GUID-named folder per document keeps two documents whose names map to
                // the same file stem from overwriting each other.
                var directory = Path.Combine(WorkingDirectory, $"out-{Guid.NewGuid():N}");
                Directory.CreateDirectory(directory);
                var path = Path.Combine(
                    directory,
                    PdfEditOutputNaming.ToFileStem(document.DisplayName) + ".pdf");
                // 共有パス（証拠番号付けタブへ送る）はしおりを含めない。
                var documentForSend = document with { Bookmarks = [] };
                // The copy written for sending has no bookmarks and is saved without the
                // document's password.
                var outcome = await SaveDocumentAsync(documentForSend, path, applyPassword: false);
                // 確認して送った文書が受け渡しに残る（命名変更などを正しく除く材料）。
                outcomes.Add(outcome with { Document = document });
            }
            // Successes and failures are split here; the failed ones are only reported, and the
            // successful ones are still sent.
            var sent = outcomes.Where(o => o.Succeeded).ToList();
            var failed = outcomes.Where(o => !o.Succeeded).ToList();
            var alerts = new List<string>();
            if (failed.Count > 0)
            {
                alerts.Add(DescribeFailures(
                    $"次の{failed.Count}件は、出力の検証で問題が見つかったため送っていません。",
                    failed));
            }
            // The notices about removed content and oversize files concern only the outcomes that
            // will actually be sent.
            alerts.AddRange(OutsideRemovedAlerts(sent, withNames: true));
            alerts.AddRange(OversizeAlerts(sent));
            if (sent.Count > 0)
            {
                // Only the paths of successful saves reach the handler; the documents themselves
                // stay in the workspace.
                await SendToEvidenceRequested(sent.Select(o => o.Path).ToList());
                var status =
                    $"{sent.Count}件を証拠番号付けタブへ送りました"
                    + $"{VerifiedNote(sent.Select(o => o.Document))}"
                    + (failed.Count > 0 ? $"（{failed.Count}件は送っていません）" : "");
                // 送信できても他が送れていなければ告げる（具体化：送ったもの/残したもの）。
                if (failed.Count > 0)
                {
                    ShowProblemStatus(status);
                }
                else
                {
                    StatusMessage = status;
                }
            }
            else
            {
                // Reached only when every target failed its save check, so nothing was sent.
                ShowProblemStatus("送るのを中止しました（出力の検証で問題あり）");
            }
            // The alert is only a warning when nothing failed; a failure is shown as an error.
            ShowAlert(alerts, isWarning: failed.Count == 0);
        }
        catch (Exception exception)
        {
            // An exception from folder creation, saving or the handler ends up here as a problem
            // status.
            ShowProblemStatus("証拠番号付けタブへ送れませんでした: " + exception.Message);
        }
        finally
        {
            IsBusy = false;
        }
    }
    /// <summary>
    /// Moves pages within the selected document only. With rows A, B, C, D where B and C are
    /// selected, dragging C moves both B and C. Dragging an unselected D moves D alone, even when
    /// others are selected.
    /// </summary>
    public void ReorderByDrag(PdfEditPageViewModel dragged, PdfEditPageViewModel? insertBefore)
    {
        // 選択行の一部を掴んで動かしたときは、選択していない1行だけの操作にはしない
        // （「別途同時に移動」が飛んでいた）。選択行を掴んでいなければ
        // 選択状態そのものを尊重して掴んだ行だけを動かす。
        List<Guid> movingIds = dragged.IsSelected && SelectedIds().Count > 1
            ? SelectedIds()
            : [dragged.Id];
        // Dropping onto one of the moving rows cannot change the order, so the method returns
        // before any history entry is recorded.
        if (insertBefore is not null && movingIds.Contains(insertBefore.Id))
        {
            // 入れ先が動かす行に含まれるなら並びは変わらない（確認ダイアログも無駄）。
            return;
        }
        // Going through ApplyDocumentPagesChange gives the move an undo entry and leaves the other
        // documents untouched.
        ApplyDocumentPagesChange(pages => PdfEditDocumentService.Reorder(pages, movingIds, insertBefore?.Id));
    }

    /// <summary>文書タブの並び順をドラッグ＆ドロップで変える。</summary>
    public void ReorderDocumentByDrag(PdfEditDocumentTabViewModel dragged, PdfEditDocumentTabViewModel? insertBefore)
    {
        // Dropping a tab onto itself is a no-op.
        if (ReferenceEquals(dragged, insertBefore))
        {
            return;
        }
        var draggedDocument = _documents.FirstOrDefault(d => d.Id == dragged.Id);
        if (draggedDocument is null)
        {
            return;
        }
        // The dragged document is removed first and the target index is looked up in the shortened
        // list. For A, B, C with A dropped before C, the list becomes B, C, C is at index 1, and
        // the result is B, A, C. A null target or a missing one (-1) appends at the end.
        var reordered = _documents.Where(d => d.Id != dragged.Id).ToList();
        var insertIndex = insertBefore is null
            ? -1
            : reordered.FindIndex(d => d.Id == insertBefore.Id);
        reordered.Insert(insertIndex < 0 ? reordered.Count : insertIndex, draggedDocument);
        // An unchanged order, such as B dropped before C in A, B, C, returns here so undo does not
        // gain an empty step.
        if (reordered.Select(d => d.Id).SequenceEqual(_documents.Select(d => d.Id)))
        {
            return;
        }
        var before = SnapshotWorkspace();
        // Clearing the coalescing key makes a later slider change start its own history entry
        // instead of merging into the run before this reorder.
        ResetHistoryCoalescing();
        _history.RecordBeforeChange(before);
        ReplaceWorkspace(reordered, preferredSelectedId: SelectedDocument?.Id);
        UpdateHistoryFlags();
    }

    /// <summary>
    /// Copies only the list of references. That is enough because changes here replace documents
    /// with new instances rather than altering them.
    /// </summary>
    private List<PdfEditDocument> SnapshotWorkspace() => [.. _documents];

    /// <summary>選択中の文書のページだけを変える。端の文書を直しても他の文書は動かない。
    /// 空になった文書はタブから外す。
    /// 事前状態を履歴に積む（coalesceKey を渡した操作は連続中、先着の状態を1回だけ積む）。
    /// 二値化しきい値・ページ回転の連打で操作が積まれないための入口。</summary>
    private void ApplyDocumentPagesChange(
        Func<IReadOnlyList<PdfEditPage>, IReadOnlyList<PdfEditPage>> transform,
        string? coalesceKey = null,
        Func<IReadOnlyDictionary<Guid, Guid>>? replacedPageIds = null)
    {
        var selected = SelectedDocument;
        if (selected is null)
        {
            return;
        }
        var targetId = selected.Id;
        // The snapshot is taken before the new list is built, so undo returns to exactly the
        // previous list.
        RecordHistory(SnapshotWorkspace(), coalesceKey);
        // The transform runs only on the selected document. Any document left with no pages is
        // dropped, which is how removing a document's last page closes its tab.
        var updated = _documents
            .Select(document => document.Id == targetId
                ? PdfEditBookmarkService.WithPages(document, transform(document.Pages), replacedPageIds?.Invoke())
                : document)
            .Where(document => document.Pages.Count > 0)
            .ToList();
        // 選択中のタブが消えていたら（最後のページを外した等）同じ位置（なければ先頭）の文書へ移す。
        ReplaceWorkspace(updated, preferredSelectedId: targetId);
        UpdateHistoryFlags();
    }

    /// <summary>文書単位の変更（圧縮・パスワード）。ページは増減しない。</summary>
    private void ApplyDocumentChange(Func<PdfEditDocument, PdfEditDocument> transform)
    {
        var selected = SelectedDocument;
        if (selected is null)
        {
            return;
        }
        var targetId = selected.Id;
        // A null key means every compression or password change gets its own history entry.
        RecordHistory(SnapshotWorkspace(), coalesceKey: null);
        var updated = _documents
            .Select(document => document.Id == targetId ? transform(document) : document)
            .ToList();
        ReplaceWorkspace(updated, preferredSelectedId: targetId);
        UpdateHistoryFlags();
    }

    /// <summary>
    /// 連続操作の先着だけ履歴へ積む。連打中（coalesceKey が同じで HistoryCoalesceWindow 以内の続き）は積まない
    /// （二値化しきい値などのスライダー連打で履歴が溢れていた）。
    /// </summary>
    private void RecordHistory(
        IReadOnlyList<PdfEditDocument> before,
        string? coalesceKey)
    {
        // Example: a threshold move with key "binarize" records an entry. Another move with the
        // same key within HistoryCoalesceWindow records none. Because the timestamp is refreshed
        // on every call, a steady run of moves, each close to the last, merges into one entry. A
        // null key or a different key always records.
        var now = DateTime.UtcNow;
        var coalesce = coalesceKey is not null
            && coalesceKey == _coalesceKey
            && now - _coalesceAt <= HistoryCoalesceWindow;
        if (!coalesce)
        {
            _history.RecordBeforeChange(before);
        }
        // Stored even when null, so any operation without a key ends a running merge.
        _coalesceKey = coalesceKey;
        _coalesceAt = now;
    }

    private void ResetHistoryCoalescing()
    {
        // Only the key is cleared, which is enough because a merge needs the next key to match the
        // stored one.
        _coalesceKey = null;
    }

    /// <summary>文書タブの並びとタブを「新しい並び」に置き換える（取り込み・文書操作の共通口）。
    /// 取り込みは新しい文書をそのタブへ送り、文書操作は残った文書へ戻す
    /// ――どちらも「増減後に選択すべき文書」が preferredSelectedId にある。</summary>
    private void ReplaceWorkspace(
        IReadOnlyList<PdfEditDocument> newDocuments,
        Guid? preferredSelectedId = null)
    {
        // The previous selection and its index are read before _documents and the tabs change,
        // because the fallback below depends on them.
        var previousSelectedId = SelectedDocument?.Id;
        var previousIndex = SelectedDocument is { } previousDocument
            ? Documents.IndexOf(previousDocument)
            : -1;
        var editingPageId = EditingPage?.Id;
        var wasEditingPage = IsEditingPage;
        _documents = newDocuments.ToList();
        // Surviving documents keep their tab view models, and with them their page view models and
        // thumbnails. ToDictionary throws if two tabs share an Id.
        var existingTabs = Documents.ToDictionary(t => t.Id);
        var pages = new List<PdfEditPageViewModel>();
        var changedPageIds = new HashSet<Guid>();
        var tabs = new List<PdfEditDocumentTabViewModel>(newDocuments.Count);
        foreach (var document in newDocuments)
        {
            var tab = existingTabs.TryGetValue(document.Id, out var existing)
                ? existing
                : new PdfEditDocumentTabViewModel(document.Id, document.DisplayName);
            tab.DisplayName = document.DisplayName;
            SyncPagesInto(tab.Pages, document, pages, changedPageIds, OnPageSelectionChanged);
            tabs.Add(tab);
        }
        // When the tab Ids are in the same order, the observable collection is left untouched.
        var sameTabs = Documents.Count == tabs.Count
            && Documents.Select(d => d.Id).SequenceEqual(tabs.Select(d => d.Id));
        // preferredSelectedId の文書、なければ選択中だった文書がまだ残っていればその文書を選ぶ（先頭へ飛ばない）。
        var selectedTab = (preferredSelectedId is { } wantId
                              ? tabs.FirstOrDefault(d => d.Id == wantId)
                              : null)
                          ?? (previousSelectedId is { } prevId
                                  ? tabs.FirstOrDefault(d => d.Id == prevId)
                                  : null)
                          ?? (previousIndex >= 0 && previousIndex < tabs.Count
                                  ? tabs[previousIndex]
                                  : null)
                          ?? tabs.FirstOrDefault();
        // Selection falls back from the preferred Id to the previously selected Id, then to the
        // tab at the previous index, then to the first tab, and is null when no tabs remain.
        // Closing the second of three tabs selects the former third, now at index 1.
        var switched = !ReferenceEquals(SelectedDocument, selectedTab);
        // The flag stays true through the collection rebuild and the selection assignment, and is
        // reset in finally even if either throws.
        _rebuildingDocumentTabs = true;
        try
        {
            if (!sameTabs)
            {
                // 順序が変わるだけなら同じタブを並べ替えて選択を維持する
                // （Clear だけ通知すると、切り替え前の文書と別物だと誤判定していた）。
                Documents.CollectionChanged -= OnDocumentsCollectionChanged;
                // The handler is detached so Clear and the re-adds do not reach
                // OnDocumentsCollectionChanged, and it is reattached in finally.
                try
                {
                    Documents.Clear();
                    foreach (var tab in tabs)
                    {
                        Documents.Add(tab);
                    }
                }
                finally
                {
                    Documents.CollectionChanged += OnDocumentsCollectionChanged;
                }
                // The set of tabs changed, so the merge command re-evaluates whether it can run.
                MergeSelectedDocumentsCommand.NotifyCanExecuteChanged();
            }
            HasPages = Documents.Count > 0;
            SelectedDocument = selectedTab;
        }
        finally
        {
            _rebuildingDocumentTabs = false;
        }
        if (switched)
        {
            // 文書編集モードの切り替え（別の文書を表示する）では常に編集モードを終える。
            LeaveEditScreenForTabSwitch();
        }
        else
        {
            OnPropertyChanged(nameof(Pages));
        }
        // The page being edited is found again by Id among the rebuilt pages. If it is gone, edit
        // mode ends. Its preview is redrawn only when its data changed in more than the edit
        // description.
        if (!switched && wasEditingPage && editingPageId is { } editingId && SelectedDocument is { } editingDoc)
        {
            var editingPage = editingDoc.Pages.FirstOrDefault(p => p.Id == editingId);
            if (editingPage is not null)
            {
                EditingPage = editingPage;
                if (changedPageIds.Contains(editingId))
                {
                    RefreshEditingPreviewAsync();
                }
            }
            else
            {
                IsEditingPage = false;
                EditingPage = null;
            }
        }
        UpdateSplitMarkers();
        NotifyPageNumberPanelChanged();
        // The editing page's data changed while its page list was being refilled, so the
        // "all pages" binarize button is asked again now that the list is whole.
        NotifyBinarizePanelChanged();
        OnPropertyChanged(nameof(SelectedDocumentName));
        OnPropertyChanged(nameof(HasMultipleDocuments));
        OnWorkspaceReplacedForSearch();
        PruneDocumentPasswords();
        NotifyDocumentPanelsChanged();
        // The preview is redrawn when the compression DPI it was drawn at no longer matches the
        // selected document's current setting.
        if (IsEditingPage && EditingPage is not null
            && PreviewCompressionDpi() != _previewCompressionDpi)
        {
            RefreshEditingPreviewAsync();
        }
        if (Documents.Count == 0)
        {
            // 文書がなければしおり作成モードを終える。
            IsBookmarkModeActive = false;
        }
        RefreshBookmarkRows();
        RefreshTextLayerMarks();
        OnPagesChangedForPreview();
        ClearClipClipboardIfOtherDocument();
        // Only page view models that are new, or whose UpdateData reported a change, are queued
        // for thumbnail rendering.
        if (pages.Count > 0)
        {
            LoadThumbnailsAsync(pages);
        }
    }

    /// <summary>1件の文書のページを、画面が持つ同じ項目を使い回して作り直す
    /// （ページ番号を変えたときでもサムネイルを描き直さない）。</summary>
    private static void SyncPagesInto(
        ObservableCollection<PdfEditPageViewModel> target,
        PdfEditDocument document,
        List<PdfEditPageViewModel> toRenderThumbnail,
        HashSet<Guid> changedPageIds,
        EventHandler selectionChanged)
    {
        var documentPages = document.Pages;
        // Existing page view models are keyed by page Id, so page Ids must be unique within one
        // tab.
        var existing = target.ToDictionary(vm => vm.Id);
        var bookmarkedPageIds = document.Bookmarks.Select(b => b.PageId).ToHashSet();
        // The collection is refilled in document order; reused view models keep their thumbnails,
        // so renumbering does not re-render.
        target.Clear();
        var displayIndex = 1;
        foreach (var page in documentPages)
        {
            PdfEditPageViewModel viewModel;
            if (existing.TryGetValue(page.Id, out var current))
            {
                viewModel = current;
                // A reference check: any replaced page record counts as updated, even one equal in
                // value.
                var updated = !ReferenceEquals(viewModel.Data, page);
                // 編集説明の画面から「説明を反映」で変えた分は印を付けない（出力が変わらない）。
                var descriptionOnly = updated
                    && viewModel.Data with { EditInstructions = page.EditInstructions } == page;
                // UpdateData's result decides thumbnail re-rendering, while changedPageIds
                // separately drives the editing preview.
                if (viewModel.UpdateData(page))
                {
                    toRenderThumbnail.Add(viewModel);
                }
                if (updated && !descriptionOnly)
                {
                    changedPageIds.Add(page.Id);
                }
            }
            else
            {
                // A new view model is wired to the selection handler; reused ones are already
                // wired.
                viewModel = new PdfEditPageViewModel(page);
                viewModel.SelectionChanged += selectionChanged;
                toRenderThumbnail.Add(viewModel);
                changedPageIds.Add(page.Id);
            }
            // ページ番号の印は文書の設定と表示順から決まる。
            viewModel.PageNumberMark = document.PageNumbers is { } numbers
                ? new PdfPageNumberMark(
                    PdfPageNumberLayout.Place(
                        numbers,
                        displayIndex,
                        documentPages.Count,
                        viewModel.ThumbnailOverlay.PageWidthPt,
                        viewModel.ThumbnailOverlay.PageHeightPt),
                    viewModel.ThumbnailOverlay.PageWidthPt,
                    viewModel.ThumbnailOverlay.PageHeightPt)
                : null;
            // A page is marked as bookmarked when any of the document's bookmarks points at its
            // Id.
            viewModel.HasBookmark = bookmarkedPageIds.Contains(page.Id);
            // displayIndex is 1-based and was used by the page-number placement before this
            // increment. The second of five pages is placed with index 2 and count 5.
            viewModel.DisplayIndex = displayIndex++;
            target.Add(viewModel);
        }
    }

    /// <summary>
    /// Grouping by source path opens each PDF once, however many of its pages need thumbnails.
    /// </summary>
    private async Task LoadThumbnailsAsync(IReadOnlyList<PdfEditPageViewModel> targets)
    {
        foreach (var group in targets.GroupBy(vm => vm.Data.SourcePdfPath))
        {
            try
            {
                await using var document = await _pdfRenderer.OpenAsync(group.Key).ConfigureAwait(true);
                foreach (var viewModel in group)
                {
                    // A page index beyond the opened file's page count is skipped rather than
                    // rendered.
                    if (viewModel.Data.SourcePageIndex >= document.PageCount)
                    {
                        continue;
                    }
                    var png = await PdfEditPageRendering.RenderPngAsync(
                            document,
                            viewModel.Data,
                            ThumbnailWidthPixels,
                            viewModel.Data.RotationDegrees)
                        .ConfigureAwait(true);
                    // Binarization is applied to the rendered PNG, so the thumbnail shows the same
                    // threshold as the page setting.
                    if (viewModel.Data.Binarize)
                    {
                        png = PdfBinarizer.BinarizePng(png, viewModel.Data.BinarizeThreshold);
                    }
                    using var stream = new MemoryStream(png);
                    // The old bitmap is disposed before being replaced.
                    viewModel.Thumbnail?.Dispose();
                    viewModel.Thumbnail = new Bitmap(stream);
                }
            }
            catch
            {
                // サムネイル描画は補助的な処理のため、失敗してもページ一覧自体は使える状態を保つ。
            }
        }
        // After thumbnails are loaded, the editing preview is refreshed if the page being edited
        // was among them.
        if (EditingPage is { } editing && targets.Contains(editing))
        {
            RefreshEditingPreviewAsync();
        }
    }

    [RelayCommand]
    private void ShowDocumentPane()
    {
        // Showing the document pane only hides the table-of-contents pane.
        IsTocPaneShown = false;
    }

    [RelayCommand]
    private void ShowTocPane()
    {
        // If bookmark mode is already on, only the pane is shown; otherwise the mode toggle takes
        // over.
        if (IsBookmarkModeActive)
        {
            IsTocPaneShown = true;
            return;
        }
        ToggleBookmarkMode();
    }

    /// <summary>文書タブの名前をその場で編集する。</summary>
    public void BeginDocumentRename(PdfEditDocumentTabViewModel tab)
    {
        // A tab already being edited, or one no longer in the list, is ignored.
        if (tab.IsEditing || !Documents.Contains(tab))
        {
            return;
        }
        // Other open edits are committed first, so at most one tab is in edit mode. ToList fixes
        // the set before any commit runs.
        foreach (var editing in Documents.Where(d => d.IsEditing).ToList())
        {
            CommitDocumentRename(editing);
        }
        tab.EditText = tab.DisplayName;
        tab.IsEditing = true;
    }

    /// <summary>編集を確定する（空欄は変えない。末尾の .pdf は外す）。</summary>
    public void CommitDocumentRename(PdfEditDocumentTabViewModel tab)
    {
        // IsEditing is cleared first, so a repeated commit for the same tab returns here.
        if (!tab.IsEditing)
        {
            return;
        }
        tab.IsEditing = false;
        var name = (tab.EditText ?? string.Empty).Trim();
        // Example: " Exhibit 1.PDF " trims to "Exhibit 1.PDF" and ends as "Exhibit 1". A bare
        // ".pdf" becomes empty and renames nothing.
        if (name.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase))
        {
            name = name[..^".pdf".Length].TrimEnd();
        }
        if (name.Length == 0)
        {
            return;
        }
        RenameDocument(tab, name, null);
    }

    public void CancelDocumentRename(PdfEditDocumentTabViewModel tab)
    {
        // Cancelling leaves DisplayName as it was; the typed text is simply not applied.
        tab.IsEditing = false;
    }

    /// <summary>暗号 PDF のパスワード入力を出す画面が差す。</summary>
    public IPdfPasswordPrompt? PasswordPrompt { get; set; }

    /// <summary>文書タブの圧縮・パスワードパネルを開閉する（開いているキーは
    /// OpenDocumentPanelKey で持つ）。</summary>
    [RelayCommand]
    private void ToggleDocumentPanel(string key)
    {
        // With no document selected, no panel opens.
        if (SelectedDocument is null)
        {
            return;
        }
        // Clicking the open panel's key closes it; clicking another key switches to that panel.
        OpenDocumentPanelKey = OpenDocumentPanelKey == key ? null : key;
    }

    private void NotifyDocumentPanelsChanged()
    {
        // Each of these reads the selected document, so they are re-notified together after any
        // workspace or selection change.
        OnPropertyChanged(nameof(CompressionEnabled));
        OnPropertyChanged(nameof(IsCompressionStandard));
        OnPropertyChanged(nameof(IsCompressionHigh));
        OnPropertyChanged(nameof(PasswordEnabled));
        OnPropertyChanged(nameof(PasswordText));
        OnPropertyChanged(nameof(PasswordConfirmText));
        NotifyPasswordStatusChanged();
        RefreshCompressionEstimate();
        RefreshCombinePlan();
    }

    /// <summary>
    /// With no selected document, compression reads as Off.
    /// </summary>
    private PdfCompressionSettings SelectedCompression =>
        SelectedDocumentData?.Compression ?? PdfCompressionSettings.Off;

    public bool CompressionEnabled
    {
        get => SelectedCompression.Enabled;
        set => SetSelectedCompression(SelectedCompression with { Enabled = value });
    }

    public bool IsCompressionStandard
    {
        get => SelectedCompression.Quality == PdfCompressionQuality.Standard;
        set
        {
            // Only true acts. The false sent when the other radio button takes over is ignored, so
            // switching quality changes the setting once.
            if (value)
            {
                SetSelectedCompression(SelectedCompression with { Quality = PdfCompressionQuality.Standard });
            }
        }
    }

    public bool IsCompressionHigh
    {
        get => SelectedCompression.Quality == PdfCompressionQuality.High;
        set
        {
            if (value)
            {
                SetSelectedCompression(SelectedCompression with { Quality = PdfCompressionQuality.High });
            }
        }
    }

    private void SetSelectedCompression(PdfCompressionSettings settings)
    {
        // With no selected document, or with unchanged settings, nothing is recorded in history.
        if (SelectedDocumentData is null || SelectedCompression == settings)
        {
            return;
        }
        ApplyDocumentChange(d => PdfEditWorkspaceService.SetCompression(d, settings));
    }
}
