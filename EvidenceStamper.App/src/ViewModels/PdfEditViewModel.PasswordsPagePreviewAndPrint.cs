/*
 * Holds the per-document password entries, the compression size estimate, the page preview views
 * and zoom, the lazy rendering of preview bitmaps, the reading-bookmark marker, and printing for
 * the PDF editor view model. Passwords live in _passwords, keyed by document Id. They are read
 * back by ResolveSavePassword, which printing also uses. Changes to the viewport, tile width or
 * pages go through UpdatePagePreviews. That method first shows whatever _pagePreviewCache already
 * has, then starts RunPreviewRenderLoopAsync if a wanted page is still missing. The loop renders
 * one page at a time in WantedPreviewPages order, caches the result and reassigns images, using
 * _shownPreviewKeys, _failedPreviewKeys and _previewRenderLoopRunning as shared state.
 */
using System;
using Avalonia.Media.Imaging;
using System.IO;
using System.Linq;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using EvidenceStamper.App.Services;
using EvidenceStamper.Core.Models;
using EvidenceStamper.Core.Services;

namespace EvidenceStamper.App.ViewModels;

public sealed partial class PdfEditViewModel
{
    /// <summary>圧縮オンならPDF出力で画像化されるdpi、オフなら0</summary>
    private int PreviewCompressionDpi()
    {
        var c = SelectedCompression;
        // A null selection and a disabled one both give 0, so callers can read 0 as "no
        // rasterizing".
        return c is { Enabled: true } ? c.Dpi : 0;
    }

    /// <summary>圧縮の見積もりを取り直す（オフならサイズ情報ごと消す）</summary>
    private async void RefreshCompressionEstimate()
    {
        // An estimate that is still running is cancelled first, so a result for an older document
        // or setting can no longer be published.
        _compressionEstimateCts?.Cancel();
        _compressionEstimateCts = null;

        var doc = SelectedDocumentData;
        // The estimate text is cleared unless the compress panel is open, a document is selected,
        // its compression is enabled and it has at least one page.
        if (OpenDocumentPanelKey != CompressFeatureKey || doc is null || doc.Compression is not { Enabled: true } || doc.Pages is not { Count: > 0 })
        {
            CompressionEstimateText = null;
            CompressionEstimateNote = null;
            return;
        }

        var compression = doc.Compression;
        // A cache hit needs the very same Pages instance (a reference comparison), equal
        // PageNumbers and the same Dpi. A new list instance forces a fresh estimate even if it
        // holds the same pages.
        if (_compressionEstimateCache is { } cached && ReferenceEquals(cached.Pages, doc.Pages)
            && cached.PageNumbers == doc.PageNumbers && cached.Dpi == compression.Dpi)
        {
            // 設定とページが前回と同じなら計算し直さない
            CompressionEstimateText = cached.Text;
            CompressionEstimateNote = cached.Note;
            return;
        }

        // Each request gets its own token source. Storing it in the field lets a later call cancel
        // this one, and lets this call detect below that it has been superseded.
        var cts = new CancellationTokenSource();
        _compressionEstimateCts = cts;
        CompressionEstimateText = "見積もり中…";
        CompressionEstimateNote = null;

        string text;
        string? note = null;
        try
        {
            // The estimate runs on the thread pool. ConfigureAwait(true) brings the continuation
            // back to the caller's context, so the property setters below run there.
            var estimate = await Task.Run(() => PdfCompressionEstimator.EstimateAsync(doc, _pdfRenderer, compression, cts.Token)).ConfigureAwait(true);
            text = PdfCompressionEstimator.DescribeSizes(estimate);
            // For example, 1,000,000 current bytes and 960,000 compressed bytes gives 960,000 ≥
            // 950,000, so the note is set; 940,000 compressed bytes would leave it null.
            if (estimate.CompressedBytes >= estimate.CurrentBytes * 0.95)
            {
                note = "圧縮しても小さくなりません";
            }
        }
        catch (OperationCanceledException)
        {
            // The texts are left alone on cancellation, because the call that cancelled this one
            // has already set its own.
            return;
        }
        catch
        {
            // Any other failure still produces text, and that text is cached below for these pages
            // and dpi. It is not retried until the page list, page numbers or dpi change.
            text = "見積もれませんでした";
        }

        // 計算中に別の問いかけが走っていたら、その結果を採用する
        if (cts.IsCancellationRequested || !ReferenceEquals(_compressionEstimateCts, cts))
        {
            return;
        }
        // The cache holds the Pages reference captured before the await, which is what the
        // reference check at the top compares against.
        _compressionEstimateCache = (doc.Pages, doc.PageNumbers, compression.Dpi, text, note);
        CompressionEstimateText = text;
        CompressionEstimateNote = note;
    }

