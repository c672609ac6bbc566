/*
 * Renders the preview image of the page being edited, controls its zoom, and runs the redaction
 * and marker tools that draw on it. RefreshEditingPreviewAsync computes the page layout on a
 * worker thread and picks a render width from either the compression DPI or the current zoom. It
 * reuses a one-entry PNG cache, optionally binarizes and re-encodes the image as JPEG, and then
 * swaps in the new bitmap. A generation counter makes results from older calls be discarded. Zoom
 * changes re-raise every derived size property and may start a sharper render. Rectangles dragged
 * in tool modes are converted to source-page coordinates and applied to the editing page by its Id
 * through ApplyDocumentPagesChange.
 */
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using EvidenceStamper.App.Services;
using EvidenceStamper.Core.Models;
using EvidenceStamper.Core.Services;

namespace EvidenceStamper.App.ViewModels;

public sealed partial class PdfEditViewModel : ObservableObject
{
    [RelayCommand]
    private void BackToThumbnails()
    {
        IsEditingPage = false;
        OpenFeatureKey = null;
    }

    /// <summary>
    /// Target is 1.25 times the on-screen host width; it returns the first entry in
    /// PreviewRenderWidths, in list order, that reaches the target, or the last entry. For example,
    /// with entries 640, 1280 and 2560, an 800-wide host wants 1000 and gets 1280.
    /// </summary>
    private int DesiredPreviewRenderWidth()
    {
        double hostWidth = HasPaperPreview ? PaperPreviewContentWidth * PreviewScale : PreviewHostWidth;
        double wanted = hostWidth * 1.25;
        int[] widths = PreviewRenderWidths;
        return widths.FirstOrDefault(w => w >= wanted, widths[^1]);
    }

