/*
 * Partial methods that the CommunityToolkit.Mvvm generated properties call after a value changes.
 * Each one raises change notifications for computed properties that depend on that value,
 * refreshes command enablement, or resets tool state. Switching the open feature clears per-tool
 * selections and chooses the mode hint. Changing the page preview column count rebuilds the
 * preview rows and reading position.
 */
using System;
using System.Runtime.InteropServices;
using Avalonia;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using EvidenceStamper.Core.Models;
using EvidenceStamper.Core.Services;

namespace EvidenceStamper.App.ViewModels;

public sealed partial class PdfEditViewModel : ObservableObject
{
    /// <summary>
    /// ShowPlainPreview depends on both the editing bitmap and the paper placement, so this handler
    /// and the next both raise it.
    /// </summary>
    partial void OnEditingPreviewChanged(Bitmap? value)
    {
        OnPropertyChanged(nameof(ShowPlainPreview));
        OnPropertyChanged(nameof(ShowPreviewPlaceholder));
    }

    /// <summary>
    /// Every page and content geometry property derived from the placement is re-raised, followed
    /// by the zoom-related notifications.
    /// </summary>
    partial void OnPaperPreviewChanged(PdfPaperPlacement.Placement? value)
    {
        OnPropertyChanged(nameof(ShowPlainPreview));
        OnPropertyChanged(nameof(HasPaperPreview));
        OnPropertyChanged(nameof(PaperPreviewPageWidth));
        OnPropertyChanged(nameof(PaperPreviewPageHeight));
        OnPropertyChanged(nameof(PaperPreviewContentX));
        OnPropertyChanged(nameof(PaperPreviewContentY));
        OnPropertyChanged(nameof(PaperPreviewContentWidth));
        OnPropertyChanged(nameof(PaperPreviewContentHeight));
        OnPropertyChanged(nameof(EditingPageNumberMark));
        NotifyPreviewZoomChanged();
    }

    partial void OnPreviewZoomModeChanged(PdfPreviewZoomMode value)
    {
        NotifyPreviewZoomChanged();
    }

    /// <summary>
    /// The fit-page panel is synced only when entering fit-page, and the text selection is dropped
    /// unless the new key is the text tool. Opening the spread tool always resets the cut to the
    /// middle (0.5). The trim rectangle and clip selection are cleared on every switch, including
    /// closing to null.
    /// </summary>
    partial void OnOpenFeatureKeyChanged(string? oldValue, string? newValue)
    {
        if (newValue == FitPageFeatureKey)
        {
            SyncFitPagePanelFromEditingPage();
        }
        if (newValue != TextFeatureKey)
        {
            SelectedTextId = null;
        }
        if (newValue == SpreadFeatureKey)
        {
            SpreadCutPosition = 0.5;
        }
        TrimRect = null;
        ClearClipSelection();
        NotifyToolModesChanged();

        string? hint = newValue switch
        {
            RedactFeatureKey => "ドラッグで塗る範囲を指定（Escで終了）",
            MarkerFeatureKey => "ドラッグでマーカーを引く（Escで終了）",
            TextFeatureKey => "クリックした場所に入力（Escで終了）",
            SpreadFeatureKey => "線をドラッグして切る位置を決め、［左右に分ける］（Escで終了）",
            TrimFeatureKey => "ドラッグで残す範囲を囲み、［切り出す］（Escで終了）",
            ClipFeatureKey => "囲んだ所をドラッグで移動・Ctrl＋Cでコピー（Escで終了）",
            _ => null,
        };
        // A null key or any key without a hint clears the hint, so a previous tool's hint never
        // stays visible.
        if (hint is not null)
        {
            ShowModeHint(hint);
            return;
        }
        ClearModeHint();
    }

    partial void OnSelectedPaperModeOptionChanged(PdfEditPaperModeOption value)
    {
        OnPropertyChanged(nameof(IsPaperModeSelected));
        ApplyFitPageLayoutIfNeeded();
    }

    partial void OnFitImageToPageChanged(bool value)
    {
        ApplyFitPageLayoutIfNeeded();
    }

    partial void OnMarkerColorChanged(uint value)
    {
        MarkSelected(MarkerSwatches, value);
        OnPropertyChanged(nameof(IsMarkerCustomColor));
        OnPropertyChanged(nameof(MarkerColorBrush));
        // The custom color is mirrored only when IsMarkerCustomColor is true after the swatches
        // are marked. The value passes through PdfAnnotationColors.Opaque before becoming an
        // Avalonia Color.
        if (IsMarkerCustomColor)
        {
            MarkerCustomColor = Color.FromUInt32(PdfAnnotationColors.Opaque(value));
        }
    }

    partial void OnTextFontSizeChanged(double value)
    {
        OnPropertyChanged(nameof(TextFontSizeLabel));
    }

    partial void OnTextColorChanged(uint value)
    {
        MarkSelected(TextSwatches, value);
        OnPropertyChanged(nameof(IsTextCustomColor));
        OnPropertyChanged(nameof(TextColorBrush));
        if (IsTextCustomColor)
        {
            TextCustomColor = Color.FromUInt32(PdfAnnotationColors.Opaque(value));
        }
    }

    partial void OnSelectedTextIdChanged(Guid? value)
    {
        DeleteSelectedTextCommand.NotifyCanExecuteChanged();
        OnPropertyChanged(nameof(HasSelectedText));
        // Selecting a text copies its size and color into the toolbar, which in turn runs the size
        // and color handlers above. Clearing the selection leaves the toolbar values unchanged.
        if (SelectedText is { } text)
        {
            TextFontSize = text.FontSizePoint;
            TextColor = text.ColorArgb;
        }
    }

    partial void OnSpreadCutPositionChanged(double value)
    {
        OnPropertyChanged(nameof(SpreadCutLabel));
    }

    partial void OnTrimRectChanged(PdfRedactionGeometry.NormalizedRect? value)
    {
        ConfirmTrimCommand.NotifyCanExecuteChanged();
    }

    partial void OnIsSplitModeActiveChanged(bool value)
    {
        // The hover index is cleared before markers are redrawn, so no stale hover survives the
        // toggle. The hint is cleared only when leaving split mode.
        _splitHoverIndex = null;
        UpdateSplitMarkers();
        if (!value)
        {
            ClearModeHint();
        }
    }

    partial void OnOpenDocumentPanelKeyChanged(string? value)
    {
        NotifyDocumentPanelsChanged();
    }

    partial void OnPagePreviewColumnsChanged(int value)
    {
        // With two or more columns, fit-page is turned off and zoom is fixed at 100. A single
        // column restores the default zoom instead.
        if (value != 1)
        {
            IsPagePreviewFitPage = false;
            PagePreviewZoomPercent = 100d;
        }
        else
        {
            ResetPagePreviewZoomToDefault();
        }
        // Setting the visible range to -1 and clearing the reading page forces the rows, previews
        // and bookmark to be recomputed from scratch.
        _previewFirstVisible = -1;
        _previewLastVisible = -1;
        _previewReadingPageId = null;
        RefreshPagePreviewRows();
        UpdatePagePreviews();
        UpdateReadingBookmark();
    }

    partial void OnShowTextLayerChanged(bool value)
    {
        RefreshTextLayerMarks();
    }
}
