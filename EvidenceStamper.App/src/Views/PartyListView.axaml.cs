/*
 * Code-behind that opens a fixed web page in the system browser and lets the user pick an output
 * folder whose local path goes to the view model's CSV export. Both handlers first resolve the
 * hosting top level and quietly return if anything needed is missing.
 */
using System;
using System.Linq;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using EvidenceStamper.App.ViewModels;

namespace EvidenceStamper.App.Views;

/// <summary>
/// mints 提出用の当事者情報を扱うビュー。
///
/// - 「入力済みの当事者」リストを保持し、1 行ずつ追加できる
/// - CSV エクスポートは、ビュー側でフォルダを選んでからパスを
///   ViewModel に渡す（Avalonia のフォルダピッカー API がビュー側で
///   のみ取得できるため）
/// </summary>
public partial class PartyListView : UserControl
{
    public PartyListView()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Null when DataContext is not a PartyListViewModel; the export handler checks it before use.
    /// </summary>
    private PartyListViewModel? ViewModel => DataContext as PartyListViewModel;

    private async void OnOpenHoujinBangouClick(object? sender, RoutedEventArgs e)
    {
        var topLevel = TopLevel.GetTopLevel(this);
        var launcher = topLevel?.Launcher;
        // Null when the control isn't attached to a window, so the click does nothing.
        if (launcher is null)
        {
            return;
        }

        try
        {
            await launcher.LaunchUriAsync(new Uri("https://www.houjin-bangou.nta.go.jp/"));
        }
        catch
        {
            // 起動に失敗しても何もしない
        }
    }

    private async void OnExportCsvClick(object? sender, RoutedEventArgs e)
    {
        var topLevel = TopLevel.GetTopLevel(this);
        if (topLevel is null || ViewModel is null)
        {
            return;
        }

        var folders = await topLevel.StorageProvider.OpenFolderPickerAsync(
            new FolderPickerOpenOptions
            {
                Title = "出力先フォルダを選択",
                AllowMultiple = false
            });

        // Picks the first folder with a non-blank local path; a cancelled picker or non-local
        // folders leave folder null.
        var folder = folders
            .Select(static f => f.TryGetLocalPath())
            .FirstOrDefault(static p => !string.IsNullOrWhiteSpace(p));

        if (folder is null)
        {
            return;
        }

        ViewModel.ExportCsv(folder);
    }
}