    private PasswordEntry? SelectedPasswordEntry
    {
        // Only reads the dictionary: with no selected tab, or no entry yet for it, the getters
        // fall back to false or empty without creating an entry.
        get
        {
            var tab = SelectedDocument;
            return tab is not null && _passwords.TryGetValue(tab.Id, out var entry) ? entry : null;
        }
    }

    private PasswordEntry? EnsureSelectedPasswordEntry()
    {
        // The setters use this, so the first write for a tab creates its entry under the tab's Id.
        var tab = SelectedDocument;
        if (tab is null)
        {
            return null;
        }
        if (!_passwords.TryGetValue(tab.Id, out var entry))
        {
            _passwords[tab.Id] = entry = new PasswordEntry();
        }
        return entry;
    }

    /// <summary>パスワードは文書ごとに持つ（画面に出ているのが今の文書の分）</summary>
    public bool PasswordEnabled
    {
        get => SelectedPasswordEntry?.Enabled ?? false;
        set
        {
            var entry = EnsureSelectedPasswordEntry();
            // Setting the current value again returns early, so no change notifications are
            // raised.
            if (entry is null || entry.Enabled == value)
            {
                return;
            }
            entry.Enabled = value;
            if (!value)
            {
                // オフにしたらパスワードも消す（前に入れた文字が残ると、同じ物だと思って保存しかねない）
                entry.Password = string.Empty;
                entry.Confirm = string.Empty;
                // Password and Confirm were changed directly on the entry, not through their
                // setters, so their notifications are raised here.
                OnPropertyChanged(nameof(PasswordText));
                OnPropertyChanged(nameof(PasswordConfirmText));
            }

            OnPropertyChanged(nameof(PasswordEnabled));
            NotifyPasswordStatusChanged();
        }
    }

    public string PasswordText
    {
        get => SelectedPasswordEntry?.Password ?? string.Empty;
        set
        {
            var entry = EnsureSelectedPasswordEntry();
            // Null is treated as empty, so the stored password is never null and assigning null to
            // an empty entry is a no-op.
            if (entry is null || entry.Password == (value ?? string.Empty))
            {
                return;
            }
            entry.Password = value ?? string.Empty;
            OnPropertyChanged(nameof(PasswordText));
            NotifyPasswordStatusChanged();
        }
    }

    public string PasswordConfirmText
    {
        get => SelectedPasswordEntry?.Confirm ?? string.Empty;
        set
        {
            var entry = EnsureSelectedPasswordEntry();
            if (entry is null || entry.Confirm == (value ?? string.Empty))
            {
                return;
            }
            entry.Confirm = value ?? string.Empty;
            OnPropertyChanged(nameof(PasswordConfirmText));
            NotifyPasswordStatusChanged();
        }
    }

    /// <summary>チェックONで保存できない中身のときはその理由。問題が無ければnull</summary>
    private static string? PasswordProblem(PasswordEntry entry)
    {
        // The order of checks decides which message appears. With password "ab" and an empty
        // confirmation, the empty-confirmation message wins even though the two also differ.
        if (!entry.Enabled)
        {
            return null;
        }
        if (entry.Password.Length == 0)
        {
            return "空のままでは保存できません";
        }
        if (entry.Confirm.Length == 0)
        {
            return "確認用が空のため保存できません";
        }
        return entry.Password != entry.Confirm ? "不一致のため保存できません" : null;
    }

    /// <summary>入力欄の下に出す一言。チェックONのときだけ</summary>
    public string? PasswordStatusText
    {
        get
        {
            var entry = SelectedPasswordEntry;
            if (entry is null || !entry.Enabled)
            {
                return null;
            }
            // A disabled entry gives null so the line hides; an enabled entry with no problem
            // reports that the two fields match.
            return PasswordProblem(entry) ?? "一致しています";
        }
    }

    /// <summary>チェックONで保存できない中身のとき（赤く出す）</summary>
    public bool IsPasswordProblem
    {
        get
        {
            var entry = SelectedPasswordEntry;
            return entry is not null && entry.Enabled && PasswordProblem(entry) is not null;
        }
    }

