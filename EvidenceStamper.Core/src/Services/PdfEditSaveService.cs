using PdfSharp.Drawing;
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;

namespace EvidenceStamper.Core.Services;

/// <summary>
/// Composes edited PDF pages into a new PDF. Pages without pixel edits are copied with their content and
/// overlays. Pages with pixel edits, or with content outside the visible area, are turned into images.
/// The composed file is verified before it is placed at the destination.
/// </summary>
public static class PdfEditSaveService
{
    /// <summary>
    /// Stamps the compression resolution onto every page when compression is enabled.
    /// </summary>
    private static IReadOnlyList<EvidenceStamper.Core.Models.PdfEditPage> MarkCompression(
        IReadOnlyList<EvidenceStamper.Core.Models.PdfEditPage> pages,
        EvidenceStamper.Core.Models.PdfCompressionSettings? compression)
    {
        if (compression is null || !compression.Enabled)
            return pages;
        return pages.Select(p => p with { CompressionDpiOnSave = compression.Dpi }).ToList();
    }

    /// Predicts which given pages will be converted to images by <see cref="SaveAsync(EvidenceStamper.Core.Models.PdfEditDocument, string, IPdfRenderer, IPdfOutsideContentInspector, CancellationToken)"/>.
    /// Kept pages whose overlays or fitted layout could reach outside the visible area are composed to a
    /// temporary file and inspected there.
    public static async Task<IReadOnlyList<bool>> PredictRasterizedPagesAsync(
        EvidenceStamper.Core.Models.PdfEditDocument document,
        IReadOnlyList<int> pageIndexes,
        IPdfOutsideContentInspector? inspector,
        CancellationToken cancellationToken = default)
    {
        if (pageIndexes.Count == 0)
            return Array.Empty<bool>();
        // Compression is marked on all pages first, so each predicted page matches the page that a
        // save would compose.
        var all = MarkCompression(document.Pages, document.Compression);
        var outside = await DecideOutsideVisibleAsync(
            pageIndexes.Select(i => all[i]).ToList(), inspector, cancellationToken).ConfigureAwait(false);
        var result = outside.Pages.Select(p => p.HasRasterEdits).ToArray();
        // When nothing can be checked, nothing is changed, so the prediction stands as is.
        var candidates = inspector is null
            ? new List<int>()
            : outside.KeptAsIs.Where(k => !outside.Pages[k].HasRasterEdits
                && (outside.Pages[k].HasOverlays || outside.Pages[k].PaperLayout is { FitImage: true })).ToList();
        if (candidates.Count == 0)
            return result;
        var composePages = candidates.Select(k => outside.Pages[k]).ToList();
        // Numbers are the pages' positions in the whole document, counted from 1, so page-number
        // stamps lay out as they would in the full save.
        var numbering = (candidates.Select(k => pageIndexes[k] + 1).ToList(), document.Pages.Count);
        var tempPath = AppWorkFolder.NewFilePath("pdfedit-predict", ".pdf");
        try
        {
            // No renderer is passed. Candidates never have raster edits, so the renderer check in
            // ComposeAsync does not throw.
            await ComposeAsync(composePages, tempPath, null, document.PageNumbers, null, cancellationToken,
                numbering).ConfigureAwait(false);
            var overflowed = await FindOverflowedPagesAsync(
                tempPath, composePages, Enumerable.Range(0, composePages.Count).ToList(), inspector,
                cancellationToken).ConfigureAwait(false);
            // Overflow indexes are relative to composePages; candidates maps them back to
            // positions in pageIndexes.
            foreach (var k in overflowed)
                result[candidates[k]] = true;
        }
        finally
        {
            if (File.Exists(tempPath)) File.Delete(tempPath);
        }
        return result;
    }

    /// Copies the verified file next to the destination and moves it into place, so the destination never
    /// holds a partly written file.
    private static void PlaceAtDestination(string verifiedTempPath, string outputPath)
    {
        // The staging file is placed in the destination folder so the move stays on one volume.
        // The GUID keeps concurrent saves to the same name apart.
        var staged = Path.Combine(
            Path.GetDirectoryName(Path.GetFullPath(outputPath)) ?? ".",
            $".{Path.GetFileName(outputPath)}.{Guid.NewGuid():N}.saving");
        try
        {
            File.Copy(verifiedTempPath, staged, overwrite: true);
            File.Move(staged, outputPath, overwrite: true);
        }
        finally
        {
            // The file remains only when the move did not happen. After a successful move it no
            // longer exists.
            if (File.Exists(staged)) File.Delete(staged);
        }
    }

