/*
 * Detects whether a PDF needs a password to open, and rewrites a password-protected PDF as an
 * unprotected copy. Inspect and TryUnlockTo both open the file in import mode with a password
 * callback that records the request and aborts. They then map that flag, or an exception thrown
 * after it, to their result. Unlocking copies every page into a new document, sanitizes it and
 * saves it to the output path, and leaves the source file as it was. PdfPasswordCancelledException
 * carries a fixed message for a caller that stops asking for a password.
 */
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;

namespace EvidenceStamper.Core.Services;

/// <summary>
/// パスワード付き PDF の判定とロック解除。
///
/// <para>開くのにパスワードが要る PDF は、そのままでは取り込めない。先にそれを見分け、
/// パスワードを受け取ったら、開けたページを保護の無い新しい PDF へ綴じ直す。</para>
/// </summary>
public static class PdfPasswordUnlocker
{
    /// <summary>
    /// PDF の保護状態を調べる。開くのにパスワードが要れば <see cref="PdfProtection.PasswordRequired"/>、
    /// 暗号辞書があれば <see cref="PdfProtection.PermissionsOnly"/>、無ければ <see cref="PdfProtection.None"/>。
    /// パスワード以外の理由で開けないときは例外をそのまま投げる。
    /// </summary>
    public static PdfProtection Inspect(string path)
    {
        // Set only by the callback; the exception filter below reads it, so only failures that
        // follow a password request become PasswordRequired, and any other error propagates.
        var asked = false;
        try
        {
            using var document = PdfReader.Open(path, PdfDocumentOpenMode.Import, args =>
            {
                // パスワードを求められたら、それ以上は試さず打ち切る。
                asked = true;
                args.Abort = true;
            });

            // A document that comes back null is treated like one that asked for a password.
            if (asked || document is null)
            {
                return PdfProtection.PasswordRequired;
            }

            // A document that opened without a password but still has an encrypt dictionary is
            // reported as permissions-only.
            return HasEncryptDictionary(document) ? PdfProtection.PermissionsOnly : PdfProtection.None;
        }
        catch (Exception) when (asked)
        {
            return PdfProtection.PasswordRequired;
        }
    }

    /// <summary>
    /// 暗号辞書（/Filter を持つ）があるか。PDFsharp が辞書の登録で失敗したときは無いものとみなす。
    /// </summary>
    private static bool HasEncryptDictionary(PdfDocument document)
    {
        try
        {
            return document.SecurityHandler.Elements.ContainsKey("/Filter");
        }
        catch (InvalidOperationException ex) when (ex.Message.Contains("already in table", StringComparison.OrdinalIgnoreCase))
        {
            // Only an InvalidOperationException with this message counts as having no dictionary;
            // any other exception propagates to the caller.
            return false;
        }
    }

    /// <summary>
    /// <paramref name="password"/> で開き、全ページを保護の無い新しい PDF へ綴じ直して
    /// <paramref name="outputPath"/> へ保存する。パスワードが違えば false。
    /// </summary>
    public static bool TryUnlockTo(string sourcePath, string password, string outputPath)
    {
        // Set by the callback when the given password is not accepted; the filter below turns an
        // abort exception into false only after that.
        var wrong = false;
        PdfDocument src;
        try
        {
            src = PdfReader.Open(sourcePath, password, PdfDocumentOpenMode.Import, args =>
            {
                // 渡したパスワードで開けなければ、それ以上は試さず打ち切る。
                wrong = true;
                args.Abort = true;
            });
        }
        catch (Exception) when (wrong)
        {
            return false;
        }

        // A document that opened even though the flag was set is disposed here, so nothing stays
        // open on this false path.
        if (wrong || src is null)
        {
            src?.Dispose();
            return false;
        }

        using (src)
        using (var dst = new PdfDocument())
        {
            foreach (var page in src.Pages)
            {
                // Each page is imported into dst, which is a new document with no security
                // settings applied here, so the saved copy does not carry the source's password.
                dst.AddPage(page);
            }

            PdfImportedPageSanitizer.Sanitize(dst);
            dst.Save(outputPath);
        }

        return true;
    }
}

/// <summary>パスワードが入力されず、取り込みを取りやめたことを示す例外。</summary>
public sealed class PdfPasswordCancelledException : Exception
{
    public PdfPasswordCancelledException()
        : base("パスワードが入力されなかったため、取り込みませんでした。")
    {
    }
}