    /// <summary>
    /// Neither derived property has a backing field, so every setter that changes Enabled, Password
    /// or Confirm must call this.
    /// </summary>
    private void NotifyPasswordStatusChanged()
    {
        OnPropertyChanged(nameof(PasswordStatusText));
        OnPropertyChanged(nameof(IsPasswordProblem));
    }

    /// <summary>PDFに残すべきものを決める。失敗は表示用の文章にして返す</summary>
    private string? ResolveSavePassword(PdfEditDocument document, out string? problem)
    {
        // A null return means either no password is needed or the password is invalid; problem
        // tells the two apart. An enabled entry with "a" and "b" returns null with the mismatch
        // message.
        problem = null;
        if (!_passwords.TryGetValue(document.Id, out var entry) || !entry.Enabled)
        {
            return null;
        }
        problem = PasswordProblem(entry);
        return problem is null ? entry.Password : null;
    }

    /// <summary>一覧から消えた文書のパスワードを捨てる</summary>
    private void PruneDocumentPasswords()
    {
        var liveIds = _documents.Select(d => d.Id).ToHashSet();
        // The ids are copied with ToList first, because removing entries while enumerating Keys
        // would throw.
        foreach (var id in _passwords.Keys.Where(id => !liveIds.Contains(id)).ToList())
        {
            _passwords.Remove(id);
        }
    }

    [RelayCommand]
    private void CloseDocument(PdfEditDocumentTabViewModel? tab)
    {
        if (tab is null)
        {
            return;
        }
        // A tab that is no longer in _documents is ignored.
        var index = _documents.FindIndex(d => d.Id == tab.Id);
        if (index < 0)
        {
            return;
        }
        var closingName = _documents[index].DisplayName;
        // The workspace is snapshotted before anything changes so the history can restore the
        // closed document.
        var documentsBefore = SnapshotWorkspace();
        ResetHistoryCoalescing();
        _history.RecordBeforeChange(documentsBefore);
        var remaining = _documents.Where(d => d.Id != tab.Id).ToList();
        // If the closed tab was selected, the document that now sits at its index is picked, or
        // the new last one. Closing index 2 of three leaves two, and Math.Min(2, 1) picks index 1.
        // No documents left gives null. Otherwise the current selection is kept.
        var selectId = SelectedDocument?.Id == tab.Id
            ? (remaining.Count > 0 ? remaining[Math.Min(index, remaining.Count - 1)].Id : (Guid?)null)
            : SelectedDocument?.Id;
        ReplaceWorkspace(remaining, selectId);
        UpdateHistoryFlags();
        StatusMessage = $"文書を一覧から外しました（元のファイルはそのまま。「元に戻す」で戻せます）: {closingName}";
    }

    /// <summary>ページを一枚ずつの一覧で見ているとき</summary>
    public bool IsPagePreviewMode => PagePreviewColumns > 0;

    /// <summary>リボンのラジオ用</summary>
    public bool IsThumbnailViewChosen => PagePreviewColumns == 0;

    public bool IsOnePageViewChosen => PagePreviewColumns == 1;
    public bool IsFourPageViewChosen => PagePreviewColumns == 2;
    public bool IsNinePageViewChosen => PagePreviewColumns == 3;

    [RelayCommand]
    private void ShowThumbnailView()
    {
        PagePreviewColumns = 0;
    }

    [RelayCommand]
    private void ShowPagePreviewView()
    {
        PagePreviewColumns = 1;
    }

    [RelayCommand]
    private void ShowFourPagePreviewView()
    {
        PagePreviewColumns = 2;
    }

    [RelayCommand]
    private void ShowNinePagePreviewView()
    {
        PagePreviewColumns = 3;
    }

    /// <summary>
    /// The value is formatted with no decimals, so 87.4 shows as "87%".
    /// </summary>
    public string PagePreviewZoomLabel => $"{PagePreviewZoomPercent:0}%";

    /// <summary>いま「幅に合わせる」表示（100%で、ページに合わせるを選んだ印が付いていない）か</summary>
    public bool IsPagePreviewFitWidth => !IsPagePreviewFitPage && Math.Abs(PagePreviewZoomPercent - 100) < 0.5;