    /// Saves the pages to <paramref name="outputPath"/>. The file is verified before it replaces the destination.
    public static Task<PdfEditSaveResult> SaveAsync(
        IReadOnlyList<EvidenceStamper.Core.Models.PdfEditPage> pages,
        string outputPath,
        IPdfRenderer? renderer,
        CancellationToken cancellationToken = default)
        => SaveAsync(pages, outputPath, renderer, (Action<PdfDocument>?)null, cancellationToken);

    /// Saves the pages, using <paramref name="inspector"/> to find content outside the visible area.
    public static Task<PdfEditSaveResult> SaveAsync(
        IReadOnlyList<EvidenceStamper.Core.Models.PdfEditPage> pages,
        string outputPath,
        IPdfRenderer? renderer,
        IPdfOutsideContentInspector inspector,
        CancellationToken cancellationToken = default)
        => SaveAsync(pages, outputPath, renderer, null, cancellationToken, inspector: inspector);

    /// Saves the document's pages with its page numbers and bookmarks.
    public static Task<PdfEditSaveResult> SaveAsync(
        EvidenceStamper.Core.Models.PdfEditDocument document,
        string outputPath,
        IPdfRenderer? renderer,
        CancellationToken cancellationToken = default)
        => SaveAsync(document.Pages, outputPath, renderer, null, cancellationToken, document.PageNumbers,
            bookmarks: document.Bookmarks);

    /// Saves the document's pages with its page numbers, compression and bookmarks.
    public static Task<PdfEditSaveResult> SaveAsync(
        EvidenceStamper.Core.Models.PdfEditDocument document,
        string outputPath,
        IPdfRenderer? renderer,
        IPdfOutsideContentInspector? inspector,
        CancellationToken cancellationToken = default)
        => SaveAsync(document, outputPath, renderer, inspector, null, cancellationToken);

    /// <param name="openPassword">When not null, the saved document is encrypted with this text as an open password. An empty password is rejected.</param>
    public static Task<PdfEditSaveResult> SaveAsync(
        EvidenceStamper.Core.Models.PdfEditDocument document,
        string outputPath,
        IPdfRenderer? renderer,
        IPdfOutsideContentInspector? inspector,
        string? openPassword,
        CancellationToken cancellationToken = default)
        => SaveAsync(document.Pages, outputPath, renderer, null, cancellationToken, document.PageNumbers, inspector,
            document.Compression, openPassword, document.Bookmarks);

