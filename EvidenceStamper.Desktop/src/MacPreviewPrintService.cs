/*
 * Implements the print service on macOS by handing PDFs to the Preview app. Printer queries return
 * empty or unknown values, and direct printing throws NotSupportedException. OpenInViewerAsync
 * runs `open -a Preview <pdf>` and turns a nonzero exit code into an InvalidOperationException
 * carrying the trimmed standard error text.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.Versioning;
using System.Threading;
using System.Threading.Tasks;
using EvidenceStamper.Core.Services;

namespace EvidenceStamper.Desktop.Services;

/// <summary>
/// macOS向けの印刷（プレビューアプリ経由）。
/// プレビューで開いたPDFに対しユーザーがプレビューから印刷する運用。
/// ネイティブのプレビューUIをそのまま使うため独自の印刷プレビュー画面は持たない。
/// </summary>
[SupportedOSPlatform("macos")]
public sealed class MacPreviewPrintService : IPrintService
{
    public PrintMethod Method => PrintMethod.SystemViewer;

    public IReadOnlyList<string> GetPrinters() => Array.Empty<string>();

    public string? GetDefaultPrinter() => null;

    public PrinterCapabilities GetCapabilities(string printerName) => PrinterCapabilities.Unknown;

    public Task PrintAsync(PrintRequest request, CancellationToken cancellationToken = default) =>
        throw new NotSupportedException("Macではプレビューから印刷します。");

    /// <summary>
    /// 指定したPDFをプレビューで開く。
    /// </summary>
    public async Task OpenInViewerAsync(string pdfPath, CancellationToken cancellationToken = default)
    {
        // `open -a Preview <file>`: Previewで開く。
        var startInfo = new ProcessStartInfo("open")
        {
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
        };
        startInfo.ArgumentList.Add("-a");
        startInfo.ArgumentList.Add("Preview");
        // Each ArgumentList entry is passed as its own argument, so a path containing spaces needs
        // no quoting.
        startInfo.ArgumentList.Add(pdfPath);
        // Process.Start can return null, and that case becomes an InvalidOperationException.
        using var process = Process.Start(startInfo)
            ?? throw new InvalidOperationException("プレビューを起動できませんでした。");
        // Both redirected streams are drained while the process runs, so a full pipe buffer cannot
        // block `open` before it exits. Standard output is read only to be discarded.
        var errorTask = process.StandardError.ReadToEndAsync(cancellationToken);
        _ = process.StandardOutput.ReadToEndAsync(cancellationToken);
        await process.WaitForExitAsync(cancellationToken).ConfigureAwait(false);
        if (process.ExitCode != 0)
        {
            // Standard error is awaited only on failure. When it is empty, the message falls back
            // to the exit code, so exit code 1 with no output gives the exit-code message.
            var error = (await errorTask.ConfigureAwait(false)).Trim();
            throw new InvalidOperationException(
                string.IsNullOrEmpty(error)
                    ? $"プレビューで開けませんでした（終了コード {process.ExitCode}）。"
                    : $"プレビューで開けませんでした（{error}）。");
        }
    }
}
