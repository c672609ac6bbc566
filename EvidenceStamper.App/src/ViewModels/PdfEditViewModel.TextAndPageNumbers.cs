/*
 * Handles the page-editing panels for text annotations, marker clearing, black-and-white output,
 * page numbering and spread splitting. Each edit copies the ids it needs into locals and passes a
 * lambda to ApplyDocumentPagesChange or ApplyDocumentChange, which hand the lambda the page list
 * or document to transform through PdfEditDocumentService or PdfEditWorkspaceService. Panel state
 * (TextFontSize, TextColor, SelectedTextId, SpreadCutPosition, _lastPageNumberSettings) is set
 * first, then copied onto the selected text or the current document where one exists. The Notify
 * helpers re-raise change events for the derived properties each panel binds to.
 */
using System.Globalization;
using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using EvidenceStamper.Core.Models;
using EvidenceStamper.Core.Services;
using PdfEditPreviewLayout = EvidenceStamper.Core.Services.PdfEditPreviewLayout;

namespace EvidenceStamper.App.ViewModels;

public sealed partial class PdfEditViewModel : ObservableObject
{
    /// <summary>
    /// Returns early when no page is being edited or the page has no markers, so
    /// ApplyDocumentPagesChange is not called when there is nothing to clear.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanChangeMarkers))]
    private void ClearMarkers()
    {
        if (EditingPage is not { } targetPage || targetPage.MarkerCount <= 0)
        {
            return;
        }
        // The lambda captures only the page id, which the service receives together with the page
        // list.
        var targetId = targetPage.Id;
        ApplyDocumentPagesChange(pages => PdfEditDocumentService.ClearMarkers(pages, targetId));
    }

    /// <summary>テキスト機能パネルが開いているか（編集画面が開いているときのみ成立）。</summary>
    public bool IsTextModeActive => IsEditingPage && OpenFeatureKey == TextFeatureKey;

    /// <summary>
    /// The "0.#" format keeps at most one decimal: 12 shows "12 pt", 10.5 shows "10.5 pt" and 10.55
    /// rounds to "10.6 pt".
    /// </summary>
    public string TextFontSizeLabel => $"{TextFontSize:0.#} pt";

    /// <summary>
    /// Counts as a custom color when no swatch is selected. With an empty swatch list, All returns
    /// true, so this is also true.
    /// </summary>
    public bool IsTextCustomColor => TextSwatches.All(s => !s.IsSelected);

    public IBrush TextColorBrush => ColorSwatchViewModel.CreateBrush(TextColor, isMarker: false);

    public bool HasSelectedText => SelectedText != null;

    /// <summary>
    /// Resolves the id against the editing page's current texts on every read, so a stale id, or no
    /// editing page, yields null.
    /// </summary>
    private PdfTextInstruction? SelectedText
    {
        get
        {
            if (SelectedTextId is not { } id)
            {
                return null;
            }
            return EditingPage?.Data.Texts.FirstOrDefault(t => t.Id == id);
        }
    }

    public int EditingPageTextCount => EditingPage?.TextCount ?? 0;

    /// <summary>
    /// Refreshes the count, the selection flag and the delete command's enabled state together,
    /// since all three depend on the page's text list.
    /// </summary>
    private void NotifyTextPanelChanged()
    {
        OnPropertyChanged(nameof(EditingPageTextCount));
        OnPropertyChanged(nameof(HasSelectedText));
        DeleteSelectedTextCommand.NotifyCanExecuteChanged();
    }

    /// <summary>テキスト機能中のみの選択（他パネルでは入力中の内容を消さないよう何もしない）。null は選択解除。</summary>
    public void SelectText(Guid? id)
    {
        if (!IsTextModeActive)
        {
            return;
        }
        // Keeps the id only if that text exists on the editing page. Any other id, or null, clears
        // the selection.
        SelectedTextId = id is { } value && EditingPage?.Data.Texts.Any(t => t.Id == value) == true ? value : null;
    }