    [RelayCommand]
    private void ZoomInPagePreview()
    {
        // Stepped zoom applies only in the one-page view.
        if (!IsOnePageViewChosen)
        {
            return;
        }
        var current = PagePreviewZoomPercent;
        // Turning fit-page off stops later ApplyPagePreviewFitPage calls from overriding the
        // manual zoom.
        IsPagePreviewFitPage = false;
        // Picks the first step more than 0.5 above the current value, or the largest step. The
        // margin keeps a current value of 74.8 from landing on a step of 75 and appearing not to
        // move.
        PagePreviewZoomPercent = PreviewZoomStepsPercent.FirstOrDefault(s => s > current + 0.5, PreviewZoomStepsPercent[^1]);
    }

    [RelayCommand]
    private void ZoomOutPagePreview()
    {
        if (!IsOnePageViewChosen)
        {
            return;
        }
        var current = PagePreviewZoomPercent;
        IsPagePreviewFitPage = false;
        // Mirrors zoom-in: the last step more than 0.5 below the current value, or the smallest
        // step.
        PagePreviewZoomPercent = PreviewZoomStepsPercent.LastOrDefault(s => s < current - 0.5, PreviewZoomStepsPercent[0]);
    }

    [RelayCommand]
    private void FitPagePreviewWidth()
    {
        IsPagePreviewFitPage = false;
        // A setting of 100% is what IsPagePreviewFitWidth recognizes as fit width.
        PagePreviewZoomPercent = 100;
    }

    [RelayCommand]
    private void FitPagePreviewPage()
    {
        IsPagePreviewFitPage = true;
        ApplyPagePreviewFitPage();
    }

    /// <summary>既定の「ページに合わせる」へ戻す（合わせられなければ100%）</summary>
    private void ResetPagePreviewZoomToDefault()
    {
        IsPagePreviewFitPage = true;
        // Falls back to 100% when the fit cannot be worked out, for example when the area is not
        // measured yet, there are no pages, or the view is not one-page.
        if (!ApplyPagePreviewFitPage())
        {
            PagePreviewZoomPercent = 100;
        }
    }

    /// <summary>一枚表示の領域の実寸を受け取る</summary>
    public void SetPagePreviewFitArea(double width, double height)
    {
        // The size is stored even when it cannot be applied yet, so later fit calculations can use
        // it.
        _pagePreviewFitAreaWidth = width;
        _pagePreviewFitAreaHeight = height;
        ApplyPagePreviewFitPage();
    }

    /// <summary>ページ全体が領域に収まる倍率にする</summary>
    private bool ApplyPagePreviewFitPage()
    {
        // An area of 10 pixels wide or 20 high or less is treated as not measured.
        if (!IsOnePageViewChosen || !IsPagePreviewFitPage || _pagePreviewFitAreaWidth <= 10 || _pagePreviewFitAreaHeight <= 20 || Pages.Count == 0)
        {
            return false;
        }
        // The largest PreviewAspect is used so every page fits, not only the one being read.
        var maxAspect = Pages.Max(p => p.PreviewAspect);
        if (maxAspect <= 0 || double.IsNaN(maxAspect))
        {
            return false;
        }
        // 余白の分を取っておく
        var fitByHeight = (_pagePreviewFitAreaHeight - PagePreviewFrameExtra) / maxAspect + PagePreviewFrameExtra;
        // 小数も0.1まで出しておく
        var fitPercent = Math.Floor(Math.Min(1, fitByHeight / _pagePreviewFitAreaWidth) * 1000) / 10;
        // 下限は10%
        fitPercent = Math.Max(MinPagePreviewFitPercent, fitPercent);
        // Changes under 0.05 are skipped, so remeasuring the same area does not re-raise the zoom.
        if (Math.Abs(fitPercent - PagePreviewZoomPercent) > 0.05)
        {
            PagePreviewZoomPercent = fitPercent;
        }
        return true;
    }

    /// <summary>サムネイル一覧（編集操作用）</summary>
    public bool ShowThumbnailGrid => HasPages && !IsPagePreviewMode;

    /// <summary>ページを列数どおりに並べて表示する一覧</summary>
    public bool ShowPagePreviewList => HasPages && IsPagePreviewMode;

