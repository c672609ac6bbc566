/*
 * Code-behind for the main screen. It rearranges the operation panel and the preview header to fit
 * their current width, imports files that are dropped on the view or chosen in a picker, and lets
 * evidence cards be reordered or merged by dragging them within the list box. Card dragging shares
 * three fields. PointerPressed records the start point. PointerMoved starts the drag and sets the
 * dragged item. DragOver shows an adorner indicator on the card under the pointer. Drop moves or
 * merges the item, and the drag's finally block clears both the indicator and the dragged item.
 * Button handlers open the evidence statement window and export to a chosen folder.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.VisualTree;
using EvidenceStamper.App.Services;
using EvidenceStamper.App.ViewModels;
using EvidenceStamper.App.Views;
using EvidenceStamper.Core.Services;
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;

namespace EvidenceStamper.App.Views;

public partial class MainView : UserControl
{
    /// <summary>
    /// Upper bound for the slider width set in UpdateOperationPanelLayout; the slider never grows
    /// past this even when more room is left.
    /// </summary>
    public const double StampScaleSliderWidth = 100;
    /// <summary>
    /// Lower bound for the slider width; the two-column fit test measures the right column with the
    /// slider at this width.
    /// </summary>
    public const double StampScaleSliderMinWidth = 60;
    /// <summary>
    /// The stacked layout is recognised only by the stamp column sitting in grid row 2, which
    /// UpdateOperationPanelLayout sets.
    /// </summary>
    public bool IsOperationPanelStacked => Grid.GetRow(StampColumn) == 2;
    /// <summary>
    /// Row 1 means the nudge column has been moved under the check and slider rows.
    /// </summary>
    public bool IsStampNudgeBelow => Grid.GetRow(StampNudgeColumn) == 1;

    // 2 列配置のままで操作パネルが収まる見積もり最小幅。
    public double OperationPanelTwoColumnMinWidth { get; private set; }

    /// <summary>
    /// Extra width held back so the layout switches before content reaches the panel edge.
    /// </summary>
    public const double OperationPanelSafetyMargin = 12;
    /// <summary>
    /// The least room the file name box needs beside the heading and zoom panel before it drops to
    /// its own row.
    /// </summary>
    private const double PreviewFileNameBoxMinWidth = 168;

    /// <summary>
    /// Both layouts are recomputed from the new width on every SizeChanged, using the children's
    /// last measured DesiredSize.
    /// </summary>
    public MainView()
    {
        InitializeComponent();
        PreviewHeader.SizeChanged += (_, e) => UpdatePreviewHeaderLayout(e.NewSize.Width);
        OperationPanel.SizeChanged += (_, e) => UpdateOperationPanelLayout(e.NewSize.Width);
    }

    // 操作パネルの横幅に合わせてレイアウトを 2 列（一行）／縦積み切り替え。
    private void UpdateOperationPanelLayout(double panelWidth)
    {
        // A width of zero or less, as before the first layout pass, would force stacking and a
        // minimum slider, so it is ignored.
        if (panelWidth <= 0) return;

        var dividerSpace = OperationPanelDivider.Width
            + OperationPanelDivider.Margin.Left + OperationPanelDivider.Margin.Right;
        var leftWidth = DesiredWidth(PaperColumn) + dividerSpace;

        // 右列（スタンプ）2 行の幅を足し合わせる。
        var checkRow = StampCheckRow.Children.Sum(c => c.DesiredSize.Width)
            + StampCheckRow.Spacing * Math.Max(0, StampCheckRow.Children.Count - 1);
        // The slider row is measured without the slider, because its width is what this method
        // decides.
        var sliderRowWithoutSlider = DesiredWidth(StampScaleHeading) + DesiredWidth(StampScaleValue);
        // When the check row's parent is a layoutable, its right margin and the nudge column's
        // width count as fixed width on the right; otherwise they count as zero.
        var rightFixed = StampCheckRow.Parent is Layoutable nudgeColumn
            ? nudgeColumn.Margin.Right + DesiredWidth(StampNudgeColumn)
            : 0;
        var rightMargins = StampColumn.Margin.Left + StampColumn.Margin.Right;
        // The right column is as wide as the wider of its two rows, plus the fixed part and
        // margins; e.g. checkRow 200, slider row 120 + slider 60 gives max(200, 180) = 200.
        double RightWidth(double slider) => Math.Max(checkRow, sliderRowWithoutSlider + slider)
            + rightFixed + rightMargins;

        // Threshold for outside callers: the narrowest panel that keeps two columns with the
        // smallest slider.
        OperationPanelTwoColumnMinWidth = leftWidth + RightWidth(StampScaleSliderMinWidth)
            + OperationPanelSafetyMargin;

        // 2 列に収まるかの判定: スライダーを最小幅まで縮めて収まるなら収める。
        var maxTwoColumnRight = panelWidth - leftWidth - OperationPanelSafetyMargin;
        // Two columns are kept as long as shrinking the slider is enough; e.g. panel 500, left
        // 220, margin 12 leaves 268, so a right width of 290 at the minimum slider stacks.
        var stack = RightWidth(StampScaleSliderMinWidth) > maxTwoColumnRight;

        // スライダー幅は最小幅から意図した上限 (StampScaleSliderWidth) の範囲に収める。
        var rightAvailable = stack ? panelWidth - OperationPanelSafetyMargin : maxTwoColumnRight;
        // Overflow occurs only when stacked and even the full panel width cannot hold the minimum
        // slider with the nudge column beside it.
        var sliderOverflow = stack && RightWidth(StampScaleSliderMinWidth) > rightAvailable;
        // On overflow the nudge column moves below, so its fixed width is not taken from the
        // slider's space.
        var natural = sliderOverflow
            ? rightAvailable - rightMargins - sliderRowWithoutSlider
            : rightAvailable - rightFixed - rightMargins - sliderRowWithoutSlider;
        // Floor avoids fractional widths, and the clamp keeps the result between 60 and 100; e.g.
        // 137.6 becomes 100 and 42 becomes 60.
        StampScaleSlider.Width = Math.Clamp(Math.Floor(natural), StampScaleSliderMinWidth, StampScaleSliderWidth);

        // 幅が足りないときは微調整列を下段に回す。
        if (IsStampNudgeBelow != sliderOverflow)
        {
            Grid.SetRow(StampNudgeColumn, sliderOverflow ? 1 : 0);
            Grid.SetColumn(StampNudgeColumn, sliderOverflow ? 0 : 1);
            StampNudgeColumn.HorizontalAlignment = sliderOverflow
                ? HorizontalAlignment.Left
                : HorizontalAlignment.Stretch;
            StampNudgeColumn.Margin = sliderOverflow ? new Thickness(0, 4, 0, 0) : default;
        }

        // The nudge placement above is updated even when the stacking state does not change.
        if (IsOperationPanelStacked == stack) return;

        // 縦積みではスタンプ列を用紙列の下段に置く。
        Grid.SetRow(StampColumn, stack ? 2 : 1);
        Grid.SetColumn(StampColumn, stack ? 0 : 2);
        Grid.SetColumnSpan(StampColumn, stack ? 3 : 1);
        StampColumn.Margin = stack ? new Thickness(0, 4, 0, 2) : new Thickness(0, 2, 0, 2);
        OperationPanelDivider.IsVisible = !stack;
    }

    // プレビュー見出しの幅に合わせてファイル名と倍率スライダーの配置を切り替える。
    private void UpdatePreviewHeaderLayout(double headerWidth)
    {
        // The left part is the heading plus the zoom panel; the file name box must fit in what
        // remains.
        var leftWidth = PreviewHeading.DesiredSize.Width + PreviewZoomPanel.DesiredSize.Width;
        var stack = headerWidth < leftWidth + PreviewFileNameBoxMinWidth;
        var row = stack ? 1 : 0;
        // Nothing is done when the box is already in the chosen row.
        if (Grid.GetRow(PreviewFileNameBox) == row) return;
        Grid.SetRow(PreviewFileNameBox, row);
        Grid.SetColumn(PreviewFileNameBox, stack ? 0 : 1);
        Grid.SetColumnSpan(PreviewFileNameBox, stack ? 4 : 1);
        PreviewFileNameBox.Margin = stack
            ? new Thickness(0, 6, 0, 0)
            : new Thickness(10, 0, 8, 0);
    }

    /// <summary>
    /// Null when DataContext is not a MainViewModel; the handlers then return without acting.
    /// </summary>
    private MainViewModel? ViewModel => DataContext as MainViewModel;

    // 証拠カードの並び替えドラッグ用の一時状態。
    // ファイルの取り込みドラッグ（OnRootDrop）とは別に扱う。
    private Point _evidenceDragStartPoint;
    /// <summary>
    /// Non-null only while a card drag started here is in progress; DragOver and Drop refuse card
    /// data when it is null.
    /// </summary>
    private EvidenceItemViewModel? _draggedEvidenceItem;
    /// <summary>
    /// The container currently holding the indicator adorner, kept so that it can be cleared later.
    /// </summary>
    private Control? _dropIndicatorTarget;

    private void OnRootDragOver(object? sender, DragEventArgs e)
    {
        // The root accepts only file drags, as a copy; card moves are handled on the list box.
        e.DragEffects = e.DataTransfer.Contains(DataFormat.File)
            ? DragDropEffects.Copy
            : DragDropEffects.None;
    }

    private async void OnRootDrop(object? sender, DragEventArgs e)
    {
        var files = e.DataTransfer.TryGetFiles();
        if (files == null || ViewModel == null) return;

        // Files with no local path are skipped; if none remain, nothing is imported.
        var paths = files
            .Select(f => f.TryGetLocalPath())
            .Where(p => !string.IsNullOrWhiteSpace(p))
            .Select(p => p!)
            .ToList();
        if (paths.Count > 0)
        {
            await ViewModel.AddFilesAsync(paths, CancellationToken.None);
        }
    }

    private void EvidenceListBox_PointerPressed(object? sender, PointerPressedEventArgs e)
    {
        // Stored relative to the top level (null), the same space PointerMoved uses for its
        // comparison.
        _evidenceDragStartPoint = e.GetPosition(null);
    }

    private async void EvidenceListBox_PointerMoved(object? sender, PointerEventArgs e)
    {
        if (sender is not ListBox listBox) return;
        if (!e.GetCurrentPoint(listBox).Properties.IsLeftButtonPressed) return;
        // Prevents a second drag from starting while DoDragDropAsync is still awaiting.
        if (_draggedEvidenceItem != null) return;

        // テキスト入力中の選択操作はドラッグとして扱わない。
        if ((e.Source as Visual)?.FindAncestorOfType<TextBox>(true) != null) return;

        var position = e.GetPosition(null);
        // Movement under 4 px on both axes counts as a click; e.g. (3, 3) starts no drag, but (5,
        // 0) does.
        if (Math.Abs(position.X - _evidenceDragStartPoint.X) < 4
            && Math.Abs(position.Y - _evidenceDragStartPoint.Y) < 4)
        {
            return;
        }

        // Only a card of this list box can start a drag, not an item of a list nested inside a
        // card.
        var container = FindOwnContainer(listBox, e.Source as Visual);
        if (container == null) return;
        if (listBox.ItemFromContainer(container) is not EvidenceItemViewModel item) return;

        _draggedEvidenceItem = item;
        try
        {
            var data = new DataTransfer();
            // The payload carries only the Id string; Drop takes the item from
            // _draggedEvidenceItem, not from the payload.
            data.Add(DataTransferItem.Create(EvidenceCardFormat, item.Id.ToString()));
            await DragDrop.DoDragDropAsync(e, data, DragDropEffects.Move);
        }
        finally
        {
            // Runs however the drag ends, including a drop outside the window or an exception.
            RemoveDropIndicator();
            _draggedEvidenceItem = null;
        }
    }

    private void EvidenceListBox_DragOver(object? sender, DragEventArgs e)
    {
        if (sender is not ListBox listBox) return;

        // File drags take precedence over card drags: they are marked as a copy, handled so the
        // root does not override them, and shown with no card indicator.
        if (e.DataTransfer.Contains(DataFormat.File))
        {
            e.DragEffects = DragDropEffects.Copy;
            e.Handled = true;
            RemoveDropIndicator();
            return;
        }

        // Card data that did not come from a drag started here is refused.
        if (_draggedEvidenceItem == null || !e.DataTransfer.Contains(EvidenceCardFormat))
        {
            e.DragEffects = DragDropEffects.None;
            return;
        }

        e.DragEffects = DragDropEffects.Move;
        e.Handled = true;
        var container = FindOwnContainer(listBox, e.Source as Visual);
        UpdateDropIndicator(container, e);
    }

    private void EvidenceListBox_DragLeave(object? sender, DragEventArgs e)
    {
        if (sender is not ListBox listBox) return;

        // DragLeave also fires when the pointer moves between child elements, so the indicator is
        // removed only when the pointer is outside the list's bounds.
        var position = e.GetPosition(listBox);
        if (position.X < 0 || position.Y < 0
            || position.X > listBox.Bounds.Width || position.Y > listBox.Bounds.Height)
        {
            RemoveDropIndicator();
        }
    }

    private async void EvidenceListBox_Drop(object? sender, DragEventArgs e)
    {
        RemoveDropIndicator();
        if (sender is not ListBox listBox || ViewModel == null) return;

        if (e.DataTransfer.Contains(DataFormat.File))
        {
            e.Handled = true;
            var paths = e.DataTransfer.TryGetFiles()?
                .Select(f => f.TryGetLocalPath())
                .Where(p => !string.IsNullOrWhiteSpace(p))
                .Select(p => p!)
                .ToList();
            if (paths != null && paths.Count > 0)
            {
                await ViewModel.AddFilesAsync(paths, CancellationToken.None);
            }
            return;
        }

        // The item is kept in a local before the field is cleared, so the later finally block in
        // PointerMoved finds null and has nothing left to undo.
        var dragged = _draggedEvidenceItem;
        if (dragged == null || !e.DataTransfer.Contains(EvidenceCardFormat)) return;

        e.Handled = true;
        _draggedEvidenceItem = null;

        ObservableCollection<EvidenceItemViewModel> items = ViewModel.Items;
        var targetContainer = FindOwnContainer(listBox, e.Source as Visual);
        // A drop with no card under it moves the item to the end of the list.
        if (targetContainer == null)
        {
            // カードのない余白に落とした場合は末尾へ移動する。
            var index = items.IndexOf(dragged);
            if (index >= 0 && index != items.Count - 1)
            {
                items.Move(index, items.Count - 1);
            }
            return;
        }

        if (listBox.ItemFromContainer(targetContainer) is not EvidenceItemViewModel target) return;

        // The middle zone merges the dragged card into the target; dropping a card on itself does
        // nothing.
        var zone = GetDropZone(targetContainer, e);
        if (zone == DropZone.Stack)
        {
            if (!ReferenceEquals(dragged, target))
            {
                await ViewModel.MergeByDragAsync(dragged, target);
            }
            return;
        }

        var oldIndex = items.IndexOf(dragged);
        var newIndex = items.IndexOf(target);
        if (zone == DropZone.After) newIndex++;
        // The index is corrected for the removal of the old entry; e.g. in A B C D, dragging A
        // after C gives 2 + 1 = 3, minus 1 = 2, giving B C A D, and dragging D before B gives
        // Move(3, 1), giving A D B C.
        if (newIndex > oldIndex) newIndex--;
        // Skips moves where an item was not found or the position stays the same.
        if (oldIndex >= 0 && newIndex >= 0 && newIndex < items.Count && oldIndex != newIndex)
        {
            items.Move(oldIndex, newIndex);
        }
    }

    // カードの上 4 割は前、下 4 割は後ろ、中央は重ねる。
    private static DropZone GetDropZone(Control targetContainer, DragEventArgs e)
    {
        var y = e.GetPosition(targetContainer).Y;
        var height = targetContainer.Bounds.Height;
        // A card with no height is treated as a merge target; at a height of 100, y below 40 is
        // Before, above 60 is After, and 40 to 60 is Stack.
        if (height <= 0) return DropZone.Stack;
        if (y < height * 0.4) return DropZone.Before;
        if (y > height * 0.6) return DropZone.After;
        return DropZone.Stack;
    }

    /// <summary>
    /// Walks up to the nearest ListBoxItem; if a nested ItemsControl owns it, the search continues
    /// from that item's parent, and null is returned once no ListBoxItem is left.
    /// </summary>
    private static ListBoxItem? FindOwnContainer(ListBox listBox, Visual? source)
    {
        var current = source;
        while (current != null)
        {
            var container = current.FindAncestorOfType<ListBoxItem>(true);
            if (container == null) return null;
            if (ReferenceEquals(ItemsControl.ItemsControlFromItemContainer(container), listBox))
            {
                return container;
            }
            current = container.GetVisualParent();
        }
        return null;
    }

    private void UpdateDropIndicator(ListBoxItem? targetContainer, DragEventArgs e)
    {
        // Only one indicator exists at a time; the previous one is removed before a new one is
        // placed on every DragOver.
        RemoveDropIndicator();
        if (targetContainer == null) return;

        var zone = GetDropZone(targetContainer, e);
        AdornerLayer.SetAdorner(targetContainer, CreateDropIndicator(zone));
        _dropIndicatorTarget = targetContainer;
    }

    private void RemoveDropIndicator()
    {
        if (_dropIndicatorTarget == null) return;

        AdornerLayer.SetAdorner(_dropIndicatorTarget, null);
        _dropIndicatorTarget = null;
    }

    private static Border CreateDropIndicator(DropZone zone)
    {
        // Stack draws a tinted outline over the whole card; Before and After draw a 3 px bar on
        // the top or bottom edge. Hit testing is off so the adorner does not take drag events.
        if (zone == DropZone.Stack)
        {
            return new Border
            {
                IsHitTestVisible = false,
                HorizontalAlignment = HorizontalAlignment.Stretch,
                VerticalAlignment = VerticalAlignment.Stretch,
                CornerRadius = new CornerRadius(8),
                BorderThickness = new Thickness(2),
                BorderBrush = new SolidColorBrush(AppPalette.CurrentColor(p => p.Accent, 255)),
                Background = new SolidColorBrush(AppPalette.CurrentColor(p => p.Accent, AppPalette.AccentTintAlpha)),
            };
        }

        return new Border
        {
            IsHitTestVisible = false,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            VerticalAlignment = zone == DropZone.Before ? VerticalAlignment.Top : VerticalAlignment.Bottom,
            Height = 3,
            CornerRadius = new CornerRadius(1.5),
            Background = new SolidColorBrush(AppPalette.CurrentColor(p => p.Accent, 255)),
        };
    }

    private async void OnPickFilesClick(object? sender, RoutedEventArgs e)
    {
        var topLevel = TopLevel.GetTopLevel(this);
        if (topLevel == null || ViewModel == null) return;

        var storageProvider = topLevel.StorageProvider;
        // Supported patterns are listed first, with All as a fallback.
        var options = new FilePickerOpenOptions
        {
            Title = "取り込むファイルを選択",
            AllowMultiple = true,
            FileTypeFilter = new[]
            {
                new FilePickerFileType("対応ファイル") { Patterns = FileTypeDetector.FilePickerPatterns },
                FilePickerFileTypes.All,
            },
        };
        var files = await storageProvider.OpenFilePickerAsync(options);
        var paths = files
            .Select(f => f.TryGetLocalPath())
            .Where(p => !string.IsNullOrWhiteSpace(p))
            .Select(p => p!)
            .ToList();
        if (paths.Count > 0)
        {
            await ViewModel.AddFilesAsync(paths, CancellationToken.None);
        }
    }

    private async void OnCreateEvidenceStatementClick(object? sender, RoutedEventArgs e)
    {
        if (ViewModel == null) return;

        // With no items, only a status message is set and no window opens.
        if (ViewModel.Items.Count == 0)
        {
            ViewModel.StatusMessage = "先に証拠を作成してください。（証拠番号付け画面でファイルを取り込むと、その証拠から証拠説明書を作れます。）";
            return;
        }

        // Rows are built from the items as they are when the window opens.
        var statementViewModel = new EvidenceStatementViewModel(ViewModel.BuildStatementRows(), ViewModel.DocumentConverter);
        var window = new EvidenceStatementWindow { DataContext = statementViewModel };
        // Shown as a modal dialog when the host is a Window, and as a plain window otherwise.
        if (TopLevel.GetTopLevel(this) is Window owner)
        {
            await window.ShowDialog(owner);
        }
        else
        {
            window.Show();
        }
    }

    private async void OnExportClick(object? sender, RoutedEventArgs e)
    {
        var topLevel = TopLevel.GetTopLevel(this);
        if (topLevel == null || ViewModel == null) return;

        var storageProvider = topLevel.StorageProvider;
        var options = new FolderPickerOpenOptions
        {
            Title = "出力先フォルダを選択",
            AllowMultiple = false,
        };
        var folders = await storageProvider.OpenFolderPickerAsync(options);
        // The first folder with a local path is used; a cancelled picker or a folder with no local
        // path ends the export.
        var folderPath = folders
            .Select(f => f.TryGetLocalPath())
            .FirstOrDefault(p => !string.IsNullOrWhiteSpace(p));
        if (folderPath == null) return;

        await ViewModel.ExportAsync(folderPath);
    }
}
