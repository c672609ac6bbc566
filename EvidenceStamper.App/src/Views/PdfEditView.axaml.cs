/*
 * Code-behind for the PDF editing screen: it turns pointer, drag-and-drop, picker and size events
 * into calls on the PdfEditViewModel found in DataContext. Size changes of the preview scrollers
 * are pushed into the view model: the full-width preview on every change, the page preview's width
 * only once resizing has settled (via a restartable timer), and its viewport at once. On each
 * DataContext change the view detaches from the previous view model and attaches to the new one,
 * handing it CommitPendingText as CommitPendingEdits. View model property changes then drive
 * scroll resets, scroll restoration and cursor updates.
 */
using System;
using System.ComponentModel;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using Avalonia.VisualTree;
using EvidenceStamper.App.Services;
using EvidenceStamper.App.ViewModels;
using EvidenceStamper.Core.Services;

namespace EvidenceStamper.App.Views;

public partial class PdfEditView : UserControl
{
    // サムネイルのドラッグを始めた位置。閾値を超えたらページ並べ替えのドラッグを開始する
    private Point _dragStartPoint;
    private PdfEditPageViewModel? _draggedPage;
    private Control? _dropIndicatorTarget;
    /// <summary>
    /// Kept separately from ViewModel so the handler and CommitPendingEdits can still be removed
    /// from the old view model after DataContext has already moved on.
    /// </summary>
    private PdfEditViewModel? _subscribedViewModel;

    // プレビューの横幅が変わるたびに再描画すると重くなるため、幅の変化がしばらく止まってから1回だけ幅を報告する
    private readonly DispatcherTimer _previewResizeTimer;
    // 表示中の文書。別の文書に切り替わった時だけスクロール位置などをリセットするために覚えておく
    private Guid? _previewDocumentId;
    // 表示列数を変えた時、どのページを読んでいたかを追って同じ箇所へ戻すための、読み取り線(ビューポート高さの1/4)の位置
    private const double PreviewReadingLine = 0.25;
    /// <summary>
    /// Cleared whenever the column count changes or another document is selected.
    /// </summary>
    private PdfEditPageViewModel? _pinnedReadingPage;
    private double _pinnedOffsetY;
    // 直近に読んでいたページ。表示列数を変えた時にこのページへ戻す
    private PdfEditPageViewModel? _lastReadingPage;
    // 直近のズームの中心(ビューポート座標)
    private Point? _pendingZoomAnchor;
    // プレビュー中のページに重ねるホバー表示と、今その下にあるページ
    private Border? _previewHoverTile;
    private PdfEditPageViewModel? _previewHoverPage;
    // クリックとドラッグを見分ける移動量(ピクセル)のしきい値
    private const double DragThreshold = 4;

    // 文書タブのドラッグを始めた位置。閾値を超えたら並べ替えのドラッグを開始する
    private Point _tabDragStartPoint;
    private PdfEditDocumentTabViewModel? _draggedTab;

    private const double HeadingTextMinWidth = 48;
    private bool _zoomBarPlacementPending;

    public PdfEditView()
    {
        InitializeComponent();
        // Reports the whole scroller size on every bounds change, with no debounce, unlike the
        // page preview below.
        PreviewScroller.PropertyChanged += (_, e) =>
        {
            if (e.Property == Visual.BoundsProperty)
            {
                ViewModel?.SetPreviewViewport(PreviewScroller.Bounds.Width, PreviewScroller.Bounds.Height);
            }
        };
        // Tunnel routing lets OnPreviewWheel see the wheel before the scroller reacts to it;
        // marking it handled on Ctrl keeps the scroller from also scrolling.
        PreviewScroller.AddHandler(PointerWheelChangedEvent, OnPreviewWheel, RoutingStrategies.Tunnel);
        // handledEventsToo lets presses and moves that the list's items already marked handled
        // still reach the drag-tracking handlers.
        DocumentList.AddHandler(PointerPressedEvent, DocumentList_PointerPressed, RoutingStrategies.Bubble, handledEventsToo: true);
        DocumentList.AddHandler(PointerMovedEvent, DocumentList_PointerMoved, RoutingStrategies.Bubble, handledEventsToo: true);
        PageHeadingRow.PropertyChanged += (_, e) =>
        {
            if (e.Property == Visual.BoundsProperty)
            {
                ScheduleZoomBarPlacement();
            }
        };
        PagePreviewZoomHost.PropertyChanged += (_, e) =>
        {
            if (e.Property == Visual.BoundsProperty)
            {
                ScheduleZoomBarPlacement();
            }
        };

        // The timer works as a one-shot: each Tick stops it before reporting, so one settled
        // resize yields one report.
        _previewResizeTimer = new DispatcherTimer { Interval = PreviewResizeSettleDelay };
        _previewResizeTimer.Tick += (_, _) =>
        {
            _previewResizeTimer.Stop();
            ReportPreviewWidth();
        };
        PagePreviewScroller.PropertyChanged += (_, e) =>
        {
            if (e.Property != Visual.BoundsProperty || ViewModel is not { IsPagePreviewMode: true } viewModel)
            {
                return;
            }

            // まだ一度も幅を報告していなければ待たずに報告する
            if (viewModel.PagePreviewRenderWidth == 0)
            {
                ReportPreviewWidth();
                return;
            }

            // Stop then Start restarts the countdown, so a run of resizes closer together than
            // PreviewResizeSettleDelay produces a single report, one interval after the last one.
            _previewResizeTimer.Stop();
            _previewResizeTimer.Start();
        };
        PagePreviewScroller.AddHandler(PointerWheelChangedEvent, OnPagePreviewWheel, RoutingStrategies.Tunnel);
        // Viewport changes, unlike bounds changes, are not debounced: the fit area and zoom layout
        // are refreshed on each one.
        PagePreviewScroller.PropertyChanged += (_, e) =>
        {
            if (e.Property != ScrollViewer.ViewportProperty)
            {
                return;
            }

            ReportPagePreviewFitArea();
            ApplyPagePreviewZoomLayout();
        };
    }