    /// <param name="beforeSaveForTests">Called on the composed document just before it is written, so a test can alter the output and check that verification rejects it and no file reaches the destination.</param>
    internal static async Task<PdfEditSaveResult> SaveAsync(
        IReadOnlyList<EvidenceStamper.Core.Models.PdfEditPage> pages,
        string outputPath,
        IPdfRenderer? renderer,
        Action<PdfDocument>? beforeSaveForTests,
        CancellationToken cancellationToken = default,
        EvidenceStamper.Core.Models.PdfPageNumberSettings? pageNumbers = null,
        IPdfOutsideContentInspector? inspector = null,
        EvidenceStamper.Core.Models.PdfCompressionSettings? compression = null,
        string? openPassword = null,
        IReadOnlyList<EvidenceStamper.Core.Models.PdfEditBookmark>? bookmarks = null)
    {
        if (pages.Count == 0)
            throw new ArgumentException("ページが1件もありません。", nameof(pages));
        // A null password means no encryption. An empty one is rejected rather than treated as
        // none.
        if (openPassword is not null && openPassword.Length == 0)
            throw new ArgumentException("パスワードが空です。", nameof(openPassword));
        // Compression is marked before the decision, so the pages that decision returns carry the
        // DPI into composition.
        pages = MarkCompression(pages, compression);
        var outside = await DecideOutsideVisibleAsync(pages, inspector, cancellationToken)
            .ConfigureAwait(false);
        pages = outside.Pages;
        var tempPath = AppWorkFolder.NewFilePath("pdfedit-save", ".pdf");
        try
        {
            var measuredPages = await ComposeAsync(pages, tempPath, renderer, pageNumbers, beforeSaveForTests,
                cancellationToken).ConfigureAwait(false);
            // Pages whose composed content reaches outside the visible area are rasterized and the file is composed again.
            var overflowed = await FindOverflowedPagesAsync(
                tempPath, pages, outside.KeptAsIs, inspector, cancellationToken).ConfigureAwait(false);
            // Recomposing rewrites tempPath from the start, so the second file holds the newly
            // rasterized pages with nothing of the first attempt left in it.
            if (overflowed.Count > 0)
            {
                // Pages found to overflow move from kept to discarded. This adds them to the pages
                // checked as images for the verification below.
                outside = outside.WithDiscarded(overflowed);
                pages = outside.Pages;
                measuredPages = await ComposeAsync(pages, tempPath, renderer, pageNumbers, beforeSaveForTests,
                    cancellationToken).ConfigureAwait(false);
            }
            // This is read after any recompose, so it reflects the final set of pages.
            var hasRedactions = pages.Any(p => p.HasRedactions);
            var hasRasterPages = pages.Any(p => p.HasRasterEdits);
            // Bookmarks are resolved against the final pages, so they point at pages of the
            // composed file.
            var outlines = PdfEditBookmarkService.ToOutline(bookmarks ?? Array.Empty<EvidenceStamper.Core.Models.PdfEditBookmark>(), pages);
            if (outlines.Count > 0)
                PdfOutlines.Write(tempPath, outlines);
            // Metadata is stripped after the outline is written. The check that follows runs on
            // the finished file.
            PdfMetadataStripper.Strip(tempPath);

            var problems = new List<string>(PdfRedactionVerifier.VerifyNoHiddenPages(tempPath));
            problems.AddRange(PdfMetadataStripper.VerifyNoMetadata(tempPath));
            problems.AddRange(PdfOutlines.Verify(tempPath, outlines));
            // The rendered comparison needs the measured pages from the last compose, since they
            // carry the source sizes the rasterizer used.
            if (hasRasterPages)
                problems.AddRange(await PdfRedactionVerifier
                    .VerifyAsync(tempPath, measuredPages, renderer, pageNumbers, cancellationToken).ConfigureAwait(false));
            problems.AddRange(await PdfOutsideVisibleArea
                .VerifyAsync(tempPath, outside.CheckedAsImage, outside.KeptAsIs, inspector, cancellationToken)
                .ConfigureAwait(false));

            if (problems.Count > 0)
            {
                // Several checks can report the same problem, so each message is kept only once.
                // When any page has redactions, the more specific exception type is thrown.
                var deduplicated = problems.Distinct().ToList();
                throw hasRedactions
                    ? new PdfRedactionVerificationException(deduplicated)
                    : new PdfEditSaveVerificationException(deduplicated);
            }

            if (openPassword is null)
            {
                PlaceAtDestination(tempPath, outputPath);
            }
            else
            {
                // Encryption is applied after the unencrypted output has been verified; the encrypted copy is
                // checked before it is placed at the destination.
                var lockedPath = AppWorkFolder.NewFilePath("pdfedit-save-locked", ".pdf");
                try
                {
                    PdfOpenPasswordEncryption.Encrypt(tempPath, lockedPath, openPassword);
                    // Verification gets both the plain file and the encrypted one, so the
                    // encrypted copy can be compared against the output that was already verified.
                    var lockProblems = PdfOpenPasswordEncryption.Verify(tempPath, lockedPath, openPassword);
                    if (lockProblems.Count > 0)
                        throw new PdfEditSaveVerificationException(lockProblems);
                    PlaceAtDestination(lockedPath, outputPath);
                }
                finally
                {
                    if (File.Exists(lockedPath)) File.Delete(lockedPath);
                }
            }

            // Result page numbers are 1-based. Index 0 is reported as page 1.
            return new PdfEditSaveResult(outside.Discarded.Select(i => i + 1).ToList())
            {
                RasterizedPageNumbers = Enumerable.Range(0, pages.Count)
                    .Where(i => pages[i].HasRasterEdits).Select(i => i + 1).ToList(),
            };
        }
        finally
        {
            // The temporary file is deleted on success and on failure, so no unencrypted copy
            // stays in the work folder.
            if (File.Exists(tempPath)) File.Delete(tempPath);
        }
    }

