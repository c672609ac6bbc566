/*
 * Tests rules of PdfEditViewModel directly: the undo and redo history, the preview cache key from
 * PagePreviewKey.For, saving all documents when names clash and a password is unconfirmed, and
 * printing through a service of the system-viewer kind. Each test gets a temp folder at
 * construction, removed in Dispose, and TestFiles.BoxPdf writes its source PDFs there. The
 * view-model tests run under AvaloniaFact on the UI thread, while the key test is a plain Theory.
 */
using Avalonia.Headless.XUnit;
using EvidenceStamper.App.Services;
using EvidenceStamper.App.ViewModels;
using EvidenceStamper.Core.Models;
using EvidenceStamper.Core.Services;
using EvidenceStamper.Desktop.Services;
using PdfSharp.Pdf.IO;

namespace EvidenceStamper.Tests;

/// <summary>The PDF編集 view model's own rules that its jobs rest on: the undo history and the preview cache key.</summary>
public sealed class PdfEditViewModelTests : IDisposable
{
    /// <summary>
    /// xUnit creates a new instance for each test, so each test gets its own folder.
    /// </summary>
    private readonly string _dir = Directory.CreateTempSubdirectory("pdfedit-vm").FullName;

    public void Dispose() => Directory.Delete(_dir, recursive: true);

    private string MakePdf(string name, int pages) => TestFiles.BoxPdf(Path.Combine(_dir, name), pages);

    private static PdfEditViewModel NewViewModel() => new(new PdfiumPdfRenderer());

    // The view model makes Avalonia brushes, so it lives on the UI thread.
    [AvaloniaFact]
    public async Task UndoAndRedoWalkTheHistoryAndSliderMovesFoldIntoOneStep()
    {
        var vm = NewViewModel();
        await vm.AddFilesAsync([MakePdf("two.pdf", 2)]);
        vm.Pages[0].IsSelected = true;
        vm.RotateClockwiseCommand.Execute(null);
        // One clockwise turn of the selected page takes its rotation from 0 to 90 degrees.
        Assert.Equal(90, vm.Pages[0].RotationDegrees);

        vm.UndoCommand.Execute(null);
        Assert.Equal(0, vm.Pages[0].RotationDegrees);
        Assert.True(vm.CanRedo);
        vm.RedoCommand.Execute(null);
        Assert.Equal(90, vm.Pages[0].RotationDegrees);

        // A run of threshold moves is one step; switching binarizing on is the step before it.
        await vm.OpenEditScreenAsync(vm.Pages[1]);
        vm.EditingPageBinarize = true;
        foreach (var threshold in new[] { 100, 110, 120 })
            vm.EditingPageBinarizeThreshold = threshold;
        vm.UndoCommand.Execute(null);
        // A single undo takes back the whole run of threshold moves and lands on 128, the
        // threshold in force before the first move, while binarizing stays on.
        Assert.Equal((true, 128), (vm.Pages[1].Data.Binarize, vm.Pages[1].Data.BinarizeThreshold));
        vm.UndoCommand.Execute(null);
        Assert.False(vm.Pages[1].Data.Binarize);

        // A new change after undoing drops what could be redone; undoing the import empties the tab.
        vm.Pages[1].IsSelected = true;
        vm.DeleteSelectedCommand.Execute(null);
        Assert.False(vm.CanRedo);
        vm.UndoCommand.Execute(null);
        // These three undos take back the delete, the redone rotation and the import, in that
        // order, which leaves no documents and nothing more to undo.
        vm.UndoCommand.Execute(null);
        vm.UndoCommand.Execute(null);
        Assert.Empty(vm.Documents);
        Assert.False(vm.CanUndo);
    }

    /// <summary>
    /// Each name picks the one render input that the theory changes on an otherwise fixed page.
    /// </summary>
    public static TheoryData<string> RenderInputs() => ["rotation", "page", "spread", "binarize", "threshold"];