    /// <summary>
    /// 表示座標上の入力欄内容を確定する（新規は表示座標のアンカーを内部座標へ換算して追加する）。
    /// id ありは既存の文字の書き換え（空へ変えるだけでは消さない）。
    /// </summary>
    public void CommitTextFromDisplay(
        Guid? id,
        double anchorX,
        double anchorY,
        string text,
        double fontSizePoint,
        uint colorArgb)
    {
        if (EditingPage is not { } targetPage)
        {
            return;
        }
        var targetId = targetPage.Id;
        // The incoming text is normalized before the equality check below, so the comparison and
        // the stored value use the same line endings.
        var normalized = PdfTextLayout.NormalizeLineEndings(text);
        if (id is { } existingId)
        {
            var existing = targetPage.Data.Texts.FirstOrDefault(t => t.Id == existingId);
            // A missing id or unchanged text makes no change. Text that becomes empty is still
            // written, not removed.
            if (existing == null || existing.Text == normalized)
            {
                return;
            }
            ApplyDocumentPagesChange(
                pages => PdfEditDocumentService.UpdateText(
                    pages,
                    targetId,
                    existingId,
                    t => t with { Text = normalized }));
            // The check runs against the page state after the change; if the text is gone the
            // selection is cleared. SelectText does nothing outside text mode.
            SelectText(EditingPage?.Data.Texts.Any(t => t.Id == existingId) == true ? existingId : null);
            return;
        }
        // Blank or whitespace-only input never creates a new text instruction.
        if (string.IsNullOrWhiteSpace(normalized))
        {
            return;
        }
        var rotation = EditingDisplayRotation;
        // The anchor is converted out of display space using the current rotation, and the same
        // rotation is stored on the instruction.
        var (x, y) = PdfRedactionGeometry.PointFromDisplay(anchorX, anchorY, rotation);
        var instruction = new PdfTextInstruction
        {
            X = x,
            Y = y,
            Text = normalized,
            FontSizePoint = fontSizePoint,
            ColorArgb = colorArgb,
            RotationDegrees = rotation,
        };
        ApplyDocumentPagesChange(pages => PdfEditDocumentService.AddText(pages, targetId, instruction));
        // The new instruction is selected by its Id, so the size and color controls then edit it.
        SelectText(instruction.Id);
    }

    /// <summary>選択中のテキスト文字を、表示座標でドラッグした量だけ動かす（アンカーは表示比率→内部座標で換算し 0..1 に収める）。</summary>
    public void MoveTextByDisplay(Guid id, double deltaX, double deltaY)
    {
        // Ignores the call outside text mode, for an unknown id, or when both deltas are
        // effectively zero, which avoids recording a no-op move.
        if (!IsTextModeActive
            || EditingPage is not { } targetPage
            || targetPage.Data.Texts.FirstOrDefault(t => t.Id == id) is not { } instruction
            || (Math.Abs(deltaX) < 1e-9 && Math.Abs(deltaY) < 1e-9))
        {
            return;
        }
        var rotation = EditingDisplayRotation;
        // The stored point is taken into display space, shifted, clamped and converted back. For
        // example, display X 0.95 with delta 0.1 gives 1.05, which is clamped to 1.
        var (displayX, displayY) = PdfRedactionGeometry.PointToDisplay(instruction.X, instruction.Y, rotation);
        var (x, y) = PdfRedactionGeometry.PointFromDisplay(
            Math.Clamp(displayX + deltaX, 0, 1),
            Math.Clamp(displayY + deltaY, 0, 1),
            rotation);
        var targetId = targetPage.Id;
        ApplyDocumentPagesChange(
            pages => PdfEditDocumentService.UpdateText(pages, targetId, id, t => t with { X = x, Y = y }));
        SelectText(id);
    }

    private bool CanDeleteSelectedText() => SelectedText != null;

    /// <summary>
    /// The command is enabled only while SelectedText resolves to an existing text.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanDeleteSelectedText))]
    private void DeleteSelectedText()
    {
        if (EditingPage is not { } targetPage || SelectedText is not { } instruction)
        {
            return;
        }
        var targetId = targetPage.Id;
        var textId = instruction.Id;
        // The selection is cleared before the removal so SelectedTextId does not refer to the
        // deleted text while the change is applied.
        SelectedTextId = null;
        ApplyDocumentPagesChange(pages => PdfEditDocumentService.RemoveText(pages, targetId, textId));
    }