    /// <summary>行ごとに、中身が変わった行だけ作り直す</summary>
    private void RefreshPagePreviewRows()
    {
        var columns = PagePreviewColumns;
        var pages = Pages;
        // This is a ceiling division: 10 pages in 3 columns give 4 rows, and the last row holds 1
        // page. In thumbnail view there are 0 rows, which clears the list.
        var rowCount = columns > 0 ? (pages.Count + columns - 1) / columns : 0;
        for (var i = 0; i < rowCount; i++)
        {
            var start = i * columns;
            var width = Math.Min(columns, pages.Count - start);
            // Rows whose content already matches are kept as they are, so the view rebuilds only
            // the rows that changed.
            if (i < PagePreviewRows.Count && PagePreviewRows[i].Matches(pages, start, columns, width))
            {
                continue;
            }
            var row = new PdfEditPagePreviewRow(start, columns, [.. pages.Skip(start).Take(width)]);
            if (i < PagePreviewRows.Count)
            {
                PagePreviewRows[i] = row;
            }
            else
            {
                PagePreviewRows.Add(row);
            }
        }
        // Rows left over after the page count shrinks are removed from the end.
        while (PagePreviewRows.Count > rowCount)
        {
            PagePreviewRows.RemoveAt(PagePreviewRows.Count - 1);
        }
    }

    private void OnPagesChangedForPreview()
    {
        // Rows are rebuilt first, then the fit zoom, then the images, which depend on the current
        // pages.
        RefreshPagePreviewRows();
        // ページが変わったら、ページ全体が収まる倍率を取り直す
        ApplyPagePreviewFitPage();
        UpdatePagePreviews();
    }

    public string PageHintText => IsPagePreviewMode
        ? "ページをクリックで選び、ダブルクリックで大きく表示します（並べ替えはサムネイル表示で）。"
        : "ページはつかんで動かすと並び替わります。ダブルクリックで大きく表示します。";

    /// <summary>見えている範囲の前後に用意するページ数（列数が多いほど増やす）</summary>
    private int PreviewNeighborPageCount => Math.Max(PreviewNeighborPages, PagePreviewColumns);

    /// <summary>今のタイルの描画幅</summary>
    internal int PagePreviewRenderWidth { get; private set; }

    public void SetPagePreviewPixelWidth(double pixelWidth)
    {
        // 幅を測る前は0
        var snapped = pixelWidth <= 0 || double.IsNaN(pixelWidth)
            ? 0
            : Math.Clamp((int)Math.Ceiling(pixelWidth / PreviewWidthStep) * PreviewWidthStep, MinPreviewRenderWidth, MaxPreviewRenderWidth);
        // Resizes that snap to the same width return here, so nothing is re-rendered.
        if (snapped == PagePreviewRenderWidth)
        {
            return;
        }
        PagePreviewRenderWidth = snapped;
        UpdatePagePreviews();
    }

    /// <summary>今見えている範囲と読んでいるページを伝える</summary>
    public void SetPagePreviewViewport(int firstVisible, int lastVisible, PdfEditPageViewModel? readingPage)
    {
        var readingId = readingPage?.Id;
        // A change of reading page updates only the bookmark marker; only a change of range
        // re-requests images.
        var rangeChanged = firstVisible != _previewFirstVisible || lastVisible != _previewLastVisible;
        _previewFirstVisible = firstVisible;
        _previewLastVisible = lastVisible;
        if (readingId != _previewReadingPageId)
        {
            _previewReadingPageId = readingId;
            UpdateReadingBookmark();
        }
        if (rangeChanged)
        {
            UpdatePagePreviews();
        }
    }

    /// <summary>ここまでに作り始めたページ画像の数</summary>
    internal int PreviewRenderRequestCount { get; private set; }

    /// <summary>見えている範囲と、その前後の数ページ</summary>
    private List<PdfEditPageViewModel> WantedPreviewPages()
    {
        // 選んだ表示に要る分だけ
        var pages = Pages;
        // Nothing is wanted outside preview mode, before a width is known, with a negative last
        // index, or with no pages.
        if (!IsPagePreviewMode || PagePreviewRenderWidth == 0 || _previewLastVisible < 0 || pages.Count == 0)
        {
            return [];
        }
        var first = Math.Clamp(_previewFirstVisible, 0, pages.Count - 1);
        // Both indices are clamped into the page list, and last is kept at least as large as
        // first.
        var last = Math.Clamp(_previewLastVisible, first, pages.Count - 1);
        var neighbors = PreviewNeighborPageCount;
        var wanted = new List<PdfEditPageViewModel>(last - first + 1 + neighbors * 2);
        for (var i = first; i <= last; i++)
        {
            wanted.Add(pages[i]);
        }
        // Visible pages come first, then neighbors nearest-first, alternating after and before.
        // With pages 4–6 visible, 2 neighbors and 10 pages, the order is 4, 5, 6, 7, 3, 8, 2. The
        // render loop follows this order.
        for (var offset = 1; offset <= neighbors; offset++)
        {
            if (last + offset < pages.Count)
            {
                wanted.Add(pages[last + offset]);
            }
            if (first - offset >= 0)
            {
                wanted.Add(pages[first - offset]);
            }
        }
        return wanted;
    }

