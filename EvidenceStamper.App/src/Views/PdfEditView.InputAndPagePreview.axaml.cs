/*
 * Connects the edit view's keyboard, tap and overlay events to view model calls, and keeps the
 * page preview scroller in step with the view model. Input handlers mostly pass display
 * coordinates or the tapped row's data context through. Several of them first commit any open
 * overlay text editor. The preview half reports to the view model the column pixel width, the fit
 * area and the visible page range with the current reading page. It also scrolls a page's row to
 * the viewport top and records a zoom anchor before a zoom layout change. These methods share
 * `_pinnedReadingPage`, `_pinnedOffsetY`, `_pendingZoomAnchor` and `_lastReadingPage`. A page
 * pinned by `AlignPreviewPageTop` overrides the reading-line result in `ReportPreviewViewport`
 * until the scroll offset moves.
 */
using System;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Avalonia.VisualTree;
using CommunityToolkit.Mvvm.Input;
using EvidenceStamper.App.ViewModels;
using EvidenceStamper.Core;

namespace EvidenceStamper.App.Views;

public partial class PdfEditView
{
    /// <summary>
    /// Shortcuts are tried in a fixed order: deleting selected text, clip copy, paste and delete,
    /// then undo and redo, then Escape. Each branch returns once it handles the key. The first
    /// three branches are skipped when the key comes from inside a TextBox, so the box keeps its
    /// own editing keys.
    /// </summary>
    private void OnRootKeyDown(object? sender, KeyEventArgs e)
    {
        var vm = ViewModel;
        if (vm is null)
            return;
        // The ancestor search includes the source itself, so a key sent by a TextBox also counts
        // as inside one.
        if (e.Key is Key.Back or Key.Delete && vm.IsTextModeActive && vm.HasSelectedText &&
            (e.Source as Visual)?.FindAncestorOfType<TextBox>(true) is null)
        {
            vm.DeleteSelectedTextCommand.Execute(null);
            e.Handled = true;
            return;
        }
        // Meta is treated the same as Control for copy, paste, undo and redo.
        var ctrl = (e.KeyModifiers & (KeyModifiers.Control | KeyModifiers.Meta)) != 0;
        if (vm.IsClipModeActive && (e.Source as Visual)?.FindAncestorOfType<TextBox>(true) is null)
        {
            IRelayCommand? command = ctrl
                ? e.Key switch
                {
                    Key.C => vm.CopyClipCommand,
                    Key.V => vm.PasteClipCommand,
                    _ => null
                }
                : e.Key switch
                {
                    Key.Back or Key.Delete => vm.DeleteClipCommand,
                    _ => null
                };
            // In clip mode a matched key is marked handled even when its command cannot run. This
            // keeps Ctrl+C, Ctrl+V and Delete from reaching later branches or other handlers.
            if (command is not null)
            {
                if (command.CanExecute(null))
                    command.Execute(null);
                e.Handled = true;
                return;
            }
        }
        if (ctrl && e.Key is Key.Y or Key.Z &&
            (e.Source as Visual)?.FindAncestorOfType<TextBox>(true) is null)
        {
            // Ctrl+Y, Ctrl+Shift+Z and Ctrl+Shift+Y redo, while plain Ctrl+Z undoes.
            IRelayCommand command = e.Key == Key.Y || (e.KeyModifiers & KeyModifiers.Shift) != 0
                ? vm.RedoCommand
                : vm.UndoCommand;
            if (command.CanExecute(null))
                command.Execute(null);
            e.Handled = true;
            return;
        }
        if (e.Key != Key.Escape)
            return;
        // Escape leaves only the first active mode, checked as tool, then bookmark, then split.
        // Nested modes therefore need one press each.
        if (vm.IsAnyToolModeActive)
        {
            vm.ExitToolModeCommand.Execute(null);
            e.Handled = true;
            return;
        }
        if (vm.IsBookmarkModeActive)
        {
            vm.ExitBookmarkModeCommand.Execute(null);
            e.Handled = true;
            return;
        }
        if (vm.IsSplitModeActive)
        {
            vm.ExitSplitModeCommand.Execute(null);
            e.Handled = true;
        }
    }

