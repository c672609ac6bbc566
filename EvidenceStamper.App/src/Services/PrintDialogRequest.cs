using EvidenceStamper.Core.Models;
using EvidenceStamper.Core.Services;

namespace EvidenceStamper.App.Services;

/// <summary>
/// 印刷ダイアログ（<see cref="Views.PrintDialog"/>）に渡す内容：印刷する文書の説明・ページ数・
/// プリンタの一覧と既定・前回の設定・プリンタごとの機能の問い合わせ先。
/// </summary>
public sealed record PrintDialogRequest(
    string TargetSummary,
    int PageCount,
    IReadOnlyList<string> PrinterNames,
    string? DefaultPrinter,
    PrintPreferences? PreviousPreferences,
    Func<string, PrinterCapabilities>? GetCapabilities)
{
    /// <summary>印刷サービスと保存済みの前回設定から、文書を印刷するときの内容を作る。</summary>
    public static PrintDialogRequest Create(IPrintService printService, PdfEditDocument document)
        => new(
            $"「{Path.GetFileNameWithoutExtension(document.DisplayName)}」（全{document.Pages.Count}ページ）",
            document.Pages.Count,
            printService.GetPrinters(),
            printService.GetDefaultPrinter(),
            PrintPreferencesStore.Load(),
            printService.GetCapabilities);
}
