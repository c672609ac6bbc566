/*
 * Manages a list of parties that is filled through a single Draft form, numbered from 1 in order,
 * and exported to CSV as either the checked rows or the whole list. It also keeps a list of saved
 * agent templates. This list is loaded once in the constructor and written back after each save or
 * removal. Picking a saved agent copies it into Draft, so it can be adjusted before AddParty
 * appends it. The path of the last export is kept so that DeleteExportedCsv can remove that one
 * file.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using EvidenceStamper.Core.Models;
using EvidenceStamper.Core.Services;

namespace EvidenceStamper.App.ViewModels;

/// <summary>ドキュメント外の当事者一覧CSVサブアプリのViewModel。</summary>
public sealed partial class PartyListViewModel : ObservableObject
{
    public const string HoujinBangouUrl = "https://www.houjin-bangou.nta.go.jp/";

    /// <summary>
    /// The write target is separate from the read source; the public constructor takes both from
    /// SavedAgentsStore.
    /// </summary>
    private readonly string _savedAgentsWritePath;
    /// <summary>
    /// Set through Load's out parameter, passed to every Save call, and cleared only after a Save
    /// that returns true.
    /// </summary>
    private bool _savedAgentsUnreadable;

    public PartyListViewModel()
        : this(SavedAgentsStore.ReadPath, SavedAgentsStore.FilePath)
    {
    }

    [ObservableProperty]
    private PartyEntryViewModel? selectedSavedAgent;

    /// <summary>読込元と保存先を指定する内部コンストラクタ。</summary>
    internal PartyListViewModel(string savedAgentsReadPath, string savedAgentsWritePath)
    {
        _savedAgentsWritePath = savedAgentsWritePath;
        LoadSavedAgents(savedAgentsReadPath);
    }

    public ObservableCollection<PartyEntryViewModel> Parties { get; } = new();

    /// <summary>保存済みの代理人情報。選択すると当事者入力へ反映する。</summary>
    public ObservableCollection<PartyEntryViewModel> SavedAgents { get; } = new();

    public IReadOnlyList<string> CategoryOptions { get; } = PartyCategoryOptions.All;
    public IReadOnlyList<string> SideOptions { get; } = PartySideOptions.All;

    [ObservableProperty]
    private PartyEntryViewModel draft = new();

    [ObservableProperty]
    private string? statusMessage;

    [ObservableProperty]
    private bool hasExportedCsv;

    [ObservableProperty]
    private bool showServiceAddressFields;

    [ObservableProperty]
    private bool showWorkplaceFields;

    private string? _lastExportedCsvPath;

    [RelayCommand]
    private void AddParty()
    {
        if (Draft.IsBlank())
        {
            StatusMessage = "少なくとも氏名･法人名など、いずれかの項目を入力してください。";
            return;
        }

        // DisplayOrder is 1-based and follows list position: with two parties already listed, the
        // new one gets 3.
        Draft.DisplayOrder = Parties.Count + 1;
        Parties.Add(Draft);
        // A fresh Draft keeps later form edits from changing the entry just added. Clearing the
        // selection lets the same saved agent be picked again and still raise the change handler.
        Draft = new PartyEntryViewModel();
        SelectedSavedAgent = null;
        StatusMessage = null;
    }

    /// <summary>保存済み代理人を1件選ぶと、次に追加する当事者のフォームへ反映する。</summary>
    partial void OnSelectedSavedAgentChanged(PartyEntryViewModel? value)
    {
        // Null arrives when AddParty clears the selection; returning here leaves the new blank
        // Draft untouched.
        if (value is null) return;

        // The copy keeps edits to Draft from changing the saved agent, and keeps Draft's current
        // DisplayOrder.
        PartyEntryViewModel clone = CloneEntry(value);
        clone.DisplayOrder = Draft.DisplayOrder;
        Draft = clone;
    }

    [RelayCommand]
    private void RemoveParty(PartyEntryViewModel party)
    {
        if (party is null) return;
        Parties.Remove(party);
        // Renumbers after removal so orders stay contiguous: removing the second of orders 1, 2, 3
        // leaves 1, 2.
        for (int i = 0; i < Parties.Count; i++)
        {
            Parties[i].DisplayOrder = i + 1;
        }
    }

    public void ExportCsv(string outputFolder)
    {
        // 明示的に選んだ行がある時だけ、その部分集合をCSVに出力する。
        // 何も選んでいない場合は全行を出力する。
        var selected = Parties.Where(p => p.IsSelected).ToList();
        // With three parties and one checked, only that one is written; with none checked, all
        // three are written.
        var targets = selected.Count > 0 ? selected : Parties.ToList();

        if (targets.Count == 0)
        {
            StatusMessage = "出力対象の当事者がありません。";
            return;
        }

        try
        {
            var path = PartyCsvExportService.Export(targets.Select(p => p.Data), outputFolder);
            // Only the most recent export is remembered; an earlier file can no longer be deleted
            // from here.
            _lastExportedCsvPath = path;
            HasExportedCsv = true;
            StatusMessage = selected.Count > 0
                ? $"選択した{selected.Count}件をCSV出力しました: {path}"
                : $"CSVを出力しました: {path}";
        }
        catch (Exception ex)
        {
            // On failure, the previous export path and HasExportedCsv are left as they were.
            StatusMessage = "CSV出力に失敗しました: " + ex.Message;
        }
    }

    [RelayCommand]
    private void DeleteExportedCsv()
    {
        if (_lastExportedCsvPath is null || !File.Exists(_lastExportedCsvPath))
        {
            StatusMessage = "削除対象の出力済みCSVがありません。";
            return;
        }

        try
        {
            File.Delete(_lastExportedCsvPath);
            StatusMessage = "出力済みCSVを削除しました。";
        }
        catch (Exception ex)
        {
            StatusMessage = "削除できませんでした: " + ex.Message;
        }
        finally
        {
            // Runs after a failed delete too, so the path is forgotten and HasExportedCsv turns
            // false either way.
            _lastExportedCsvPath = null;
            HasExportedCsv = false;
        }
    }

    /// <summary>入力中の当事者を、代理人情報として端末に保存し、SavedAgentsへも反映する。</summary>
    [RelayCommand]
    private void SaveAgentTemplate()
    {
        if (string.IsNullOrWhiteSpace(Draft.Name))
        {
            StatusMessage = "代理人情報として保存するには、氏名を入力してください。";
            return;
        }

        // Names are compared exactly. A re-saved agent replaces the old entry and moves to the end
        // of the list.
        PartyEntryViewModel? existing = SavedAgents.FirstOrDefault(a => a.Name == Draft.Name);
        if (existing is not null)
        {
            SavedAgents.Remove(existing);
        }

        // A copy is stored so that later edits to Draft do not change the saved template.
        SavedAgents.Add(CloneEntry(Draft));
        PersistSavedAgents();
        StatusMessage = $"「{Draft.Name}」を代理人情報として保存しました。";
    }

    [RelayCommand]
    private void RemoveSavedAgent(PartyEntryViewModel agent)
    {
        if (agent is null) return;
        SavedAgents.Remove(agent);
        PersistSavedAgents();
    }

    /// <summary>
    /// Builds a new PartyEntry from the listed properties only. Any property not named here is not
    /// carried into the copy.
    /// </summary>
    private static PartyEntryViewModel CloneEntry(PartyEntryViewModel source)
    {
        return new PartyEntryViewModel(new PartyEntry
        {
            Category = source.Category,
            Side = source.Side,
            Title = source.Title,
            Name = source.Name,
            Address1 = source.Address1,
            Address2 = source.Address2,
            PostalCode = source.PostalCode,
            PhoneNumber = source.PhoneNumber,
            FaxNumber = source.FaxNumber,
            Email = source.Email,
            RepresentativeName = source.RepresentativeName,
            RepresentativeTitle = source.RepresentativeTitle,
            ServiceAddressPostalCode = source.ServiceAddressPostalCode,
            ServiceAddress1 = source.ServiceAddress1,
            ServiceAddress2 = source.ServiceAddress2,
            ServiceAddressPhoneNumber = source.ServiceAddressPhoneNumber,
            ServiceAddressFaxNumber = source.ServiceAddressFaxNumber,
            ServiceAddressRecipient = source.ServiceAddressRecipient,
            WorkplacePostalCode = source.WorkplacePostalCode,
            WorkplaceAddress1 = source.WorkplaceAddress1,
            WorkplaceAddress2 = source.WorkplaceAddress2,
            CorporateNumber = source.CorporateNumber
        });
    }

    private void LoadSavedAgents(string path)
    {
        // The unreadable flag is written straight into the field that later Save calls receive.
        foreach (PartyEntry entry in SavedAgentsStore.Load(path, out _savedAgentsUnreadable))
        {
            SavedAgents.Add(new PartyEntryViewModel(entry));
        }
    }

    private void PersistSavedAgents()
    {
        // When Save reports failure, the unreadable flag stays set for the next attempt.
        if (!SavedAgentsStore.Save(SavedAgents.Select(a => a.Data), _savedAgentsWritePath, _savedAgentsUnreadable))
        {
            return;
        }

        _savedAgentsUnreadable = false;
    }
}
