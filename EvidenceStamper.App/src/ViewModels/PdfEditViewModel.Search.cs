/*
 * Runs a text search over the selected document's pages and turns the hits into checkable rows
 * that can be applied as redactions or markers. RunSearchAsync fetches each usable source page's
 * text, matches it off the UI thread in FindInDocument, and replaces the hit rows and the "no
 * text" page links. Generation counters for search and for the editing text layer let a newer call
 * or a clear discard results from an older await. The searched document id, query and signature
 * are recorded so that later workspace replacements can keep, re-run or clear the result. The file
 * also builds the editing page's selectable text layer and the highlight bands drawn on it.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using EvidenceStamper.Core.Models;
using EvidenceStamper.Core.Services;

namespace EvidenceStamper.App.ViewModels;

public sealed partial class PdfEditViewModel : ObservableObject
{
    /// <summary>
    /// Created lazily on first use by TextLayerInspector and reused afterwards.
    /// </summary>
    private CachingOutsideContentInspector? _textLayerInspector;

    // ---------- 検索 ----------

    /// <summary>Rows whose key is in <paramref name="uncheckedKeys"/> start unchecked.</summary>
    private async Task RunSearchAsync(string query, IReadOnlySet<(Guid, int)>? uncheckedKeys)
    {
        // Every new search and every clear increments this counter, so each await below checks it
        // to learn whether a newer call has taken over.
        int generation = ++_searchGeneration;
        PdfEditDocument? source = SelectedDocumentData;
        string trimmed = query.Trim();
        // A blank query, or one that normalizes to nothing, such as "   ", clears the result
        // instead of searching.
        if (source is null || PdfTextSearch.NormalizeForMatch(trimmed).Length == 0)
        {
            ClearSearchResults();
            return;
        }

        // The id, query and signature are recorded before the first await, so
        // OnWorkspaceReplacedForSearch can compare against them even while this search is running.
        _searchedDocumentId = source.Id;
        _searchedQuery = trimmed;
        _searchedSignature = SearchSignature(source);
        // The old rows are removed synchronously, before any await, so a re-run started by
        // OnWorkspaceReplacedForSearch must read the checkboxes before calling here.
        ReplaceSearchHits([]);
        ReplaceNoTextLinks([]);
        SearchSummary = SearchingText;
        IsSearching = true;
        try
        {
            IReadOnlyList<PdfEditPage> pages = source.Pages;
            // Keys are deduplicated, so two pages taken from the same source page cause only one
            // fetch. The texts list is indexed in the same order as keys.
            List<(string, int)> keys = pages.Where(PdfTextSearch.CanUseSourceText)
                .Select(p => (p.SourcePdfPath, p.SourcePageIndex)).Distinct().ToList();
            IReadOnlyList<PdfPageText>? texts = await _textCache.GetManyAsync(keys);
            // The document can have changed (and replaced its VM) while the CLI ran:
            // the applying gate is a CheckedSearchRects id equality, so a stale list
            // would live on at the replacing document with the same id. Drop it.
            if (generation != _searchGeneration) return;
            Dictionary<(string, int), PdfPageText> textByKey = [];
            for (int i = 0; i < keys.Count; i++) textByKey[keys[i]] = texts[i];

            // Matching runs on the thread pool, and its result is used only if no newer search or
            // clear happened in the meantime.
            var outcome = await Task.Run(()
                => FindInDocument(pages, textByKey, trimmed));
            if (generation != _searchGeneration) return;

            List<PdfSearchHitViewModel> hits = outcome.Hits.Select(h =>
            {
                var row = new PdfSearchHitViewModel(h.PageId, h.PageNumber, h.FirstChar,
                    h.Before, h.Hit, h.After, h.Bands);
                // Only rows whose key is in the set are turned off. Every other row keeps the
                // checked state it had when it was created.
                if (uncheckedKeys?.Contains(row.Key) == true) row.IsChecked = false;
                return row;
            }).ToList();

            // "No text anywhere" only when NOTHING answered — not page 1 merely lacking.
            bool noTextAnywhere = outcome.NoTextPages.Count == pages.Count;
            ReplaceSearchHits(noTextAnywhere ? [] : hits);
            IReadOnlyList<PdfTextSearch.PageRange> ranges = noTextAnywhere
                ? []
                : PdfTextSearch.CollapseRanges(outcome.NoTextPages);
            // Adjacent no-text pages are collapsed into ranges, and "、" separates each link from
            // the next one. The last link has no separator.
            ReplaceNoTextLinks(ranges.Select((r, i)
                => new PdfSearchPageLink(r.First, r.Label, i < ranges.Count - 1 ? "、" : "")).ToList());
            SearchSummary = noTextAnywhere
                ? NoTextAnywhereText
                : $"{trimmed}：{hits.Count}件ヒット";
        }
        finally
        {
            // IsSearching is reset only by the current generation. A newer search owns the flag,
            // and a clear has already reset it.
            if (generation == _searchGeneration) IsSearching = false;
        }
    }

    /// <summary>
    /// Page numbers are 1-based. A page counts as having no text when its source text can't be
    /// used, is missing from the fetched map, or has no text.
    /// </summary>
    private static SearchOutcome FindInDocument(IReadOnlyList<PdfEditPage> pages,
        IReadOnlyDictionary<(string, int), PdfPageText> textByKey, string query)
    {
        List<FoundHit> hits = [];
        List<int> noText = [];
        for (int i = 0; i < pages.Count; i++)
        {
            PdfEditPage page = pages[i];
            if (!PdfTextSearch.CanUseSourceText(page)
                || !textByKey.TryGetValue((page.SourcePdfPath, page.SourcePageIndex), out PdfPageText? text)
                || !text.HasText)
            {
                noText.Add(i + 1);
                continue;
            }
            foreach (PdfTextSearch.Match m in PdfTextSearch.FindMatches(text, query))
            {
                IReadOnlyList<PdfRedactionGeometry.NormalizedRect> bands =
                    PdfTextSearch.BuildBands(text, m.FirstChar, m.LastChar);
                // A space-only / zero-area selection: no band to act on, no row to show.
                if (bands.Count == 0) continue;
                var (before, hit, after) = PdfTextSearch.Context(text, m.FirstChar, m.LastChar);
                hits.Add(new FoundHit(page.Id, i + 1, m.FirstChar, before, hit, after, bands));
            }
        }
        return new SearchOutcome(hits, noText);
    }

    /// <summary>
    /// The document's identity-relevant shape: ids, which page each comes from, the
    /// two transforms that change its text. Two documents road with the same id but
    /// a different signature are different documents — the search result is void.
    /// </summary>
    private static string SearchSignature(PdfEditDocument document)
        => string.Join("|", document.Pages.Select(p
            => $"{p.Id:N}/{p.SourcePdfPath}/{p.SourcePageIndex}/{p.Binarize}/{p.SpreadCrop}"));

    /// <summary>A result is for one document. Switching document clears it.</summary>
    private void ClearSearchResults()
    {
        // Incrementing the counter makes any search still in flight discard its result when it
        // resumes.
        _searchGeneration++;
        _searchedDocumentId = null;
        _searchedQuery = null;
        _searchedSignature = null;
        IsSearching = false;
        SearchSummary = null;
        ReplaceSearchHits([]);
        ReplaceNoTextLinks([]);
    }

    private void ReplaceSearchHits(IReadOnlyList<PdfSearchHitViewModel> hits)
    {
        // Handlers are detached from the discarded rows so they no longer drive the counts. Rows
        // added later are attached to the same handler.
        foreach (PdfSearchHitViewModel old in SearchHits) old.PropertyChanged -= OnSearchHitPropertyChanged;
        SearchHits.Clear();
        foreach (PdfSearchHitViewModel h in hits)
        {
            h.PropertyChanged += OnSearchHitPropertyChanged;
            SearchHits.Add(h);
        }
        OnPropertyChanged(nameof(HasSearchHits));
        NotifySearchChecksChanged();
    }

    private void ReplaceNoTextLinks(IReadOnlyList<PdfSearchPageLink> links)
    {
        NoTextPageLinks.Clear();
        foreach (PdfSearchPageLink l in links) NoTextPageLinks.Add(l);
        OnPropertyChanged(nameof(HasNoTextPages));
    }

    private void OnSearchHitPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // Only a change to the check or the focus affects the counts, the labels, the command
        // states and the highlights.
        if (e.PropertyName is nameof(PdfSearchHitViewModel.IsChecked)
            or nameof(PdfSearchHitViewModel.IsFocused))
            NotifySearchChecksChanged();
    }

    private void NotifySearchChecksChanged()
    {
        OnPropertyChanged(nameof(CheckedSearchHitCount));
        OnPropertyChanged(nameof(RedactSearchHitsLabel));
        OnPropertyChanged(nameof(MarkSearchHitsLabel));
        // Both apply commands depend on CanApplySearchHits, so their enabled state is re-queried
        // whenever the checks change.
        RedactSearchHitsCommand.NotifyCanExecuteChanged();
        MarkSearchHitsCommand.NotifyCanExecuteChanged();
        NotifySearchHighlightsChanged();
    }

    /// <summary>
    /// Every command that writes the document reports its new one here. The search
    /// result follows it: same signature -> kept; changed signature -> re-run with the
    /// same unchecked set; document gone -> cleared.
    /// </summary>
    private void OnWorkspaceReplacedForSearch()
    {
        // With no recorded result, there is nothing to follow.
        if (_searchedDocumentId is not { } id) return;
        PdfEditDocument? document = SelectedDocumentData;
        if (document is null || document.Id != id)
        {
            ClearSearchResults();
            return;
        }
        if (SearchSignature(document) != _searchedSignature)
        {
            // The re-run starts from the recorded query and keeps unchecked the rows whose keys
            // were unchecked before. When no query is recorded, only the highlights are refreshed.
            if (_searchedQuery is { } query)
            {
                // Order is part of the rule: read the checkboxes, then re-run.
                HashSet<(Guid, int)> uncheckedKeys = SearchHits.Where(h => !h.IsChecked).Select(h => h.Key).ToHashSet();
                // The re-run is started without being awaited, and its generation check handles
                // any later overlap.
                _ = RunSearchAsync(query, uncheckedKeys);
                return;
            }
        }
        NotifySearchHighlightsChanged();
    }

    /// <summary>
    /// Switching documents: a result of the OTHER document belongs to it, not this one.
    /// </summary>
    private void OnSelectedDocumentChangedForSearch()
    {
        // The result is cleared only when a different document is selected. The editing text layer
        // is refreshed in either case.
        if (_searchedDocumentId is { } id && SelectedDocument?.Id != id) ClearSearchResults();
        _ = RefreshEditingTextLayerAsync();
    }

    public async Task GoToSearchHitAsync(PdfSearchHitViewModel hit)
    {
        // Focus is decided by reference, so exactly the passed row is focused. If that row is no
        // longer in the list, no row is focused.
        foreach (PdfSearchHitViewModel h in SearchHits) h.IsFocused = ReferenceEquals(h, hit);
        await GoToPageAsync(Pages.FirstOrDefault(p => p.Id == hit.PageId));
    }

    public Task GoToPageNumberAsync(int pageNumber)
        => GoToPageAsync(pageNumber >= 1 && pageNumber <= Pages.Count ? Pages[pageNumber - 1] : null);

    private async Task GoToPageAsync(PdfEditPageViewModel? page)
    {
        if (page is null) return;
        // The edit screen is opened only for a different page, but the highlights are refreshed
        // either way because the focus may have moved.
        if (!ReferenceEquals(EditingPage, page)) await OpenEditScreenAsync(page);
        NotifySearchHighlightsChanged();
    }

    /// <summary>
    /// Both commands stay disabled while a search is running and when no row is checked.
    /// </summary>
    private bool CanApplySearchHits() => !IsSearching && SearchHits.Any(h => h.IsChecked);

    [RelayCommand(CanExecute = nameof(CanApplySearchHits))]
    private void RedactSearchHits()
    {
        List<(Guid, PdfRedactionGeometry.NormalizedRect)> rects = CheckedSearchRects();
        if (rects.Count == 0) return;
        PdfRedactionFill fill = RedactionFillWhite ? PdfRedactionFill.White : PdfRedactionFill.Black;
        // The count is read before the change is applied, so the status message reports the rows
        // that were used.
        int count = CheckedSearchHitCount;
        ApplyDocumentPagesChange(pages => PdfEditDocumentService.AddRedactions(pages, rects, fill), null, null);
        StatusMessage = $"{count}件を{(fill == PdfRedactionFill.White ? "白塗り" : "黒塗り")}にしました（「元に戻す」で戻せます）";
    }

    [RelayCommand(CanExecute = nameof(CanApplySearchHits))]
    private void MarkSearchHits()
    {
        List<(Guid, PdfRedactionGeometry.NormalizedRect)> rects = CheckedSearchRects();
        if (rects.Count == 0) return;
        uint color = MarkerColor;
        int count = CheckedSearchHitCount;
        ApplyDocumentPagesChange(pages => PdfEditDocumentService.AddMarkers(pages, rects, color), null, null);
        StatusMessage = $"{count}件にマーカーを引きました（「元に戻す」で戻せます）";
    }

    /// <summary>The checked hits' bands, only while the result belongs to the selected document.</summary>
    private List<(Guid, PdfRedactionGeometry.NormalizedRect)> CheckedSearchRects()
    {
        // If the selected document is not the searched one, the checked bands are not applied
        // anywhere.
        if (SelectedDocument?.Id != _searchedDocumentId) return [];
        return SearchHits.Where(h => h.IsChecked)
            .SelectMany(h => h.Bands.Select(b => (h.PageId, b)))
            .ToList();
    }

    public IReadOnlyList<SearchHighlightItem> EditingSearchHighlights
    {
        get
        {
            // Only hits on the editing page are drawn, and each band is converted to display
            // coordinates for the current display rotation.
            if (EditingPage is not { } page || SearchHits.Count == 0) return [];
            int rotation = EditingDisplayRotation;
            return SearchHits.Where(h => h.PageId == page.Id)
                .SelectMany(h => h.Bands.Select(b
                    => new SearchHighlightItem(PdfRedactionGeometry.ToDisplay(b, rotation), h.IsChecked, h.IsFocused)))
                .ToList();
        }
    }

    private void NotifySearchHighlightsChanged() => OnPropertyChanged(nameof(EditingSearchHighlights));

    private async Task RefreshEditingTextLayerAsync()
    {
        PdfEditPageViewModel? page = EditingPage;
        // When there is no editing page, the cache is unavailable or the page is not being edited,
        // the layer is cleared. The generation is also bumped, so a fetch still pending is
        // discarded.
        if (page is null || !IsEditingPage || !_textCache.IsAvailable)
        {
            _textLayerGeneration++;
            _textLayerKey = null;
            EditingTextLayer = null;
            return;
        }
        PdfEditPage data = page.Data;
        int rotation = EditingDisplayRotation;
        bool usable = PdfTextSearch.CanUseSourceText(data);
        // The key holds everything that shapes the layer, so an unchanged key returns early
        // without a fetch.
        var key = (page.Id, data.SourcePdfPath, data.SourcePageIndex, usable, rotation);
        if (_textLayerKey == key) return;

        int generation = ++_textLayerGeneration;
        _textLayerKey = key;
        if (!usable)
        {
            EditingTextLayer = null;
            return;
        }
        // The previous layer is kept while the new one loads only if it belongs to the same page.
        // A layer for another page is dropped at once.
        if (EditingTextLayer?.PageId != page.Id) EditingTextLayer = null;
        PdfPageText text = await _textCache.GetAsync(data.SourcePdfPath, data.SourcePageIndex);
        if (generation != _textLayerGeneration) return;
        // A page without text gets no layer, rather than an empty one.
        EditingTextLayer = text.HasText ? PdfTextLayer.Build(page.Id, text, rotation) : null;
    }

    /// <summary>A text selection on the editing page becomes a redaction or a marker, per the active mode.</summary>
    public void AddFromTextSelection(PdfTextLayer layer, int first, int last)
    {
        // A selection from a layer that is no longer current, or that belongs to another page, is
        // ignored.
        if (!ReferenceEquals(layer, EditingTextLayer) || EditingPage is not { } page || page.Id != layer.PageId)
            return;
        List<(Guid, PdfRedactionGeometry.NormalizedRect)> rects = PdfTextSearch.BuildBands(layer.Source, first, last)
            .Select(b => (page.Id, b))
            .ToList();
        if (rects.Count == 0) return;
        // When redaction mode is active it takes precedence over marker mode. When neither mode is
        // active, the selection adds nothing.
        if (IsRedactionModeActive)
        {
            PdfRedactionFill fill = RedactionFillWhite ? PdfRedactionFill.White : PdfRedactionFill.Black;
            ApplyDocumentPagesChange(pages => PdfEditDocumentService.AddRedactions(pages, rects, fill), null, null);
            return;
        }
        if (IsMarkerModeActive)
        {
            uint color = MarkerColor;
            ApplyDocumentPagesChange(pages => PdfEditDocumentService.AddMarkers(pages, rects, color), null, null);
        }
    }

    private CachingOutsideContentInspector? TextLayerInspector
        => _outsideContentInspector is null ? null : _textLayerInspector ??= new CachingOutsideContentInspector(
            _outsideContentInspector,
            path => Path.GetFullPath(path).StartsWith(Path.GetFullPath(WorkingDirectory),
                StringComparison.OrdinalIgnoreCase));

    private void RefreshTextLayerMarks()
    {
        // The previous run is cancelled before anything else, so at most one refresh holds the
        // current token source.
        _textLayerCts?.Cancel();
        _textLayerCts = null;
        if (!ShowTextLayer || CurrentDocument is not { } document || SelectedDocument is not { } documentVm)
        {
            // When the layer is off or nothing is selected, the marks are reset on every page of
            // every tab, and the exposed task is already completed.
            foreach (PdfEditDocumentTabViewModel tab in Documents)
                foreach (PdfEditPageViewModel page in tab.Pages)
                    page.TextLayerMark = PdfTextLayerMark.None;
            TextLayerRefreshTask = Task.CompletedTask;
            return;
        }
        var cts = new CancellationTokenSource();
        _textLayerCts = cts;
        TextLayerRefreshTask = RefreshTextLayerMarksAsync(document, documentVm, cts);
    }
}