    [Theory]
    [MemberData(nameof(RenderInputs))]
    public void PreviewKeyChangesWithEachRenderInput(string input)
    {
        // For the threshold case the base page is already binarized, so its changed copy differs
        // from it in the threshold alone.
        var page = new PdfEditPage { SourcePdfPath = "a.pdf", SourcePageIndex = 0, Binarize = input == "threshold" };
        var changed = input switch
        {
            "rotation" => page with { RotationDegrees = 90 },
            "page" => page with { SourcePageIndex = 1 },
            "spread" => page with { SpreadCrop = new PdfSpreadCrop(0, 0, 0, 0.5, 1) },
            "binarize" => page with { Binarize = true },
            _ => page with { BinarizeThreshold = 100 },
        };

        // At the same width of 640, changing any single render input must change the key, or a
        // cached preview of the old render would be shown for the new one.
        Assert.NotEqual(PagePreviewKey.For(page, 640), PagePreviewKey.For(changed, 640));
        // Only the width differs between two renders of one page, so a key without it still matches.
        Assert.Equal(PagePreviewKey.For(page, 640) with { Width = 0 }, PagePreviewKey.For(page, 960) with { Width = 0 });
    }

    [AvaloniaFact]
    public async Task SaveAllWritesEachDocumentUnderItsOwnNameAndSkipsAnUnreadyPassword()
    {
        var vm = NewViewModel();
        // The second list gives display names: the first two clash, so one must be numbered when
        // saved, and the third belongs to the document whose password is set below.
        await vm.AddFilesAsync([MakePdf("a.pdf", 1), MakePdf("b.pdf", 2), MakePdf("c.pdf", 1)], ["同じ", "同じ", "鍵"]);
        vm.SelectedDocument = vm.Documents[2];
        vm.PasswordEnabled = true;
        vm.PasswordText = "pw";
        // The confirmation does not match the password, so this document is expected to be
        // skipped, with an alert that names it.
        vm.PasswordConfirmText = "wp";
        var folder = Directory.CreateDirectory(Path.Combine(_dir, "out")).FullName;

        await vm.SaveAllAsync(folder);

        // Only the two clashing documents are written; the "(2)" name goes to b.pdf, which the
        // two-page check below confirms.
        Assert.Equal(["同じ (2).pdf", "同じ.pdf"], Directory.GetFiles(folder).Select(Path.GetFileName).Order());
        using (var second = PdfReader.Open(Path.Combine(folder, "同じ (2).pdf"), PdfDocumentOpenMode.Import))
            Assert.Equal(2, second.PageCount);
        Assert.Contains("鍵", vm.AlertMessage);
    }

    [AvaloniaFact]
    public async Task PrintThroughTheSystemViewerSkipsTheDialogAndOpensThePrintPdf()
    {
        var printer = new ViewerPrintService();
        // PdfEdit is taken from a shell built on the program's own main view model, with the
        // viewer-kind print service passed in.
        var vm = new ShellViewModel(Desktop.Program.CreateMainViewModel(), printService: printer).PdfEdit;
        await vm.AddFilesAsync([MakePdf("print.pdf", 2)]);
        var dialogs = 0;

        // The settings callback counts its calls and would cancel by returning null; with the
        // system viewer it is expected never to run.
        await vm.PrintAsync(_ => { dialogs++; return Task.FromResult<PrintJobSettings?>(null); });

        Assert.Equal(0, dialogs);
        var opened = Assert.Single(printer.Opened);
        try
        {
            using var printed = PdfReader.Open(opened, PdfDocumentOpenMode.Import);
            Assert.Equal(2, printed.PageCount);
        }
        finally
        {
            // The test deletes the folder that holds the printed PDF, along with everything in it.
            Directory.Delete(Path.GetDirectoryName(opened)!, recursive: true);
        }
    }

    /// <summary>Prints the way macOS does, through the viewer; records each PDF it is handed.</summary>
    private sealed class ViewerPrintService : IPrintService
    {
        public List<string> Opened { get; } = [];

        public PrintMethod Method => PrintMethod.SystemViewer;

        public IReadOnlyList<string> GetPrinters() => [];

        public string? GetDefaultPrinter() => null;

        /// <summary>
        /// Capability queries and direct printing throw, so a print path that reaches them fails
        /// the test; only OpenInViewerAsync records anything.
        /// </summary>
        public PrinterCapabilities GetCapabilities(string printerName) => throw new NotSupportedException();

        public Task PrintAsync(PrintRequest request, CancellationToken cancellationToken = default) => throw new NotSupportedException();

        public Task OpenInViewerAsync(string pdfPath, CancellationToken cancellationToken = default)
        {
            Opened.Add(pdfPath);
            return Task.CompletedTask;
        }
    }
}
