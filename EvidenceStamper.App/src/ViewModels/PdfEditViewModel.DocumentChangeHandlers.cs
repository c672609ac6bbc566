/*
 * Reacts to changes in the observable properties generated by the toolkit, keeping dependent
 * state, pane visibility and command availability in step. Switching documents runs a reset
 * sequence: leave the editor, update search, clipboard and panels, drop bookmark state, then reset
 * the preview's visible range before reloading it. Replaced bitmaps are disposed here.
 */
using Avalonia.Media.Imaging;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using EvidenceStamper.Core.Services;
using static EvidenceStamper.Core.Services.PdfRedactionGeometry;

namespace EvidenceStamper.App.ViewModels;

public sealed partial class PdfEditViewModel : ObservableObject
{
    [ObservableProperty]
    private bool isTocPaneShown;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsPagePreviewFitWidth))]
    private bool isPagePreviewFitPage = true;

    [ObservableProperty]
    private PdfTextLayer? editingTextLayer;

    partial void OnIsBookmarkModeActiveChanged(bool value)
    {
        // Bookmark and split modes exclude each other; turning bookmark mode on switches split
        // mode off, but turning it off leaves split mode alone.
        if (value)
        {
            IsSplitModeActive = false;
        }

        // Any unfinished bookmark draft or edit is discarded on either toggle.
        _bookmarkDraft = null;
        _editingBookmarkId = null;
        RefreshBookmarkRows();
        OnPropertyChanged(nameof(ShowPageHint));
        IsTocPaneShown = value;
    }

    partial void OnClipImageChanged(Bitmap? oldValue, Bitmap? newValue)
    {
        // The replaced bitmap is disposed, so it must not still be in use elsewhere once
        // reassigned.
        oldValue?.Dispose();
    }

    partial void OnClipClipboardThumbnailChanged(Bitmap? oldValue, Bitmap? newValue)
    {
        oldValue?.Dispose();
    }

    partial void OnSelectedDocumentChanged(PdfEditDocumentTabViewModel? oldValue, PdfEditDocumentTabViewModel? newValue)
    {
        // Selection changes made while tabs are being rebuilt skip the reset below.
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
        // -1 marks that no preview range is known yet, so the preview recomputes it for the new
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

    partial void OnIsBusyChanged(bool value)
    {
        CombineSelectedPagesCommand.NotifyCanExecuteChanged();
    }

    partial void OnIsEditingPageChanged(bool value)
    {
        NotifyToolModesChanged();
        RefreshEditingTextLayerAsync();

        // Leaving the page editor clears the hint only when the open feature is one of these
        // page-editing tools.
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

    partial void OnEditingPageChanged(PdfEditPageViewModel? oldValue, PdfEditPageViewModel? newValue)
    {
        // Only the edited page carries IsCurrentlyEditing and this subscription, so the old page
        // is unsubscribed.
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

        // Text, trim and clip selections belong to one page, so they are cleared only when a
        // different page instance is being edited.
        if (!ReferenceEquals(oldValue, newValue))
        {
            SelectedTextId = null;
            TrimRect = null;
            ClearClipSelection();
        }

        NotifyOverlayChanged();
    }
}
