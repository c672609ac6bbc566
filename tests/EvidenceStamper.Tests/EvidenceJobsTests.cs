/*
 * Drives EvidenceConversionService the way the app does: PDF, PNG and text intake, and
 * password-protected PDFs with a scripted prompt. It also checks labels and file names derived
 * from the numbering fields, and merging processed items into one branch-numbered item that is
 * composed with and without stamps. The last test covers cleanup of work folders left by other
 * processes. The document converter and HEIC decoder passed in are the unsupported variants, so
 * only formats handled by the core itself are used. Source files are made in a per-instance
 * temporary folder with PDFsharp and TestFiles.Png.
 */
using System.Text;
using EvidenceStamper.Core.Models;
using EvidenceStamper.Core.Services;
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;
using SkiaSharp;
using Xunit;

namespace EvidenceStamper.Tests;

/// <summary>証拠の取込み・番号付け・枝番での結合を、アプリと同じ呼び方で確かめる。</summary>
public sealed class EvidenceJobsTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("evidence-jobs-").FullName;

    public void Dispose() => Directory.Delete(_dir, recursive: true);

    [Fact]
    public async Task AddedPdfImageAndTextBecomeWorkingPdfs()
    {
        var pdf = MakePdf("scan.pdf", 2);
        var png = MakePng("photo.png");
        // One line of 3,000 full-width characters must wrap onto about seventy lines: two pages.
        var txt = Path.Combine(_dir, "memo.txt");
        // A short first line followed by one unbroken line of 3,000 characters.
        File.WriteAllText(txt, "メモ\n" + new string('あ', 3000));

        var service = new EvidenceConversionService(new UnsupportedDocumentConverter(), new UnsupportedHeicDecoder());
        var work = Path.Combine(_dir, "work");
        EvidenceItemData item = null!;
        // Each file is paired with its expected page count. After the loop, item still refers to
        // the text file's item, which the final check reads.
        foreach (var (path, pages) in new[] { (pdf, 2), (png, 1), (txt, 2) })
        {
            item = NewItem(path);
            var result = await service.ProcessAsync(item, work);

            Assert.Equal(ProcessingStatus.Ready, item.Status);
            Assert.Null(item.ErrorMessage);
            Assert.Empty(result.AdditionalItems);
            Assert.Equal(pages, item.PageCount);
            Assert.StartsWith(work, item.WorkingPdfPath);
            // The working PDF lands under the work folder, and FileSizeBytes records its actual
            // length.
            Assert.Equal(new FileInfo(item.WorkingPdfPath!).Length, item.FileSizeBytes);
        }

        // IPAGothic is installed here, so the text goes in as embedded text, not as page images.
        Assert.True(TextToPdfConverter.CanEmbedText);
        // /FontFile2 is the PDF key for an embedded TrueType font program.
        Assert.Contains("/FontFile2", Encoding.Latin1.GetString(File.ReadAllBytes(item.WorkingPdfPath!)));
    }

    [Fact]
    public async Task ProtectedPdfsAreUnlockedOrFailWhenThePasswordIsNotGiven()
    {
        // An owner password alone, with an empty user password, lets the file open freely but
        // forbids modification.
        var restricted = MakePdf("restricted.pdf", 1, ownerPassword: "owner");
        // Also needs the user password to open, so the service has to ask for it.
        var locked = MakePdf("locked.pdf", 3, ownerPassword: "owner", userPassword: "open");
        var service = new EvidenceConversionService(new UnsupportedDocumentConverter(), new UnsupportedHeicDecoder());
        var work = Path.Combine(_dir, "work");

        // Only editing is restricted: taken in without asking.
        var prompt = new PasswordPrompt();
        var item = NewItem(restricted);
        await service.ProcessAsync(item, work, passwordPrompt: prompt);
        Assert.Equal(ProcessingStatus.Ready, item.Status);
        Assert.Empty(prompt.Asked);
        Assert.Equal(PdfProtection.None, PdfPasswordUnlocker.Inspect(item.WorkingPdfPath!));

        // A wrong password is asked again; the right one unlocks all pages.
        prompt = new PasswordPrompt("wrong", "open");
        item = NewItem(locked);
        await service.ProcessAsync(item, work, passwordPrompt: prompt);
        Assert.Equal(ProcessingStatus.Ready, item.Status);
        Assert.Equal(3, item.PageCount);
        // Two asks: the first is not marked as a retry, the second is.
        Assert.Equal([false, true], prompt.Asked.Select(a => a.PreviousAttemptWasWrong));
        Assert.Equal(PdfProtection.None, PdfPasswordUnlocker.Inspect(item.WorkingPdfPath!));

        // Cancelling the prompt fails the item with the cancellation message.
        item = NewItem(locked);
        await service.ProcessAsync(item, work, passwordPrompt: new PasswordPrompt());
        Assert.True(item.HasError);
        Assert.Equal(new PdfPasswordCancelledException().Message, item.ErrorMessage);
    }

    [Theory]
    [InlineData(1, null, false, false, "甲第001号証", "甲001_証拠.pdf")]
    [InlineData(2, 1, false, false, "甲第002号証-1", "甲002-1_証拠.pdf")]
    [InlineData(12, 3, true, false, "甲12-3", "甲012-3_証拠.pdf")]
    [InlineData(4, null, false, true, "甲A第004号証", "甲A004_証拠.pdf")]
    public void ItemsAreLabelledAndNamedByNumberAndBranch(int number, int? branch, bool simple, bool subSymbol, string label, string fileName)
    {
        // The settings values are copied onto the item as the app would. The expected results
        // imply defaults of 甲 as the symbol and A as the sub-symbol.
        var settings = new NumberingSettingsData { SubSymbolEnabled = subSymbol, UseSimpleStampFormat = simple };
        var item = new EvidenceItemData
        {
            DisplayName = "証拠",
            OriginalFileNameWithoutExt = "証拠",
            Symbol = settings.EffectiveSymbol,
            SubSymbol = settings.SubSymbolValue,
            SubSymbolEnabled = settings.SubSymbolEnabled,
            UseSimpleStampFormat = settings.UseSimpleStampFormat,
            Number = number,
            BranchEnabled = branch is not null,
            BranchNumber = branch,
        };

        // Simple format drops the long wording and the padding, as in 甲12-3. The file name keeps
        // three digits, adds -branch when a branch is set, then an underscore and the original
        // name.
        Assert.Equal(label, item.StampLabel);
        Assert.Equal(fileName, EvidenceFileNameFormatter.FormatSingle(item));
    }

    [Fact]
    public async Task MergedFilesAreStampedWithBranchNumbersOnTheirFirstPages()
    {
        var service = new EvidenceConversionService(new UnsupportedDocumentConverter(), new UnsupportedHeicDecoder());
        var work = Path.Combine(_dir, "work");
        var photo = NewItem(MakePng("photo.png"));
        var scan = NewItem(MakePdf("scan.pdf", 2));
        await service.ProcessAsync(photo, work);
        await service.ProcessAsync(scan, work);
        // Rotation is set after processing, so it only takes effect when the merged item is
        // composed, and only on the scan's pages.
        scan.RotationDegrees = 90;

        // As MainViewModel merges: leaves get branch numbers, the map gives each branch's first page.
        List<EvidenceItemData> leaves = [photo, scan];
        var map = new List<(int BranchNumber, int PageIndex)>();
        var page = 0;
        for (var n = 0; n < leaves.Count; n++)
        {
            leaves[n].BranchEnabled = true;
            leaves[n].BranchNumber = n + 1;
            map.Add((n + 1, page));
            // The photo has 1 page, so branch 1 starts at page 0. The scan has 2 pages, so branch
            // 2 starts at page 1, and page ends at 3, the merged page count.
            page += leaves[n].PageCount;
        }
        var mergedPath = Path.Combine(work, "merged.pdf");
        PdfMergeService.Merge(leaves.Select(l => l.WorkingPdfPath!), mergedPath);
        var merged = new EvidenceItemData
        {
            Symbol = "甲",
            Number = 2,
            BranchRangeLabel = "1～2",
            BranchPageMap = map,
            MergedChildren = leaves,
            WorkingPdfPath = mergedPath,
            PageCount = page,
        };

        // The prefix uses the branch range label instead of a single branch number.
        Assert.Equal("甲002-1～2_", merged.FileNamePrefix);
        // One stamp per branch, placed on that branch's first page index from the map.
        Assert.Equal([(0, "甲第002号証-1"), (1, "甲第002号証-2")], EvidenceStampService.BuildStampPlan(merged));
        // Only the rotated leaf's pages turn.
        Assert.Equal(new Dictionary<int, int> { [1] = 90, [2] = 90 }, merged.GetRotationByPageIndex());

        var plain = PdfCompositionService.BuildComposedCopy(merged, StampColor.Red, applyStamp: false);
        // The same item is composed twice, without and with stamps, so any difference in image
        // resources per page is the stamp alone.
        var stamped = PdfCompositionService.BuildComposedCopy(merged, StampColor.Red, applyStamp: true);
        try
        {
            using var plainDoc = PdfReader.Open(plain, PdfDocumentOpenMode.Import);
            using var stampedDoc = PdfReader.Open(stamped, PdfDocumentOpenMode.Import);
            Assert.Equal(3, stampedDoc.PageCount);
            // Each page is back on A4 portrait, and a stamp image is added to each branch's first page only.
            Assert.All(stampedDoc.Pages.Cast<PdfPage>(), p => Assert.True(p.Width.Point < p.Height.Point));
            // Page 0 and page 1 begin branches and gain one XObject each; page 2, the scan's
            // second page, gains none.
            Assert.Equal([1, 1, 0], Enumerable.Range(0, 3).Select(i => XObjectCount(stampedDoc.Pages[i]) - XObjectCount(plainDoc.Pages[i])));
        }
        finally
        {
            // The composed copies are removed even when an assertion fails.
            File.Delete(plain);
            File.Delete(stamped);
        }
    }

    [Fact]
    public void WorkFolderCleanUpRemovesOnlyFoldersOfEndedProcesses()
    {
        var root = Path.Combine(_dir, "root");
        using var session = WorkFolderSession.Start(root);
        // Folder names begin with a process id. int.MaxValue is taken as an id with no running
        // process. The current process id is running. "notes" has no id prefix at all.
        var ended = Directory.CreateDirectory(Path.Combine(root, $"{int.MaxValue}_old")).FullName;
        var running = Directory.CreateDirectory(Path.Combine(root, $"{Environment.ProcessId}_other")).FullName;
        var unknown = Directory.CreateDirectory(Path.Combine(root, "notes")).FullName;
        var file = session.NewFilePath("export", ".pdf");
        File.WriteAllText(file, "x");

        // The session's own directory is passed in, so the file written under it must survive.
        WorkFolderSession.CleanUpLeftovers(root, session.SessionDirectory);

        Assert.False(Directory.Exists(ended));
        Assert.True(Directory.Exists(running));
        Assert.True(Directory.Exists(unknown));
        Assert.True(File.Exists(file));
        // Each call hands out a new path, even for the same name and extension.
        Assert.NotEqual(file, session.NewFilePath("export", ".pdf"));
        session.Dispose();
        // Disposing the session deletes its directory.
        Assert.False(Directory.Exists(session.SessionDirectory));
    }

    private static EvidenceItemData NewItem(string path)
    {
        // As MainViewModel.AddFilesAsync lists a file.
        Assert.True(FileTypeDetector.TryDetect(path, out var fileType));
        // The item is named after the file without its extension, for both the display name and
        // the original name.
        var name = Path.GetFileNameWithoutExtension(path);
        return new EvidenceItemData { SourceFilePath = path, OriginalFileNameWithoutExt = name, DisplayName = name, FileType = fileType };
    }

    /// <summary>
    /// Counts the entries in the page's /XObject resources, or 0 when the page has none.
    /// </summary>
    private static int XObjectCount(PdfPage page)
        => page.Resources.Elements.GetDictionary("/XObject")?.Elements.Count ?? 0;

    private string MakePdf(string name, int pages, string? ownerPassword = null, string? userPassword = null)
    {
        var path = Path.Combine(_dir, name);
        using var document = new PdfDocument();
        for (var i = 0; i < pages; i++)
        {
            document.AddPage();
        }
        // Encryption is set only when an owner password is given. A missing user password becomes
        // empty, which leaves opening unrestricted.
        if (ownerPassword is not null)
        {
            document.SecuritySettings.OwnerPassword = ownerPassword;
            document.SecuritySettings.UserPassword = userPassword ?? "";
            document.SecuritySettings.PermitModifyDocument = false;
        }
        document.Save(path);
        return path;
    }

    private string MakePng(string name) => TestFiles.Png(Path.Combine(_dir, name), 300, 200, SKColors.SteelBlue);
}