    [RelayCommand]
    private void IncreaseTextSize()
    {
        // Picks the first step above the current size plus a 0.01 tolerance, so a size equal to a
        // step moves on. With steps 8, 10, 12, size 10 gives 12; size 12 finds none and falls back
        // to the last step.
        SetTextFontSize(FontSizeSteps.FirstOrDefault(s => s > TextFontSize + 0.01, FontSizeSteps[^1]));
    }

    [RelayCommand]
    private void DecreaseTextSize() =>
        SetTextFontSize(FontSizeSteps.LastOrDefault(s => s < TextFontSize - 0.01, FontSizeSteps[0]));

    [RelayCommand]
    private void SelectTextColor(ColorSwatchViewModel? swatch)
    {
        if (swatch != null)
        {
            SetTextColor(swatch.Argb);
        }
    }

    [RelayCommand]
    private void ApplyTextCustomColor() => SetTextColor(PdfAnnotationColors.Opaque(TextCustomColor.ToUInt32()));

    private void SetTextFontSize(double size)
    {
        // The panel size is set first so later new texts use it, even when no text is selected.
        TextFontSize = size;
        // 選択中のテキスト文字は、パネルのサイズ指定そのものの変更としても記録する（結果は1件の変更）。
        if (EditingPage is { } targetPage
            && SelectedText is { } instruction
            && Math.Abs(instruction.FontSizePoint - size) > 0.001)
        {
            var targetId = targetPage.Id;
            var textId = instruction.Id;
            ApplyDocumentPagesChange(
                pages => PdfEditDocumentService.UpdateText(
                    pages,
                    targetId,
                    textId,
                    t => t with { FontSizePoint = size }));
        }
    }

    private void SetTextColor(uint argb)
    {
        // The panel color is set first so later new texts use it; the selected text changes only
        // if its color differs.
        TextColor = argb;
        // 選択中のテキスト文字は、常設スウォッチの色指定そのものの変更としても記録する（結果は1件の変更）。
        if (EditingPage is { } targetPage
            && SelectedText is { } instruction
            && instruction.ColorArgb != argb)
        {
            var targetId = targetPage.Id;
            var textId = instruction.Id;
            ApplyDocumentPagesChange(
                pages => PdfEditDocumentService.UpdateText(
                    pages,
                    targetId,
                    textId,
                    t => t with { ColorArgb = argb }));
        }
    }

    /// <summary>編集中のページを白黒（二値化）して出力するかどうか。</summary>
    public bool EditingPageBinarize
    {
        // Reads false when no page is being edited.
        get => EditingPage?.Data.Binarize == true;
        set
        {
            if (EditingPage is not { } targetPage || targetPage.Data.Binarize == value)
            {
                return;
            }
            var targetId = targetPage.Id;
            // Toggling keeps the page's current threshold, so switching binarization off and on
            // restores the same threshold.
            var threshold = targetPage.Data.BinarizeThreshold;
            ApplyDocumentPagesChange(pages =>
                PdfEditDocumentService.SetBinarize(pages, [targetId], value, threshold));
        }
    }

    /// <summary>白黒化のしきい値（0..255）。</summary>
    public double EditingPageBinarizeThreshold
    {
        get => EditingPage?.Data.BinarizeThreshold ?? PdfBinarizer.DefaultThreshold;
        set
        {
            // Clamps before rounding, so 300 becomes MaxThreshold. Math.Round uses banker's
            // rounding: 127.5 gives 128 and 128.5 also gives 128.
            var threshold = (int)Math.Round(Math.Clamp(value, PdfBinarizer.MinThreshold, PdfBinarizer.MaxThreshold));
            if (EditingPage is not { } targetPage || targetPage.Data.BinarizeThreshold == threshold)
            {
                return;
            }
            var targetId = targetPage.Id;
            var binarize = targetPage.Data.Binarize;
            // スライダー操作は連続した変更になるため、ページごとのキーで束ねる。
            ApplyDocumentPagesChange(
                pages => PdfEditDocumentService.SetBinarize(pages, [targetId], binarize, threshold),
                $"binarize-threshold:{targetId}");
        }
    }

