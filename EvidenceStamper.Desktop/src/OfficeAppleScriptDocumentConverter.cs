/*
 * Converts Word and PowerPoint files on macOS by running generated AppleScript variants through
 * osascript one after another. It stops as soon as the output PDF exists. Other file types go to
 * the unsupported converter. If no variant produces the file, the last script's standard error
 * text is put into the exception message.
 */
using System.Diagnostics;
using System.Runtime.Versioning;
using EvidenceStamper.Core.Models;
using EvidenceStamper.Core.Services;

namespace EvidenceStamper.Desktop.Services;

/// <summary>
/// macOS の Word/PowerPoint を AppleScript（<c>osascript</c>）で操作して文書を PDF へ変換する。
/// </summary>
/// <remarks>
/// 保存文の異なるスクリプトを順に試し、PDF ができた時点で終える。
/// スクリプトのない形式（Excel など）は <see cref="UnsupportedDocumentConverter"/> に委ねる。
/// </remarks>
[SupportedOSPlatform("macos")]
public sealed class OfficeAppleScriptDocumentConverter : IDocumentConverter
{
    /// <summary>
    /// Receives every file type that has no script.
    /// </summary>
    private readonly UnsupportedDocumentConverter _unsupported = new();

    public bool CanConvert(EvidenceFileType fileType) =>
        fileType is EvidenceFileType.Word or EvidenceFileType.PowerPoint;

    public async Task ConvertToPdfAsync(
        string sourcePath,
        EvidenceFileType fileType,
        string outputPdfPath,
        CancellationToken cancellationToken = default)
    {
        // Any other type yields an empty list, which sends the call to the unsupported converter.
        IReadOnlyList<string> scripts = fileType switch
        {
            EvidenceFileType.Word => WordAppleScript.BuildConvertScriptVariants(sourcePath, outputPdfPath),
            EvidenceFileType.PowerPoint => PowerPointAppleScript.BuildConvertScriptVariants(sourcePath, outputPdfPath),
            _ => [],
        };
        if (scripts.Count == 0)
        {
            await _unsupported
                .ConvertToPdfAsync(sourcePath, fileType, outputPdfPath, cancellationToken)
                .ConfigureAwait(false);
            return;
        }

        // A leftover file would end the loop below before any script ran.
        File.Delete(outputPdfPath);
        // Only the stderr of the final attempt is kept for the error message.
        string? lastError = null;
        foreach (var script in scripts)
        {
            // The exit code is not checked; success is judged only by the PDF appearing on disk.
            lastError = await RunOsaScriptAsync(script, cancellationToken).ConfigureAwait(false);
            if (File.Exists(outputPdfPath))
            {
                return;
            }
        }

        throw new InvalidOperationException(
            string.IsNullOrEmpty(lastError)
                ? "OfficeでPDFに変換できませんでした。"
                : $"OfficeでPDFに変換できませんでした（{lastError}）。");
    }

    /// <summary>スクリプトを <c>osascript</c> で実行し、標準エラーの内容を返す。</summary>
    private static async Task<string> RunOsaScriptAsync(string script, CancellationToken cancellationToken)
    {
        var startInfo = new ProcessStartInfo("osascript")
        {
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
        };
        // ArgumentList passes the whole script as a single argument, so it needs no shell quoting.
        startInfo.ArgumentList.Add("-e");
        startInfo.ArgumentList.Add(script);
        using var process = Process.Start(startInfo)
            ?? throw new InvalidOperationException("osascriptを起動できませんでした。");
        // Both pipes are drained while waiting, so a full pipe buffer cannot block the script.
        var errorTask = process.StandardError.ReadToEndAsync(cancellationToken);
        // Standard output is read only so that it drains; its text is discarded.
        _ = process.StandardOutput.ReadToEndAsync(cancellationToken);
        await process.WaitForExitAsync(cancellationToken).ConfigureAwait(false);
        // Standard error is trimmed, so output made only of whitespace counts as empty and gives
        // the plain error message.
        return (await errorTask.ConfigureAwait(false)).Trim();
    }
}
