/*
 * Builds the Word-specific AppleScript texts for PDF conversion. Each of three save statements,
 * together with Word's application name and a close statement that discards changes, is passed to
 * OfficeAppleScript.BuildScript.
 */
namespace EvidenceStamper.Desktop.Services;

/// <summary>macOS 上の Microsoft Word 向け AppleScript テキストを組み立てる。</summary>
internal static class WordAppleScript
{
    private const string AppName = "Microsoft Word";

    private const string CloseStatement = "close active document saving no";

    /// <summary>PDF 書き出しスクリプトを、保存文の書き方を変えて試す順に返す。</summary>
    public static IReadOnlyList<string> BuildConvertScriptVariants(string sourcePath, string outputPdfPath)
    {
        // The list order is the order the scripts are returned in; they differ only in the save
        // statement.
        string[] saveTails =
        [
            "save as active document file name dstPath file format format PDF",
            "save as active document file name dstHFS file format format PDF",
            "save as active document file name dstPath file format PDF",
        ];

        var scripts = new List<string>();
        scripts.AddRange(saveTails.Select(save => OfficeAppleScript.BuildScript(
            AppName,
            sourcePath,
            outputPdfPath,
            save,
            CloseStatement)));
        return scripts;
    }
}
