/*
 * Runs the app's view models in a headless Avalonia session. It covers adding, exporting and
 * recalling rows in PartyListViewModel, editing and exporting rows in EvidenceStatementViewModel,
 * relabelling by the numbering settings, and MainView bound to MainViewModel. xUnit builds a new
 * instance for every test, so each test gets its own temporary folder, which Dispose deletes with
 * everything in it. The party-list tests pass the same agents file as both constructor paths. A
 * second view model over that path therefore loads what the first one saved, just as after a
 * restart. Main view model tests build through Desktop.Program.CreateMainViewModel and push items
 * straight into Items.
 */
using System.Text;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Media;
using Avalonia.Threading;
using Avalonia.VisualTree;
using ClosedXML.Excel;
using EvidenceStamper.App.ViewModels;
using EvidenceStamper.App.Views;
using EvidenceStamper.Core.Models;
using EvidenceStamper.Core.Services;
using EvidenceStamper.Desktop.Services;

namespace EvidenceStamper.Tests;

public sealed class AppViewModelTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("es-appvm-").FullName;

    public void Dispose() => Directory.Delete(_dir, true);

    [Fact]
    public void PartyList_AddParty_RefusesBlankDraft()
    {
        var vm = NewPartyList();

        // With the draft still blank, the command must add nothing and must leave a status message
        // explaining the refusal.
        vm.AddPartyCommand.Execute(null);
        Assert.Empty(vm.Parties);
        Assert.NotNull(vm.StatusMessage);

        var draft = vm.Draft;
        draft.Name = "山田太郎";
        vm.AddPartyCommand.Execute(null);

        // The draft itself is listed, numbered, and replaced by a fresh one.
        Assert.Same(draft, Assert.Single(vm.Parties));
        // Numbering starts at 1 for the first listed party.
        Assert.Equal(1, draft.DisplayOrder);
        Assert.NotSame(draft, vm.Draft);
        Assert.True(vm.Draft.IsBlank());
    }

    [Fact]
    public void PartyList_ExportCsv_WritesOnlySelectedParties()
    {
        var vm = NewPartyList();
        foreach (var name in new[] { "山田太郎", "鈴木花子" })
        {
            vm.Draft.Name = name;
            vm.AddPartyCommand.Execute(null);
        }
        // Only the second party is selected, so the export must contain that row alone.
        vm.Parties[1].IsSelected = true;

        // ExportCsv takes a folder. Exactly one .csv file is expected there, read as UTF-8, with
        // the name written inside double quotes.
        vm.ExportCsv(Path.Combine(_dir, "csv"));

        Assert.True(vm.HasExportedCsv);
        var csv = File.ReadAllText(Assert.Single(Directory.GetFiles(Path.Combine(_dir, "csv"), "*.csv")), Encoding.UTF8);
        Assert.Contains("\"鈴木花子\"", csv);
        Assert.DoesNotContain("山田太郎", csv);
    }

    [Fact]
    public void PartyList_SavedAgent_IsRecalledAfterRestartIntoTheDraft()
    {
        var vm = NewPartyList();
        // Saving while the draft is blank must not even create the agents file.
        vm.SaveAgentTemplateCommand.Execute(null);
        Assert.False(File.Exists(AgentsPath));

        vm.Draft.Name = "弁護士 甲野一郎";
        vm.Draft.Email = "kono@example.jp";
        vm.SaveAgentTemplateCommand.Execute(null);

        // A fresh view model over the same file has to load the saved agent from disk.
        var reopened = NewPartyList();
        reopened.SelectedSavedAgent = Assert.Single(reopened.SavedAgents);
        Assert.Equal(("弁護士 甲野一郎", "kono@example.jp"), (reopened.Draft.Name, reopened.Draft.Email));
        // Selecting a saved agent copies its fields into the draft. Editing the draft then cannot
        // change the saved entry.
        Assert.NotSame(reopened.SelectedSavedAgent, reopened.Draft);
    }

    [Fact]
    public void PartyList_SameSavedAgent_IsRecalledAgainAfterTheRowIsAdded()
    {
        var vm = NewPartyList();
        vm.Draft.Name = "弁護士 甲野一郎";
        vm.SaveAgentTemplateCommand.Execute(null);
        var agent = Assert.Single(vm.SavedAgents);

        vm.SelectedSavedAgent = agent;
        vm.AddPartyCommand.Execute(null);
        // After the add the draft is a new blank object. Assigning the very same agent again must
        // still refill it, even though the selection gets the same value it had before.
        vm.SelectedSavedAgent = agent;

        Assert.Equal("弁護士 甲野一郎", vm.Draft.Name);
        // Recalling the agent only fills the draft; the list still holds just the one added row.
        Assert.Single(vm.Parties);
    }

    [AvaloniaFact]
    public async Task Statement_RowsFromEvidence_AddRemoveAndExportXlsx()
    {
        var main = NewMainViewModel();
        AddItems(main, ("契約書", false), ("メール", false));
        // The statement starts from one row per evidence item, so after AddRow there are three
        // rows.
        var vm = new EvidenceStatementViewModel(main.BuildStatementRows(), main.DocumentConverter);

        vm.AddRowCommand.Execute(null);
        Assert.Equal(3, vm.Rows.Count);
        vm.RemoveRowCommand.Execute(vm.Rows[2]);
        // Picking this proof type on the first row shows up in the exported title as a bracketed
        // suffix.
        vm.Rows[0].SelectedProofTypeOption = EvidenceStatementRowViewModel.ProofTypeOptions.Single(o => o.Label == "写し");
        // BuildFileName gives the name without an extension; the status message below shows what
        // it produces for this statement.
        var path = Path.Combine(_dir, vm.BuildFileName() + ".xlsx");

        await vm.ExportXlsxAsync(path);

        Assert.Equal("出力しました：原告証拠説明書（1）.xlsx", vm.StatusMessage);
        using var workbook = new XLWorkbook(path);
        var ws = workbook.Worksheet(1);
        // Data rows start at sheet row 12, with the number in column 1 and the title in column 2.
        // An empty row 14 shows the removed third row was not exported.
        Assert.Equal(("甲001", "契約書（写し）"), (ws.Cell(12, 1).GetString(), ws.Cell(12, 2).GetString()));
        Assert.Equal(("甲002", "メール"), (ws.Cell(13, 1).GetString(), ws.Cell(13, 2).GetString()));
        Assert.Equal("", ws.Cell(14, 1).GetString());
    }

    [AvaloniaFact]
    public void Numbering_SettingsRenumberEveryItem()
    {
        var main = NewMainViewModel();
        // Adjacent branch items share one number.
        var items = AddItems(main, ("A", false), ("B", true), ("C", true), ("D", false));
        // Default settings give three-digit numbers in the long form. B and C are adjacent branch
        // items, so they share number 2 as -1 and -2, and D continues at 3.
        Assert.Equal(["甲第001号証", "甲第002号証-1", "甲第002号証-2", "甲第003号証"], items.Select(i => i.StampLabel));

        main.Numbering.SelectedSymbol = "乙";
        main.Numbering.StartNumber = 5;
        // These changes relabel the existing item objects in place. Start 5 gives A=5, B and C 6-1
        // and 6-2, D=7, and the simple format drops the zero padding and the long wording.
        main.Numbering.UseSimpleStampFormat = true;

        Assert.Equal(["乙5", "乙6-1", "乙6-2", "乙7"], items.Select(i => i.StampLabel));

        // A typed symbol is used only while the free-entry choice is selected.
        main.Numbering.CustomSymbolValue = "疎甲";
        // While 乙 is still selected, the typed symbol has no effect.
        Assert.Equal("乙5", items[0].StampLabel);
        // Selecting the last entry of AvailableSymbols switches every label over to the typed
        // symbol.
        main.Numbering.SelectedSymbol = NumberingSettingsData.AvailableSymbols[^1];
        Assert.Equal(["疎甲5", "疎甲6-1", "疎甲6-2", "疎甲7"], items.Select(i => i.StampLabel));
    }

    [AvaloniaFact]
    public void MainView_ListsCardsFromItsMarkup_AndZoomsThePreview()
    {
        var main = NewMainViewModel();
        AddItems(main, ("契約書", false));
        var view = new MainView { DataContext = main };
        // The view is shown in a sized window so that layout builds the visual tree the assertions
        // search.
        new Window { Content = view, Width = 1200, Height = 800 }.Show();
        main.PreviewZoom = 1.5;
        // Runs the pending dispatcher work so that bindings and layout reflect the zoom change
        // before the tree is inspected.
        Dispatcher.UIThread.RunJobs();

        // Exactly one LayoutTransformControl is expected, and its scale follows PreviewZoom.
        var zoom = (ScaleTransform)view.GetVisualDescendants().OfType<LayoutTransformControl>().Single().LayoutTransform!;
        Assert.Equal(1.5, zoom.ScaleX);
        // The card (MainView.axaml) shows the item and reaches the view model's commands.
        Assert.Contains(view.GetVisualDescendants().OfType<TextBox>(), t => t.Text == "契約書");
        // The one card's delete button is found by its label. Running its command with its bound
        // parameter must remove that item from the view model.
        var remove = view.GetVisualDescendants().OfType<Button>().Single(b => b.Content is "削除");
        remove.Command!.Execute(remove.CommandParameter);
        Assert.Empty(main.Items);
    }

    private string AgentsPath => Path.Combine(_dir, "agents", SavedAgentsStore.FileName);

    private PartyListViewModel NewPartyList() => new(AgentsPath, AgentsPath);

    private static MainViewModel NewMainViewModel() => Desktop.Program.CreateMainViewModel();

    /// <summary>
    /// Wraps each name and branch flag in a new item view model and adds them to Items in the given
    /// order. It returns them so tests can read their labels after the settings change.
    /// </summary>
    private static List<EvidenceItemViewModel> AddItems(MainViewModel main, params (string Name, bool Branch)[] items)
    {
        var added = items.Select(i => new EvidenceItemViewModel(new EvidenceItemData
        {
            DisplayName = i.Name,
            BranchEnabled = i.Branch,
        })).ToList();
        foreach (var item in added)
        {
            main.Items.Add(item);
        }
        return added;
    }
}
