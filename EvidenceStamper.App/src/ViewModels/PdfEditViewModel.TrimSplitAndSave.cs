/*
 * Trims a drawn region of a page into a new document, merges checked documents, splits one at a
 * gap between pages, rotates or deletes selected pages, and undoes, redoes and saves. Trim, merge
 * and split each take a workspace snapshot, reset history coalescing, record the snapshot in
 * _history, then swap in the new document list with ReplaceWorkspace and refresh the undo/redo
 * flags. Saving runs PdfEditSaveService on a worker thread and turns password and verification
 * failures into SaveOutcome problem lists. Those lists feed StatusMessage and the alert band,
 * while IsBusy stays set until the save finishes.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using EvidenceStamper.Core.Models;
using EvidenceStamper.Core.Services;
using NormalizedRect = EvidenceStamper.Core.Services.PdfRedactionGeometry.NormalizedRect;

namespace EvidenceStamper.App.ViewModels;

/// <summary>
/// 「PDFを編集」画面のうち、トリミング・結合・分割・ページの回転と削除・取り消し／やり直し・保存を受け持つ部分。
/// </summary>
public sealed partial class PdfEditViewModel : ObservableObject
{
    /// <summary>
    /// True only while a page is open for editing and the open feature is trimming; the setter and
    /// the confirm command both check it again before acting.
    /// </summary>
    public bool IsTrimModeActive => IsEditingPage && OpenFeatureKey == PdfEditViewModel.TrimFeatureKey;

    /// <summary>
    /// 描いた枠をトリミングの枠として置く。見えている用紙の外にはみ出た分は切り詰め、小さすぎる枠は置かない。
    /// </summary>
    public void SetTrimRectFromDisplay(PdfRedactionGeometry.NormalizedRect displayRect)
    {
        // Frames drawn outside trim mode are ignored.
        if (!IsTrimModeActive || EditingPage is null) return;
        var clamped = ClampToVisiblePaper(displayRect);
        // A frame that shrinks below the minimum after clamping is dropped without touching
        // TrimRect, so any earlier frame stays in place.
        if (clamped.Width < PdfRedactionGeometry.MinimumSize || clamped.Height < PdfRedactionGeometry.MinimumSize) return;
        // 枠を描いたときの見え方の回転を覚えておく。
        _trimRectRotation = EditingDisplayRotation;
        TrimRect = clamped;
    }

    /// <summary>
    /// 枠をページの中に収め、用紙の設定があれば見えている用紙の範囲にも収める。
    /// </summary>
    private NormalizedRect ClampToVisiblePaper(NormalizedRect displayRect)
    {
        var clamped = PdfRedactionGeometry.ClampToPage(displayRect);
        // Runs only when the preview has a positive width and height, which also keeps the
        // divisions below from dividing by zero.
        if (PaperPreview is { Width: > 0, Height: > 0 } preview)
        {
            // Converts the preview offset and page size into fractions of the preview size; for
            // example, X = -20, Width = 200 and PageWidth = 100 give x = 0.1 and width = 0.5
            // before clamping to the page.
            var paper = PdfRedactionGeometry.ClampToPage(new NormalizedRect(
                -preview.X / preview.Width,
                -preview.Y / preview.Height,
                preview.PageWidth / preview.Width,
                preview.PageHeight / preview.Height));

            // Intersects the frame with the paper rectangle.
            var x = Math.Max(clamped.X, paper.X);
            var y = Math.Max(clamped.Y, paper.Y);
            var right = Math.Min(clamped.X + clamped.Width, paper.X + paper.Width);
            var bottom = Math.Min(clamped.Y + clamped.Height, paper.Y + paper.Height);
            // With no overlap, width or height becomes 0, not negative; for example, frame X 0.6 W
            // 0.3 against paper X 0 W 0.5 gives x 0.6 and right 0.5, so the width is 0 and the
            // caller rejects it as too small.
            clamped = new NormalizedRect(x, y, Math.Max(0, right - x), Math.Max(0, bottom - y));
        }
        return clamped;
    }

    // ---------- 切り出して新しい文書にする ----------

    private bool CanConfirmTrim() => IsTrimModeActive && TrimRect is not null;

    /// <summary>
    /// The button is enabled by trim mode plus a frame; the body also needs the edited page and the
    /// selected document.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanConfirmTrim))]
    private void ConfirmTrim()
    {
        if (!IsTrimModeActive || EditingPage is not { } page || TrimRect is not { } rect
            || SelectedDocument is not { } document)
        {
            return;
        }
        var result = PdfEditWorkspaceService.TrimToNewDocument(_documents, document.Id, page.Id, rect);
        // A null result leaves the workspace and history untouched, because the snapshot below is
        // taken only after a successful trim.
        if (result is null)
        {
            ShowProblemStatus("この範囲は切り出せませんでした（小さすぎるか、元のファイルを読めません）");
            return;
        }
        var previous = SnapshotWorkspace();
        ResetHistoryCoalescing();
        _history.RecordBeforeChange(previous);
        // The original document stays selected, and the cut-out document becomes another entry in
        // the list.
        ReplaceWorkspace(result.Workspace, preferredSelectedId: document.Id);
        UpdateHistoryFlags();
        StatusMessage = "切り出して新しい文書を作りました（一覧に戻るとタブがあります。ファイルにするには［保存］）: "
            + result.Created.DisplayName;
    }

    public Task AddFilesAsync(
        IReadOnlyList<string> paths,
        IReadOnlyList<string>? displayNames = null)
    {
        // Imports without switching to the last added document, unlike OpenFilesToReadAsync.
        return ImportFilesAsync(paths, displayNames, showLastAdded: false);
    }

    /// <summary>
    /// 読むためにファイルを開き、最後に足した文書を見せる。
    /// </summary>
    public Task<bool> OpenFilesToReadAsync(IReadOnlyList<string> paths)
    {
        return ImportFilesAsync(paths, displayNames: null, showLastAdded: true);
    }

    public Action? CommitPendingEdits { get; set; }

    /// <summary>
    /// Enabled as soon as two documents exist; how many are actually checked is tested inside the
    /// command, which then only shows guidance.
    /// </summary>
    private bool CanMergeSelectedDocuments() => Documents.Count >= 2;

    /// <summary>
    /// タブでチェックした複数の文書を1つにつなぎ合わせ、選んだ文書のうち一覧で先頭だった位置に置く。
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanMergeSelectedDocuments))]
    private void MergeSelectedDocuments()
    {
        var selected = Documents.Where(d => d.IsSelectedForMerge).ToList();
        if (selected.Count < 2)
        {
            StatusMessage = "結合する文書をタブのチェックで2つ以上選んでください";
            return;
        }
        var selectedIds = selected.Select(t => t.Id).ToHashSet();
        // Keeps the tab order of the checked documents and maps each one to its data document by
        // Id; the merged page order follows this list.
        var orderedSourceDocuments = selected.Select(t => _documents.First(d => d.Id == t.Id)).ToList();
        var previousForUndo = SnapshotWorkspace();
        ResetHistoryCoalescing();
        _history.RecordBeforeChange(previousForUndo);

        var merged = PdfEditWorkspaceService.MergeDocuments(orderedSourceDocuments);
        // 選んだ文書のうち一覧で先頭だった位置に差し込む。
        var insertIndex = _documents.FindIndex(d => d.Id == orderedSourceDocuments[0].Id);
        var remaining = _documents.Where(d => !selectedIds.Contains(d.Id)).ToList();
        // Keeps the index within the remaining list; a FindIndex result of -1 becomes 0.
        insertIndex = Math.Clamp(insertIndex, 0, remaining.Count);
        remaining.Insert(insertIndex, merged);

        ReplaceWorkspace(remaining, preferredSelectedId: merged.Id);
        UpdateHistoryFlags();
        StatusMessage = $"{selected.Count}つの文書を1つに結合しました: {merged.DisplayName}";
    }

    private List<Guid> SelectedIds() =>
        Pages.Where(p => p.IsSelected).Select(p => p.Id).ToList();

    [RelayCommand]
    private void ToggleSelectAll()
    {
        if (Pages.Count == 0) return;
        // If any page is unselected, every page gets selected; if all are already selected, all
        // are cleared.
        var selectAll = Pages.Any(p => !p.IsSelected);
        foreach (var page in Pages)
        {
            page.IsSelected = selectAll;
        }
    }

    [RelayCommand]
    private void RotateClockwise() => RotateSelected(90);

    [RelayCommand]
    private void RotateCounterClockwise() => RotateSelected(-90);

    /// <summary>
    /// The delta is +90 for clockwise and -90 for counter-clockwise; nothing changes when no page
    /// is selected.
    /// </summary>
    private void RotateSelected(int deltaDegrees)
    {
        var ids = SelectedIds();
        if (ids.Count == 0)
        {
            StatusMessage = "回転するページを選んでください（ページをクリックすると選べます）";
            return;
        }
        ApplyDocumentPagesChange(
            pages => PdfEditDocumentService.Rotate(pages, ids, deltaDegrees));
    }

    [RelayCommand]
    private void DeleteSelected()
    {
        var ids = SelectedIds();
        if (ids.Count == 0)
        {
            StatusMessage = "削除するページを選んでください（ページをクリックすると選べます）";
            return;
        }
        ApplyDocumentPagesChange(pages => PdfEditDocumentService.Remove(pages, ids));
    }

    // ---------- 切り分けモード ----------

    /// <summary>
    /// 分割モードで、ポインターがページの左右どちら側にあるかから切る位置（ページとページの間）を決め、
    /// 変わったときだけ印を出し直す。
    /// </summary>
    public void SetSplitHover(PdfEditPageViewModel? page, bool rightHalf)
    {
        // The location is a gap index, where gap k lies between pages k-1 and k.
        int? location = null;
        if (IsSplitModeActive && page is not null)
        {
            int index = Pages.IndexOf(page);
            if (index >= 0)
            {
                // 先頭の前と末尾の後ろは切る位置にしない。
                int candidate = rightHalf ? index + 1 : index;
                // For example, with 3 pages, the left half of page 0 gives 0 and the right half of
                // page 2 gives 3, and both become null.
                if (candidate > 0 && candidate < Pages.Count) location = candidate;
            }
        }
        // The side is compared too, because the right half of page 0 and the left half of page 1
        // give the same gap 1 but put the marker on different pages.
        if (location == _splitHoverIndex && rightHalf == _splitHoverOnRightEdge) return;
        _splitHoverIndex = location;
        _splitHoverOnRightEdge = rightHalf;
        UpdateSplitMarkers();
    }

    /// <summary>
    /// Passing no page makes the location null, so every marker is cleared.
    /// </summary>
    public void ClearSplitHover() => SetSplitHover(null, false);

    /// <summary>
    /// 切る位置の印を、ポインターの下のページの左右どちらかの端にだけ出す（分割モード以外では消す）。
    /// </summary>
    private void UpdateSplitMarkers()
    {
        foreach (var tab in Documents)
        {
            // Only the selected document can show a marker; every page in the other tabs gets both
            // flags cleared, which erases old markers.
            var current = ReferenceEquals(tab, SelectedDocument);
            for (var i = 0; i < tab.Pages.Count; i++)
            {
                // A cut on the right half of page i lies before page i + 1, so the hovered page is
                // the one before the cut when the pointer is on a right edge.
                var hovered = current && IsSplitModeActive && _splitHoverIndex is { } location
                    && i == (_splitHoverOnRightEdge ? location - 1 : location);
                tab.Pages[i].ShowSplitMarkerRight = hovered && _splitHoverOnRightEdge;
                tab.Pages[i].ShowSplitMarkerLeft = hovered && !_splitHoverOnRightEdge;
            }
        }
    }

    [RelayCommand]
    private void ToggleSplitMode()
    {
        // Acts as a toggle: the second press only leaves the mode.
        if (IsSplitModeActive)
        {
            IsSplitModeActive = false;
            return;
        }
        // With fewer than two pages no gap between pages exists.
        if (Pages.Count < 2)
        {
            StatusMessage = "ページが2枚以上ないと分割できません";
            return;
        }
        IsSplitModeActive = true;
        ShowModeHint("ハサミで分けたい位置をクリック（Escで終了）");
    }

    [RelayCommand]
    private void ExitSplitMode() => IsSplitModeActive = false;

    [RelayCommand]
    private void SplitAtHover()
    {
        if (!IsSplitModeActive) return;
        // ページとページの間が選ばれていないときは案内だけ出す。
        if (_splitHoverIndex is not { } location || location <= 0 || location >= Pages.Count)
        {
            StatusMessage = "ページとページの間に線が出たところでクリックしてください";
            return;
        }
        // Pages[location] is the page just after the gap, which is the page SplitBeforePage
        // expects.
        SplitBeforePage(Pages[location]);
    }

    /// <summary>指定した位置で2つの文書に分ける。前半はもとの文書、後半は新しいタブとして残る。</summary>
    [RelayCommand]
    private void SplitBeforePage(PdfEditPageViewModel? page)
    {
        if (!IsSplitModeActive || page is null || SelectedDocument is not { } selectedDocument) return;
        int index = selectedDocument.Pages.IndexOf(page);
        // Index 0 leaves nothing for the first half, and -1 means the page is not in the selected
        // document; both return without recording history.
        if (index <= 0) return; // 1ページ目の手前では分けられない。

        var targetId = selectedDocument.Id;
        var document = _documents.First(d => d.Id == targetId);
        var previousForUndo = SnapshotWorkspace();
        ResetHistoryCoalescing();
        _history.RecordBeforeChange(previousForUndo);
        // Passes every current display name along with the split index.
        var (beforeDoc, afterDoc) = PdfEditWorkspaceService.SplitDocument(
            document, index, _documents.Select(d => d.DisplayName).ToList());
        var replaced = _documents.Select(d => d.Id == targetId ? beforeDoc : d).ToList();
        // The second half goes directly after the first half, so the original position in the list
        // is kept.
        replaced.Insert(replaced.FindIndex(d => d.Id == targetId) + 1, afterDoc);
        // Split mode is turned off before the workspace is replaced, so the new pages start with
        // no markers.
        IsSplitModeActive = false;
        ReplaceWorkspace(replaced, preferredSelectedId: targetId);
        UpdateHistoryFlags();
        StatusMessage = "2つの文書に分割しました（後ろの分は新しいタブ）: " + afterDoc.DisplayName;
    }

    [RelayCommand]
    private void Undo()
    {
        ResetHistoryCoalescing();
        // The current snapshot is handed over so history can keep it for redo; a null result means
        // there is nothing to undo, and the workspace is left as is.
        var restored = _history.Undo(SnapshotWorkspace());
        if (restored is null) return;
        ReplaceWorkspace(restored);
        UpdateHistoryFlags();
    }

    [RelayCommand]
    private void Redo()
    {
        ResetHistoryCoalescing();
        var restored = _history.Redo(SnapshotWorkspace());
        if (restored is null) return;
        ReplaceWorkspace(restored);
        UpdateHistoryFlags();
    }

    [RelayCommand]
    private void DismissAlert() => AlertMessage = null;

    private void ShowAlert(IReadOnlyList<string> parts, bool isWarning)
    {
        IsAlertWarning = isWarning;
        // Parts are separated by blank lines, and an empty list clears the alert.
        AlertMessage = parts.Count == 0 ? null : string.Join("\n\n", parts);
    }

    /// <summary>
    /// 1つの文書を保存する。パスワードが整っていないときや検証で問題が見つかったときは、ファイルを作らず
    /// 問題の一覧を返す。
    /// </summary>
    private async Task<SaveOutcome> SaveDocumentAsync(PdfEditDocument document, string outputPath, bool applyPassword)
    {
        string? password = null;
        if (applyPassword)
        {
            // A password problem returns before any file is written and sets PasswordNotReady, so
            // callers can choose the password message over the verification one.
            password = ResolveSavePassword(document, out var passwordProblem);
            if (passwordProblem is not null)
            {
                return new SaveOutcome(document, null, ["パスワード：" + passwordProblem]) { PasswordNotReady = true };
            }
        }

        try
        {
            // Task.Run keeps the save off the calling thread, and ConfigureAwait(true) resumes on
            // the captured context, where callers update bound properties; the save cannot be
            // cancelled.
            var result = await Task.Run(() => PdfEditSaveService.SaveAsync(
                    document, outputPath, _pdfRenderer, _outsideContentInspector, password, CancellationToken.None))
                .ConfigureAwait(true);
            return new SaveOutcome(document, outputPath, [])
            {
                OutsideRemovedPages = result.OutsideRemovedPageNumbers,
                Locked = password is not null,
            };
        }
        catch (PdfRedactionVerificationException ex)
        {
            return new SaveOutcome(document, null, ex.Problems.Select(p => "黒塗り・白塗りの検証：" + p).ToList());
        }
        catch (PdfEditSaveVerificationException ex)
        {
            return new SaveOutcome(document, null, ex.Problems.Select(p => "出力の検証：" + p).ToList());
        }
        catch (Exception ex)
        {
            return new SaveOutcome(document, null, [ex.Message]);
        }
    }

    private static string DescribeFailures(string heading, IEnumerable<SaveOutcome> failed)
    {
        // Produces the heading, then one line per failure in the form "・stem：problem ／ problem".
        return heading + "\n" + string.Join("\n", failed.Select(f =>
            "・" + PdfEditOutputNaming.ToFileStem(f.Document.DisplayName) + "：" + string.Join(" ／ ", f.Problems)));
    }

    private static string VerifiedNote(IEnumerable<PdfEditDocument> documents)
    {
        var pages = documents.SelectMany(d => d.Pages).ToList();
        // The redaction note takes priority over the raster note, so at most one note is added.
        if (pages.Any(p => p.HasRedactions)) return "（黒塗り・白塗りの検証OK）";
        if (pages.Any(p => p.HasRasterEdits)) return "（画像にしたページの検証OK）";
        return "";
    }

    private PdfEditDocument? SelectedDocumentData
    {
        get
        {
            var tab = SelectedDocument;
            if (tab is null) return null;
            // Returns null when there is no selected tab or when no data document has its Id.
            return _documents.FirstOrDefault(d => d.Id == tab.Id);
        }
    }

    public string SuggestedSaveFileName =>
        PdfEditOutputNaming.ToFileStem(SelectedDocumentName) + ".pdf";

    public async Task SaveAsync(string outputPath)
    {
        var document = SelectedDocumentData;
        // Covers both a missing document and one with no pages.
        if (document?.Pages is not { Count: > 0 })
        {
            StatusMessage = "保存できるページがありません";
            return;
        }

        IsBusy = true;
        // A previous alert is cleared so it cannot outlive this save.
        AlertMessage = null;
        try
        {
            var outcome = await SaveDocumentAsync(document, outputPath, applyPassword: true).ConfigureAwait(true);
            if (!outcome.Succeeded)
            {
                if (outcome.PasswordNotReady)
                {
                    ShowAlert(
                        [DescribeFailures(
                            "パスワードの入力が済んでいないため、保存していません（ファイルは作っていません）。右の「パスワード」で入れ直してください。",
                            [outcome])],
                        isWarning: false);
                    ShowProblemStatus("保存していません（パスワードが確認用と一致しない・空）");
                    return;
                }
                ShowAlert(
                    [DescribeFailures(
                        "出力の検証で問題が見つかったため、保存を中止しました（ファイルは作っていません）。",
                        [outcome])],
                    isWarning: false);
                ShowProblemStatus("保存を中止しました（出力の検証で問題あり）");
                return;
            }

            // The status adds the verification note and, when a password was applied, a locked
            // note before the path.
            StatusMessage = $"保存しました{VerifiedNote([document])}{(outcome.Locked ? "（パスワード付き）" : "")}: {outputPath}";
            var alerts = OutsideRemovedAlerts([outcome], withNames: false)
                .Concat(OversizeAlerts([outcome]))
                .ToArray();
            ShowAlert(alerts, isWarning: true);
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// すべての文書を、選んだフォルダへ文書ごとの名前で保存する。問題のあった文書はファイルを作らず、
    /// 帯にまとめて知らせる。
    /// </summary>
    public async Task SaveAllAsync(string folder)
    {
        // Documents without pages are skipped and get no file and no failure entry.
        var documents = _documents.Where(d => d.Pages.Count > 0).ToList();
        if (documents.Count == 0)
        {
            StatusMessage = "保存できるページがありません";
            return;
        }

        IsBusy = true;
        AlertMessage = null;
        try
        {
            var outcomes = new List<SaveOutcome>();
            // Names are compared ignoring case; "Report", "report" and "REPORT" become "Report",
            // "report (2)" and "REPORT (3)", since Add fails for a name already taken.
            var usedNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var document in documents)
            {
                // Documents whose names give the same file name are numbered, so none overwrites
                // another.
                var stem = PdfEditOutputNaming.ToFileStem(document.DisplayName);
                var name = stem;
                for (var n = 2; !usedNames.Add(name); n++)
                {
                    name = $"{stem} ({n})";
                }
                // Documents are saved one after another, and each saved document's outcome comes
                // back even if another fails.
                outcomes.Add(await SaveDocumentAsync(document, Path.Combine(folder, name + ".pdf"), applyPassword: true)
                    .ConfigureAwait(true));
            }

            var saved = outcomes.Where(o => o.Succeeded).ToList();
            var failed = outcomes.Where(o => !o.Succeeded).ToList();
            var alerts = new List<string>();
            if (failed.Count > 0)
            {
                alerts.Add(DescribeFailures(
                    $"次の{failed.Count}件は、パスワードの入力が済んでいないか出力の検証で問題が見つかったため、保存していません（ファイルは作っていません）。",
                    failed));
            }
            alerts.AddRange(OutsideRemovedAlerts(saved, withNames: true));
            alerts.AddRange(OversizeAlerts(saved));
            if (saved.Count == 0)
            {
                ShowProblemStatus("保存を中止しました（パスワードの入力または出力の検証で問題あり）");
            }
            else if (failed.Count > 0)
            {
                ShowProblemStatus($"{saved.Count}件を保存しました（{failed.Count}件は保存していません）: {folder}");
            }
            else
            {
                StatusMessage = $"{saved.Count}件を保存しました{VerifiedNote(saved.Select(o => o.Document))}: {folder}";
            }
            // The alert uses warning style only when nothing failed; failures use the other style.
            ShowAlert(alerts, isWarning: failed.Count == 0);
        }
        finally
        {
            IsBusy = false;
        }
    }

    private List<string> OversizeAlerts(IReadOnlyCollection<SaveOutcome> saved)
    {
        // Only saved outcomes reach this method, so each Path is set; the paths of documents with
        // compression enabled are handed to OversizeWarning as a lookup.
        var compressedPaths = saved
            .Where(o => o.Document.Compression.Enabled)
            .Select(o => o.Path)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        var notice = PdfEditOutputNaming.OversizeWarning(
            saved.Select(o => o.Path),
            path => compressedPaths.Contains(path),
            SizeLimitBytes);
        return notice is null ? [] : [notice];
    }

    /// <summary>
    /// 見える範囲の外から内容を取り除いたページの知らせを、1つの文にまとめる。
    /// </summary>
    /// <param name="withNames">複数を保存したとき、何の件かがわかる名前を先頭に付ける。</param>
    private static List<string> OutsideRemovedAlerts(IReadOnlyList<SaveOutcome> saved, bool withNames)
    {
        // Outcomes with nothing to describe drop out, and the rest are joined into a single alert,
        // which is an empty list when none remain.
        var lines = saved
            .Select(o =>
            {
                var described = PdfOutsideVisibleArea.DescribeRemovedPages(o.OutsideRemovedPages);
                return described is null
                    ? (string?)null
                    : withNames ? $"{PdfEditOutputNaming.ToFileStem(o.Document.DisplayName)}：{described}" : described;
            })
            .Where(text => text is not null)
            .ToArray();
        return lines.Length == 0 ? [] : [string.Join("\n", lines)];
    }

    public Func<IReadOnlyList<string>, Task>? SendToEvidenceRequested { get; set; }
}
