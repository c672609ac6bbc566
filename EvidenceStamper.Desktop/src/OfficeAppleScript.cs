/*
 * Builds the text of an osascript program for a macOS Office app. The program records whether the
 * app was already running and opens the source file. It then runs the optional preparation
 * statements and the supplied save statement, closes the file only if it opened, and quits only if
 * the app was not running before. Any conversion error is raised last. The app name and paths are
 * escaped as string literals, while the statement arguments are inserted verbatim.
 */
using System.Collections.Generic;
using EvidenceStamper.Core.Services;

namespace EvidenceStamper.Desktop.Services;

/// <summary>
/// macOSのOfficeアプリケーションをAppleScript（<c>osascript</c>）経由で操作するスクリプトを生成する。
/// 対象ファイルを開いてPDF保存し、閉じたうえで、変換前に起動していなかったアプリケーションは終了させる。
/// </summary>
internal static class OfficeAppleScript
{
    /// <param name="appName">アプリケーション名（<c>"Microsoft Excel"</c>）。</param>
    /// <param name="sourcePath">入力ファイルの絶対パス。エスケープして埋め込まれる。</param>
    /// <param name="outputPdfPath">出力PDFの絶対パス。同様にエスケープされる。</param>
    /// <param name="saveStatement"><c>tell application</c> ブロック内に挿入するPDF保存の文。</param>
    /// <param name="closeStatement">ファイルを開けた場合に実行するクローズの文。</param>
    /// <param name="prepareStatements">ファイルを開いた後、<c>saveStatement</c> の前に挿入する文。</param>
    public static string BuildScript(
        string appName,
        string sourcePath,
        string outputPdfPath,
        string saveStatement,
        string closeStatement,
        IReadOnlyList<string>? prepareStatements = null)
    {
        var application = AppleScriptQuoting.EscapeForLiteral(appName);
        var source = AppleScriptQuoting.EscapeForLiteral(sourcePath);
        var output = AppleScriptQuoting.EscapeForLiteral(outputPdfPath);
        // Every preparation statement is followed by a newline and two tabs, so the save statement
        // starts on its own line at the try block's indent. For example, ["a","b"] yields
        // "a\n\t\tb\n\t\t".
        var preparations = prepareStatements is { Count: > 0 }
            ? string.Join("\n\t\t", prepareStatements) + "\n\t\t"
            : string.Empty;
        // The $$$ raw string makes {{{x}}} the interpolation marker. The close and quit steps run
        // after the error is captured, so cleanup happens even when saving fails, and the stored
        // error is raised only at the end.
        return $$$"""
tell application "System Events"
	set wasRunning to (exists process "{{{application}}}")
end tell

set srcPath to "{{{source}}}"
set dstPath to "{{{output}}}"
set dstHFS to ((POSIX file dstPath) as text)

set convertError to missing value
set fileOpened to false

tell application "{{{application}}}"
	try
		open (POSIX file srcPath)
		set fileOpened to true
		{{{preparations}}}{{{saveStatement}}}
	on error errMsg number errNum
		set convertError to errMsg
	end try

	if fileOpened then
		try
			{{{closeStatement}}}
		end try
	end if

	if not wasRunning then
		try
			quit
		end try
	end if
end tell

if convertError is not missing value then
	error convertError
end if
""";
    }
}
