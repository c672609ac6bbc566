/*
 * End-to-end tests of both tabs through the view models the program composes.
 * Program.CreateMainViewModel is fed into a ShellViewModel with the licence bypass off and, where
 * a test needs it, a password prompt. Evidence-tab tests add PDFs, images and text, then number,
 * merge, unmerge and export them, checking stamps, names and page sizes in the output. PDF編集 tests
 * rotate, delete, reorder, redact, save and send documents between the tabs. Inputs come from
 * TestFiles in a per-test temp folder, and outputs are read with PdfSharp for structure and
 * PdfiumTextExtractor for text.
 */
using System.Collections.Specialized;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Threading;
using Avalonia.VisualTree;
using EvidenceStamper.App.ViewModels;
using EvidenceStamper.Core.Models;
using EvidenceStamper.Core.Services;
using EvidenceStamper.Desktop;
using EvidenceStamper.Desktop.Services;
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;
using SkiaSharp;

namespace EvidenceStamper.Tests;

/// <summary>
/// The jobs of both tabs through the view models as the program builds them (Program.CreateMainViewModel
/// into ShellViewModel), behind the licence window.
/// </summary>
public sealed class ProgramCompositionTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("es-program-").FullName;

    public void Dispose() => Directory.Delete(_dir, recursive: true);

    private static ShellViewModel NewShell(IPdfPasswordPrompt? prompt = null)
        => new(Program.CreateMainViewModel(), devLicenseBypass: false, prompt);

    [AvaloniaFact]
    public async Task Evidence_tab_numbers_refuses_merges_and_unmerges_exports_and_sends_to_pdf_edit()
    {
        var shell = NewShell();
        var main = shell.Main;
        var txt = Path.Combine(_dir, "メモ.txt");
        File.WriteAllText(txt, "打合せメモ");

        await main.AddFilesAsync([TextPdf("契約書.pdf", "CONTRACT"), MakePng("写真.png"), txt]);
        Assert.All(main.Items, i => Assert.Equal(ProcessingStatus.Ready, i.Data.Status));
        // Items are labelled in the order they were added, with three-digit numbers.
        Assert.Equal(["甲第001号証", "甲第002号証", "甲第003号証"], main.Items.Select(i => i.StampLabel));

        // A file of an unknown type is listed as refused, never converted.
        var unknown = Path.Combine(_dir, "data.xyz");
        File.WriteAllText(unknown, "?");
        await main.AddFilesAsync([unknown]);
        // Items[3] is the unknown file; removing it restores the three items the rest of the test
        // counts on.
        Assert.Equal("対応していない形式のファイルです。", main.Items[3].Data.ErrorMessage);
        main.RemoveItemCommand.Execute(main.Items[3]);

        // Two cards merge into one card of branch numbers; unmerging gives the three cards back.
        main.Items[0].IsSelected = main.Items[1].IsSelected = true;
        // Merging the first two cards leaves two: the merged card, whose children carry branch
        // numbers 1 and 2, and the third file, renumbered to 2.
        await main.MergeSelectedCommand.ExecuteAsync(null);
        var merged = main.Items[0];
        Assert.Equal(2, main.Items.Count);
        Assert.Equal([1, 2], merged.ChildItems.Select(c => c.Data.BranchNumber));
        Assert.Equal((1, 2), (merged.Data.Number, main.Items[1].Data.Number));
        // Unmerging must give back three cards with their original labels.
        main.UnmergeCommand.Execute(merged);
        Assert.Equal(["甲第001号証", "甲第002号証", "甲第003号証"], main.Items.Select(i => i.StampLabel));

        var outFolder = Path.Combine(_dir, "out");
        await main.ExportAsync(outFolder);
        var files = Directory.GetFiles(outFolder).Order().ToList();
        // Export names take the short form of each label plus the source name without extension,
        // and the text memo is exported as a PDF too.
        Assert.Equal(["甲001_契約書.pdf", "甲002_写真.pdf", "甲003_メモ.pdf"], files.Select(Path.GetFileName));
        AssertStamped(files[0], "甲第001号証");
        AssertStamped(files[2], "甲第003号証");

        main.Items[1].IsSelected = true;
        // The selected image card is sent to PDF編集, which is expected to become the current tab
        // with one document named after the source file.
        await main.SendToPdfEditCommand.ExecuteAsync(null);
        Assert.Equal(ShellViewModel.PdfEditTabIndex, shell.SelectedTabIndex);
        Assert.Equal("写真", Assert.Single(shell.PdfEdit.Documents).DisplayName);
    }

    [AvaloniaFact]
    public async Task Evidence_tab_view_keeps_the_paper_set_on_a_card_when_another_card_is_selected()
    {
        var (shell, window) = PdfEditViewTests.ShowShell();
        var main = shell.Main;
        await main.AddFilesAsync([TextPdf("a.pdf", "A"), TextPdf("b.pdf", "B")]);
        main.SelectedItem = main.Items[1];
        Dispatcher.UIThread.RunJobs();
        RadioButton Option(string content) => window.GetVisualDescendants().OfType<RadioButton>().Single(r => r.Content is string c && c == content);
        // Both options are set through the view's radio buttons while the second card is selected.
        Option("A3").IsChecked = Option("横").IsChecked = true;

        // Switching to the first card must keep A3 landscape on the second card, while the view
        // shows the first card's own A4.
        main.SelectedItem = main.Items[0];
        Dispatcher.UIThread.RunJobs();

        Assert.Equal((true, true), (main.Items[1].IsA3, main.Items[1].IsLandscape));
        Assert.True(Option("A4").IsChecked);
        await main.ExportAsync(Path.Combine(_dir, "out"));
        using var exported = PdfReader.Open(Path.Combine(_dir, "out", "甲002_b.pdf"), PdfDocumentOpenMode.Import);
        // A3 landscape is 1191 by 842 points after rounding: 420 mm × 72 / 25.4 ≈ 1190.55, and 297
        // mm × 72 / 25.4 ≈ 841.89.
        Assert.Equal((1191, 842), ((int)Math.Round(exported.Pages[0].Width.Point), (int)Math.Round(exported.Pages[0].Height.Point)));
    }

    [AvaloniaFact]
    public async Task Evidence_tab_view_merges_with_its_button_and_selects_the_neighbour_of_a_removed_card()
    {
        var (shell, window) = PdfEditViewTests.ShowShell();
        var main = shell.Main;
        await main.AddFilesAsync([TextPdf("a.pdf", "A"), TextPdf("b.pdf", "B"), TextPdf("c.pdf", "C")]);
        main.Items[0].IsSelected = main.Items[1].IsSelected = true;
        var merge = window.GetVisualDescendants().OfType<Button>().Single(b => b.Content is "選択したファイルを結合");
        // The merge button's command is invoked directly with its parameter, and SettleUntil
        // allows an asynchronous command to finish later.
        merge.Command!.Execute(merge.CommandParameter);
        await PdfEditViewTests.SettleUntil(() => main.Items.Count == 2);
        Assert.Equal(2, main.Items[0].ChildItems.Count);

        main.SelectedItem = main.Items[0];
        Dispatcher.UIThread.RunJobs();
        // Removing the selected merged card should select its neighbour, the card of c.pdf, which
        // is now the only card left.
        main.RemoveItemCommand.Execute(main.Items[0]);
        Dispatcher.UIThread.RunJobs();

        Assert.Equal("c", main.SelectedItem?.DisplayName);
    }

    [AvaloniaFact]
    public async Task Evidence_tab_rotating_a_merged_card_turns_every_page_and_its_preview_holds_only_its_own_pages()
    {
        var main = NewShell().Main;
        // a.pdf has two pages, so merging it with b.pdf gives a card of three pages.
        await main.AddFilesAsync([TextPdf("a.pdf", "AAAAAAAA", "AAAAAAAA"), TextPdf("b.pdf", "BBBBBBBB"), TextPdf("c.pdf", "CCCCCCCC")]);
        main.Items[0].IsSelected = main.Items[1].IsSelected = true;
        await main.MergeSelectedCommand.ExecuteAsync(null);

        // A card selected while the previous one is still rendering its next page shows its own page only.
        main.SelectedItem = main.Items[0];
        // The handler unsubscribes itself at the first preview change so it fires once, then posts
        // a switch to the second card while the merged card's other pages may still be rendering.
        NotifyCollectionChangedEventHandler? onFirstPage = null;
        onFirstPage = (_, _) =>
        {
            main.PreviewImages.CollectionChanged -= onFirstPage;
            Dispatcher.UIThread.Post(() => main.SelectedItem = main.Items[1]);
        };
        main.PreviewImages.CollectionChanged += onFirstPage;
        // After the switch the test waits half a second more and runs queued jobs, so any late
        // image of the merged card would already have arrived.
        await PdfEditViewTests.SettleUntil(() => main.SelectedItem == main.Items[1] && main.PreviewImages.Count > 0);
        await Task.Delay(500);
        Dispatcher.UIThread.RunJobs();
        // The c.pdf card has one page, so a single preview image means none of the merged card's
        // pages leaked in.
        Assert.Single(main.PreviewImages);

        // With no branch row chosen, the rotation applies to all pages of the merged card.
        main.SelectedItem = main.Items[0];
        main.RotateSelectedClockwiseCommand.Execute(null);
        await main.ExportAsync(Path.Combine(_dir, "out"));
        // The merged card is number 1, so its export is the one file that starts with that prefix.
        var merged = Directory.GetFiles(Path.Combine(_dir, "out"), "甲001*").Single();
        var pages = await new PdfiumTextExtractor().ExtractAsync(merged, [0, 1, 2]);
        // Turned a quarter, each line of text runs down the page.
        Assert.All(pages, p => Assert.True(Spread(p, b => b.Y) > Spread(p, b => b.X)));
    }

    /// <summary>
    /// Gives the range of one coordinate over the characters that have boxes; Max and Min throw if
    /// a page has none, which fails the test.
    /// </summary>
    private static double Spread(PdfPageText page, Func<PdfRedactionGeometry.NormalizedRect, double> axis)
    {
        var values = page.Chars.Where(c => c.HasBox).Select(c => axis(c.Box)).ToList();
        return values.Max() - values.Min();
    }

    [AvaloniaFact]
    public async Task Pdf_edit_rotates_deletes_reorders_with_undo_redo_and_saves()
    {
        var edit = NewShell().PdfEdit;
        await edit.AddFilesAsync([TextPdf("three.pdf", "ONE", "TWO", "THREE")]);
        // Pages are tracked by Id so the order checks do not depend on list positions.
        var (one, two, three) = (edit.Pages[0].Id, edit.Pages[1].Id, edit.Pages[2].Id);

        Select(edit, 0);
        edit.RotateClockwiseCommand.Execute(null);
        Select(edit, 1);
        edit.DeleteSelectedCommand.Execute(null);
        // After the delete the order is [one, three], and dragging the second page onto the first
        // gives [three, one].
        edit.ReorderByDrag(edit.Pages[1], edit.Pages[0]);
        Assert.Equal([three, one], edit.Pages.Select(p => p.Id));

        // Each undo takes back one step, first the reorder and then the delete, while the earlier
        // rotation stays.
        edit.UndoCommand.Execute(null);
        Assert.Equal([one, three], edit.Pages.Select(p => p.Id));
        edit.UndoCommand.Execute(null);
        Assert.Equal([one, two, three], edit.Pages.Select(p => p.Id));
        // Two redos restore the delete and the reorder, which leaves nothing more to redo.
        edit.RedoCommand.Execute(null);
        edit.RedoCommand.Execute(null);
        Assert.False(edit.CanRedo);

        var output = Path.Combine(_dir, "saved.pdf");
        await edit.SaveAsync(output);
        Assert.Null(edit.AlertMessage);
        using var saved = PdfReader.Open(output, PdfDocumentOpenMode.Import);
        // The turned page is drawn anew in landscape.
        Assert.Equal([false, true], saved.Pages.Cast<PdfPage>().Select(p => p.Width.Point > p.Height.Point));
        Assert.Equal(["THREE", "ONE"], await Texts(output));
    }

    [AvaloniaFact]
    public async Task Pdf_edit_redacts_a_search_hit_saves_all_and_sends_to_evidence()
    {
        var shell = NewShell();
        var edit = shell.PdfEdit;
        await edit.AddFilesAsync([TextPdf("secret.pdf", "PUBLIC", "SECRET NOTE"), TextPdf("other.pdf", "OTHER")]);

        edit.SearchQuery = "secret";
        await edit.SearchCommand.ExecuteAsync(null);
        // The lowercase query must find SECRET on the second page only, and PageNumber counts from
        // 1.
        Assert.Equal(2, Assert.Single(edit.SearchHits).PageNumber);
        edit.RedactSearchHitsCommand.Execute(null);
        // The redaction lands only on the page that holds the hit.
        Assert.Equal([0, 1], edit.Pages.Select(p => p.RedactionCount));

        var folder = Path.Combine(_dir, "all");
        Directory.CreateDirectory(folder);
        await edit.SaveAllAsync(folder);
        Assert.Equal(["other.pdf", "secret.pdf"], Directory.GetFiles(folder).Select(Path.GetFileName).Order());
        // The hit is burnt in: its text is gone from the saved page, the other page keeps its own.
        Assert.Equal(["PUBLIC", ""], await Texts(Path.Combine(folder, "secret.pdf")));

        edit.Documents[0].IsSelectedForMerge = true;
        // secret.pdf, marked first, is sent and should arrive on the evidence tab, now current, as
        // a single ready two-page item.
        await edit.SendToEvidenceCommand.ExecuteAsync(null);
        Assert.Equal(ShellViewModel.EvidenceTabIndex, shell.SelectedTabIndex);
        var sent = Assert.Single(shell.Main.Items);
        Assert.Equal((ProcessingStatus.Ready, 2), (sent.Data.Status, sent.Data.PageCount));
    }

    [AvaloniaFact]
    public async Task Pdf_edit_opens_a_password_protected_pdf_through_the_shell_prompt()
    {
        // The prompt is built with the password Lock sets below; the test expects it to be asked
        // once, for locked.pdf, and the document to open with both pages.
        var prompt = new PasswordPrompt("open");
        var edit = NewShell(prompt).PdfEdit;

        var locked = TextPdf("locked.pdf", "A", "B");
        Lock(locked, "open");

        await edit.AddFilesAsync([locked]);

        Assert.Equal(["locked.pdf"], prompt.Asked.Select(a => a.FileName));
        Assert.Equal(2, edit.Pages.Count);
    }

    private static void Select(PdfEditViewModel edit, int index)
    {
        // This selects only the page at the given index and clears every other selection.
        foreach (var (page, i) in edit.Pages.Select((p, i) => (p, i)))
            page.IsSelected = i == index;
    }

    /// <summary>The text of each page as PDFium reads it.</summary>
    private static async Task<string[]> Texts(string path)
    {
        // The document is opened here only to learn its page count.
        using var document = PdfReader.Open(path, PdfDocumentOpenMode.Import);
        var pages = await new PdfiumTextExtractor().ExtractAsync(path, Enumerable.Range(0, document.PageCount).ToList());
        // Each page's characters are joined and trimmed, so a page with no text gives an empty
        // string.
        return pages.Select(p => string.Concat(p.Chars.Select(c => c.Text)).Trim()).ToArray();
    }

    /// <summary>The first page shows the stamp image the program draws for this label on a blank page of its size.</summary>
    private void AssertStamped(string path, string label)
    {
        // A GUID in the name keeps the reference files of separate calls apart.
        var reference = Path.Combine(_dir, $"reference-{Guid.NewGuid():N}.pdf");
        using (var exported = PdfReader.Open(path, PdfDocumentOpenMode.Import))
        using (var blank = new PdfDocument())
        {
            var page = blank.AddPage();
            (page.Width, page.Height) = (exported.Pages[0].Width, exported.Pages[0].Height);
            blank.Save(reference);
        }
        // Stamping the blank reference with the same label and colour gives the expected stamp
        // image, and the exported page must contain that image's stream bytes among its own.
        EvidenceStampService.Stamp(reference, label, StampColor.Red);
        Assert.Contains(Images(reference).Single(), Images(path));
    }

    private static List<byte[]> Images(string path)
    {
        using var document = PdfReader.Open(path, PdfDocumentOpenMode.Import);
        // Walks the page's /XObject resources, follows each reference and keeps the decoded stream
        // bytes of entries whose /Subtype is /Image; a page without /XObject gives an empty list.
        return (document.Pages[0].Resources.Elements.GetDictionary("/XObject")?.Elements.Values ?? [])
            .Select(v => (v as PdfSharp.Pdf.Advanced.PdfReference)?.Value as PdfDictionary)
            .Where(d => d?.Elements.GetName("/Subtype") == "/Image")
            .Select(d => d!.Stream.UnfilteredValue)
            .ToList();
    }

    private string TextPdf(string name, params string[] texts) => TestFiles.TextPdf(Path.Combine(_dir, name), texts);

    private static void Lock(string path, string password)
    {
        using var document = PdfReader.Open(path, PdfDocumentOpenMode.Modify);
        document.SecuritySettings.UserPassword = password;
        // The owner password is set to differ from the user password, and the user password is the
        // one the prompt must supply.
        document.SecuritySettings.OwnerPassword = password + "-owner";
        document.Save(path);
    }

    private string MakePng(string name) => TestFiles.Png(Path.Combine(_dir, name), 300, 200, SKColors.SteelBlue);
}