    private void BookmarkRow_Tapped(object? sender, TappedEventArgs e)
    {
        var vm = ViewModel;
        if (vm is null || sender is not Control { DataContext: PdfBookmarkRowViewModel row })
            return;
        // Taps on a row's buttons or inside its TextBox editor are ignored, so those controls work
        // without also selecting the row.
        if (IsInsideButton(e.Source) ||
            (e.Source as Visual)?.FindAncestorOfType<TextBox>(true) is not null)
            return;
        // `SelectBookmarkRow` returns the page to show, or null when there is nothing to navigate
        // to.
        var page = vm.SelectBookmarkRow(row);
        if (page is null)
            return;
        if (vm.IsPagePreviewMode)
        {
            ScrollPreviewToPage(page);
            return;
        }
        // In thumbnail mode the thumbnail is only brought into view when its container is
        // realized; otherwise nothing scrolls.
        ThumbnailsList.ContainerFromItem(page)?.BringIntoView();
    }

    private void BookmarkRow_DoubleTapped(object? sender, TappedEventArgs e)
    {
        var vm = ViewModel;
        if (vm is null || sender is not Control { DataContext: PdfBookmarkRowViewModel row } ||
            IsInsideButton(e.Source))
            return;
        // Double-tapping outside the row's buttons switches the row into edit mode.
        vm.BeginBookmarkEdit(row);
    }

    private void BookmarkEditor_KeyDown(object? sender, KeyEventArgs e)
    {
        var vm = ViewModel;
        if (vm is null || sender is not Control { DataContext: PdfBookmarkRowViewModel row })
            return;
        if (e.Key == Key.Enter)
        {
            // Handled is set before the view model call so the key stops here for handlers that
            // skip handled events. Otherwise Escape could also leave a mode through a root key
            // handler.
            e.Handled = true;
            vm.CommitBookmarkEdit(row);
            return;
        }
        if (e.Key == Key.Escape)
        {
            e.Handled = true;
            vm.CancelBookmarkEdit(row);
        }
    }

    private void BookmarkEditor_LostFocus(object? sender, RoutedEventArgs e)
    {
        var vm = ViewModel;
        // Leaving the editor commits the text, so clicking elsewhere keeps the edit instead of
        // discarding it.
        if (vm is not null && sender is Control { DataContext: PdfBookmarkRowViewModel row })
            vm.CommitBookmarkEdit(row);
    }

    private void OnOverlayRectangleDrawn(object? sender, RedactionDrawnEventArgs e)
    {
        var vm = ViewModel;
        if (vm is null || sender is not PdfPageOverlay overlay)
            return;
        // The drawn rectangle is in display coordinates, and the overlay's current mode decides
        // what it becomes. Modes not listed here ignore the rectangle.
        switch (overlay.Mode)
        {
            case PdfOverlayMode.Marker:
                vm.AddMarkerFromDisplay(e.Rect);
                break;
            case PdfOverlayMode.Redact:
                vm.AddRedactionFromDisplay(e.Rect);
                break;
            case PdfOverlayMode.Trim:
                vm.SetTrimRectFromDisplay(e.Rect);
                break;
            case PdfOverlayMode.Clip:
                vm.SetClipRectFromDisplay(e.Rect);
                break;
        }
    }

    private void OnOverlayClipPatchSelected(object? sender, ClipPatchSelectedEventArgs e)
    {
        ViewModel?.SelectClipPatch(e.Id);
    }

    private async void OnOverlayClipMoved(object? sender, ClipMovedEventArgs e)
    {
        var vm = ViewModel;
        // The drag delta is in display units, and the view model converts it during the awaited
        // move.
        if (vm is not null)
            await vm.MoveClipByDisplayAsync(e.DeltaX, e.DeltaY);
    }

    private void OnOverlayTextSelected(object? sender, TextSelectedEventArgs e)
    {
        ViewModel?.SelectText(e.Id);
    }

    private void OnOverlayTextRangeSelected(object? sender, TextRangeSelectedEventArgs e)
    {
        // Passes the text layer and the first and last selected items of a drag selection.
        ViewModel?.AddFromTextSelection(e.Layer, e.First, e.Last);
    }