    /// <summary>見えているページの画像を差し替え、足りない分を作り始める</summary>
    private void UpdatePagePreviews()
    {
        // Cached images are assigned first so they appear at once. The loop starts only if it is
        // not already running and something is still missing.
        AssignPagePreviews();
        if (!_previewRenderLoopRunning && NextPreviewToRender() is not null)
        {
            _ = RunPreviewRenderLoopAsync();
        }
    }

    /// <summary>キャッシュにあるものを見えている枚へ差し替え、見えなくなった枚の画像は捨てる</summary>
    private void AssignPagePreviews()
    {
        var wanted = WantedPreviewPages();
        var wantedSet = wanted.ToHashSet();
        // Pages that left the wanted range lose their image. ToList is needed because the release
        // changes _shownPreviewKeys.
        foreach (var stale in _shownPreviewKeys.Keys.Where(p => !wantedSet.Contains(p)).ToList())
        {
            ReleasePreviewImage(stale);
        }
        foreach (var page in wanted)
        {
            var key = PagePreviewKey.For(page.Data, PagePreviewRenderWidth);
            // A page that already shows this exact key is left alone.
            if (_shownPreviewKeys.TryGetValue(page, out var shown) && shown == key)
            {
                continue;
            }
            if (_pagePreviewCache.TryGet(key, out var cached))
            {
                ShowPreviewImage(page, key, cached!);
            }
            else if (_shownPreviewKeys.TryGetValue(page, out var shown2) && shown2 with { Width = 0 } == key with { Width = 0 })
            {
                // 同じページを別の幅で見せているなら、新しい幅ができるまでそのまま使う
                continue;
            }
            else if (_pagePreviewCache.FindOtherWidth(key) is { } scaled)
            {
                // 新しい幅ができるまでは、別の幅の画像を表示しておく
                ShowPreviewImage(page, key with { Width = -1 }, scaled);
            }
            else
            {
                // With nothing usable, for example after the page's content changed, the old image
                // is dropped.
                ReleasePreviewImage(page);
            }
        }
    }

    private void ShowPreviewImage(PdfEditPageViewModel page, PagePreviewKey key, Bitmap image)
    {
        var previous = page.PreviewImage;
        // The image is swapped before the old one is checked, so this page no longer counts as
        // using the previous image.
        page.PreviewImage = image;
        _shownPreviewKeys[page] = key;
        DisposeIfUnused(previous);
    }

    private void ReleasePreviewImage(PdfEditPageViewModel page)
    {
        var previous = page.PreviewImage;
        page.PreviewImage = null;
        _shownPreviewKeys.Remove(page);
        DisposeIfUnused(previous);
    }

    /// <summary>キャッシュにあるか、他のページが表示している画像は破棄しない</summary>
    private void DisposeIfUnused(Bitmap? image)
    {
        // An image is disposed only when the cache does not hold it and no shown page references
        // it, since one bitmap can be shared.
        if (image is not null && !_pagePreviewCache.Contains(image) && !IsPreviewImageInUse(image))
        {
            image.Dispose();
        }
    }

    private bool IsPreviewImageInUse(Bitmap image)
    {
        // Scans every shown page by reference.
        return _shownPreviewKeys.Keys.Any(p => ReferenceEquals(p.PreviewImage, image));
    }

    private (PdfEditPageViewModel Page, PagePreviewKey Key)? NextPreviewToRender()
    {
        // Returns the first wanted page whose key is neither cached nor marked failed. Skipping
        // failed keys lets the render loop end.
        foreach (var page in WantedPreviewPages())
        {
            var key = PagePreviewKey.For(page.Data, PagePreviewRenderWidth);
            if (!_pagePreviewCache.ContainsKey(key) && !_failedPreviewKeys.Contains(key))
            {
                return (page, key);
            }
        }
        return null;
    }