    // Ctrl+ホイールでプレビューを拡大縮小し、ポインタの下にある位置が動かないようスクロール位置を合わせる
    private void OnPreviewWheel(object? sender, PointerWheelEventArgs e)
    {
        var viewModel = ViewModel;
        if (viewModel is null || !e.KeyModifiers.HasFlag(KeyModifiers.Control) || e.Delta.Y == 0)
        {
            return;
        }

        e.Handled = true;
        // Scale, pointer and offset are captured before the zoom command runs, because the ratio
        // and the target offset are both measured against the state before zooming.
        var oldScale = viewModel.PreviewScale;
        var pointer = e.GetPosition(PreviewScroller);
        var offset = PreviewScroller.Offset;
        if (e.Delta.Y > 0)
        {
            viewModel.ZoomInPreviewCommand.Execute(null);
        }
        else
        {
            viewModel.ZoomOutPreviewCommand.Execute(null);
        }

        var ratio = viewModel.PreviewScale / oldScale;
        // When the commands leave the scale unchanged, nothing needs to move and the event stays
        // handled.
        if (Math.Abs(ratio - 1) < 1e-6)
        {
            return;
        }

        // The formula keeps a fixed 16-pixel margin out of the scaling. Example: offset.X 100,
        // pointer.X 200, ratio 2 gives (100+200-16)*2+16-200 = 384, so the content that was under
        // the pointer stays under it.
        const double padding = 16;
        var targetX = (offset.X + pointer.X - padding) * ratio + padding - pointer.X;
        var targetY = (offset.Y + pointer.Y - padding) * ratio + padding - pointer.Y;
        // Posted at Loaded priority so the offset is set after layout for the new scale; set
        // earlier, it would be limited by the old content size.
        Dispatcher.UIThread.Post(() =>
        {
            // Zooming out near the top-left can give negative targets, which are clamped to 0.
            PreviewScroller.Offset = new Vector(Math.Max(0, targetX), Math.Max(0, targetY));
        }, DispatcherPriority.Loaded);
    }

    /// <summary>
    /// Null whenever DataContext holds anything other than a PdfEditViewModel.
    /// </summary>
    private PdfEditViewModel? ViewModel => DataContext as PdfEditViewModel;

    protected override void OnDataContextChanged(EventArgs e)
    {
        base.OnDataContextChanged(e);
        if (_subscribedViewModel is not null)
        {
            _subscribedViewModel.PropertyChanged -= OnViewModelPropertyChanged;
            _subscribedViewModel.CommitPendingEdits = null;
        }
        _subscribedViewModel = ViewModel;
        if (_subscribedViewModel is not null)
        {
            _subscribedViewModel.PropertyChanged += OnViewModelPropertyChanged;
            // CommitPendingEdits is reset to null on detach (above), so a replaced view model
            // cannot call back into this view.
            _subscribedViewModel.CommitPendingEdits = CommitPendingText;
        }
        // Events raised before this subscription were missed, so the cursor, zoom layout and
        // viewport are brought in line with the new view model here.
        UpdateSplitCursor();
        ApplyPagePreviewZoomLayout();
        ViewModel?.SetPreviewViewport(PreviewScroller.Bounds.Width, PreviewScroller.Bounds.Height);
    }