    private async Task RefreshEditingPreviewAsync()
    {
        // Each call takes a new generation number, so a slower earlier call sees the mismatch
        // after its awaits and drops its result.
        int generation = ++_previewGeneration;
        PdfEditPageViewModel? page = EditingPage;
        // The old bitmap is cleared only when the page changes, so re-rendering the same page
        // keeps the current image on screen until the new one is ready.
        if (page == null || page.Id != _editingPreviewPageId)
        {
            EditingPreview?.Dispose();
            EditingPreview = null;
            PaperPreview = null;
            _editingPreviewInfo = null;
            _editingPreviewPageId = page?.Id;
        }

        if (page == null)
        {
            return;
        }

        try
        {
            PdfEditPage data = page.Data;
            PdfEditPreviewLayout.Preview? preview =
                await Task.Run(() => PdfEditPreviewLayout.TryComputePreview(data)).ConfigureAwait(true);
            if (EditingPage != page || generation != _previewGeneration)
            {
                return;
            }

            // Falls back to the display rotation when no preview layout could be computed.
            int contentRotation = preview?.ContentRotationDegrees ?? EditingDisplayRotation;
            int compressionDpi = PreviewCompressionDpi();
            // Width in points comes from the paper placement when a paper layout has one;
            // otherwise it is the source width, swapped with the height for a 90 or 270 degree
            // rotation.
            double pageWidth = data.PaperLayout is not null && preview?.Placement is { } placement
                ? placement.Width
                : contentRotation is 90 or 270 ? data.SourceHeightPt : data.SourceWidthPt;
            // When a compression preview is on, the render matches the pixel width the compressor
            // would produce at that DPI, so the user sees the real output resolution. Otherwise
            // the width follows the zoom.
            int renderWidth = compressionDpi > 0 && pageWidth > 0
                ? PdfCompressionEstimator.ContentPixelWidth(pageWidth, compressionDpi)
                : DesiredPreviewRenderWidth();
            // NotifyPreviewZoomChanged compares against this to decide whether zooming in needs a
            // sharper render.
            _requestedPreviewRenderWidth = renderWidth;

            (string Path, int Page, int Rotation, PdfSpreadCrop Crop, int Width, byte[] Png)? cached = _previewBaseCache;
            byte[] png;
            // The cache key is source path, page index, rotation, spread crop and width.
            // Binarization and compression are not part of it because they are applied afterwards
            // to the cached base PNG.
            if (cached is { } c && c.Path == data.SourcePdfPath && c.Page == data.SourcePageIndex
                && c.Rotation == contentRotation && c.Crop == data.SpreadCrop && c.Width == renderWidth)
            {
                png = c.Png;
            }
            else
            {
                // The document is opened for each render that misses the cache and is disposed in
                // the finally block, including on the early return below.
                IPdfDocument document = await _pdfRenderer.OpenAsync(data.SourcePdfPath).ConfigureAwait(true);
                try
                {
                    // A page index past the end of the document leaves the current preview
                    // unchanged.
                    if (data.SourcePageIndex >= document.PageCount)
                    {
                        return;
                    }

                    png = await PdfEditPageRendering.RenderPngAsync(
                        document, data, renderWidth, contentRotation).ConfigureAwait(true);
                    // Stores the plain rendered PNG, before binarization, so that changing the
                    // threshold reuses it.
                    _previewBaseCache = (data.SourcePdfPath, data.SourcePageIndex, contentRotation,
                        data.SpreadCrop, renderWidth, png);
                }
                finally
                {
                    await document.DisposeAsync();
                }
            }

            if (data.Binarize)
            {
                int threshold = data.BinarizeThreshold;
                // The lambda captures this local copy rather than png, which receives the lambda's
                // result.
                byte[] source = png;
                png = await Task.Run(() => PdfBinarizer.BinarizePng(source, threshold)).ConfigureAwait(true);
            }

            if (compressionDpi > 0)
            {
                byte[] source = png;
                // If PreviewJpeg returns null, the uncompressed image is kept.
                png = await Task.Run(() => PdfCompressionEstimator.PreviewJpeg(source) ?? source)
                    .ConfigureAwait(true);
            }

            // Checked again because binarization and compression awaited after the first check.
            if (EditingPage != page || generation != _previewGeneration)
            {
                return;
            }

            _previewCompressionDpi = compressionDpi;
            // No label when compression is off. Otherwise the label names standard quality when
            // the DPI equals StandardDpi, the other quality level for any other DPI, and shows the
            // DPI value.
            CompressedPreviewLabel = compressionDpi == 0
                ? null
                : $"圧縮後の見え方（{(compressionDpi == PdfCompressionSettings.StandardDpi ? "標準" : "高画質")}・{compressionDpi}dpi）";

            // The new bitmap is assigned before the old one is disposed, so the binding is never
            // left pointing at a disposed bitmap.
            Bitmap? old = EditingPreview;
            using var stream = new MemoryStream(png);
            EditingPreview = new Bitmap(stream);
            old?.Dispose();
            // The paper view is used only when the page has a paper layout, even if a placement
            // was computed.
            PaperPreview = data.PaperLayout is not null ? preview?.Placement : null;
            _editingPreviewInfo = preview;
            // _editingPreviewInfo is a plain field, so this notification is raised by hand after
            // it changes.
            OnPropertyChanged(nameof(EditingPageNumberMark));
        }
        catch
        {
            // Keep the existing preview visible if a render task is cancelled.
        }
    }

    // --- プレビュー表示モード（通常／用紙に載せた見た目）---

    public bool ShowPlainPreview => EditingPreview is not null && PaperPreview is null;

    /// <summary>用紙に載せた見た目でプレビューしているか。</summary>
    public bool HasPaperPreview => PaperPreview is not null;

    /// <summary>
    /// These paper geometry values read 0 when no paper preview is shown.
    /// </summary>
    public double PaperPreviewPageWidth => PaperPreview?.PageWidth ?? 0;

    public double PaperPreviewPageHeight => PaperPreview?.PageHeight ?? 0;

    public double PaperPreviewContentX => PaperPreview?.X ?? 0;

    public double PaperPreviewContentY => PaperPreview?.Y ?? 0;

    public double PaperPreviewContentWidth => PaperPreview?.Width ?? 0;

    public double PaperPreviewContentHeight => PaperPreview?.Height ?? 0;

    // --- プレビュー表示倍率（PDF／写真編集の拡大縮小） ---

    public void SetPreviewViewport(double width, double height)
    {
        // Changes under half a pixel in both directions are ignored, so small layout jitter does
        // not cause notifications or re-renders.
        if (Math.Abs(width - _previewViewportWidth) < 0.5 && Math.Abs(height - _previewViewportHeight) < 0.5)
        {
            return;
        }

        _previewViewportWidth = width;
        _previewViewportHeight = height;
        NotifyPreviewZoomChanged();
    }