    public string EditingPageBinarizeThresholdLabel =>
        ((int)EditingPageBinarizeThreshold).ToString(CultureInfo.InvariantCulture);

    private void NotifyBinarizePanelChanged()
    {
        OnPropertyChanged(nameof(EditingPageBinarize));
        OnPropertyChanged(nameof(EditingPageBinarizeThreshold));
        OnPropertyChanged(nameof(EditingPageBinarizeThresholdLabel));
        ApplyBinarizeToAllPagesCommand.NotifyCanExecuteChanged();
    }

    /// <summary>
    /// Needs an editing page and more than one page, since with a single page there are no other
    /// pages to apply the setting to.
    /// </summary>
    private bool CanApplyBinarizeToAllPages() => EditingPage != null && Pages.Count > 1;

    /// <summary>編集中のページの二値化（オン/オフとしきい値）を、文書の全ページに一度に適用する（1件の変更）。</summary>
    [RelayCommand(CanExecute = nameof(CanApplyBinarizeToAllPages))]
    private void ApplyBinarizeToAllPages()
    {
        if (EditingPage is not { } page)
        {
            return;
        }
        var binarize = page.Data.Binarize;
        var threshold = page.Data.BinarizeThreshold;
        // The target list covers every page in Pages, including the editing page.
        var ids = Pages.Select(p => p.Id).ToList();
        ApplyDocumentPagesChange(pages => PdfEditDocumentService.SetBinarize(pages, ids, binarize, threshold));
        StatusMessage = binarize
            ? $"この文書の全ページ（{ids.Count}枚）を白黒にしました（しきい値 {threshold}）"
            : $"この文書の全ページ（{ids.Count}枚）の白黒二値化を外しました";
    }

    /// <summary>
    /// Matches the selected tab to a document by Id; with no selected tab, or no match, the result
    /// is null.
    /// </summary>
    private PdfEditDocument? CurrentDocument =>
        SelectedDocument is { } tab ? _documents.FirstOrDefault(d => d.Id == tab.Id) : null;

    /// <summary>
    /// 表示に使う通しページ番号の設定（文書にあればその値、なければ前回設定＝次に「入れる」を押したときの値）。
    /// </summary>
    private PdfPageNumberSettings ShownPageNumberSettings =>
        CurrentDocument?.PageNumbers ?? _lastPageNumberSettings;

    /// <summary>通しページ番号（文書ごとに「入れる」/「外す」を切り替え、入れる場合は下の設定がそのまま使われる）。</summary>
    public bool PageNumbersEnabled
    {
        // Page numbers count as on exactly when the current document holds non-null settings.
        get => CurrentDocument?.PageNumbers != null;
        set
        {
            if (value == PageNumbersEnabled || CurrentDocument == null)
            {
                return;
            }
            // Turning on applies the remembered settings. Turning off passes null, which leaves
            // _lastPageNumberSettings untouched, so turning on again restores the previous layout.
            SetCurrentDocumentPageNumbers(value ? _lastPageNumberSettings : null);
        }
    }

    /// <summary>
    /// These paired radio properties act only when set to true; the false sent to the deselected
    /// option is ignored.
    /// </summary>
    public bool IsPageNumberBottomRight
    {
        get => ShownPageNumberSettings.Position == PdfPageNumberPosition.BottomRight;
        set { if (value) UpdatePageNumberSettings(s => s with { Position = PdfPageNumberPosition.BottomRight }); }
    }

    public bool IsPageNumberBottomCenter
    {
        get => ShownPageNumberSettings.Position == PdfPageNumberPosition.BottomCenter;
        set { if (value) UpdatePageNumberSettings(s => s with { Position = PdfPageNumberPosition.BottomCenter }); }
    }

    /// <summary>表示の書き方（番号のみ）。</summary>
    public bool IsPageNumberPlain
    {
        get => !ShownPageNumberSettings.IncludeTotal;
        set { if (value) UpdatePageNumberSettings(s => s with { IncludeTotal = false }); }
    }

    /// <summary>表示の書き方（総ページ数つき）。</summary>
    public bool IsPageNumberWithTotal
    {
        get => ShownPageNumberSettings.IncludeTotal;
        set { if (value) UpdatePageNumberSettings(s => s with { IncludeTotal = true }); }
    }

