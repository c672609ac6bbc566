namespace EvidenceStamper.Desktop.Services;

/// <summary>AppleScript の文字列リテラルに値を埋め込むためのエスケープ。</summary>
internal static class AppleScriptQuoting
{
    /// <summary>
    /// <paramref name="value"/> を <c>"…"</c> の内側にそのまま置ける形にする（<c>\</c> と <c>"</c> をエスケープ）。
    /// </summary>
    public static string EscapeForLiteral(string value)
        // Backslashes first, so the ones added before quotes are not doubled again.
        => value.Replace("\\", "\\\\").Replace("\"", "\\\"");
}