    /// <summary>拡大縮小枠の幅。用紙プレビュー時は用紙寸法、通常時は編集後のページ寸法。</summary>
    public double PreviewFrameWidthPt => HasPaperPreview ? PaperPreviewPageWidth : EditingOverlay.PageWidthPt;

    public double PreviewFrameHeightPt => HasPaperPreview ? PaperPreviewPageHeight : EditingOverlay.PageHeightPt;

    /// <summary>
    /// Frame sizes are clamped to at least 1 point to avoid dividing by zero, and 32 pixels of
    /// margin are removed from the viewport. Example: a viewport of 832 by 632 with a 600 by 800
    /// point frame gives 800 by 600 available, so FitWidth is 1.33 and FitPage is 0.75. Until the
    /// viewport is known, the fit modes use actual size, while Custom keeps its stored scale.
    /// </summary>
    public double PreviewScale
    {
        get
        {
            double frameW = Math.Max(1, PreviewFrameWidthPt);
            double frameH = Math.Max(1, PreviewFrameHeightPt);
            double availW = _previewViewportWidth - 32; // 余白ぶんを差し引く
            double availH = _previewViewportHeight - 32;
            if (PreviewZoomMode != PdfPreviewZoomMode.Custom && (availW <= 1 || availH <= 1))
            {
                return ActualSizeScale;
            }

            return PreviewZoomMode switch
            {
                PdfPreviewZoomMode.FitWidth => availW / frameW,
                PdfPreviewZoomMode.FitPage => Math.Min(availW / frameW, availH / frameH),
                _ => _customPreviewScale,
            };
        }
    }

    public double PreviewHostWidth => PreviewFrameWidthPt * PreviewScale;

    public double PreviewHostHeight => PreviewFrameHeightPt * PreviewScale;

    /// <summary>
    /// 100 percent means ActualSizeScale, not a scale of 1.
    /// </summary>
    public double PreviewZoomPercent => PreviewScale / ActualSizeScale * 100;

    public string PreviewZoomLabel => $"{PreviewZoomPercent:0}%";

    public bool IsPreviewFitWidth => PreviewZoomMode == PdfPreviewZoomMode.FitWidth;

    public bool IsPreviewFitPage => PreviewZoomMode == PdfPreviewZoomMode.FitPage;

    [RelayCommand]
    private void ZoomInPreview()
    {
        // Takes the first step more than half a point above the current percent, or the largest
        // step. With a current value of 99.8, a step of 100 is skipped because it only matches the
        // current zoom.
        double current = PreviewZoomPercent;
        SetCustomPreviewZoom(PreviewZoomStepsPercent.FirstOrDefault(
            s => s > current + 0.5, PreviewZoomStepsPercent[^1]));
    }

    [RelayCommand]
    private void ZoomOutPreview()
    {
        // Mirror of zoom in: the last step more than half a point below the current percent, or
        // the smallest step.
        double current = PreviewZoomPercent;
        SetCustomPreviewZoom(PreviewZoomStepsPercent.LastOrDefault(
            s => s < current - 0.5, PreviewZoomStepsPercent[0]));
    }

    [RelayCommand]
    private void FitPreviewWidth() => PreviewZoomMode = PdfPreviewZoomMode.FitWidth;

    [RelayCommand]
    private void FitPreviewPage() => PreviewZoomMode = PdfPreviewZoomMode.FitPage;

    private void SetCustomPreviewZoom(double percent)
    {
        // Converts the percent back to a scale. When the mode is already Custom, assigning the
        // same mode would not signal a change, so the notifications are raised directly.
        _customPreviewScale = percent / 100 * ActualSizeScale;
        if (PreviewZoomMode == PdfPreviewZoomMode.Custom)
        {
            NotifyPreviewZoomChanged();
        }
        else
        {
            PreviewZoomMode = PdfPreviewZoomMode.Custom;
        }
    }