    /// How each page is handled with respect to content outside its visible area: discarded pages lose that
    /// content by being rasterized, checked pages are verified as images, kept pages keep their content.
    private sealed record OutsideVisibleDecision(
        IReadOnlyList<EvidenceStamper.Core.Models.PdfEditPage> Pages,
        IReadOnlyList<int> Discarded,
        IReadOnlyList<int> CheckedAsImage,
        IReadOnlyList<int> KeptAsIs)
    {
        /// Moves further pages from the kept pages to the discarded ones.
        public OutsideVisibleDecision WithDiscarded(IReadOnlyCollection<int> more)
        {
            // The array is copied so that the list held by the earlier decision is not altered.
            var pages = Pages.ToArray();
            foreach (var i in more)
                pages[i] = pages[i] with { DiscardsOutsideVisibleOnSave = true };
            return new OutsideVisibleDecision(
                pages,
                Discarded.Union(more).OrderBy(i => i).ToList(),
                CheckedAsImage.Union(more).OrderBy(i => i).ToList(),
                KeptAsIs.Except(more).ToList());
        }
    }

    /// Decides for each page whether content outside its visible area is kept or discarded. This does not
    /// require an output file.
    private static async Task<OutsideVisibleDecision> DecideOutsideVisibleAsync(
        IReadOnlyList<EvidenceStamper.Core.Models.PdfEditPage> pages,
        IPdfOutsideContentInspector? inspector,
        CancellationToken cancellationToken)
    {
        var decided = pages.ToArray();
        var discarded = new List<int>();
        var checkedAsImage = new List<int>();
        var keptAsIs = new List<int>();
        // Pages are grouped by source file so that each source is opened once and the inspector is
        // called once per file with all its windows.
        foreach (var group in Enumerable.Range(0, pages.Count).GroupBy(i => pages[i].SourcePdfPath))
        {
            var windows = new List<(int Index, PdfPageWindow Window)>();
            using (var source = PdfReader.Open(group.Key, PdfDocumentOpenMode.Import))
            {
                foreach (var i in group)
                {
                    var sourcePage = source.Pages[pages[i].SourcePageIndex];
                    var cropped = PdfOutsideVisibleArea.IsCropped(sourcePage);
                    if (pages[i].HasRasterEdits)
                    {
                        // The page is rasterized anyway; the output is checked afterwards when there is
                        // something outside the visible area or an inspector to measure it.
                        if (cropped || inspector is not null)
                            checkedAsImage.Add(i);
                    }
                    else if (inspector is null)
                    {
                        // Without an inspector, a cropped page or one that overflows its paper is
                        // rasterized so that nothing outside the visible area remains.
                        if (cropped || OverflowsPaper(sourcePage, pages[i]))
                            discarded.Add(i);
                    }
                    else
                    {
                        // The inspector checks the area of the source page outside its visible window.
                        windows.Add((i, PdfOutsideVisibleArea.Window(pages[i].SourcePageIndex, sourcePage)));
                    }
                }
            }
            if (windows.Count == 0)
                continue;
            // This is reached only with an inspector, because windows are added only when one is
            // given; the empty array would otherwise discard every window.
            var statuses = inspector is null
                ? Array.Empty<PdfOutsideContentStatus>()
                : await inspector.InspectAsync(
                        group.Key, windows.Select(c => c.Window).ToList(), cancellationToken)
                    .ConfigureAwait(false);
            // A page is kept as is only when the inspector returns one status per window and that
            // status is Clear. A short or missing result, or any other status, sends every window
            // of the group to the discarded pages.
            for (var w = 0; w < windows.Count; w++)
                (statuses.Count == windows.Count && statuses[w] == PdfOutsideContentStatus.Clear
                    ? keptAsIs : discarded).Add(windows[w].Index);
        }
        // Only discarded pages get the flag here; pages checked as images already have raster
        // edits, and kept pages keep their content.
        foreach (var i in discarded)
            decided[i] = decided[i] with { DiscardsOutsideVisibleOnSave = true };
        discarded.Sort();
        keptAsIs.Sort();
        return new OutsideVisibleDecision(decided,
            discarded,
            checkedAsImage.Concat(discarded).OrderBy(i => i).ToList(),
            keptAsIs);
    }

    /// Whether the page's placement on its paper, as computed by <see cref="PdfEditPreviewLayout.Compute"/>,
    /// reaches beyond the paper by more than half a point.
    private static bool OverflowsPaper(
        PdfSharp.Pdf.PdfPage sourcePage, EvidenceStamper.Core.Models.PdfEditPage page)
    {
        // Without a paper layout there is no placement, and the page never counts as overflowing.
        var placement = page.PaperLayout.HasValue
            ? PdfEditPreviewLayout.Compute(sourcePage, page).Placement
            : null;
        // A tolerance of half a point on each edge keeps rounding in the layout from counting as
        // overflow. For a 595 pt wide page, X = -0.4 passes, but X + Width = 595.6 fails.
        return placement is { } p
            && (p.X < -0.5 || p.Y < -0.5
                || p.X + p.Width > p.PageWidth + 0.5 || p.Y + p.Height > p.PageHeight + 0.5);
    }