    private void OnViewModelPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        switch (e.PropertyName)
        {
            case nameof(PdfEditViewModel.IsSplitModeActive):
                UpdateSplitCursor();
                break;
            case nameof(PdfEditViewModel.PagePreviewColumns):
                // 列数が変わるとプレビュー側の表示幅の上限も変わる。直前のページが新しい列数でも同じ位置に見えるよう、ビューとサイズの報告が終わってからその席へ戻す
                HidePreviewBookmarkButton();
                _pinnedReadingPage = null;
                if (ViewModel?.IsPagePreviewMode is true)
                {
                    // The reading page is read before posting, so the deferred callback restores
                    // the page that was current when the column count changed.
                    var page = _lastReadingPage;
                    Dispatcher.UIThread.Post(() =>
                    {
                        ReportPreviewWidth();
                        // The page may have been removed from Pages before the callback runs; in
                        // that case only the viewport is reported.
                        if (page is not null && ViewModel?.Pages.Contains(page) is true)
                        {
                            ScrollPreviewToPage(page);
                        }
                        else
                        {
                            ReportPreviewViewport();
                        }
                    }, DispatcherPriority.Background);
                }
                break;
            case nameof(PdfEditViewModel.SelectedDocument):
                var document = ViewModel?.SelectedDocument;
                // Reselecting the same document (same Id) keeps the scroll position and reading
                // state; only a different document resets them.
                if (document is not null && document.Id != _previewDocumentId)
                {
                    _previewDocumentId = document.Id;
                    _pinnedReadingPage = null;
                    _lastReadingPage = null;
                    HidePreviewBookmarkButton();
                    // The default Vector is (0, 0), the top of the preview.
                    PagePreviewScroller.Offset = default;
                }
                break;
            case nameof(PdfEditViewModel.Pages):
                // Background priority lets the page list rebuild before the viewport is reported.
                Dispatcher.UIThread.Post(ReportPreviewViewport, DispatcherPriority.Background);
                break;
            case nameof(PdfEditViewModel.IsBookmarkModeActive):
                HidePreviewBookmarkButton();
                break;
            case nameof(PdfEditViewModel.PagePreviewZoomPercent):
                OnPagePreviewZoomChanged();
                break;
            case nameof(PdfEditViewModel.IsPagePreviewFitPage):
                ApplyPagePreviewZoomLayout();
                break;
            case nameof(PdfEditViewModel.ReadingBookmarkRow):
                // ContainerFromItem gives null when no container exists for the row, and then
                // nothing is scrolled.
                if (ViewModel?.ReadingBookmarkRow is { } row
                    && BookmarkList.ContainerFromItem(row) is { } container)
                {
                    container.BringIntoView();
                }
                break;
        }
    }

    private void UpdateSplitCursor()
    {
        // A null cursor clears the override on both lists outside split mode.
        var cursor = ViewModel?.IsSplitModeActive == true ? PdfEditCursors.Scissors : null;
        ThumbnailsList.Cursor = cursor;
        PagePreviewList.Cursor = cursor;
    }

    private void OnRootDragOver(object? sender, DragEventArgs e)
    {
        // Only drags that carry files are accepted, as a copy; anything else is refused.
        e.DragEffects = e.DataTransfer.Contains(Avalonia.Input.DataFormat.File) ? DragDropEffects.Copy : DragDropEffects.None;
    }

    private async void OnRootDrop(object? sender, DragEventArgs e)
    {
        var files = e.DataTransfer.TryGetFiles();
        if (files is null || ViewModel is null)
        {
            return;
        }

        // Entries without a local path are dropped; if none remain, the view model is not called.
        var paths = files
            .Select(f => f.TryGetLocalPath())
            .Where(p => !string.IsNullOrWhiteSpace(p))
            .Select(p => p!)
            .ToList();
        if (paths.Count > 0)
        {
            await ViewModel.AddFilesAsync(paths);
        }
    }

    private async void OnPickFilesClick(object? sender, RoutedEventArgs e)
    {
        var topLevel = TopLevel.GetTopLevel(this);
        if (topLevel is null || ViewModel is null)
        {
            return;
        }

        var storageProvider = topLevel.StorageProvider;
        // 一覧で扱えるファイルの形式だけが既定で表示・選択されるようにする。「すべてのファイル」を選ぶと制限なしにできる
        var files = await storageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = "編集するファイルを選択",
            AllowMultiple = true,
            FileTypeFilter =
            [
                new FilePickerFileType("対応ファイル") { Patterns = FileTypeDetector.FilePickerPatterns },
                FilePickerFileTypes.All,
            ],
        });

        var paths = files
            .Select(f => f.TryGetLocalPath())
            .Where(p => !string.IsNullOrWhiteSpace(p))
            .Select(p => p!)
            .ToList();
        if (paths.Count > 0)
        {
            await ViewModel.AddFilesAsync(paths);
        }
    }

    private async void OnSaveClick(object? sender, RoutedEventArgs e)
    {
        var topLevel = TopLevel.GetTopLevel(this);
        if (topLevel is null || ViewModel is null)
        {
            return;
        }

        var storageProvider = topLevel.StorageProvider;
        var file = await storageProvider.SaveFilePickerAsync(new FilePickerSaveOptions
        {
            Title = "保存先を選択",
            SuggestedFileName = ViewModel.SuggestedSaveFileName,
            FileTypeChoices =
            [
                new FilePickerFileType("PDF") { Patterns = ["*.pdf"] },
            ],
            DefaultExtension = "pdf",
        });

        // Cancelling the picker gives a null file and therefore a null path, so nothing is saved.
        var path = file?.TryGetLocalPath();
        if (path is not null)
        {
            await ViewModel.SaveAsync(path);
        }
    }

    private async void OnSaveAllClick(object? sender, RoutedEventArgs e)
    {
        var topLevel = TopLevel.GetTopLevel(this);
        if (topLevel is null || ViewModel is null)
        {
            return;
        }

        var storageProvider = topLevel.StorageProvider;
        var folders = await storageProvider.OpenFolderPickerAsync(new FolderPickerOpenOptions
        {
            Title = "一括保存の保存先フォルダを選択",
            AllowMultiple = false,
        });

        // Takes the first chosen folder that has a local path; a cancelled picker gives an empty
        // list and thus null.
        var folder = folders.Select(f => f.TryGetLocalPath()).FirstOrDefault(p => !string.IsNullOrWhiteSpace(p));
        if (folder is not null)
        {
            await ViewModel.SaveAllAsync(folder);
        }
    }

    private async void OnPrintClick(object? sender, RoutedEventArgs e)
    {
        if (ViewModel is null || TopLevel.GetTopLevel(this) is not Window owner)
        {
            return;
        }

        // PrintAsync receives a factory that shows PrintDialog modally over the owner window and
        // returns its PrintJobSettings. Without a Window as the top level, printing does nothing.
        await ViewModel.PrintAsync(request => new PrintDialog(request).ShowDialog<PrintJobSettings>(owner));
    }

    // 編集画面からサムネイル一覧へ戻る。編集中の入力は先に反映しないと失われるため、戻る直前に確定させる
    private void OnBackToThumbnailsClick(object? sender, RoutedEventArgs e)
    {
        CommitPendingText();
        ViewModel?.BackToThumbnailsCommand.Execute(null);
    }

    // サムネイルをクリックしたら選択状態を切り替える。
    // ページの削除ボタンなど別の操作を行うボタンのクリックもバブルアップしてくるため、それは無視する
    private void Thumbnail_Tapped(object? sender, TappedEventArgs e)
    {
        // Only a sender whose DataContext is a page counts; taps that start inside a button on the
        // tile are left to that button.
        if (sender is not Control { DataContext: PdfEditPageViewModel page } || IsInsideButton(e.Source))
        {
            return;
        }

        // 分割モード中はページの選択を切り替えない
        if (ViewModel?.IsSplitModeActive == true)
        {
            return;
        }

        // Each tap flips the page's own selection, so tapping again deselects it.
        page.IsSelected = !page.IsSelected;
    }

    // サムネイルをダブルクリックしたら対象のページを大きく編集する画面を開く。
    // クリック処理と同様に、ボタンのクリックはバブルアップしてくるため無視する
    private async void Thumbnail_DoubleTapped(object? sender, TappedEventArgs e)
    {
        if (ViewModel is null || sender is not Control { DataContext: PdfEditPageViewModel page })
        {
            return;
        }

        if (ViewModel.IsSplitModeActive || IsInsideButton(e.Source))
        {
            return;
        }

        await ViewModel.OpenEditScreenAsync(page);
    }

    /// <summary>
    /// includeSelf makes a tap on the Button itself count too, not only a tap on its content.
    /// </summary>
    private static bool IsInsideButton(object? source)
        => source is Visual visual && visual.FindAncestorOfType<Button>(includeSelf: true) is not null;
}
