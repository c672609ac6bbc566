/*
 * Converts the chosen files to PDF in one shared conversion batch, loads each resulting part as
 * pages plus an outline, and appends one document per part to the workspace as a single undoable
 * change. A failure in one file is collected rather than thrown, so the remaining files still
 * import. Excel parts become separate documents set to A4 landscape. A status line then sums up
 * the counts, and a banner lists failures, skipped sheets, repaired files and the text-as-image
 * notice, while IsBusy stays true for the whole run.
 */
using System.IO;
using CommunityToolkit.Mvvm.ComponentModel;
using EvidenceStamper.Core.Models;
using EvidenceStamper.Core.Services;

namespace EvidenceStamper.App.ViewModels;

/// <summary>
/// PDF編集タブのビューモデル。
/// </summary>
public sealed partial class PdfEditViewModel : ObservableObject
{
    // ================================================================
    // ファイルの取り込み
    // ================================================================

    /// <summary>
    /// 指定されたファイルをPDFに変換し、それぞれ別の文書として作業領域に追加する。
    /// <para>
    /// Excelはシートごとに別の文書になる。取り込めなかったファイルや、
    /// 取り込まなかったシートは帯に表示する。
    /// </para>
    /// </summary>
    /// <returns>1つ以上の文書を取り込んだら true。</returns>
    public async Task<bool> ImportFilesAsync(
        IReadOnlyList<string> paths,
        IReadOnlyList<string>? displayNames,
        bool showLastAdded)
    {
        // Empty input returns false without touching IsBusy, the status line or the banner.
        if (paths.Count == 0)
            return false;

        IsBusy = true;
        try
        {
            var imported = new List<PdfEditDocument>();
            var failures = new List<string>();
            var skippedSheetNotices = new List<string>();
            var repairedFiles = new List<string>();
            int splitWorkbookCount = 0;
            bool textAsImage = false;

            // One batch covers every file and is disposed when the try block exits, before IsBusy
            // is cleared.
            await using var batch = _conversionService.BeginBatch();

            for (int i = 0; i < paths.Count; i++)
            {
                string path = paths[i];
                string fileName = Path.GetFileName(path);

                // Unrecognised types are recorded as failures and skipped without any conversion.
                if (!FileTypeDetector.TryDetect(path, out var fileType))
                {
                    failures.Add("・" + fileName + "：対応していない形式のファイルです。");
                    continue;
                }

                // Holds every part of the current file before any document is built, so an
                // exception partway through a workbook drops all of that file's sheets.
                var loaded = new List<(IReadOnlyList<PdfEditPage> Pages, string? SheetName, IReadOnlyList<PdfOutlineEntry> Outline)>();
                try
                {
                    if (fileType != EvidenceFileType.Pdf)
                        StatusMessage = "PDFに変換しています: " + fileName;

                    // Fresh GUIDs keep output file names and job names distinct inside the shared
                    // working directory.
                    string outputPath = Path.Combine(WorkingDirectory, $"src-{Guid.NewGuid():N}.pdf");
                    // ConfigureAwait(true) resumes on the captured context, so StatusMessage and
                    // the later workspace updates run there.
                    var result = await _conversionService.ConvertToPdfPartsAsync(
                        path,
                        fileType,
                        WorkingDirectory,
                        outputPath,
                        $"conv-{Guid.NewGuid():N}",
                        CancellationToken.None,
                        PasswordPrompt).ConfigureAwait(true);

                    foreach (var part in result.Parts)
                    {
                        // Page loading and outline reading run off the calling thread; both read
                        // the same part file.
                        var (pages, outline) = await Task.Run<(IReadOnlyList<PdfEditPage>, IReadOnlyList<PdfOutlineEntry>)>(
                            () => (PdfEditDocumentService.Load(part.PdfPath), PdfOutlines.Read(part.PdfPath))).ConfigureAwait(true);
                        loaded.Add((pages, part.SheetName, outline));
                    }

                    if (result.SkippedSheetsNotice.Length > 0)
                        skippedSheetNotices.Add("・" + fileName + "：" + result.SkippedSheetsNotice);
                    if (result.StructureRepaired)
                        repairedFiles.Add("・" + fileName);
                }
                catch (Exception ex)
                {
                    // The exception message becomes the reason shown in the banner, and continue
                    // skips naming and adding for this file.
                    failures.Add("・" + fileName + "：" + ex.Message);
                    continue;
                }

                // Falls back to the file name without its extension when displayNames is null,
                // shorter than paths, or blank at i; for example, a null list and
                // "C:\x\Report.xlsx" give "Report".
                string baseName = displayNames != null && i < displayNames.Count && !string.IsNullOrWhiteSpace(displayNames[i])
                    ? displayNames[i]
                    : Path.GetFileNameWithoutExtension(path);

                foreach (var (pages, sheetName, outline) in loaded)
                {
                    // Parts with no sheet name keep the base name unchanged.
                    string name = sheetName == null ? baseName : ExcelSheetNaming.Combine(baseName, sheetName);
                    IReadOnlyList<PdfEditPage> documentPages = pages;
                    if (documentPages.Count == 0)
                    {
                        // An empty part is reported under the file name, or the combined name for
                        // a sheet, and skipped; the file's other parts still import.
                        failures.Add("・" + (sheetName == null ? fileName : name) + "：ページがありません。");
                        continue;
                    }

                    if (fileType == EvidenceFileType.Excel)
                    {
                        var landscape = new PageLayout(EvidencePaperSize.A4, EvidencePaperOrientation.Landscape, false, 0);
                        // The record `with` copy replaces only PaperLayout and keeps the rest of
                        // each page.
                        documentPages = documentPages.Select(p => p with { PaperLayout = landscape }).ToList();
                    }

                    imported.Add(new PdfEditDocument
                    {
                        DisplayName = name,
                        Pages = documentPages,
                        Bookmarks = PdfEditBookmarkService.FromOutline(outline, documentPages),
                    });
                }

                // Counts files that produced more than one part, even if some were empty; this
                // only chooses the status wording.
                if (loaded.Count > 1)
                    splitWorkbookCount++;

                // Once any text file could not embed its text, the flag stays set for the rest of
                // the loop.
                textAsImage |= fileType == EvidenceFileType.Text && !TextToPdfConverter.CanEmbedText;
            }

            if (imported.Count > 0)
            {
                if (showLastAdded)
                {
                    // Pending edits are committed before the snapshot is taken, so an undo
                    // restores a state that includes them.
                    CommitPendingEdits?.Invoke();
                    if (IsEditingPage)
                        BackToThumbnails();
                    ResetPagePreviewZoomToDefault();
                }

                // The snapshot is taken before the change and coalescing is reset, so the whole
                // import becomes one undo step.
                var before = SnapshotWorkspace();
                ResetHistoryCoalescing();
                _history.RecordBeforeChange(before);

                var next = _documents.Concat(imported).ToList();
                // While a page is being edited, the current document stays selected; otherwise the
                // last import is selected when showLastAdded is set, else the first. For example,
                // with three imports and showLastAdded false, imported[0] is selected.
                Guid selectId = IsEditingPage && SelectedDocument != null
                    ? SelectedDocument.Id
                    : showLastAdded ? imported[imported.Count - 1].Id : imported[0].Id;
                ReplaceWorkspace(next, selectId);
                UpdateHistoryFlags();

                if (showLastAdded)
                    PagePreviewColumns = 1;
            }

            // For example, two failures append "（2個は取り込めませんでした）" to the success message.
            string failedSuffix = failures.Count > 0 ? $"（{failures.Count}個は取り込めませんでした）" : "";
            if (imported.Count == 0)
            {
                ShowProblemStatus("取り込めませんでした（理由は上の帯）");
            }
            else if (imported.Count == 1)
            {
                StatusMessage = "取り込みました" + failedSuffix + ": " + imported[0].DisplayName;
            }
            else if (splitWorkbookCount > 0)
            {
                StatusMessage = $"{imported.Count}個の文書として取り込みました（Excelはシートごとに別の文書にしています）{failedSuffix}";
            }
            else
            {
                StatusMessage = $"{imported.Count}個のファイルを、それぞれ別の文書として取り込みました{failedSuffix}";
            }

            var alerts = new List<string>();
            if (failures.Count > 0)
                alerts.Add("次のファイルは取り込みませんでした。\n" + string.Join("\n", failures));
            if (skippedSheetNotices.Count > 0)
                alerts.Add("Excelのシートのうち、取り込まなかったものがあります。\n" + string.Join("\n", skippedSheetNotices));
            if (repairedFiles.Count > 0)
                alerts.Add("次のファイルは、PDFの内部構造を整えてから取り込みました（元のファイルは変更していません）。\n" + string.Join("\n", repairedFiles));
            if (textAsImage)
                alerts.Add(TextAsImageNotice);
            // The second argument is true only when nothing failed, even if other notices are
            // present.
            ShowAlert(alerts, failures.Count == 0);

            // Failures alone still return false; only an added document makes this true.
            return imported.Count > 0;
        }
        finally
        {
            IsBusy = false;
        }
    }
}
