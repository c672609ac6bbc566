/*
 * Exports every item that has a working PDF into an output folder, one at a time in SortIndex
 * order. Each file is copied to a temporary path, passed to the composition service, stripped of
 * metadata, and checked again. Only a file with no problems is copied to a name that isn't taken
 * yet. A verification failure is recorded as a skipped item and the batch goes on; any other
 * exception ends the whole export. The result lists the files written, the pages reported as
 * flattened for each file, and the skipped items with their reasons.
 */
using EvidenceStamper.Core.Models;

namespace EvidenceStamper.Core.Services;

/// <summary>出力したファイルと、枠外の内容を背景化したページ、保存しなかったファイル。</summary>
public sealed record ExportResult(IReadOnlyList<string> OutputFiles)
{
    /// <summary>
    /// Both lists default to empty arrays, so they are never null when the initializer leaves them
    /// out.
    /// </summary>
    public IReadOnlyList<ExportOutsideRemoved> OutsideRemoved { get; init; } = Array.Empty<ExportOutsideRemoved>();

    public IReadOnlyList<ExportSkipped> Skipped { get; init; } = Array.Empty<ExportSkipped>();
}

/// <summary>
/// Page numbers start at 1; ExportAllAsync adds 1 to each zero-based index.
/// </summary>
public sealed record ExportOutsideRemoved(string OutputFile, IReadOnlyList<int> PageNumbers);

/// <summary>書き出し前の検算で引っかかり、保存していないファイル。</summary>
public sealed record ExportSkipped(string DisplayName, IReadOnlyList<string> Problems);

/// <summary>処理済みファイルを指定フォルダに出力する。</summary>
public static partial class ExportService
{
    public static async Task<ExportResult> ExportAllAsync(
        IReadOnlyList<EvidenceItemData> items,
        NumberingSettingsData settings,
        string outputFolder,
        IPdfRenderer renderer,
        IPdfOutsideContentInspector inspector,
        CancellationToken cancellationToken = default)
    {
        // Creates the folder if it is missing; an existing folder is left as it is.
        Directory.CreateDirectory(outputFolder);

        var producedFiles = new List<string>();
        var outsideRemoved = new List<ExportOutsideRemoved>();
        var skipped = new List<ExportSkipped>();
        // OrderBy keeps the input order for equal SortIndex values. That order also decides which
        // file gets the plain name when names clash.
        foreach (var item in items.OrderBy(i => i.SortIndex))
        {
            // Items without a working PDF are left out entirely; they don't appear in Skipped
            // either.
            if (item.WorkingPdfPath == null)
            {
                continue;
            }

            // 連番を付けるときは連番付きのファイル名で出力し、スタンプも付けられる。
            // 連番を付けないときは整形した名前で出力し、スタンプは付けない。
            var fileName = settings.NumberingEnabled
                ? EvidenceFileNameFormatter.FormatSingle(item)
                : EvidenceFileNameFormatter.FormatCleaned(item);
            // A stamp needs both numbering enabled and the item's own flag.
            var applyStamp = settings.NumberingEnabled && item.StampEnabled;

            try
            {
                var (path, flattened) = await ExportOneAsync(
                    item, outputFolder, fileName, settings.SelectedStampColor, applyStamp, renderer, inspector,
                    cancellationToken).ConfigureAwait(false);
                producedFiles.Add(path);
                // A file appears in OutsideRemoved only when at least one page was flattened.
                if (flattened.Count > 0)
                {
                    // Zero-based indices 0 and 3 are reported as pages 1 and 4.
                    outsideRemoved.Add(new ExportOutsideRemoved(
                        path, flattened.Select(i => i + 1).ToList()));
                }
            }
            catch (ExportVerificationException ex)
            {
                // このファイルだけ保存せず、理由を残して次へ進む（一括処理は止めない）
                skipped.Add(new ExportSkipped(item.DisplayName, ex.Problems));
            }
        }

        return new ExportResult(producedFiles)
        {
            OutsideRemoved = outsideRemoved,
            Skipped = skipped,
        };
    }

    /// <summary>
    /// Returns the final path and the zero-based indices of the flattened pages. Throws
    /// ExportVerificationException when the rebuilt file fails any check.
    /// </summary>
    private static async Task<(string Path, IReadOnlyList<int> Flattened)> ExportOneAsync(
        EvidenceItemData item,
        string outputFolder,
        string fileName,
        StampColor stampColor,
        bool applyStamp,
        IPdfRenderer renderer,
        IPdfOutsideContentInspector inspector,
        CancellationToken cancellationToken)
    {
        var tempPath = AppWorkFolder.NewFilePath("export", ".pdf");
        // Composition and stripping work on this copy, so the item's working PDF is never
        // modified.
        File.Copy(item.WorkingPdfPath!, tempPath, overwrite: true);

        try
        {
            var (outside, flattened) = await PdfCompositionService.ApplyForExportAsync(
                tempPath, item, stampColor, applyStamp, renderer, inspector, cancellationToken).ConfigureAwait(false);

            // 合成が済んだ一時ファイルからメタデータを剥ぎ取る
            StripAsLastStep(tempPath);

            // 書き出し前の検算：出力ファイルを開き直して、枠外の内容・隠れたページ・
            // メタデータが残っていないかを確かめる。
            var problems = new List<string>(await PdfOutsideVisibleArea.VerifyAsync(
                tempPath,
                flattened,
                outside.Except(flattened).ToList(),
                inspector,
                cancellationToken).ConfigureAwait(false));
            // Problems from the three checks are gathered together before deciding.
            problems.AddRange(PdfRedactionVerifier.VerifyNoHiddenPages(tempPath));
            problems.AddRange(PdfMetadataStripper.VerifyNoMetadata(tempPath));
            if (problems.Count > 0)
            {
                // Duplicate messages are removed. The throw skips the copy to the output folder,
                // but the temporary file is still deleted.
                throw new ExportVerificationException(problems.Distinct().ToList());
            }

            // 同名ファイルが既にあれば連番を付けて上書きしない
            var path = UniquePath(Path.Combine(outputFolder, fileName));
            // UniquePath has already chosen a name that did not exist.
            File.Copy(tempPath, path, overwrite: true);
            return (path, flattened);
        }
        finally
        {
            // Runs on every path, including failed verification and cancellation.
            if (File.Exists(tempPath))
            {
                File.Delete(tempPath);
            }
        }
    }

    private static void StripAsLastStep(string pdfPath)
    {
        PdfMetadataStripper.Strip(pdfPath);
    }

    /// <summary>
    /// If report.pdf exists, this tries report(2).pdf, then report(3).pdf, and so on, returning the
    /// first free name. There is no upper bound.
    /// </summary>
    private static string UniquePath(string path)
    {
        if (!File.Exists(path))
        {
            return path;
        }

        var dir = Path.GetDirectoryName(path)!;
        var baseName = Path.GetFileNameWithoutExtension(path);
        var ext = Path.GetExtension(path);
        for (var i = 2; ; i++)
        {
            var candidate = Path.Combine(dir, $"{baseName}({i}){ext}");
            if (!File.Exists(candidate))
            {
                return candidate;
            }
        }
    }

    /// <summary>書き出し前の検算で引っかかり、保存しなかったことを表す内部例外。</summary>
    private sealed partial class ExportVerificationException : Exception
    {
        /// <summary>
        /// ExportAllAsync copies this list into ExportSkipped for the item.
        /// </summary>
        public IReadOnlyList<string> Problems { get; }
    }
}