    private void NotifyPreviewZoomChanged()
    {
        OnPropertyChanged(nameof(PreviewFrameWidthPt));
        OnPropertyChanged(nameof(PreviewFrameHeightPt));
        OnPropertyChanged(nameof(PreviewScale));
        OnPropertyChanged(nameof(PreviewHostWidth));
        OnPropertyChanged(nameof(PreviewHostHeight));
        OnPropertyChanged(nameof(PreviewZoomPercent));
        OnPropertyChanged(nameof(PreviewZoomLabel));
        OnPropertyChanged(nameof(IsPreviewFitWidth));
        OnPropertyChanged(nameof(IsPreviewFitPage));
        // Only a zoom that needs more pixels than the last requested width triggers a re-render;
        // zooming out never does. Compression previews are skipped because their width is fixed by
        // the DPI. The call is not awaited because the method handles its own exceptions.
        if (IsEditingPage && EditingPage != null && PreviewCompressionDpi() == 0
            && DesiredPreviewRenderWidth() > _requestedPreviewRenderWidth)
        {
            _ = RefreshEditingPreviewAsync();
        }
    }

    /// <summary>
    /// The shown hint is remembered so that ClearModeHint can tell whether the status line still
    /// displays it.
    /// </summary>
    private void ShowModeHint(string hint)
    {
        _shownModeHint = hint;
        StatusMessage = hint;
    }

    private void ClearModeHint()
    {
        // Clears the status only if it still shows this hint, so a newer message is not erased.
        if (_shownModeHint != null && StatusMessage == _shownModeHint)
        {
            StatusMessage = null;
        }

        _shownModeHint = null;
    }

    /// <summary>
    /// Every tool-mode flag derives from OpenFeatureKey, so all of them, plus the dependent command
    /// availability, are re-raised together.
    /// </summary>
    private void NotifyToolModesChanged()
    {
        OnPropertyChanged(nameof(IsRedactionModeActive));
        OnPropertyChanged(nameof(IsMarkerModeActive));
        OnPropertyChanged(nameof(IsTextModeActive));
        OnPropertyChanged(nameof(IsSpreadModeActive));
        OnPropertyChanged(nameof(IsTrimModeActive));
        OnPropertyChanged(nameof(IsClipModeActive));
        OnPropertyChanged(nameof(OverlayMode));
        OnPropertyChanged(nameof(IsAnyToolModeActive));
        ConfirmSpreadSplitCommand.NotifyCanExecuteChanged();
        ConfirmTrimCommand.NotifyCanExecuteChanged();
        NotifyClipCommandsChanged();
    }

    /// <summary>いずれかのツールモードが有効なときのオーバーレイ操作（排他）。</summary>
    public PdfOverlayMode OverlayMode =>
        IsRedactionModeActive ? PdfOverlayMode.Redact
        : IsMarkerModeActive ? PdfOverlayMode.Marker
        : IsTextModeActive ? PdfOverlayMode.Text
        : IsSpreadModeActive ? PdfOverlayMode.Spread
        : IsTrimModeActive ? PdfOverlayMode.Trim
        : IsClipModeActive ? PdfOverlayMode.Clip
        : PdfOverlayMode.None;

    [RelayCommand]
    private void ToggleFeaturePanel(string key)
    {
        if (EditingPage == null)
        {
            return;
        }

        // Choosing the open panel again closes it; choosing a different key switches to that
        // panel.
        OpenFeatureKey = OpenFeatureKey == key ? null : key;
    }

    private void SyncFitPagePanelFromEditingPage()
    {
        PdfEditPageViewModel? page = EditingPage;
        if (page == null)
        {
            return;
        }

        // The flag stops the selection and checkbox updates below from writing back to the page
        // through ApplyFitPageLayoutIfNeeded. The finally block resets it even if a setter throws.
        _suppressFitPageSync = true;
        try
        {
            var layout = page.Data.PaperLayout;
            // Finds the option whose size and orientation match the page layout; a page without a
            // layout matches an option with null size and orientation, and the first option is the
            // fallback.
            SelectedPaperModeOption = PaperModeOptions.FirstOrDefault(o =>
                o.Size == layout?.Size && o.Orientation == layout?.Orientation)
                ?? PaperModeOptions[0];
            FitImageToPage = layout?.FitImage ?? false;
        }
        finally
        {
            _suppressFitPageSync = false;
        }
    }

