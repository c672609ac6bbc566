/*
 * Handles two editing modes of the PDF edit screen: a bookmark list and a clip tool. In the clip
 * tool a rectangle of a page can be cut out, moved, copied or pasted as an image patch. Bookmark
 * commands keep three private fields in step: an unsaved draft, the id being edited and the
 * selected id. Each bookmark command calls RefreshBookmarkRows, which rebuilds BookmarkRows from
 * CurrentDocument while reusing existing row objects. Clip commands route every selection change
 * through SetClipSelection or ClearClipSelection, so ClipRect, ClipPatchId and the preview image
 * follow _clipSelection. After page edits, RevalidateClipSelection re-checks the selection against
 * the current overlay.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using EvidenceStamper.Core.Models;
using EvidenceStamper.Core.Services;
using Avalonia.Controls;
using Avalonia.Media.Imaging;

namespace EvidenceStamper.App.ViewModels;

public sealed partial class PdfEditViewModel : ObservableObject
{
    // ─── しおり（目次） ───

    /// <summary>しおり欄の「N件」表示（編集モード外でも見える件数）。</summary>
    public string BookmarkPanelCountText
    {
        get
        {
            // With no document the count falls back to an empty list; with 5 bookmarks of which 2
            // have Level above 0 the text reads "5件（うち下の階層 2件）".
            var bookmarks = CurrentDocument?.Bookmarks ?? Array.Empty<PdfEditBookmark>();
            if (bookmarks.Count == 0) return "まだありません";
            var sub = bookmarks.Count(b => b.Level > 0);
            return sub > 0
                ? $"{bookmarks.Count}件（うち下の階層 {sub}件）"
                : $"{bookmarks.Count}件";
        }
    }

    [RelayCommand]
    private void ToggleBookmarkMode()
    {
        // Switching off always succeeds, but switching on needs an open document.
        if (IsBookmarkModeActive)
        {
            IsBookmarkModeActive = false;
            return;
        }
        if (CurrentDocument == null) return;
        IsBookmarkModeActive = true;
    }

    [RelayCommand]
    private void ExitBookmarkMode()
    {
        IsBookmarkModeActive = false;
    }

    /// <summary>しおり行の「＋」：クリックしたそのページに、空っぽの入力行を置いて選択する。保存はまだ。</summary>
    [RelayCommand]
    private void AddBookmark(PdfEditPageViewModel? page)
    {
        // The page must still belong to the current document, because a draft on an unknown page
        // would be dropped at once by RefreshBookmarkRows.
        if (!IsBookmarkModeActive || page == null) return;
        var doc = CurrentDocument;
        if (doc == null || doc.Pages.All(p => p.Id != page.Id)) return;

        // Any row already open for input is committed first, so the new draft is the only editing
        // row.
        CommitEditingBookmark();
        _bookmarkDraft = new PdfEditBookmark { Title = string.Empty, PageId = page.Id, Level = 0 };
        _selectedBookmarkId = _bookmarkDraft.Id;
        RefreshBookmarkRows();
    }

    /// <summary>しおり行をクリック：その見出しのページを開いて読む。</summary>
    public PdfEditPageViewModel? SelectBookmarkRow(PdfBookmarkRowViewModel row)
    {
        // Clicking the row that is being typed into leaves its input open, while clicking any
        // other row commits that input.
        if (!row.IsEditing) CommitEditingBookmark();
        _selectedBookmarkId = row.Id;

        var page = Pages.FirstOrDefault(p => p.Id == row.PageId);
        // In page preview mode the thumbnail selection is left unchanged, but the page is still
        // returned to the caller.
        if (page != null && !IsPagePreviewMode)
            foreach (var candidate in Pages)
                candidate.IsSelected = ReferenceEquals(candidate, page);

        RefreshBookmarkRows();
        return page;
    }

    public void BeginBookmarkEdit(PdfBookmarkRowViewModel row)
    {
        // Drafts are already editing and cannot be reopened; the second check stops a repeat click
        // from committing the row's own edit.
        if (row.IsDraft || row.IsEditing) return;
        CommitEditingBookmark();
        _editingBookmarkId = row.Id;
        _selectedBookmarkId = row.Id;
        RefreshBookmarkRows();
    }

    /// <summary>入力行の確定：空なら行そのものを消す／既存なら名前を変える。</summary>
    public void CommitBookmarkEdit(PdfBookmarkRowViewModel row)
    {
        // Rows that are not open for input are ignored, so a repeated commit (for example focus
        // loss after Enter) does nothing.
        if (!row.IsEditing) return;
        var text = row.EditText ?? string.Empty;

        if (row.IsDraft)
        {
            var draft = _bookmarkDraft;
            // The draft field is cleared before the document change, so a refresh triggered by
            // that change no longer shows the draft row.
            if (draft == null || draft.Id != row.Id) return;
            _bookmarkDraft = null;
            // 何も書かないまま外れたら行ごと消す（空の見出しは残さない）。
            if (string.IsNullOrWhiteSpace(text))
            {
                _selectedBookmarkId = null;
                RefreshBookmarkRows();
                return;
            }
            Guid? added = null;
            // The service reports the new bookmark's id through the out parameter, and that id
            // becomes the selection.
            ApplyDocumentChange(d => PdfEditBookmarkService.Add(d, draft.PageId, text, out added));
            _selectedBookmarkId = added;
            RefreshBookmarkRows();
            return;
        }

        // Only the row recorded as being edited can be renamed.
        if (_editingBookmarkId != row.Id) return;
        _editingBookmarkId = null;
        var existing = CurrentDocument?.Bookmarks.FirstOrDefault(b => b.Id == row.Id);
        // A blank entry or a title equal to the trimmed text keeps the old name and only closes
        // the input row.
        if (existing == null || string.IsNullOrWhiteSpace(text) || existing.Title == text.Trim())
        {
            RefreshBookmarkRows();
            return;
        }
        ApplyDocumentChange(d => PdfEditBookmarkService.Rename(d, row.Id, text));
    }

    public void CancelBookmarkEdit(PdfBookmarkRowViewModel row)
    {
        if (!row.IsEditing) return;
        // Cancelling a draft discards it together with its selection, whereas cancelling a rename
        // only closes the input and keeps the row selected.
        if (row.IsDraft && _bookmarkDraft?.Id == row.Id)
            { _bookmarkDraft = null; _selectedBookmarkId = null; }
        else if (_editingBookmarkId == row.Id)
            _editingBookmarkId = null;
        RefreshBookmarkRows();
    }

    private void CommitEditingBookmark()
    {
        // Commits at most the first editing row found; the other commands keep only one open at a
        // time.
        var editing = BookmarkRows.FirstOrDefault(r => r.IsEditing);
        if (editing != null) CommitBookmarkEdit(editing);
    }

    [RelayCommand]
    private void IndentBookmark(PdfBookmarkRowViewModel row)
        => ChangeBookmark(row, PdfEditBookmarkService.Indent);

    [RelayCommand]
    private void OutdentBookmark(PdfBookmarkRowViewModel row)
        => ChangeBookmark(row, PdfEditBookmarkService.Outdent);

    [RelayCommand]
    private void DeleteBookmark(PdfBookmarkRowViewModel? row)
    {
        var target = row ?? SelectedBookmarkRow;
        // A draft has no saved bookmark to remove, so it is skipped. The selection is cleared
        // first because the removed id will no longer exist.
        if (target == null || target.IsDraft) return;
        _selectedBookmarkId = null;
        ChangeBookmark(target, PdfEditBookmarkService.Remove);
    }

    private PdfBookmarkRowViewModel? SelectedBookmarkRow =>
        BookmarkRows.FirstOrDefault(r => _selectedBookmarkId is { } id && r.Id == id);

    private void ChangeBookmark(PdfBookmarkRowViewModel? row,
        Func<PdfEditDocument, Guid, PdfEditDocument> change)
    {
        var target = row ?? SelectedBookmarkRow;
        if (target == null || target.IsDraft || CurrentDocument == null) return;
        // The change is first tried on the current document, and a returned identical instance
        // means the service found nothing to do. ApplyDocumentChange is then skipped, so a no-op
        // indent or outdent is never applied.
        if (ReferenceEquals(change(CurrentDocument, target.Id), CurrentDocument))
            return;
        ApplyDocumentChange(document => change(document, target.Id));
    }

    private void RefreshBookmarkRows()
    {
        // Outside bookmark mode the document is treated as empty, so the rows are emptied and the
        // draft, editing id and selection are all dropped by the checks below.
        var doc = IsBookmarkModeActive ? CurrentDocument : null;
        var bookmarks = doc?.Bookmarks ?? Array.Empty<PdfEditBookmark>();
        var pages = doc?.Pages ?? Array.Empty<PdfEditPage>();

        var pageNumbers = new Dictionary<Guid, int>();
        // Page numbers are 1-based display positions, and TryAdd keeps the first position if an id
        // appeared twice.
        for (int i = 0; i < pages.Count; i++) pageNumbers.TryAdd(pages[i].Id, i + 1);

        // 下書きの行のページが消えたら下書きごと捨てる。
        if (_bookmarkDraft is { } draft && !pageNumbers.ContainsKey(draft.PageId))
            _bookmarkDraft = null;

        // モードを抜けた／文書が変わった／その見出しが消えたら、開いていた入力行は閉じる。
        if (_editingBookmarkId is { } editingId &&
            bookmarks.All(b => b.Id != editingId))
            _editingBookmarkId = null;

        // A selection survives only if it names an existing bookmark or the current draft.
        if (_selectedBookmarkId is { } selectedId &&
            bookmarks.All(b => b.Id != selectedId) &&
            _bookmarkDraft?.Id != selectedId)
            _selectedBookmarkId = null;

        var viewModels = bookmarks.Select(b => (b, false)).ToList();
        if (_bookmarkDraft is { } draft2)
        {
            // The draft goes after the last row whose page is not later than its own. With
            // bookmarks on pages 1, 3 and 5 and a draft on page 3, the last match is index 1, so
            // the draft is inserted at 2. If no row matches, -1 + 1 puts it first.
            var insertAt = viewModels.FindLastIndex(x => pageNumbers[x.b.PageId] <= pageNumbers[draft2.PageId]) + 1;
            viewModels.Insert(insertAt, (draft2, true));
        }

        // 表示順を保ったまま行を使い回し、古い行だけを外す。
        var existing = BookmarkRows.ToDictionary(r => r.Id);
        var next = new List<PdfBookmarkRowViewModel>(viewModels.Count);
        foreach (var (bookmark, isNew) in viewModels)
        {
            // Rows are matched by bookmark id, so a row keeps its object and any typed text across
            // refreshes.
            var vm = existing.TryGetValue(bookmark.Id, out var found)
                ? found
                : new PdfBookmarkRowViewModel(bookmark.Id, isNew);

            // 入力行を開いた時だけ、見出しの文面を入力欄に入れる。
            // （編集中の行は EditText に手を入れない —— 入力途中の文字列は壊さない）
            var isEditingRow = isNew || _editingBookmarkId == bookmark.Id;
            // EditText is loaded only when a row turns into an input row; a row that is already
            // editing keeps what the user has typed.
            if (isEditingRow && !vm.IsEditing) vm.EditText = bookmark.Title;
            vm.PageId = bookmark.PageId;
            vm.Title = bookmark.Title;
            vm.Level = bookmark.Level;
            vm.PageNumber = pageNumbers[bookmark.PageId];
            vm.IsEditing = isEditingRow;
            vm.IsSelected = _selectedBookmarkId == bookmark.Id;
            // できない操作のボタンは並べない（押しても何も起きない文字ボタンを残さない）。
            vm.CanIndent = !isNew && PdfEditBookmarkService.CanIndent(bookmarks, bookmark.Id);
            vm.CanOutdent = !isNew && PdfEditBookmarkService.CanOutdent(bookmarks, bookmark.Id);
            next.Add(vm);
        }

        // The collection is rebuilt only when the order or set of ids changes; otherwise the
        // reused rows were already updated in place.
        if (!BookmarkRows.Select(r => r.Id).SequenceEqual(next.Select(r => r.Id)))
        {
            BookmarkRows.Clear();
            foreach (var row in next) BookmarkRows.Add(row);
        }

        // The count and footer texts depend on the document and mode, so they are raised after
        // every refresh.
        OnPropertyChanged(nameof(HasBookmarkRows));
        OnPropertyChanged(nameof(BookmarkFooterText));
        OnPropertyChanged(nameof(BookmarkCountText));
        OnPropertyChanged(nameof(BookmarkPanelCountText));
        UpdateReadingBookmark();
    }

    /// <summary>クリップモード中か（切り抜き／パッチが UI から押せる条件）。</summary>
    public bool IsClipModeActive => IsEditingPage && OpenFeatureKey == ClipFeatureKey;

    /// <summary>クリップの素材切り出しを差し替える（テスト用の注入点）。</summary>
    internal Func<PdfEditPage, PdfRedactionGeometry.NormalizedRect, int,
        Task<PdfClip>>? ClipCaptureOverride { get; set; }

    public bool HasClipClipboard => _clipClipboard != null;

    public string ClipClipboardLabel
        => _clipClipboard is { } cb ? $"コピー中（{cb.SourcePageNumber}ページ目）" : string.Empty;

    /// <summary>サムネイルの高さ：幅 40pt の縮小図に合わせる（細長い切り抜きで横に広がりすぎない）。</summary>
    public double ClipClipboardThumbnailHeight
        => _clipClipboard is { Clip.WidthPt: > 0 } cb
            ? Math.Clamp(40d * cb.Clip.HeightPt / cb.Clip.WidthPt, 12d, 48d)
            : 30d;

    /// <summary>表示専用 Canvas の枠選択が確定した時：選択を更新し、見出しを書く。</summary>
    public void SetClipRectFromDisplay(PdfRedactionGeometry.NormalizedRect displayRect)
    {
        // The displayed rectangle is clamped to the visible paper, and a result smaller than the
        // minimum in either direction clears the selection instead.
        if (!IsClipModeActive || EditingPage is not { } page) return;
        var rect = ClampToVisiblePaper(displayRect);
        if (rect.Width < PdfRedactionGeometry.MinimumSize || rect.Height < PdfRedactionGeometry.MinimumSize) { ClearClipSelection(); return; }
        SetClipSelection(new ClipSelectionState(page.Id, null, EditingDisplayRotation, rect));
        // The preview image is loaded without awaiting, so the selection is shown at once.
        _ = ShowRegionClipImageAsync(_clipSelection!);
    }

    /// <summary>表示専用 Canvas のクリック（差し込み画像上）でその差し込みを選ぶ。</summary>
    public void SelectClipPatch(Guid? patchId)
    {
        // A click that does not hit a known patch on the editing page clears the selection.
        if (IsClipModeActive && patchId is { } id
            && EditingPage is { } page
            && EditingOverlay.Patches.FirstOrDefault(p => p.Id == id) is { } patch)
            SetClipSelection(new ClipSelectionState(page.Id, id, EditingDisplayRotation, patch.Rect));
        else
            ClearClipSelection();
    }

    /// <summary>
    /// 表示専用 Canvas で選択をドラッグした量（ページに対する割合）だけ動かす。
    /// 差し込みはその位置を変え、囲った範囲は元の所を白で塗ってから切り抜きを移した先へ貼る。
    /// </summary>
    public async Task MoveClipByDisplayAsync(double deltaX, double deltaY)
    {
        // The selection must belong to the page currently being edited.
        if (!IsClipModeActive || _clipSelection is not { } selection
            || EditingPage is not { } page || page.Id != selection.PageId) return;
        var origin = selection.DisplayRect;
        // The moved rectangle keeps its size and stays on the page.
        var moved = origin with
        {
            X = Math.Clamp(origin.X + deltaX, 0, Math.Max(0, 1 - origin.Width)),
            Y = Math.Clamp(origin.Y + deltaY, 0, Math.Max(0, 1 - origin.Height)),
        };
        // A drag that is fully absorbed by clamping changes nothing.
        if (moved == origin) return;

        if (selection.PatchId is { } patchId)
        {
            // Patches are stored on the source page, so the new corner is turned back from the
            // display rotation.
            var source = PdfRedactionGeometry.FromDisplay(moved, selection.Rotation);
            ApplyDocumentPagesChange(pages => PdfEditDocumentService.MovePatch(pages, page.Id, patchId, source.X, source.Y));
            RevalidateClipSelection();
            return;
        }

        // ConfigureAwait(true) resumes on the calling context, so the view-model state below is
        // read and set there.
        var clip = await GetRegionClipAsync(selection).ConfigureAwait(true);
        // The selection may have been replaced while the clip was cut out; the move is then
        // dropped.
        if (!ReferenceEquals(_clipSelection, selection) || EditingPage is not { } current || current.Id != page.Id)
            return;
        if (clip == null)
        {
            ShowProblemStatus("この範囲は動かせませんでした（小さすぎるか、元のファイルを読めません）");
            return;
        }
        // The cut-out image is placed at the moved rectangle, while the original area is given in
        // source-page coordinates for MoveClip.
        var patch = PdfClipService.ToPatch(clip, moved, selection.Rotation);
        var sourceRect = PdfRedactionGeometry.FromDisplay(origin, selection.Rotation);
        ApplyDocumentPagesChange(pages => PdfEditDocumentService.MoveClip(pages, page.Id, sourceRect, patch));
        // The moved clip is now a patch, and stays selected so it can be moved again.
        SetClipSelection(new ClipSelectionState(page.Id, patch.Id, selection.Rotation, moved));
        RevalidateClipSelection();
    }

    private bool CanCopyClip() => IsClipModeActive && _clipSelection != null;

    [RelayCommand(CanExecute = nameof(CanCopyClip))]
    private async Task CopyClipAsync()
    {
        if (_clipSelection is not { } selection
            || EditingPage is not { } page || page.Id != selection.PageId
            || SelectedDocument is not { } tab) return;

        PdfClip? clip;
        // A selected patch is turned back into a clip from its stored data; a region is cut out of
        // the page instead.
        if (selection.PatchId is { } patchId)
        {
            var patch = page.Data.Patches.FirstOrDefault(p => p.Id == patchId);
            clip = patch != null ? PdfClipService.FromPatch(patch, page.Data, selection.Rotation) : null;
        }
        else
        {
            clip = await GetRegionClipAsync(selection).ConfigureAwait(true);
        }

        // DisplaySize yields a width and height pair, and its absence means the page size is
        // unknown, so the copy fails.
        if (clip == null || PdfClipService.DisplaySize(page.Data, selection.Rotation) is not (var w, var h))
        {
            ShowProblemStatus("この範囲はコピーできませんでした（小さすぎるか、元のファイルを読めません）");
            return;
        }

        // The position is kept in display points: a selection at X 0.25 on a page 600 wide stores
        // a left edge of 150.
        _clipClipboard = new ClipClipboard(
            tab.Id, clip, page.Id, page.DisplayIndex,
            selection.DisplayRect.X * w, selection.DisplayRect.Y * h);
        ClipClipboardThumbnail = TryCreateBitmap(clip.Png);
        NotifyClipClipboardChanged();
        StatusMessage = "コピーしました（Ctrl＋Vで、この文書のどのページにも貼れます）";
    }

    private bool CanPasteClip()
        => IsClipModeActive && EditingPage != null
           && _clipClipboard is { } cb && SelectedDocument?.Id == cb.DocumentId;

    [RelayCommand(CanExecute = nameof(CanPasteClip))]
    private void PasteClip()
    {
        // The condition is checked again because the method can be reached without the command's
        // CanExecute.
        if (!CanPasteClip() || _clipClipboard is not { } cb || EditingPage is not { } page) return;
        var rotation = EditingDisplayRotation;
        if (PdfClipService.DisplaySize(page.Data, rotation) is not (var dw, var dh))
        { ShowProblemStatus("このページには貼れませんでした（元のファイルを読めません）"); return; }

        // 同じページに貼る時は、少しずらして「もう1枚貼った」ことが見えるようにする。
        var left = cb.LeftPt;
        var top = cb.TopPt;
        // 実寸で置く。
        var rect = PdfClipService.PlaceActualSize(cb.Clip, left, top, dw, dh);
        var existing = EditingOverlay.Patches.Select(p => p.Rect).ToList();
        bool SamePlace(PdfRedactionGeometry.NormalizedRect r) => existing.Any(e =>
            Math.Abs(e.X - r.X) < 0.03 && Math.Abs(e.Y - r.Y) < 0.03
            && Math.Abs(e.Width - r.Width) < 0.03 && Math.Abs(e.Height - r.Height) < 0.03);
        var samePage = page.Id == cb.SourcePageId;
        // On the source page the paste is always shifted at least once. After that it keeps
        // shifting while it lands within 0.03 of an existing patch in position and size, with at
        // most 20 shifts.
        for (var i = 0; i < 20 && ((samePage && i == 0) || SamePlace(rect)); i++)
        {
            left += SamePagePasteOffsetPt; top += SamePagePasteOffsetPt;
            rect = PdfClipService.PlaceActualSize(cb.Clip, left, top, dw, dh);
        }

        // The patch is created from the display rectangle under the current rotation, and the
        // selection then points at the new patch.
        var patch = PdfClipService.ToPatch(cb.Clip, rect, rotation);
        ApplyDocumentPagesChange(
            pages => PdfEditDocumentService.AddPatch(pages, page.Id, patch));
        SetClipSelection(new ClipSelectionState(page.Id, patch.Id, rotation, rect));
        RevalidateClipSelection();
        StatusMessage = "貼り付けました（ドラッグで動かせます・Deleteで消せます）";
    }

    private bool CanDeleteClip() => IsClipModeActive
        && _clipSelection is { PatchId: not null };

    [RelayCommand(CanExecute = nameof(CanDeleteClip))]
    private void DeleteClip()
    {
        if (_clipSelection is not { PatchId: { } patchId } selection) return;
        var pageId = selection.PageId;
        // The selection is cleared before removal so nothing refers to the deleted patch.
        ClearClipSelection();
        ApplyDocumentPagesChange(pages => PdfEditDocumentService.RemovePatch(pages, pageId, patchId));
    }

    /// <summary>選択を設定する（見出しはここからだけ書く）。</summary>
    private void SetClipSelection(ClipSelectionState selection)
    {
        // The preview image is kept only when an old and a new region selection share the same
        // page and rectangle; any patch selection or any change of area resets it.
        var changedTarget = _clipSelection == null
            || _clipSelection.PatchId.HasValue
            || selection.PatchId.HasValue
            || _clipSelection.DisplayRect != selection.DisplayRect
            || _clipSelection.PageId != selection.PageId;
        _clipSelection = selection;
        ClipRect = selection.DisplayRect;
        ClipPatchId = selection.PatchId;
        // Dropping the image makes the preview show nothing until a new one is supplied.
        if (changedTarget)
            ClipImage = null;
        NotifyClipCommandsChanged();
    }

    /// <summary>選択を外す。プレビューの見出しも同時に消す。</summary>
    private void ClearClipSelection()
    {
        _clipSelection = null;
        ClipRect = null;
        ClipPatchId = null;
        ClipImage = null;
        NotifyClipCommandsChanged();
    }

    /// <summary>
    /// 選択中の差し込みの矩形を現在の表示と突き合わせる。
    /// 見つからなければ解除し、矩形が変わっていれば追従する（元ファイルの再読み込みはしない）。
    /// </summary>
    private void RevalidateClipSelection()
    {
        if (_clipSelection is not { } selection) return;
        // A different page or rotation makes the stored display rectangle meaningless, so the
        // selection is dropped.
        if (EditingPage is not { } page || page.Id != selection.PageId
            || EditingDisplayRotation != selection.Rotation)
        { ClearClipSelection(); return; }
        // Region selections have no overlay entry to check, so they stay as they are.
        if (selection.PatchId is not { } patchId) return;
        if (EditingOverlay.Patches.FirstOrDefault(p => p.Id == patchId) is not { } patch)
        { ClearClipSelection(); return; }
        // The patch may have been moved or clamped by the document change, so the selection takes
        // over its current rectangle without resetting the preview image.
        if (patch.Rect != selection.DisplayRect)
        {
            _clipSelection = selection with { DisplayRect = patch.Rect };
            ClipRect = patch.Rect;
        }
    }
}