    public string PageNumberFontSizeLabel => $"{ShownPageNumberSettings.FontSizePoint:0.#} pt";

    [RelayCommand]
    private void IncreasePageNumberSize() =>
        UpdatePageNumberSettings(s => s with
        {
            FontSizePoint = PageNumberFontSizeSteps.FirstOrDefault(step => step > s.FontSizePoint + 0.01,
                PageNumberFontSizeSteps[^1]),
        });

    [RelayCommand]
    private void DecreasePageNumberSize() =>
        UpdatePageNumberSettings(s => s with
        {
            FontSizePoint = PageNumberFontSizeSteps.LastOrDefault(step => step < s.FontSizePoint - 0.01,
                PageNumberFontSizeSteps[0]),
        });

    [RelayCommand]
    private void NudgePageNumber(string? direction)
    {
        // Each known direction moves one NudgeStepPoint along one axis, with "Up" lowering
        // OffsetYPoint; any other string, or null, maps to zero and returns.
        var (dx, dy) = direction switch
        {
            "Left" => (-PdfPageNumberSettings.NudgeStepPoint, 0d),
            "Right" => (PdfPageNumberSettings.NudgeStepPoint, 0d),
            "Up" => (0d, -PdfPageNumberSettings.NudgeStepPoint),
            "Down" => (0d, PdfPageNumberSettings.NudgeStepPoint),
            _ => (0d, 0d),
        };
        if (dx == 0 && dy == 0)
        {
            return;
        }
        UpdatePageNumberSettings(s => s with
        {
            OffsetXPoint = s.OffsetXPoint + dx,
            OffsetYPoint = s.OffsetYPoint + dy,
        });
    }

    [RelayCommand]
    private void ResetPageNumberOffset() => UpdatePageNumberSettings(s => s with { OffsetXPoint = 0, OffsetYPoint = 0 });

    private void UpdatePageNumberSettings(
        Func<PdfPageNumberSettings, PdfPageNumberSettings> update)
    {
        // With no current document, or page numbers turned off, only the remembered defaults
        // change, and the panel is refreshed directly because ApplyDocumentChange is not called.
        if (CurrentDocument?.PageNumbers is not { } current)
        {
            // 未設定（解除済み）の文書では、操作は次に入れるときの既定値を変えるだけ。
            _lastPageNumberSettings = update(_lastPageNumberSettings);
            NotifyPageNumberPanelChanged();
            return;
        }
        var updated = update(current);
        // Record equality skips recording a change when the update produces identical settings,
        // for example a size step that is already at its limit.
        if (updated != current)
        {
            SetCurrentDocumentPageNumbers(updated);
        }
    }

    private void SetCurrentDocumentPageNumbers(PdfPageNumberSettings? settings)
    {
        if (settings is not null)
        {
            // Non-null settings are remembered as the next default; null, meaning turn off, keeps
            // the previous defaults.
            _lastPageNumberSettings = settings;
        }
        ApplyDocumentChange(document => PdfEditWorkspaceService.SetPageNumbers(document, settings));
    }

    private void NotifyPageNumberPanelChanged()
    {
        OnPropertyChanged(nameof(PageNumbersEnabled));
        OnPropertyChanged(nameof(IsPageNumberBottomRight));
        OnPropertyChanged(nameof(IsPageNumberBottomCenter));
        OnPropertyChanged(nameof(IsPageNumberPlain));
        OnPropertyChanged(nameof(IsPageNumberWithTotal));
        OnPropertyChanged(nameof(PageNumberFontSizeLabel));
        OnPropertyChanged(nameof(EditingPageNumberMark));
    }