    /// <summary>「元のまま」以外の用紙を選んでいるか。</summary>
    public bool IsPaperModeSelected => SelectedPaperModeOption.Size is not null;

    private void ApplyFitPageLayoutIfNeeded()
    {
        if (_suppressFitPageSync || EditingPage == null)
        {
            return;
        }

        PdfEditPaperModeOption option = SelectedPaperModeOption;
        // An option lacking a size or an orientation produces a null layout, which removes the
        // paper layout from the editing page only.
        PageLayout? layout = option.Size is { } size && option.Orientation is { } orientation
            ? new PageLayout(size, orientation, FitImageToPage)
            : null;
        Guid targetId = EditingPage.Id;
        ApplyDocumentPagesChange(pages => PdfEditDocumentService.SetPaperLayout(pages, [targetId], layout));
    }

    // --- 墨消しモード（要素を選ぶ方式。編集ページのプレビュー上をドラッグ） ---

    public bool IsRedactionModeActive => IsEditingPage && OpenFeatureKey == RedactFeatureKey;

    public bool IsRedactionFillBlack
    {
        // IsRedactionFillBlack and IsRedactionFillWhite work as a radio pair over one flag.
        // Setting either to false is ignored, so only the button being checked changes the fill.
        get => !RedactionFillWhite;
        set
        {
            if (value)
            {
                RedactionFillWhite = false;
            }
        }
    }

    public bool IsRedactionFillWhite
    {
        get => RedactionFillWhite;
        set
        {
            if (value)
            {
                RedactionFillWhite = true;
            }
        }
    }

    public int EditingPageRedactionCount => EditingPage?.RedactionCount ?? 0;

    private void NotifyRedactionPanelChanged()
    {
        OnPropertyChanged(nameof(EditingPageRedactionCount));
        OnPropertyChanged(nameof(IsRedactionModeActive));
        RemoveLastRedactionCommand.NotifyCanExecuteChanged();
        ClearRedactionsCommand.NotifyCanExecuteChanged();
    }

    /// <summary>編集ページのプレビュー上でドラッグした矩形（表示座標）を墨消し領域にする。</summary>
    public void AddRedactionFromDisplay(PdfRedactionGeometry.NormalizedRect displayRect)
    {
        if (!IsRedactionModeActive || EditingPage == null)
        {
            return;
        }

        // The dragged rectangle is rotated back from display orientation to source orientation and
        // clamped to the page. Rectangles below MinimumSize in width or height, such as a click
        // without a drag, are dropped.
        PdfRedactionGeometry.NormalizedRect sourceRect =
            PdfRedactionGeometry.ClampToPage(
                PdfRedactionGeometry.FromDisplay(displayRect, EditingDisplayRotation));
        if (sourceRect.Width < PdfRedactionGeometry.MinimumSize || sourceRect.Height < PdfRedactionGeometry.MinimumSize)
        {
            return;
        }

        Guid targetId = EditingPage.Id;
        // The fill is read when the rectangle is added, so later fill changes do not alter
        // existing redactions.
        PdfRedactionFill fill = RedactionFillWhite ? PdfRedactionFill.White : PdfRedactionFill.Black;
        ApplyDocumentPagesChange(pages =>
            PdfEditDocumentService.AddRedaction(pages, targetId, sourceRect, fill));
    }

    /// <summary>
    /// Gates both the remove-last and clear-all commands; NotifyRedactionPanelChanged re-evaluates
    /// it after the count changes.
    /// </summary>
    private bool CanChangeRedactions() => EditingPageRedactionCount > 0;

    [RelayCommand(CanExecute = nameof(CanChangeRedactions))]
    private void RemoveLastRedaction()
    {
        // The guard repeats the CanExecute rule because the method can also run when the command
        // state is stale.
        if (EditingPage == null || EditingPage.RedactionCount <= 0)
        {
            return;
        }

        Guid targetId = EditingPage.Id;
        ApplyDocumentPagesChange(pages =>
            PdfEditDocumentService.RemoveLastRedaction(pages, targetId));
    }

    [RelayCommand(CanExecute = nameof(CanChangeRedactions))]
    private void ClearRedactions()
    {
        if (EditingPage == null || EditingPage.RedactionCount <= 0)
        {
            return;
        }

        Guid targetId = EditingPage.Id;
        ApplyDocumentPagesChange(pages =>
            PdfEditDocumentService.ClearRedactions(pages, targetId));
    }

