/*
 * Handles pointer and drag gestures on the PDF editing view's page preview, page thumbnail strip
 * and document tab list, plus a scroll correction that keeps a zoom anchor in place after
 * relayout. In split mode, pointer moves and presses report to the view model which tile and which
 * half is hovered, and a tap splits there. In bookmark mode, the hovered preview tile gets a
 * floating add-bookmark button. Otherwise, a left-button move past DragThreshold starts a page or
 * tab drag. The drag handlers share _draggedPage or _draggedTab and a single adorner tracked in
 * _dropIndicatorTarget. A drop becomes a reorder call that names the item to land before, or null
 * for the end.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using Avalonia.VisualTree;
using EvidenceStamper.App.Services;
using EvidenceStamper.App.ViewModels;

namespace EvidenceStamper.App.Views;

public partial class PdfEditView : UserControl
{
    /// <summary>Keeps the chosen preview tile where it was picked across a relayout.</summary>
    private void AlignPreviewZoomAnchor(PreviewZoomAnchor anchor, int attempt)
    {
        var vm = ViewModel;
        // The anchor only applies if the one-page view is still chosen, the same document is
        // selected and its row still exists; otherwise the correction is dropped silently.
        if (vm is not { IsOnePageViewChosen: true }
            || vm.SelectedDocument?.Id != anchor.DocumentId
            || anchor.RowIndex >= vm.PagePreviewRows.Count)
            return;

        // The row container may not exist, for example before the row is realized. In that case
        // the first pass scrolls the row into view and retries once layout has run at Background
        // priority, and later passes give up.
        var container = PagePreviewList.ContainerFromIndex(anchor.RowIndex);
        Point rowOrigin;
        Point listOrigin;
        if (container != null
            && container.TranslatePoint(new Point(), PagePreviewScroller) is { } rowPoint
            && PagePreviewList.TranslatePoint(new Point(), PagePreviewScroller) is { } listPoint)
        {
            rowOrigin = rowPoint;
            listOrigin = listPoint;
        }
        else
        {
            if (attempt == 0)
            {
                PagePreviewList.ScrollIntoView(anchor.RowIndex);
                Dispatcher.UIThread.Post(
                    () => AlignPreviewZoomAnchor(anchor, attempt + 1),
                    DispatcherPriority.Background);
            }
            return;
        }

        var current = PagePreviewScroller.Offset;
        // targetY is where the row's top must sit in scroller coordinates so that the picked
        // fraction of the row lands back under the picked point. Example: Point.Y 300, FractionY
        // 0.25 and row height 800 give targetY 100; with the row top at 40 and offset 500, the new
        // offset is 500 + 40 - 100 = 440.
        var targetY = anchor.Point.Y - anchor.FractionY * container!.Bounds.Height;
        var targetX = anchor.Point.X - anchor.FractionX * PagePreviewList.Bounds.Width;
        // The largest valid offsets are extent minus viewport, floored at 0 so content smaller
        // than the viewport cannot produce a negative range for Clamp.
        var maximumY = Math.Max(0.0, PagePreviewScroller.Extent.Height - PagePreviewScroller.Viewport.Height);
        var maximumX = Math.Max(0.0, PagePreviewScroller.Extent.Width - PagePreviewScroller.Viewport.Width);
        PagePreviewScroller.Offset = new Vector(
            Math.Clamp(current.X + listOrigin.X - targetX, 0.0, maximumX),
            Math.Clamp(current.Y + rowOrigin.Y - targetY, 0.0, maximumY));
        // The new viewport is reported after each offset change.
        ReportPreviewViewport();

        // The error is checked with positions measured before this offset change, so another pass
        // is posted while either axis was off by more than half a pixel. Attempts 0 to 3 allow at
        // most four passes.
        if (attempt < 3
            && (Math.Abs(rowOrigin.Y - targetY) > 0.5 || Math.Abs(listOrigin.X - targetX) > 0.5))
        {
            Dispatcher.UIThread.Post(
                () => AlignPreviewZoomAnchor(anchor, attempt + 1),
                DispatcherPriority.Background);
        }
    }

    private void PagePreviewList_PointerPressed(object? sender, PointerPressedEventArgs e)
    {
        // A press also updates the hover, so a tap with no preceding move still targets the
        // pressed tile.
        if (ViewModel?.IsSplitModeActive == true) UpdatePreviewSplitHover(e);
    }

    private void PagePreviewList_PointerMoved(object? sender, PointerEventArgs e)
    {
        var vm = ViewModel;
        if (vm == null) return;
        if (vm.IsSplitModeActive)
        {
            UpdatePreviewSplitHover(e);
            return;
        }
        if (!vm.IsBookmarkModeActive) return;

        // The hovered tile and its page are stored together, so the button placement can later
        // check that the tile has not been reused for another page.
        var tile = FindTile(e.Source as Visual);
        if (tile?.DataContext is not PdfEditPageViewModel page) return;
        _previewHoverTile = tile;
        _previewHoverPage = page;
        UpdatePreviewBookmarkButton();
    }

    private void UpdatePreviewSplitHover(PointerEventArgs e)
    {
        if (ViewModel == null || FindTile(e.Source as Visual) is not { } tile
            || tile.DataContext is not PdfEditPageViewModel page) return;
        var position = e.GetPosition(tile);
        // In a multi-column grid, left and right halves pick before or after; in a single column,
        // top and bottom halves do. Example: on a tile 200 wide, X 120 means after.
        var after = ViewModel.PagePreviewColumns > 1
            ? position.X > tile.Bounds.Width / 2
            : position.Y > tile.Bounds.Height / 2;
        ViewModel.SetSplitHover(page, after);
    }

    private void PagePreviewList_PointerExited(object? sender, PointerEventArgs e)
    {
        ViewModel?.ClearSplitHover();
        // The bookmark button overlays the list, so leaving the list onto the button must not hide
        // it.
        if (PreviewBookmarkAdd.IsVisible
            && new Rect(PreviewBookmarkAdd.Bounds.Size).Contains(e.GetPosition(PreviewBookmarkAdd))) return;
        HidePreviewBookmarkButton();
    }

    private void PagePreviewList_Tapped(object? sender, TappedEventArgs e)
    {
        if (ViewModel is not { } vm || !vm.IsSplitModeActive) return;
        // The split uses the hover position stored by the pointer handlers, not the tap position;
        // marking the event handled stops the tap from going further.
        vm.SplitAtHoverCommand.Execute(null);
        e.Handled = true;
    }

    /// <summary>Places the hover button over the tile it was announced for.</summary>
    private void UpdatePreviewBookmarkButton()
    {
        Border? tile;
        // The button is hidden unless bookmark mode is on, preview mode is on and split mode is
        // off, and unless the stored tile still shows the stored page, is effectively visible and
        // can be mapped into the overlay.
        if (ViewModel is not { IsBookmarkModeActive: true, IsPagePreviewMode: true, IsSplitModeActive: false }
            || (tile = _previewHoverTile) == null
            || _previewHoverPage == null
            || !ReferenceEquals(tile.DataContext, _previewHoverPage)
            || !tile.IsEffectivelyVisible
            || tile.TranslatePoint(new Point(), PagePreviewOverlay) is not { } origin)
        {
            HidePreviewBookmarkButton();
            return;
        }
        // Only the part of the tile inside the overlay counts, so a tile scrolled half out of view
        // places the button within its visible part.
        var visible = new Rect(origin, tile.Bounds.Size)
            .Intersect(new Rect(PagePreviewOverlay.Bounds.Size));
        PreviewBookmarkAdd.IsVisible = true;
        // The button is made visible and measured first, because its DesiredSize is needed before
        // the height check and placement.
        PreviewBookmarkAdd.Measure(Size.Infinity);
        var size = PreviewBookmarkAdd.DesiredSize;
        // The visible strip must fit the button plus 16 pixels, or the button is hidden.
        if (visible.Height < size.Height + 16)
        {
            HidePreviewBookmarkButton();
            return;
        }
        // The button is centered horizontally and sits 12 pixels above the visible bottom.
        // Example: visible X 100, width 200 and button width 80 give left 160.
        Canvas.SetLeft(PreviewBookmarkAdd, Math.Round(visible.X + (visible.Width - size.Width) / 2));
        Canvas.SetTop(PreviewBookmarkAdd, Math.Round(visible.Bottom - size.Height - 12));
    }

    private void HidePreviewBookmarkButton()
    {
        PreviewBookmarkAdd.IsVisible = false;
        _previewHoverTile = null;
        _previewHoverPage = null;
    }

    private void PreviewBookmarkAdd_Click(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        if (ViewModel is { } vm && _previewHoverPage is { } page)
        {
            vm.AddBookmarkCommand.Execute(page);
        }
    }

    private void PreviewBookmarkAdd_PointerExited(object? sender, PointerEventArgs e)
    {
        // Dodging the button is forgiven: only leaving the viewport hides it.
        if (!new Rect(PagePreviewScroller.Bounds.Size).Contains(e.GetPosition(PagePreviewScroller)))
        {
            HidePreviewBookmarkButton();
        }
    }

    // ----- Reordering -----

    private void ThumbnailsList_PointerPressed(object? sender, PointerPressedEventArgs e)
    {
        // The start point is in top-level coordinates, the same space that PointerMoved compares
        // against.
        _dragStartPoint = e.GetPosition(null);
        if (ViewModel?.IsSplitModeActive == true) UpdateSplitHover(e);
    }

    private void UpdateSplitHover(PointerEventArgs e)
    {
        if (ViewModel == null) return;
        var tile = FindTile(e.Source as Visual);
        if (tile?.DataContext is not PdfEditPageViewModel page) return;
        // Thumbnails always split by left and right half, whatever the column count.
        ViewModel.SetSplitHover(page, e.GetPosition(tile).X > tile.Bounds.Width / 2);
    }

    private void ThumbnailsList_PointerExited(object? sender, PointerEventArgs e)
        => ViewModel?.ClearSplitHover();

    private void ThumbnailsList_Tapped(object? sender, TappedEventArgs e)
    {
        if (ViewModel is not { } vm || !vm.IsSplitModeActive) return;
        vm.SplitAtHoverCommand.Execute(null);
        e.Handled = true;
    }

    private async void ThumbnailsList_PointerMoved(object? sender, PointerEventArgs e)
    {
        if (sender is not Visual root) return;
        if (ViewModel?.IsSplitModeActive == true)
        {
            UpdateSplitHover(e);
            return;
        }
        // Only a held left button can start a drag.
        if (!e.GetCurrentPoint(root).Properties.IsLeftButtonPressed) return;
        if (_draggedPage != null) return;  // single drag at a time
        if (e.Source is Visual source
            && source.FindAncestorOfType<Button>(true) != null)
        {
            // Button clicks must not turn into drags.
            return;
        }
        var position = e.GetPosition(null);
        // The drag starts only once either axis moves DragThreshold or more from the press point.
        if (Math.Abs(position.X - _dragStartPoint.X) < DragThreshold
            && Math.Abs(position.Y - _dragStartPoint.Y) < DragThreshold)
        {
            return;
        }
        if (FindTile(e.Source as Visual)?.DataContext is not PdfEditPageViewModel page) return;
        // The page is set before awaiting, so moves during the drag return early. The finally
        // block clears it and any indicator whether the drag was dropped or cancelled.
        _draggedPage = page;
        try
        {
            var data = new DataTransfer();
            // The payload carries the page Id as text, but the drop handler reorders using
            // _draggedPage; the format check only keeps foreign drags out.
            data.Add(DataTransferItem.Create(PdfEditPageFormat, page.Id.ToString()));
            await DragDrop.DoDragDropAsync(e, data, DragDropEffects.Move);
        }
        finally
        {
            RemoveDropIndicator();
            _draggedPage = null;
        }
    }

    private void ThumbnailsList_DragOver(object? sender, DragEventArgs e)
    {
        // Foreign data, or a drag that did not start in this view, is refused with no effect.
        if (_draggedPage == null || !e.DataTransfer.Contains(PdfEditPageFormat))
        {
            e.DragEffects = DragDropEffects.None;
            return;
        }
        e.DragEffects = DragDropEffects.Move;
        e.Handled = true;
        var tile = FindTile(e.Source as Visual);
        UpdateDropIndicator(tile, e);
    }

    private void ThumbnailsList_DragLeave(object? sender, DragEventArgs e)
    {
        if (sender is not Control root) return;
        var position = e.GetPosition(root);
        // DragLeave also fires when crossing between child elements, so the indicator is removed
        // only when the pointer is really outside the list's bounds.
        if (position.X < 0 || position.Y < 0
            || position.X > root.Bounds.Width || position.Y > root.Bounds.Height)
        {
            RemoveDropIndicator();
        }
    }

    private void ThumbnailsList_Drop(object? sender, DragEventArgs e)
    {
        RemoveDropIndicator();
        if (ViewModel == null) return;
        if (_draggedPage is not { } dragged
            || !e.DataTransfer.Contains(PdfEditPageFormat)) return;
        e.Handled = true;
        // The drag is cleared before any early return, so a drop on empty space or on the dragged
        // tile itself still ends the drag.
        _draggedPage = null;
        if (FindTile(e.Source as Visual) is not { } tile
            || tile.DataContext is not PdfEditPageViewModel target
            || ReferenceEquals(target, dragged))
        {
            return;
        }
        // A drop on the right half means after the target, which is turned into before its
        // successor. Example: for pages [A, B, C], the right half of B passes C, and the right
        // half of C passes null.
        if (e.GetPosition(tile).X > tile.Bounds.Width / 2)
        {
            // After the target means before its successor; null means the end.
            var all = ViewModel.Pages;
            var index = all.IndexOf(target);
            var after = index >= 0 && index + 1 < all.Count ? all[index + 1] : null;
            ViewModel.ReorderByDrag(dragged, after);
        }
        else
        {
            ViewModel.ReorderByDrag(dragged, target);
        }
    }

    private static Border? FindTile(Visual? source)
    {
        // The search walks visual parents from the hit element up to the nearest Border with class
        // pdfEditThumb, and returns null if there is none.
        for (var current = source; current != null; current = current.GetVisualParent())
        {
            if (current is Border border && border.Classes.Contains("pdfEditThumb"))
                return border;
        }
        return null;
    }

    // Direction is read from the pointer, not ViewModel state, so the adorner
    // updates synchronously with the gesture instead of waiting for a Notify
    // round trip through the binding pipeline.
    private void UpdateDropIndicator(Border? tile, DragEventArgs e)
    {
        // DragOver repeats; tear down first so the single-indicator
        // invariant survives target changes mid-drag.
        RemoveDropIndicator();
        if (tile == null) return;
        var after = e.GetPosition(tile).X > tile.Bounds.Width / 2;
        // The tile is remembered, so RemoveDropIndicator can later clear exactly this adorner.
        AdornerLayer.SetAdorner(tile, CreateDropIndicator(after));
        _dropIndicatorTarget = tile;
    }

    private void RemoveDropIndicator()
    {
        if (_dropIndicatorTarget == null) return;
        AdornerLayer.SetAdorner(_dropIndicatorTarget, null);
        _dropIndicatorTarget = null;
    }

    /// <summary>
    /// The indicator is a 3-pixel accent bar on the left or right edge. It is not hit-testable, so
    /// it never becomes the source of later pointer or drag events.
    /// </summary>
    private static Border CreateDropIndicator(bool after) => new()
    {
        IsHitTestVisible = false,
        VerticalAlignment = VerticalAlignment.Stretch,
        HorizontalAlignment = after ? HorizontalAlignment.Right : HorizontalAlignment.Left,
        Width = 3,
        CornerRadius = new CornerRadius(1.5),
        Background = new SolidColorBrush(AppPalette.CurrentColor(p => p.Accent)),
    };

    /// <summary>
    /// This start point is kept apart from the thumbnail one, so each list measures its own drag
    /// threshold.
    /// </summary>
    private void DocumentList_PointerPressed(object? sender, PointerPressedEventArgs e)
        => _tabDragStartPoint = e.GetPosition(null);

    private async void DocumentList_PointerMoved(object? sender, PointerEventArgs e)
    {
        if (sender is not ListBox list) return;
        if (!e.GetCurrentPoint(list).Properties.IsLeftButtonPressed) return;
        // One tab drag in flight at a time.
        if (_draggedTab != null) return;
        // Button clicks and the name editor must not start a drag.
        if ((e.Source as Visual)?.FindAncestorOfType<Button>(true) != null
            || (e.Source as Visual)?.FindAncestorOfType<TextBox>(true) != null)
            return;
        var position = e.GetPosition(null);
        if (Math.Abs(position.X - _tabDragStartPoint.X) < DragThreshold
            && Math.Abs(position.Y - _tabDragStartPoint.Y) < DragThreshold)
            return;
        // Only a row of this list can start a drag, and a tab whose name is being edited cannot be
        // dragged.
        if (FindDocumentRow(list, e.Source as Visual)?.DataContext
            is not PdfEditDocumentTabViewModel tab
            || tab.IsEditing) return;

        _draggedTab = tab;
        try
        {
            var data = new DataTransfer();
            data.Add(DataTransferItem.Create(PdfEditDocumentTabFormat, tab.Id.ToString()));
            await DragDrop.DoDragDropAsync(e, data, DragDropEffects.Move);
        }
        finally
        {
            RemoveDropIndicator();
            _draggedTab = null;
        }
    }

    private void DocumentList_DragOver(object? sender, DragEventArgs e)
    {
        if (sender is not ListBox list
            || _draggedTab == null
            || !e.DataTransfer.Contains(PdfEditDocumentTabFormat)) return;
        e.DragEffects = DragDropEffects.Move;
        e.Handled = true;
        // Tab drags share _dropIndicatorTarget with page drags and show the same single indicator,
        // split by top and bottom half.
        RemoveDropIndicator();
        if (FindDocumentRow(list, e.Source as Visual) is not { } row) return;
        AdornerLayer.SetAdorner(row, CreateRowDropIndicator(IsLowerHalf(row, e)));
        _dropIndicatorTarget = row;
    }

    private void DocumentList_DragLeave(object? sender, DragEventArgs e)
    {
        if (sender is not Control root) return;
        var position = e.GetPosition(root);
        if (position.X < 0 || position.Y < 0
            || position.X > root.Bounds.Width || position.Y > root.Bounds.Height)
            RemoveDropIndicator();
    }

    private void DocumentList_Drop(object? sender, DragEventArgs e)
    {
        if (sender is not ListBox list
            || ViewModel is not { } vm
            || _draggedTab is not { } dragged
            || !e.DataTransfer.Contains(PdfEditDocumentTabFormat)) return;

        RemoveDropIndicator();
        e.Handled = true;
        _draggedTab = null;
        if (FindDocumentRow(list, e.Source as Visual) is not { } row
            || row.DataContext is not PdfEditDocumentTabViewModel target
            || ReferenceEquals(target, dragged)) return;

        if (IsLowerHalf(row, e))
        {
            // After the target: null when it already is the last tab.
            var all = vm.Documents;
            var index = all.IndexOf(target);
            // Example: for tabs [A, B, C], a drop on the lower half of B passes C, and on the
            // lower half of C passes null.
            var after = index >= 0 && index + 1 < all.Count ? all[index + 1] : null;
            vm.ReorderDocumentByDrag(dragged, after);
        }
        else
        {
            vm.ReorderDocumentByDrag(dragged, target);
        }
    }

    private static bool IsLowerHalf(Control container, DragEventArgs e)
        => e.GetPosition(container).Y > container.Bounds.Height / 2;

    private static Border CreateRowDropIndicator(bool after) => new()
    {
        IsHitTestVisible = false,
        HorizontalAlignment = HorizontalAlignment.Stretch,
        VerticalAlignment = after ? VerticalAlignment.Bottom : VerticalAlignment.Top,
        Height = 3,
        CornerRadius = new CornerRadius(1.5),
        Background = new SolidColorBrush(AppPalette.CurrentColor(p => p.Accent)),
    };

    private static ListBoxItem? FindDocumentRow(ListBox listBox, Visual? source)
    {
        var row = source?.FindAncestorOfType<ListBoxItem>(true);
        // The container must belong to this ListBox, so items of a nested list are not taken as
        // document rows.
        return row != null && ItemsControl.ItemsControlFromItemContainer(row) == listBox
            ? row : null;
    }

    private void DocumentRow_DoubleTapped(object? sender, TappedEventArgs e)
    {
        if (ViewModel == null
            || sender is not Control row
            || row.DataContext is not PdfEditDocumentTabViewModel tab
            || IsInsideButton(e.Source)) return;
        // A double-tap on a row starts renaming, unless it lands inside a button.
        ViewModel.BeginDocumentRename(tab);
    }

    private void DocumentList_KeyDown(object? sender, KeyEventArgs e)
    {
        if (e.Key != Key.F2) return;
        if (ViewModel is not { } vm || vm.SelectedDocument is not { } tab) return;
        // F2 typed inside a TextBox, such as the name editor, is left to the editor.
        if (e.Source is Visual visual && visual.FindAncestorOfType<TextBox>(true) != null) return;
        e.Handled = true;
        vm.BeginDocumentRename(tab);
    }

    private void DocumentNameEditor_KeyDown(object? sender, KeyEventArgs e)
    {
        if (ViewModel == null || sender is not Control { DataContext: PdfEditDocumentTabViewModel tab }) return;
        if (e.Key == Key.Enter)
        {
            e.Handled = true;
            ViewModel.CommitDocumentRename(tab);
            // Focus goes back to the document list after commit or cancel, so later keys such as
            // F2 reach DocumentList_KeyDown.
            DocumentList.Focus();
        }
        else if (e.Key == Key.Escape)
        {
            e.Handled = true;
            ViewModel.CancelDocumentRename(tab);
            DocumentList.Focus();
        }
    }

    private void DocumentNameEditor_LostFocus(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        if (ViewModel == null || sender is not Control { DataContext: PdfEditDocumentTabViewModel tab }) return;
        // Leaving the editor commits the name, the same as Enter.
        ViewModel.CommitDocumentRename(tab);
    }

    private void ScheduleZoomBarPlacement()
    {
        // Calls are coalesced: any number before the Loaded-priority callback runs lead to a
        // single UpdateZoomBarPlacement. The flag is reset before the update, so a call made
        // during it schedules a new pass.
        if (_zoomBarPlacementPending) return;
        _zoomBarPlacementPending = true;
        Dispatcher.UIThread.Post(() =>
        {
            _zoomBarPlacementPending = false;
            UpdateZoomBarPlacement();
        }, DispatcherPriority.Loaded);
    }
}