    private void OnSearchBoxKeyDown(object? sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter || ViewModel is not { } vm)
            return;
        e.Handled = true;
        vm.SearchCommand.Execute(null);
    }

    private async void OnSearchHitTapped(object? sender, TappedEventArgs e)
    {
        var vm = ViewModel;
        if (vm is null || sender is not Control { DataContext: PdfSearchHitViewModel hit })
            return;
        // Tapping the hit's check box only toggles it and does not navigate.
        if ((e.Source as Visual)?.FindAncestorOfType<CheckBox>(true) is not null)
            return;
        // Open overlay text edits are committed before navigating, so typed text is not lost when
        // the page changes.
        CommitPendingText();
        await vm.GoToSearchHitAsync(hit);
    }

    private async void OnNoTextPageClick(object? sender, RoutedEventArgs e)
    {
        var vm = ViewModel;
        if (vm is null || sender is not Control { DataContext: PdfSearchPageLink link })
            return;
        CommitPendingText();
        // Navigates to the first page listed by the link.
        await vm.GoToPageNumberAsync(link.FirstPage);
    }

    private void OnOverlaySpreadCutMoved(object? sender, SpreadCutMovedEventArgs e)
    {
        ViewModel?.SetSpreadCutFromDisplay(e.Position);
    }

    private void OnOverlayTextMoved(object? sender, TextMovedEventArgs e)
    {
        ViewModel?.MoveTextByDisplay(e.Id, e.DeltaX, e.DeltaY);
    }

    private void OnOverlayTextCommitted(object? sender, TextCommittedEventArgs e)
    {
        ViewModel?.CommitTextFromDisplay(e.Id, e.AnchorX, e.AnchorY, e.Text, e.FontSizePoint, e.ColorArgb);
    }

    private void OnCustomColorApplied(object? sender, RoutedEventArgs e)
    {
        // Runs the button's command with its parameter, then closes both the text and the marker
        // colour flyouts, whichever one is open.
        if (sender is Button { Command: { } command } button &&
            command.CanExecute(button.CommandParameter))
            command.Execute(button.CommandParameter);
        e.Handled = true;
        TextMoreColorsButton.Flyout?.Hide();
        MarkerMoreColorsButton.Flyout?.Hide();
    }

    private void CommitPendingText()
    {
        // Both overlays are committed because either one may hold the open editor.
        PlainOverlay.CommitEditor();
        PaperOverlay.CommitEditor();
    }

    private async void EditRailThumbnail_Tapped(object? sender, TappedEventArgs e)
    {
        if (ViewModel is null || sender is not Control { DataContext: PdfEditPageViewModel page })
            return;
        CommitPendingText();
        await ViewModel!.OpenEditScreenAsync(page);
    }

    private void PagePreviewScroller_ScrollChanged(object? sender, ScrollChangedEventArgs e)
    {
        // Every scroll refreshes the reported viewport and the bookmark button shown on the
        // preview.
        ReportPreviewViewport();
        UpdatePreviewBookmarkButton();
    }

    /// <summary>
    /// Reports the pixel width of one preview page column back to the view model.
    /// </summary>
    private void ReportPreviewWidth()
    {
        var vm = ViewModel;
        // Nothing is reported outside preview mode or before the list has a laid-out width.
        if (vm is null || !vm.IsPagePreviewMode || PagePreviewList.Bounds.Width <= 0)
            return;
        // Bounds are in DIPs; the page image is in device pixels, so scale by
        // the render scaling factor.
        var scaling = TopLevel.GetTopLevel(this)?.RenderScaling ?? 1.0;
        var columns = Math.Max(1, vm.PagePreviewColumns);
        // One spacing value is added because n columns share n-1 gaps. For example, a 1000 DIP
        // list with 3 columns gives (1010 / 3) - 20 ≈ 316.7 DIP, which at 1.5 scaling is 475
        // pixels.
        var width = (PagePreviewList.Bounds.Width + 10.0 /*Spacing*/) / columns
                    - 2.0 * 10;                         // minus the column margins
        vm.SetPagePreviewPixelWidth(width * scaling);
    }

    /// <summary>
    /// Reports the visible page range and the page crossing the reading line
    /// to the view model. When the scroll is fully at the bottom, the bottom-most
    /// visible row is reported instead; a page pinned by a click stays reported
    /// while the scroll offset is unchanged.
    /// </summary>
    private void ReportPreviewViewport()
    {
        var vm = ViewModel;
        if (vm is null || !vm.IsPagePreviewMode)
            return;
        if (!PagePreviewScroller.IsEffectivelyVisible)
            return;
        var viewportHeight = PagePreviewScroller.Viewport.Height;
        if (viewportHeight <= 0)
            return;
        // `PreviewReadingLine` is a fraction of the viewport height, and the line sits that far
        // down from the viewport top.
        var readingLine = viewportHeight * PreviewReadingLine;
        var first = -1;
        var last = -1;
        PdfEditPageViewModel? current = null;
        var currentTop = double.NegativeInfinity;
        PdfEditPageViewModel? lowest = null;              // bottom-most visible page
        // Each realized container is a row whose pages start at `StartIndex`. `first` is the
        // smallest start index, `last` is the largest end index, and `lowest` is the first page of
        // the row holding `last`.
        foreach (var container in PagePreviewList.GetRealizedContainers())
        {
            if (!container.IsVisible)
                continue;
            if (container.DataContext is not PdfEditPagePreviewRow row)
                continue;
            if (row.Pages is null || row.Pages.Count == 0)
                continue;
            // Skip realized rows that lie outside the viewport.
            if (container.TranslatePoint(default, PagePreviewScroller) is not { } position)
                continue;
            var top = position.Y;
            var bottom = top + container.Bounds.Height;
            // Rows count as visible even when only partly inside the viewport.
            if (bottom <= 0 || top >= viewportHeight)
                continue;
            var startIndex = row.StartIndex;
            var lastIndex = row.StartIndex + row.Pages.Count - 1;
            first = first < 0 ? startIndex : Math.Min(first, startIndex);
            if (lastIndex > last)
            {
                last = lastIndex;
                lowest = row.Pages[0];
            }
            // `current` becomes the first page of the lowest row whose top is at or above the
            // reading line. With the line at 200 and row tops at -100, 150 and 400, the row at 150
            // wins.
            if (top <= readingLine && top > currentTop)
            {
                current = row.Pages[0];
                currentTop = top;
            }
        }
        // With no visible rows nothing is reported, and `_lastReadingPage` keeps its old value.
        if (first < 0)
            return;
        var offsetY = PagePreviewScroller.Offset.Y;
        // A pin set by `AlignPreviewPageTop` lasts only while the offset stays within 1 DIP of
        // where it was placed. Any real scroll clears it.
        if (_pinnedReadingPage is not null && Math.Abs(offsetY - _pinnedOffsetY) > 1)
            _pinnedReadingPage = null;
        // When scrolled to the bottom, the final rows may never reach the reading line, so the
        // bottom-most row is reported. The `offsetY > 0` check keeps content that cannot scroll
        // from taking this branch.
        if (_pinnedReadingPage is not null)
            current = _pinnedReadingPage;
        else if (offsetY >= PagePreviewScroller.Extent.Height -
                 viewportHeight - 1.0 && offsetY > 0)
            current = lowest;
        // At the very top no page crosses the line — report the first visible one.
        current ??= vm.Pages.ElementAtOrDefault(first);
        // Holds the page reported by the latest call.
        _lastReadingPage = current;
        vm.SetPagePreviewViewport(first, last, current);
    }

    /// <summary>
    /// Scrolls the preview so the page's row top sits at the top of the viewport.
    /// Brings the row into view, then corrects by the measured deviation on up to
    /// two further render passes.
    /// </summary>
    private void ScrollPreviewToPage(PdfEditPageViewModel page)
    {
        var vm = ViewModel;
        if (vm is null)
            return;
        var index = vm.Pages.IndexOf(page);
        if (index < 0)
            return;
        HidePreviewBookmarkButton();
        // Rows hold `PagePreviewColumns` pages each. For example, page index 7 with 3 columns is
        // in row 2.
        var rowIndex = index / Math.Max(1, vm.PagePreviewColumns);
        PagePreviewList.ScrollIntoView(rowIndex);
        // `ScrollIntoView` only makes the row visible, not aligned. The exact alignment is posted
        // at Background priority so it runs after layout has placed the row.
        Dispatcher.UIThread.Post(() => AlignPreviewPageTop(page, rowIndex, 0),
            DispatcherPriority.Background);
    }

    private void AlignPreviewPageTop(PdfEditPageViewModel page, int rowIndex, int attempt)
    {
        // Gives up silently if the row is not realized or no longer holds the page, for example
        // after the column count changed.
        if (PagePreviewList.ContainerFromIndex(rowIndex) is not { } container ||
            container.DataContext is not PdfEditPagePreviewRow row ||
            !row.Pages.Contains(page) ||
            container.TranslatePoint(default, PagePreviewScroller) is not { } position)
            return;
        var maxOffset = Math.Max(0.0, PagePreviewScroller.Extent.Height - PagePreviewScroller.Viewport.Height);
        // `position.Y` is the row top relative to the scroller, so adding it to the offset moves
        // that top to the viewport top. For example, an offset of 1200 with the row at 35 becomes
        // 1235, clamped to the scrollable range.
        var offsetY = Math.Clamp(PagePreviewScroller.Offset.Y + position.Y, 0, maxOffset);
        // Pinning keeps this page reported as current even when the clamp leaves another row on
        // the reading line.
        _pinnedReadingPage = page;
        _pinnedOffsetY = offsetY;
        PagePreviewScroller.Offset = new Vector(PagePreviewScroller.Offset.X, offsetY);
        ReportPreviewViewport();
        // Alignment runs at most three times (attempts 0 to 2). It repeats only while the row was
        // more than half a DIP off, because layout can shift after each pass.
        if (attempt < 2 && Math.Abs(position.Y) > 0.5)
            Dispatcher.UIThread.Post(() => AlignPreviewPageTop(page, rowIndex, attempt + 1),
                DispatcherPriority.Background);
    }

    private void OnPagePreviewWheel(object? sender, PointerWheelEventArgs e)
    {
        var vm = ViewModel;
        // Ctrl+wheel zoom applies only in the one-page view, and this check tests Control alone,
        // without Meta.
        if (vm is not { IsOnePageViewChosen: true } ||
            !e.KeyModifiers.HasFlag(KeyModifiers.Control) || e.Delta.Y == 0)
            return;
        e.Handled = true;
        // The pointer position is available only while the zoom command runs, so a zoom started
        // during it can anchor on the cursor. The finally block clears it even if the command
        // throws.
        _pendingZoomAnchor = e.GetPosition(PagePreviewScroller);
        try
        {
            if (e.Delta.Y > 0)
                vm.ZoomInPagePreviewCommand.Execute(null);
            else
                vm.ZoomOutPagePreviewCommand.Execute(null);
        }
        finally
        {
            _pendingZoomAnchor = null;
        }
    }

    private void OnPagePreviewZoomChanged()
    {
        // The anchor is captured before the layout changes, so it describes the position from
        // before the zoom.
        var anchor = CapturePreviewZoomAnchor();
        ApplyPagePreviewZoomLayout();
        if (ViewModel is not { IsOnePageViewChosen: true })
            return;
        // Re-apply the layout once resizing settles, and realign the anchor
        // after the next layout pass.
        _previewResizeTimer.Stop();
        // Restarting the timer pushes the delayed re-layout back on every zoom change.
        _previewResizeTimer.Start();
        if (anchor is { } value)
            Dispatcher.UIThread.Post(() => AlignPreviewZoomAnchor(value, 0),
                DispatcherPriority.Background);
    }

    private void ApplyPagePreviewZoomLayout()
    {
        var vm = ViewModel;
        // Outside the one-page view the zoom is treated as 100%.
        var zoom = vm is { IsOnePageViewChosen: true } ? vm.PagePreviewZoomPercent / 100.0 : 1.0;
        var fitToPage = vm is { IsOnePageViewChosen: true, IsPagePreviewFitPage: true };
        // Within 0.5% of 100% and not in fit-page mode, the list returns to automatic width (NaN)
        // with no horizontal scrolling.
        if (Math.Abs(zoom - 1.0) < 0.005 && !fitToPage)
        {
            PagePreviewScroller.HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled;
            PagePreviewScroller.VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
            PagePreviewList.Width = double.NaN;
            return;
        }
        PagePreviewScroller.VerticalScrollBarVisibility = ScrollBarVisibility.Visible;
        // A horizontal bar is needed only when the zoomed list is wider than the viewport.
        PagePreviewScroller.HorizontalScrollBarVisibility = zoom > 1
            ? ScrollBarVisibility.Auto
            : ScrollBarVisibility.Disabled;
        var viewportWidth = PagePreviewScroller.Viewport.Width -
                            PagePreviewList.Margin.Left - PagePreviewList.Margin.Right;
        if (viewportWidth <= 0)
            return;
        // For example, an 800 DIP viewport with 20 DIP margins on each side leaves 760, which at
        // 150% gives a width of 1140.
        var desiredWidth = Math.Floor(viewportWidth * zoom);
        // Width is assigned only when it changes, so an equal value does not start another layout
        // pass.
        if (!PagePreviewList.Width.Equals(desiredWidth))
            PagePreviewList.Width = desiredWidth;
    }

    /// <summary>
    /// Reports the area available for fitting a page: the scroller viewport
    /// minus the list margins. Skipped until the viewport has a real size.
    /// </summary>
    private void ReportPagePreviewFitArea()
    {
        var vm = ViewModel;
        if (vm is null)
            return;
        var viewport = PagePreviewScroller.Viewport;
        var width = viewport.Width - PagePreviewList.Margin.Left - PagePreviewList.Margin.Right;
        if (width <= 0 || viewport.Height <= 0)
            return;
        vm.SetPagePreviewFitArea(width, viewport.Height);
    }

    private PreviewZoomAnchor? CapturePreviewZoomAnchor()
    {
        var vm = ViewModel;
        // Returns null outside the one-page view, while the scroller is hidden, or before the list
        // is laid out.
        if (vm is not { IsOnePageViewChosen: true } || !PagePreviewScroller.IsEffectivelyVisible)
            return null;
        if (PagePreviewList.Bounds.Width <= 0 ||
            PagePreviewList.TranslatePoint(default, PagePreviewScroller) is not { } listOrigin)
            return null;
        var viewport = PagePreviewScroller.Viewport;
        // A pending wheel position is used when present. Otherwise the anchor is the horizontal
        // centre at the viewport top in fit-page mode, or at the reading line.
        var point = _pendingZoomAnchor ?? new Point(viewport.Width / 2,
            vm.IsPagePreviewFitPage ? 0 : viewport.Height * PreviewReadingLine);
        Control? nearest = null;
        var nearestTop = 0.0;
        var nearestDistance = double.PositiveInfinity;
        foreach (var container in PagePreviewList.GetRealizedContainers())
        {
            if (!container.IsVisible || container.Bounds.Height <= 0)
                continue;
            if (container.TranslatePoint(default, PagePreviewScroller) is
                not { } containerPosition)
                continue;
            var top = containerPosition.Y;
            // Distance is zero when the point lies inside the row. With the point at y 300, a row
            // spanning 250 to 650 scores 0 and a row starting at 320 scores 20. A strict
            // comparison lets the first of equally distant rows win.
            var distance = point.Y < top
                ? top - point.Y
                : Math.Max(0, point.Y - (top + container.Bounds.Height));
            if (distance < nearestDistance)
            {
                nearest = container;
                nearestTop = top;
                nearestDistance = distance;
            }
        }
        if (nearest is null)
            return null;
        var rowIndex = PagePreviewList.IndexFromContainer(nearest);
        if (rowIndex < 0)
            return null;
        // The anchor is kept as fractions clamped to 0 through 1: down the chosen row and across
        // the list width. This lets it be found again after the sizes change.
        var fromTop = Math.Clamp((point.Y - nearestTop) / nearest.Bounds.Height, 0, 1);
        var horizontal = Math.Clamp((point.X - listOrigin.X) / PagePreviewList.Bounds.Width, 0, 1);
        return new PreviewZoomAnchor(vm.SelectedDocument?.Id, rowIndex, point, fromTop, horizontal);
    }
}