    private async Task RunPreviewRenderLoopAsync()
    {
        // The flag keeps UpdatePagePreviews from starting a second loop alongside this one.
        _previewRenderLoopRunning = true;
        // Source PDFs are opened lazily, shared by every page from the same path (compared without
        // case), and disposed in finally.
        var opened = new Dictionary<string, IPdfDocument>(StringComparer.OrdinalIgnoreCase);
        try
        {
            // The next page is re-queried each pass, so scrolling or resizing mid-loop changes
            // what renders next.
            while (NextPreviewToRender() is var (page, key))
            {
                var source = page.Data;
                // The counter includes attempts that fail.
                PreviewRenderRequestCount++;
                Bitmap bitmap;
                try
                {
                    // 文書ごとに一度だけ開く（ページごとに開き直すと負荷がかかる）
                    if (!opened.TryGetValue(key.SourcePdfPath, out var pdf))
                    {
                        pdf = await _pdfRenderer.OpenAsync(key.SourcePdfPath).ConfigureAwait(true);
                        opened[key.SourcePdfPath] = pdf;
                    }
                    // A page index beyond the source's page count is marked failed so it is not
                    // retried.
                    if (source.SourcePageIndex >= pdf.PageCount)
                    {
                        _failedPreviewKeys.Add(key);
                        continue;
                    }
                    var png = await PdfEditPageRendering.RenderPngAsync(pdf, source, key.Width, source.RotationDegrees).ConfigureAwait(true);
                    // Binarizing and bitmap decoding run on the thread pool, off the calling
                    // context.
                    bitmap = await Task.Run(() =>
                    {
                        using var stream = new MemoryStream(source.Binarize ? PdfBinarizer.BinarizePng(png, source.BinarizeThreshold) : png);
                        return new Bitmap(stream);
                    }).ConfigureAwait(true);
                }
                catch
                {
                    // 表示できないページは作り直さない
                    _failedPreviewKeys.Add(key);
                    continue;
                }
                // The new bitmap is cached, with IsPreviewImageInUse passed along, and assigned at
                // once so it appears without waiting for the rest.
                _pagePreviewCache.Add(key, bitmap, IsPreviewImageInUse);
                AssignPagePreviews();
            }
        }
        finally
        {
            foreach (var pdf in opened.Values)
            {
                // A dispose error is swallowed so the remaining documents are still disposed and
                // the running flag is still reset.
                try { await pdf.DisposeAsync().ConfigureAwait(true); } catch { }
            }
            _previewRenderLoopRunning = false;
        }
        // 片付けの間に要るものが増えていたら、もう一度回す
        if (NextPreviewToRender() is not null)
        {
            _ = RunPreviewRenderLoopAsync();
        }
    }

    [RelayCommand]
    private Task Search() => RunSearchAsync(SearchQuery, null);

    /// <summary>一枚ずつの表示で、いま読んでいるページが属する目次の行に印を付ける</summary>
    private void UpdateReadingBookmark()
    {
        PdfBookmarkRowViewModel? reading = null;
        // The marker applies only in preview mode with bookmark mode active and a known reading
        // page; otherwise every row is cleared below.
        if (IsPagePreviewMode && IsBookmarkModeActive && _previewReadingPageId is { } pageId)
        {
            var pages = Pages;
            var pageNumber = 0;
            for (var i = 0; i < pages.Count; i++)
            {
                if (pages[i].Id == pageId)
                {
                    // The page number is the 1-based position of the reading page in Pages; 0
                    // means it was not found.
                    pageNumber = i + 1;
                    break;
                }
            }
            if (pageNumber > 0)
            {
                // 読んでいるページ以前で、いちばん後ろにある目次の行
                foreach (var row in BookmarkRows)
                {
                    if (row.IsDraft || row.PageNumber > pageNumber)
                    {
                        continue;
                    }
                    // The >= means the later row in the list wins a tie. With rows at pages 1, 5,
                    // 5 and 9 and reading page 7, the second row at page 5 is marked. Draft rows
                    // are never marked.
                    if (reading is null || row.PageNumber >= reading.PageNumber)
                    {
                        reading = row;
                    }
                }
            }
        }
        foreach (var row in BookmarkRows)
        {
            // Every row is reset, so at most one row has IsReading set.
            row.IsReading = ReferenceEquals(row, reading);
        }
        ReadingBookmarkRow = reading;
    }

    /// <summary>
    /// With no print service the method is Unsupported, which turns CanPrint off.
    /// </summary>
    private PrintMethod CurrentPrintMethod => _printService?.Method ?? PrintMethod.Unsupported;

    public bool CanPrint => CurrentPrintMethod != PrintMethod.Unsupported;

