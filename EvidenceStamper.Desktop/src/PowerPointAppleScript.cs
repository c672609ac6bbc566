/*
 * Builds three AppleScripts for converting a document to PDF in PowerPoint on macOS. Each one
 * passes the same source, output and close statement to the shared script builder, and only the
 * save command differs.
 */
namespace EvidenceStamper.Desktop.Services;

/// <summary>
/// macOS PowerPoint で文書を PDF に変換する AppleScript を組み立てる。
/// </summary>
internal static class PowerPointAppleScript
{
    private const string AppName = "Microsoft PowerPoint";
    private const string CloseStatement = "close active presentation saving no";

    /// <summary>
    /// 保存文だけが異なる変換スクリプトを試行順に返す。
    /// </summary>
    public static IReadOnlyList<string> BuildConvertScriptVariants(
        string sourcePath,
        string outputPdfPath)
    {
        // The first two save to a POSIX file made from dstPath with different format phrases; the
        // third saves to dstHFS. The list order is the order in which they are returned.
        string[] saveStatements =
        [
            "save active presentation in (POSIX file dstPath) as save as PDF",
            "save active presentation in (POSIX file dstPath) as PDF",
            "save active presentation in dstHFS as save as PDF",
        ];
        return
        [
            .. saveStatements.Select(save =>
                OfficeAppleScript.BuildScript(AppName, sourcePath, outputPdfPath, save, CloseStatement)),
        ];
    }
}
