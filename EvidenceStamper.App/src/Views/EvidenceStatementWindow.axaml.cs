/*
 * Code-behind for the evidence statement editing window. Both export buttons take the view model
 * from DataContext, ask the top-level storage provider for a save location seeded with the view
 * model's file name, then pass the local path to the matching export method. Without an
 * EvidenceStatementViewModel as DataContext, the buttons do nothing.
 */
using System;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using EvidenceStamper.App.ViewModels;

namespace EvidenceStamper.App.Views;

/// <summary>
/// 証拠説明書の編集ウィンドウ。
/// </summary>
public partial class EvidenceStatementWindow : Window
{
    public EvidenceStatementWindow() => InitializeComponent();

    /// <summary>
    /// Evaluated on every access, so a DataContext set after construction is picked up; null when
    /// DataContext holds another type.
    /// </summary>
    private EvidenceStatementViewModel? ViewModel => DataContext as EvidenceStatementViewModel;

    private async void OnExportExcelClick(object? sender, RoutedEventArgs e)
    {
        if (ViewModel is null) return;
        var top = TopLevel.GetTopLevel(this);
        if (top is null) return;
        var file = await top.StorageProvider.SaveFilePickerAsync(new FilePickerSaveOptions
        {
            Title = "証拠説明書の保存先（xlsx）",
            SuggestedFileName = ViewModel.BuildFileName(),
            DefaultExtension = "xlsx",
            FileTypeChoices =
            [
                new FilePickerFileType("Excelブック") { Patterns = ["*.xlsx"] }
            ]
        });
        var path = file?.TryGetLocalPath();
        // A cancelled picker gives a null file, and storage with no local path gives a null path,
        // so either case ends quietly without exporting.
        if (string.IsNullOrWhiteSpace(path)) return;
        await ViewModel.ExportXlsxAsync(path);
    }

    /// <summary>
    /// Same flow as the Excel handler; only the title, extension, filter and export call differ.
    /// </summary>
    private async void OnExportPdfClick(object? sender, RoutedEventArgs e)
    {
        if (ViewModel is null) return;
        var top = TopLevel.GetTopLevel(this);
        if (top is null) return;
        var file = await top.StorageProvider.SaveFilePickerAsync(new FilePickerSaveOptions
        {
            Title = "証拠説明書の保存先（PDF）",
            SuggestedFileName = ViewModel.BuildFileName(),
            DefaultExtension = "pdf",
            FileTypeChoices =
            [
                new FilePickerFileType("PDF") { Patterns = ["*.pdf"] }
            ]
        });
        var path = file?.TryGetLocalPath();
        if (string.IsNullOrWhiteSpace(path)) return;
        await ViewModel.ExportPdfAsync(path);
    }

    private void OnCloseClick(object? sender, RoutedEventArgs e) => Close();
}