    public string PrintToolTip => CurrentPrintMethod == PrintMethod.SystemViewer
        ? "選んでいる文書を、保存と同じ仕上がりの印刷用PDFにして「プレビュー」で開きます（プレビューで⌘Pを押すと印刷できます）"
        : "選んでいる文書を、保存と同じ仕上がり（黒塗り・ページ番号等を反映）で印刷します";

    public async Task PrintAsync(Func<PrintDialogRequest, Task<PrintJobSettings?>> showDialog)
    {
        var document = SelectedDocumentData;
        if (document is null)
        {
            StatusMessage = "印刷できる文書がありません。文書を開いてください。";
            return;
        }
        // Resolves the password the same way saving does. An invalid one blocks printing with the
        // same reason the password status shows.
        var password = ResolveSavePassword(document, out var problem);
        if (problem is not null)
        {
            StatusMessage = $"パスワード付きの印刷はできません（{problem}）。";
            return;
        }
        // The system viewer takes no settings (its own app prints), so it skips the dialog.
        var settings = CurrentPrintMethod == PrintMethod.SystemViewer
            ? null
            : await showDialog(PrintDialogRequest.Create(_printService, document));
        // Null settings mean the dialog was cancelled; only the system-viewer path proceeds
        // without settings.
        if (settings is null && CurrentPrintMethod != PrintMethod.SystemViewer)
        {
            StatusMessage = "印刷をキャンセルしました。";
            return;
        }
        await ExecutePrintAsync(document, settings, password);
    }

    /// <summary>
    /// 印刷用のPDFを作って印刷方式に渡し、ダイアログで選んだ設定を次回のために覚える。
    /// <paramref name="password"/> は保存のときに掛けるもので、印刷用の作業PDFには掛けない
    /// （アプリ内印刷では印刷後に消し、ビューアでは開いてすぐ印刷するため）。
    /// </summary>
    private async Task ExecutePrintAsync(PdfEditDocument document, PrintJobSettings? settings, string? password)
    {
        // Both guards are checked again here, so the method refuses to run even if it is reached
        // without a service.
        if (_printService is not { } printService || !CanPrint)
        {
            ShowProblemStatus("この環境では印刷できません。");
            return;
        }
        // IsBusy is cleared in finally on every path, including the early return and exceptions.
        IsBusy = true;
        try
        {
            var outcome = await Task.Run(() => PdfEditPrinting.PrintAsync(
                    document, _pdfRenderer, _outsideContentInspector!, printService, settings))
                .ConfigureAwait(true);
            // The viewer path returns before saving preferences, because it used no dialog
            // settings.
            if (outcome.ViewerFilePath is not null)
            {
                StatusMessage = "印刷用のPDFを開きました（開いたアプリから印刷してください）";
                return;
            }
            // Only the app's own dialog uses these settings, so only that path remembers them; the
            // settings! cannot be null there (PdfEditPrinting refuses null settings on that path).
            PrintPreferencesStore.Save(new PrintPreferences
            {
                PrinterName = settings!.PrinterName,
                Copies = settings.Copies,
                Color = settings.Color,
                Duplex = settings.Duplex,
                Orientation = settings.Orientation,
                PaperSizeName = settings.PaperSizeName,
            });
            // Preferences are saved only after the job was sent without an exception.
            StatusMessage = $"印刷に送りました（{settings.PrinterName}・{settings.Copies}部）";
        }
        catch (OperationCanceledException)
        {
            StatusMessage = "印刷をキャンセルしました。";
        }
        catch (PdfEditSaveVerificationException ex)
        {
            // Every problem reported by the verification is joined into one status line.
            ShowProblemStatus("印刷を中止しました（出力の検証で問題あり）: " + string.Join(" ／ ", ex.Problems));
        }
        catch (Exception ex)
        {
            ShowProblemStatus("印刷できませんでした: " + ex.Message);
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// These are computed on read with no change notification of their own, so they refresh only
    /// when a notification names them.
    /// </summary>
    public bool HasSearchSummary => SearchSummary is not null;
    public bool HasSearchHits => SearchHits.Count > 0;
    public bool HasNoTextPages => NoTextPageLinks.Count > 0;

    public int CheckedSearchHitCount => SearchHits.Count(h => h.IsChecked);
    /// <summary>
    /// With three checked hits the label reads "チェックした3件を塗る".
    /// </summary>
    public string RedactSearchHitsLabel => $"チェックした{CheckedSearchHitCount}件を塗る";
    public string MarkSearchHitsLabel => $"チェックした{CheckedSearchHitCount}件にマーカー";
}