    /// Finds the kept pages of the composed file whose overlays or fitted layout put content outside the
    /// visible area. Nothing is checked without an inspector.
    private static async Task<IReadOnlyList<int>> FindOverflowedPagesAsync(
        string composedPath,
        IReadOnlyList<EvidenceStamper.Core.Models.PdfEditPage> pages,
        IReadOnlyList<int> keptPageIndexes,
        IPdfOutsideContentInspector? inspector,
        CancellationToken cancellationToken)
    {
        if (inspector is null)
            return Array.Empty<int>();
        // Pages with raster edits are already images. Kept pages without overlays or a fitted
        // layout show only their source content, which the earlier inspection already found clear.
        var inspected = keptPageIndexes.Where(i => !pages[i].HasRasterEdits
            && (pages[i].HasOverlays || pages[i].PaperLayout is { FitImage: true })).ToList();
        return await PdfOutsideVisibleArea
            .FindPagesWithOutsideContentAsync(composedPath, inspected, inspector, cancellationToken)
            .ConfigureAwait(false);
    }

    /// Builds the output file, then rotates, resizes and numbers the pages that were not rasterized.
    private static async Task<IReadOnlyList<EvidenceStamper.Core.Models.PdfEditPage>> ComposeAsync(
        IReadOnlyList<EvidenceStamper.Core.Models.PdfEditPage> pages,
        string outputPath,
        IPdfRenderer? renderer,
        EvidenceStamper.Core.Models.PdfPageNumberSettings? pageNumbers,
        Action<PdfDocument>? beforeSaveForTests,
        CancellationToken cancellationToken,
        (IReadOnlyList<int> Numbers, int OfDocumentPages)? numbering = null)
    {
        // A renderer is required only when some page must be rasterized. This check fails before
        // any file is written.
        if (pages.Any(p => p.HasRasterEdits) && renderer is null)
            throw new InvalidOperationException(
                "黒塗り・白塗り・白黒二値化・見開き分割・トリミングのあるページ、表示範囲の外にデータのあるページを保存するには、ページを画像にするためのレンダラーが必要です。");

        var composed = await BuildAsync(pages, outputPath, renderer, pageNumbers, beforeSaveForTests,
            cancellationToken, numbering).ConfigureAwait(false);
        var rotations = new Dictionary<int, int>();
        var layouts = new Dictionary<int, EvidenceStamper.Core.Models.PageLayout>();
        var vectorPages = new List<int>();
        // Rasterized pages already have their final size, rotation and page number drawn into the
        // image, so only vector pages are changed afterwards.
        for (var k = 0; k < pages.Count; k++)
        {
            if (pages[k].HasRasterEdits)
                continue;
            vectorPages.Add(k);
            if (pages[k].RotationDegrees != 0)
                rotations[k] = pages[k].RotationDegrees;
            if (pages[k].PaperLayout is { } layout)
                layouts[k] = layout;
        }
        // Rotation runs before resizing, and numbering comes last, so the stamp is placed on the
        // final page box.
        PdfPageRotator.RotatePages(outputPath, rotations);
        PdfPageResizer.ResizePages(outputPath, layouts, null);
        if (pageNumbers is not null)
            PdfPageNumberLayout.StampVectorPages(outputPath, pageNumbers, vectorPages,
                numbering?.OfDocumentPages ?? pages.Count, numbering?.Numbers);
        return composed;
    }

