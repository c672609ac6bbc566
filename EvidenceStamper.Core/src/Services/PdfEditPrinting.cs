/*
 * Turns an edited PDF document into a temporary PDF file and hands it to the print service, either
 * opening it in the system viewer or printing it in-app with dialog settings. PrintAsync first
 * rejects unsupported environments and missing in-app settings, then saves the document through
 * PdfEditSaveService into a new GUID-named folder under the "print" work subdirectory, then
 * branches on printService.Method. A finally block deletes that folder unless the file was
 * successfully handed to the viewer, in which case its path is returned to the caller.
 */
using EvidenceStamper.Core.Models;

namespace EvidenceStamper.Core.Services;

/// <summary>印刷設定ダイアログの入力値。</summary>
/// <param name="PrinterName">印刷するプリンタ名。</param>
/// <param name="Copies">印刷部数。</param>
/// <param name="Color">カラー印刷するか（falseはモノクロ）。</param>
/// <param name="Pages">印刷するページ（0始まり）。nullは指定なし。</param>
/// <param name="Duplex">両面印刷の設定。既定は片面。</param>
/// <param name="Orientation">用紙の向きの上書き。既定は自動。</param>
/// <param name="PaperSizeName">用紙サイズ名。nullはOSの既定（自動選択）に任せる。</param>
public sealed record PrintJobSettings(
    string PrinterName,
    int Copies,
    bool Color,
    IReadOnlyList<int>? Pages = null,
    PrintDuplex Duplex = PrintDuplex.Simplex,
    PrintOrientation Orientation = PrintOrientation.Auto,
    string? PaperSizeName = null)
{
    /// <summary>印刷リクエストに変換する。</summary>
    public PrintRequest ToRequest(string filePath) =>
        new(filePath, PrinterName, Copies, Color, Pages: Pages, Duplex: Duplex, Orientation: Orientation, PaperSizeName: PaperSizeName);
}

/// <summary>印刷の実行結果。</summary>
/// <param name="SaveResult">印刷に使ったPDFの作成結果。</param>
/// <param name="ViewerFilePath">ビューアに渡したファイルのパス。アプリ内印刷のときはnull
/// （アプリ内印刷の作業用PDFは片付け済み）。</param>
public sealed record PdfEditPrintOutcome(PdfEditSaveResult? SaveResult, string? ViewerFilePath);

/// <summary>PDF編集の結果を印刷する手順。
/// 編集中のページ列から作業用のPDFを作り、印刷方式に渡す。アプリ内印刷では印刷後にその作業用PDFを
/// フォルダごと削除する。</summary>
public static class PdfEditPrinting
{
    /// <summary>印刷用の作業用PDFの置き場（作業フォルダ直下のこの部分フォルダ）。</summary>
    public const string WorkSubdirectory = "print";

    /// <summary>編集結果のPDFを作り、印刷方式に渡す。printService.Methodに従って動く。</summary>
    /// <param name="settings">アプリ内印刷のときの印刷設定。システムビューアではページ・部数の指定を
    /// 使えないため不要（アプリ内印刷で必須）。</param>
    /// <exception cref="PlatformNotSupportedException">この環境では印刷できない。</exception>
    /// <exception cref="PdfEditRenderException">印刷用のPDFの作成に失敗した。</exception>
    /// <exception cref="PdfEditOutsideContentException">印刷用のPDFの作成に失敗した。</exception>
    /// <exception cref="PrintException">印刷できなかった。</exception>
    /// <exception cref="OperationCanceledException">処理がキャンセルされた。中間ファイルは
    /// 片付けて完了する。</exception>
    public static async Task<PdfEditPrintOutcome> PrintAsync(
        PdfEditDocument document,
        IPdfRenderer renderer,
        IPdfOutsideContentInspector inspector,
        IPrintService printService,
        PrintJobSettings? settings,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(document);
        ArgumentNullException.ThrowIfNull(printService);
        // Checked before any folder is created, so an unsupported environment leaves nothing on
        // disk.
        if (printService.Method == PrintMethod.Unsupported)
        {
            throw new PlatformNotSupportedException("この環境では印刷できません。");
        }
        // Checked up front so the later settings! dereference on the in-app path cannot see null.
        if (printService.Method == PrintMethod.AppDialog && settings is null)
        {
            throw new ArgumentNullException(nameof(settings));
        }

        // 作業用フォルダの下に一意のフォルダを作り、その中に表示名から作ったファイル名で保存する
        // （ビューアの題名・印刷物の見出しにファイル名が出る）。
        var folder = Path.Combine(AppWorkFolder.GetSubdirectory(WorkSubdirectory), Guid.NewGuid().ToString("N"));
        // A fresh GUID folder per call keeps two prints from colliding even when their display
        // names yield the same file stem.
        Directory.CreateDirectory(folder);
        string path = Path.Combine(folder, PdfEditOutputNaming.ToFileStem(document.DisplayName) + ".pdf");
        bool handedToViewer = false;
        try
        {
            var result = await PdfEditSaveService.SaveAsync(
                document, path, renderer, inspector, null, cancellationToken).ConfigureAwait(false);
            // Any method other than SystemViewer falls through to in-app printing below.
            if (printService.Method == PrintMethod.SystemViewer)
            {
                // システム既定アプリに任せる。このファイルはビューアが使う間保持する。
                await printService.OpenInViewerAsync(path, cancellationToken).ConfigureAwait(false);
                // Set only after the viewer call returns, so a failed or cancelled open still lets
                // the finally block delete the folder.
                handedToViewer = true;
                return new PdfEditPrintOutcome(result, path);
            }

            await printService.PrintAsync(settings!.ToRequest(path), cancellationToken).ConfigureAwait(false);
            // No viewer path is returned because the finally block removes the folder as this
            // method exits.
            return new PdfEditPrintOutcome(result, null);
        }
        finally
        {
            // Runs on success, exception and cancellation alike, so the working PDF never outlives
            // an in-app print or a failed hand-off.
            if (!handedToViewer)
            {
                DeleteQuietly(folder);
            }
        }
    }

    /// <summary>
    /// Best-effort removal: any exception during deletion is swallowed so it cannot replace the
    /// exception or result already leaving PrintAsync, at the cost of possibly leaving the folder
    /// behind.
    /// </summary>
    private static void DeleteQuietly(string folder)
    {
        try
        {
            // Makes the call a no-op when the folder is already gone.
            if (Directory.Exists(folder))
            {
                Directory.Delete(folder, recursive: true);
            }
        }
        catch
        {
        }
    }
}
