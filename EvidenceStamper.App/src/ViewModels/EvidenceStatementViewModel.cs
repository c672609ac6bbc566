/*
 * Holds the editable state of the evidence statement form (court, case number, submitter, agent,
 * creation date and evidence rows) and turns it into an export header and a file name. The date
 * text is recomputed whenever the picked date or the notation changes. Both export methods first
 * check the rows, then build the header and a list of row data. They set IsBusy, run the build,
 * report the outcome in StatusMessage, and on success try to open the written file with its
 * associated program.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using EvidenceStamper.Core.Models;
using EvidenceStamper.Core.Services;

namespace EvidenceStamper.App.ViewModels;

/// <summary>
/// 証拠説明書の作成画面の状態を持つ。
/// </summary>
public sealed partial class EvidenceStatementViewModel : ObservableObject
{
    /// <summary>
    /// Used by CanExportPdf to decide whether PDF is available, and passed on to the PDF build.
    /// </summary>
    private readonly IDocumentConverter _documentConverter;

    public EvidenceStatementViewModel(IEnumerable<EvidenceStatementRow> rows, IDocumentConverter documentConverter)
    {
        _documentConverter = documentConverter;
        // Each incoming row is wrapped in its own row view model; the AddRow and RemoveRow
        // commands change this collection.
        Rows = new ObservableCollection<EvidenceStatementRowViewModel>(
            System.Linq.Enumerable.Select(rows, r => new EvidenceStatementRowViewModel(r)));
    }

    /// <summary>
    /// Each ObservableProperty field generates a public property; the generated setters for DocDate
    /// and DateNotation call the partial hooks further down.
    /// </summary>
    [ObservableProperty] private string dateNotation = "元号";
    [ObservableProperty] private string courtPlace = string.Empty;
    [ObservableProperty] private string courtType = "地方裁判所";
    [ObservableProperty] private string courtBranch = string.Empty;
    [ObservableProperty] private string era = "令和";
    [ObservableProperty] private string caseYear = string.Empty;
    [ObservableProperty] private string caseSymbol = "ワ";
    [ObservableProperty] private string caseSerialNumber = string.Empty;

    /// <summary>
    /// 書類番号（見出しとファイル名の「証拠説明書（N）」に出す。ここには番号だけを入れる）。
    /// </summary>
    [ObservableProperty] private string documentNumber = "1";

    /// <summary>「当事者の提出」欄。</summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsSubmitterOther))] private string submitterType = "原告";
    [ObservableProperty] private string submitterOther = string.Empty;

    /// <summary>空のときは「代理人弁護士」を出さない。</summary>
    [ObservableProperty] private string agentName = string.Empty;

    /// <summary>
    /// Can be typed freely; it is overwritten only when a date is picked or the notation changes
    /// while a date is set.
    /// </summary>
    [ObservableProperty] private string dateText = string.Empty; // 作成日
    [ObservableProperty] private DateTime? docDate;

    [ObservableProperty] private string? statusMessage;
    /// <summary>書き出し中は各操作ボタンを無効にする（多重起動を防ぐ）。</summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsNotBusy))] private bool isBusy;

    public bool IsSubmitterOther => SubmitterType == "その他";
    public bool IsNotBusy => !IsBusy;

    /// <summary>PDF の書き出しには Excel が要る。なければボタンを押せるようにしておいて、押したときに案内する。</summary>
    public bool CanExportPdf => EvidenceStatementExportService.CanExportPdf(_documentConverter);

    public IReadOnlyList<string> CourtTypeOptions { get; } =
        ["最高裁判所", "高等裁判所", "地方裁判所", "簡易裁判所", "家庭裁判所"];

    public IReadOnlyList<string> EraOptions { get; } = ["令和", "平成", "昭和"];

    public IReadOnlyList<string> SubmitterTypeOptions { get; } = ["原告", "被告", "その他"];

    /// <summary>作成日を「令和8年4月15日」と「2026年4月15日」のどちらで出すか。</summary>
    public IReadOnlyList<string> DateNotationOptions { get; } = ["元号", "西暦"];

    public ObservableCollection<EvidenceStatementRowViewModel> Rows { get; }

    partial void OnDocDateChanged(DateTime? value) => UpdateDateText();
    partial void OnDateNotationChanged(string value) => UpdateDateText();

    private void UpdateDateText()
    {
        // With no date picked, DateText keeps whatever it holds, so clearing the date does not
        // wipe typed text.
        if (DocDate is not { } d)
        {
            return;
        }
        // Any notation other than "西暦" falls through to the era format; for example, 2026-04-15
        // with "西暦" gives "2026年4月15日".
        DateText = DateNotation == "西暦" ? $"{d.Year}年{d.Month}月{d.Day}日" : FormatEraDate(d);
    }

    /// <summary>令和8年4月15日。年は算用数字で（「令和8年」と出す）。</summary>
    private static string FormatEraDate(DateTime d)
    {
        // The "gg" pattern gives the era name only because the culture's calendar is set to
        // JapaneseCalendar; the year comes from GetYear, so it is counted from the start of the
        // era.
        var jp = new JapaneseCalendar();
        var provider = new CultureInfo("ja-JP");
        provider.DateTimeFormat.Calendar = jp;
        var era = d.ToString("gg", provider);
        return $"{era}{jp.GetYear(d)}年{d.Month}月{d.Day}日";
    }

    [RelayCommand]
    private void AddRow() => Rows.Add(new EvidenceStatementRowViewModel());
    [RelayCommand]
    private void RemoveRow(EvidenceStatementRowViewModel? row)
    {
        // A null argument is ignored, and removing a row that is not in the collection changes
        // nothing.
        if (row != null) Rows.Remove(row);
    }

    /// <summary>当事者の表記。「その他」で入っていなければ原告にしない。</summary>
    private string SubmitterLabel => IsSubmitterOther ? SubmitterOther : SubmitterType;

    /// <summary>ファイル名（当事者＋「証拠説明書」＋（番号））。</summary>
    public string BuildFileName()
    {
        // Blank parts are dropped and no extension is added; for example, 原告 with number 2 gives
        // "原告証拠説明書（2）", while a blank "その他" with no number gives just "証拠説明書".
        var party = string.IsNullOrWhiteSpace(SubmitterLabel) ? string.Empty : SubmitterLabel;
        var number = string.IsNullOrWhiteSpace(DocumentNumber) ? string.Empty : "（" + DocumentNumber + "）";
        return party + "証拠説明書" + number;
    }

    private EvidenceStatementExportService.Header BuildHeader()
    {
        // A blank serial leaves ten spaces between 第 and 号, and a blank year or symbol becomes one
        // full-width space.
        var serial = string.IsNullOrWhiteSpace(CaseSerialNumber) ? new string(' ', 10) : CaseSerialNumber;
        var court = CourtPlace + CourtType + CourtBranch;
        var caseLine = $"{Era}{FullWidthSpaceIfBlank(CaseYear)}年（{FullWidthSpaceIfBlank(CaseSymbol)}）第{serial}号";
        var title = string.Join("\u3000", new[] { court, caseLine }.Where(s => !string.IsNullOrWhiteSpace(s)));
        var number = string.IsNullOrWhiteSpace(DocumentNumber) ? string.Empty : "証拠説明書（" + DocumentNumber + "）";
        var submitter = SubmitterLabel;
        // 代理人名があるときだけ「代理人弁護士」を付ける
        if (!string.IsNullOrWhiteSpace(AgentName))
        {
            submitter = string.IsNullOrWhiteSpace(submitter) ? "代理人弁護士" : submitter + "\u3000代理人弁護士";
        }

        return new EvidenceStatementExportService.Header(
            title,
            number,
            DateText ?? string.Empty,
            submitter,
            AgentName ?? string.Empty);
    }

    public async Task ExportXlsxAsync(string outputPath)
    {
        if (Rows.Count == 0)
        {
            StatusMessage = "証拠が1件もありません。";
            return;
        }

        // The header and a new list of the rows' Data values are taken on the calling thread
        // before the worker starts, so the build does not read the observable collection.
        var header = BuildHeader();
        var rows = Rows.Select(r => r.Data).ToList();
        IsBusy = true;
        StatusMessage = "出力中です…";
        try
        {
            // ConfigureAwait(true) resumes on the captured context, so StatusMessage and IsBusy
            // are set back on the UI thread.
            await Task.Run(() => EvidenceStatementExportService.BuildXlsx(header, rows, outputPath)).ConfigureAwait(true);

            StatusMessage = "出力しました：" + Path.GetFileName(outputPath);
            TryOpen(outputPath);
        }
        catch (Exception ex)
        {
            // Every failure is shown as a status message and is not rethrown.
            StatusMessage = "出力に失敗しました: " + ex.Message;
        }
        finally
        {
            // Runs on success and on failure, so the buttons are enabled again either way.
            IsBusy = false;
        }
    }

    public async Task ExportPdfAsync(string outputPath)
    {
        if (Rows.Count == 0)
        {
            StatusMessage = "証拠が1件もありません。";
            return;
        }

        // Without a usable converter, the method stops before IsBusy is set and shows how to make
        // the PDF by hand.
        if (!CanExportPdf)
        {
            StatusMessage = "PDFの書き出しにはExcelが必要です。xlsxで保存して、お使いのExcelでPDFにしてください。";
            return;
        }

        var header = BuildHeader();
        var rows = Rows.Select(r => r.Data).ToList();
        IsBusy = true;
        StatusMessage = "出力中です…";
        try
        {
            // Runs through the converter without Task.Run, with a default token, so it cannot be
            // cancelled from here.
            await EvidenceStatementExportService.BuildPdfAsync(header, rows, outputPath, _documentConverter, default(CancellationToken)).ConfigureAwait(true);
            StatusMessage = "出力しました：" + Path.GetFileName(outputPath);
            TryOpen(outputPath);
        }
        catch (Exception ex)
        {
            StatusMessage = "出力に失敗しました: " + ex.Message;
        }
        finally
        {
            IsBusy = false;
        }
    }

    private static void TryOpen(string path)
    {
        try
        {
            // UseShellExecute lets the shell pick the program associated with the file type.
            System.Diagnostics.Process.Start(
                new System.Diagnostics.ProcessStartInfo(path) { UseShellExecute = true });
        }
        catch { /* 開けなくても書き出し自体は成功している */ }
    }

    /// <summary>
    /// Puts a full-width space in place of a null or blank value so the fixed text around it keeps
    /// its shape.
    /// </summary>
    internal static string FullWidthSpaceIfBlank(string? s) => string.IsNullOrWhiteSpace(s) ? "　" : s;
}