    /// <summary>
    /// 編集中のページに付く通しページ番号の1枚マーク（位置・文・フォントサイズは計算済みのものを描くだけ。
    /// 番号無しでは null）。
    /// </summary>
    public PdfPageNumberMark? EditingPageNumberMark
    {
        get
        {
            if (EditingPage is not { } page
                || CurrentDocument?.PageNumbers is not { } settings)
            {
                return null;
            }
            // A page missing from Pages has no number, so the mark is null.
            var pageIndex = Pages.IndexOf(page);
            if (pageIndex < 0)
            {
                return null;
            }
            // Uses the preview's final page size when preview info exists, otherwise the overlay's
            // page size in points.
            var (width, height) = _editingPreviewInfo is { } preview
                ? PdfEditPreviewLayout.FinalPageSize(preview)
                : (EditingOverlay.PageWidthPt, EditingOverlay.PageHeightPt);
            // The page number is one-based and the total is the page count: the third of 10 pages
            // is placed as 3 of 10.
            var placement = PdfPageNumberLayout.Place(settings, pageIndex + 1, Pages.Count, width, height);
            return new PdfPageNumberMark(placement, width, height);
        }
    }

    // ----------------------------------------------------------------
    // 見開き分割（見開きページを左右2ページへ分割）の操作。

    /// <summary>見開き分割の機能パネルが開いているか（編集画面が開いているときのみ成立）。</summary>
    public bool IsSpreadModeActive => IsEditingPage && OpenFeatureKey == SpreadFeatureKey;

    /// <summary>
    /// The cut is a 0..1 fraction shown as a whole percentage: 0.5 gives "左から 50%".
    /// </summary>
    public string SpreadCutLabel => $"左から {SpreadCutPosition * 100:0}%";

    /// <summary>編集中の見開きプレビューで、分割マーカーを表示座標でドラッグして動かす。</summary>
    public void SetSpreadCutFromDisplay(double position)
    {
        if (!IsSpreadModeActive)
        {
            return;
        }
        // The dragged position is clamped to the service's allowed cut range.
        SpreadCutPosition = Math.Clamp(position, PdfEditDocumentService.MinSpreadCut, PdfEditDocumentService.MaxSpreadCut);
    }

    // 選択された側だけを反映する（選択解除では何もしない）。
    public bool IsSpreadLeftFirst
    {
        get => SpreadLeftFirst;
        set { if (value) SpreadLeftFirst = true; }
    }

    public bool IsSpreadRightFirst
    {
        get => !SpreadLeftFirst;
        set { if (value) SpreadLeftFirst = false; }
    }

    private bool CanConfirmSpreadSplit() => IsSpreadModeActive;

    [RelayCommand(CanExecute = nameof(CanConfirmSpreadSplit))]
    private void ConfirmSpreadSplit()
    {
        if (!IsSpreadModeActive || EditingPage is not { } page)
        {
            return;
        }
        // Either every page or only the editing page is split.
        var targets = SpreadApplyToAll ? Pages.Select(p => p.Id).ToList() : [page.Id];
        var targetSet = targets.ToHashSet();
        var pageIndex = Pages.IndexOf(page);
        var splitCountBefore = Pages.Take(pageIndex).Count(p => targetSet.Contains(p.Id));
        // Each targeted page before the editing one turns into two pages, shifting its index. With
        // pages A, B, C all split while editing C, index 2 becomes 2 + 2 = 4, the first half of C.
        var newPageIndex = pageIndex + splitCountBefore;
        var cut = SpreadCutPosition;
        var leftFirst = SpreadLeftFirst;
        // The spread panel is closed before the split.
        OpenFeatureKey = null;
        // replaced is assigned only when the lambda runs, so it is passed as a delegate that reads
        // the variable after SplitSpread has set it.
        IReadOnlyDictionary<Guid, Guid>? replaced = null;
        ApplyDocumentPagesChange(
            pages => PdfEditDocumentService.SplitSpread(pages, targets, cut, leftFirst, out replaced),
            replacedPageIds: () => replaced!);
        // The editor is reopened on the page at the shifted index, if that index is within the new
        // page list.
        if (newPageIndex >= 0 && newPageIndex < Pages.Count)
        {
            OpenEditScreenAsync(Pages[newPageIndex]);
        }
        // The message names the side placed first and, when several pages were split, how many.
        StatusMessage = targets.Count == 1
            ? $"見開きを左右2ページに分けました（{(leftFirst ? "左" : "右")}が先）"
            : $"{targets.Count}ページの見開きを、それぞれ左右2ページに分けました（{(leftFirst ? "左" : "右")}が先）";
    }
}