    [RelayCommand]
    private void ExitRedactionMode()
    {
        if (OpenFeatureKey == RedactFeatureKey)
        {
            OpenFeatureKey = null;
        }
    }

    [RelayCommand]
    private void ExitToolMode()
    {
        // ツールモード（消す／マーカー／文字入れ／段組み／切り出し／クリップ）を抜けてビューアへ戻る
        string? key = OpenFeatureKey;
        // Only the tool-mode keys are closed, so other feature panels stay open when this runs.
        if (key == RedactFeatureKey || key == MarkerFeatureKey || key == TextFeatureKey
            || key == SpreadFeatureKey || key == TrimFeatureKey || key == ClipFeatureKey)
        {
            OpenFeatureKey = null;
        }
    }

    public bool IsAnyToolModeActive => OverlayMode != PdfOverlayMode.None;

    private static void MarkSelected(IReadOnlyList<ColorSwatchViewModel> swatches, uint argb)
    {
        foreach (ColorSwatchViewModel swatch in swatches)
        {
            // The given colour is passed through PdfAnnotationColors.Opaque before it is compared,
            // and every swatch that does not equal it is deselected.
            swatch.IsSelected = swatch.Argb == PdfAnnotationColors.Opaque(argb);
        }
    }

    // --- マーカーモード（要素を選ぶ方式。編集ページのプレビュー上をドラッグ） ---

    public bool IsMarkerModeActive => IsEditingPage && OpenFeatureKey == MarkerFeatureKey;

    /// <summary>
    /// The marker colour counts as custom when no preset swatch is selected.
    /// </summary>
    public bool IsMarkerCustomColor => MarkerSwatches.All(s => !s.IsSelected);

    public IBrush MarkerColorBrush => ColorSwatchViewModel.CreateBrush(MarkerColor, isMarker: true);

    [RelayCommand]
    private void SelectMarkerColor(ColorSwatchViewModel? swatch)
    {
        if (swatch != null)
        {
            MarkerColor = swatch.Argb;
        }
    }

    [RelayCommand]
    private void ApplyMarkerCustomColor() => MarkerColor = PdfAnnotationColors.Opaque(MarkerCustomColor.ToUInt32());

    public int EditingPageMarkerCount => EditingPage?.MarkerCount ?? 0;

    private void NotifyMarkerPanelChanged()
    {
        OnPropertyChanged(nameof(EditingPageMarkerCount));
        RemoveLastMarkerCommand.NotifyCanExecuteChanged();
        ClearMarkersCommand.NotifyCanExecuteChanged();
    }

    /// <summary>編集ページのプレビュー上でドラッグした矩形（表示座標）をマーカー領域にする。</summary>
    public void AddMarkerFromDisplay(PdfRedactionGeometry.NormalizedRect displayRect)
    {
        if (!IsMarkerModeActive || EditingPage == null)
        {
            return;
        }

        PdfRedactionGeometry.NormalizedRect sourceRect =
            PdfRedactionGeometry.ClampToPage(
                PdfRedactionGeometry.FromDisplay(displayRect, EditingDisplayRotation));
        if (sourceRect.Width < PdfRedactionGeometry.MinimumSize || sourceRect.Height < PdfRedactionGeometry.MinimumSize)
        {
            return;
        }

        Guid targetId = EditingPage.Id;
        // The colour is captured now, so the marker keeps the colour that was active when it was
        // drawn.
        uint color = MarkerColor;
        ApplyDocumentPagesChange(pages =>
            PdfEditDocumentService.AddMarker(pages, targetId, sourceRect, color));
    }

    private bool CanChangeMarkers() => EditingPageMarkerCount > 0;

    [RelayCommand(CanExecute = nameof(CanChangeMarkers))]
    private void RemoveLastMarker()
    {
        // Same guard pattern as RemoveLastRedaction, applied to the marker count of the editing
        // page.
        if (EditingPage == null || EditingPage.MarkerCount <= 0)
        {
            return;
        }

        Guid targetId = EditingPage.Id;
        ApplyDocumentPagesChange(pages =>
            PdfEditDocumentService.RemoveLastMarker(pages, targetId));
    }
}