    private static async Task<IReadOnlyList<EvidenceStamper.Core.Models.PdfEditPage>> BuildAsync(
        IReadOnlyList<EvidenceStamper.Core.Models.PdfEditPage> pages,
        string outputPath,
        IPdfRenderer? renderer,
        EvidenceStamper.Core.Models.PdfPageNumberSettings? pageNumbers,
        Action<PdfDocument>? beforeSaveForTests,
        CancellationToken cancellationToken,
        (IReadOnlyList<int> Numbers, int OfDocumentPages)? numbering)
    {
        // Sources, renderers, images and streams are kept until after the save, and are released
        // in the finally block.
        var sourcesByPath = new Dictionary<string, PdfDocument>();
        var rendersByPath = new Dictionary<string, IPdfDocument>();
        var renderStreams = new List<MemoryStream>();
        var renderImages = new List<XImage>();
        var pagesToSave = new List<EvidenceStamper.Core.Models.PdfEditPage>(pages.Count);
        // The exception is held and rethrown after cleanup, because the awaited DisposeAsync calls
        // run in the finally block. The captured stack trace is kept.
        object? failure = null;
        try
        {
            using var outputDocument = new PdfDocument();
            for (var i = 0; i < pages.Count; i++)
            {
                var pageEdit = pages[i];
                if (!sourcesByPath.TryGetValue(pageEdit.SourcePdfPath, out var source))
                {
                    // Source documents stay open until the output is saved, because imported pages reference their objects.
                    source = PdfReader.Open(pageEdit.SourcePdfPath, PdfDocumentOpenMode.Import);
                    sourcesByPath[pageEdit.SourcePdfPath] = source;
                }
                var sourcePage = source.Pages[pageEdit.SourcePageIndex];
                // The size is taken from the source page before any edit. The verifier later uses
                // the returned pages to compare against it.
                var (sourceWidth, sourceHeight) = PdfEditPreviewLayout.SourceSize(sourcePage, pageEdit);
                // Each returned page records the size of its source page.
                pagesToSave.Add(pageEdit with
                {
                    SourceWidthPt = sourceWidth,
                    SourceHeightPt = sourceHeight,
                });

                if (!pageEdit.HasRasterEdits)
                {
                    var copiedPage = outputDocument.AddPage(sourcePage);
                    if (pageEdit.HasOverlays)
                        PdfOverlayPainter.DrawOnPdfPage(copiedPage, pageEdit);
                    continue;
                }

                // Pages with pixel edits are rendered and placed as an image, so no hidden content of the
                // source page remains.
                if (!rendersByPath.TryGetValue(pageEdit.SourcePdfPath, out var renderSource))
                {
                    // The null-forgiving operator is covered by the renderer check in
                    // ComposeAsync, which runs before this method.
                    renderSource = await renderer!.OpenAsync(pageEdit.SourcePdfPath, cancellationToken).ConfigureAwait(false);
                    rendersByPath[pageEdit.SourcePdfPath] = renderSource;
                }
                var geometry = PdfRasterPageGeometry.From(PdfEditPreviewLayout.Compute(sourcePage, pageEdit));
                var badgePlacement = pageNumbers is null
                    ? (PdfPageNumberLayout.Placement?)null
                    : PdfPageNumberLayout.Place(
                        pageNumbers,
                        numbering is { } n ? n.Numbers[i] : i + 1,
                        numbering is { } n2 ? n2.OfDocumentPages : pages.Count,
                        geometry.PageWidthPt, geometry.PageHeightPt);
                var rasterized = await PdfRedactionRasterizer.RasterizeAsync(
                    renderSource, pageEdit, sourceWidth, sourceHeight, geometry, badgePlacement,
                    cancellationToken).ConfigureAwait(false);
                // The stream stays open until the document is saved, since the image is read from it.
                var redactedStream = new MemoryStream(
                    rasterized.Encoded, 0, rasterized.Encoded.Length, writable: false, publiclyVisible: true);
                renderStreams.Add(redactedStream);
                var redactedImage = XImage.FromStream(redactedStream);
                renderImages.Add(redactedImage);
                var copy = outputDocument.AddPage();
                copy.Width = XUnit.FromPoint(geometry.PageWidthPt);
                copy.Height = XUnit.FromPoint(geometry.PageHeightPt);
                using (var g = XGraphics.FromPdfPage(copy))
                    g.DrawImage(redactedImage, 0, 0, geometry.PageWidthPt, geometry.PageHeightPt);
            }

            // Imported pages may still carry data that is not shown; it is removed before saving.
            PdfImportedPageSanitizer.Sanitize(outputDocument);
            // This runs after sanitizing and before the save, so the tests alter exactly the
            // document that gets written.
            beforeSaveForTests?.Invoke(outputDocument);
            outputDocument.Save(outputPath);
        }
        catch (Exception ex)
        {
            failure = ex;
        }
        finally
        {
            foreach (var source in sourcesByPath.Values)
                source.Dispose();
            foreach (var render in rendersByPath.Values)
                await render.DisposeAsync().ConfigureAwait(false);
            // Images are disposed before the streams they were read from.
            foreach (var image in renderImages)
                image.Dispose();
            foreach (var stream in renderStreams)
                stream.Dispose();
        }
        if (failure is Exception error)
            System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(error).Throw();
        return pagesToSave;
    }
}
