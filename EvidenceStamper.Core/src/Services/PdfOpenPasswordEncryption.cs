/*
 * Writes a password-protected copy of a PDF and checks that copy against the unencrypted source.
 * Encrypt strips metadata through PdfMetadataStripper, encrypts with one password for both user
 * and owner, saves to a separate path, and then runs PdfXmpRemover on the new file. Verify reads
 * the encrypted bytes once and reuses them for every check. It first makes sure the file can't be
 * opened without a password. It then opens the file with the password and compares the encryption
 * dictionary, page count, each page's geometry and streams, hidden pages, bookmarks, document info
 * and metadata with the plain file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using PdfSharp.Pdf;
using PdfSharp.Pdf.Advanced;
using PdfSharp.Pdf.IO;
using PdfSharp.Pdf.Security;

namespace EvidenceStamper.Core.Services;

public static class PdfOpenPasswordEncryption
{
    public static void Encrypt(string plainPath, string encryptedPath, string password)
    {
        // A null or empty password is rejected before the file is opened.
        if (string.IsNullOrEmpty(password))
            throw new ArgumentException("パスワードが空です。", nameof(password));

        using (var pdf = PdfReader.Open(plainPath, PdfDocumentOpenMode.Modify))
            EncryptDocument(pdf, encryptedPath, password);

        PdfXmpRemover.RemoveFromFile(encryptedPath);
    }

    private static void EncryptDocument(PdfDocument document, string encryptedPath, string password)
    {
        // 暗号化する前に。暗号化した出力を万一読み解かれても、作成者・作成した道具の名前・
        // 添付物が入らないように、文書の情報を消しておく。
        PdfMetadataStripper.StripDocument(document);

        // User and owner passwords are the same and every permission is granted, so the password
        // only controls opening the file, not what can be done once it is open.
        var security = document.SecuritySettings;
        security.UserPassword = password;
        security.OwnerPassword = password;
        security.PermitPrint = true;
        security.PermitFullQualityPrint = true;
        security.PermitExtractContent = true;
        security.PermitAnnotations = true;
        security.PermitFormsFill = true;
        security.PermitAssembleDocument = true;
        security.PermitModifyDocument = true;

        // Verify later expects the resulting handler to report /Filter /Standard, /V 5 and /R 6.
        document.SecurityHandler.SetEncryptionToV5(true);
        document.Save(encryptedPath);
    }

    public static IReadOnlyList<string> Verify(string plainPath, string encryptedPath, string password)
    {
        var problems = new List<string>();
        byte[] bytes;
        try
        {
            bytes = File.ReadAllBytes(encryptedPath);
        }
        catch (Exception ex)
        {
            problems.Add($"パスワードを掛けた出力を検証のために読み直せませんでした（{ex.Message}）。");
            return problems;
        }

        // If the file opens without a password, nothing else is checked and this is the only
        // problem returned.
        if (OpensWithoutPassword(bytes))
        {
            problems.Add("パスワードを掛けたはずの出力が、パスワード無しで開けてしまいます。");
            return problems;
        }

        try
        {
            using var opened = PdfReader.Open(new MemoryStream(bytes, writable: false), password, PdfDocumentOpenMode.ReadOnly);
            using var plain = PdfReader.Open(plainPath, PdfDocumentOpenMode.ReadOnly);

            var handler = opened.SecurityHandler;
            if (handler.Elements.GetName("/Filter") != "/Standard" ||
                handler.Elements.GetInteger("/V") != 5 ||
                handler.Elements.GetInteger("/R") != 6)
                problems.Add("パスワードを掛けた出力が、想定した方式（AES-256）で暗号化されていません。");

            // On a page-count mismatch the method returns early, because the per-page loop below
            // indexes opened.Pages with the plain file's indices.
            if (opened.PageCount != plain.PageCount)
            {
                problems.Add($"パスワードを掛けた出力のページ数（{opened.PageCount}）が、検証を済ませた出力のページ数（{plain.PageCount}）と一致しません。");
                return problems;
            }

            for (int i = 0; i < plain.PageCount; i++)
            {
                if (!SamePage(plain.Pages[i], opened.Pages[i]))
                    problems.Add($"{i + 1}ページ目：パスワードを掛けた出力の中身が、検証を済ませた出力と一致しません。");
            }

            // ページの中身だけでなく、隠れたページ、しおり、文書情報、XMPについても、
            // 同じパスワードで開いた中の文書で確かめる。
            PdfRedactionVerifier.CheckNoHiddenPages(opened, problems);

            var outlineProblems = new List<string>();
            // Individual bookmark differences are collected in a separate list and reported as one
            // message.
            PdfOutlines.Check(opened, PdfOutlines.Read(plain), outlineProblems);
            if (outlineProblems.Count > 0)
                problems.Add("パスワードを掛けた出力のしおりが、検証を済ませた出力のしおりと一致しません。");

            var infoProblems = new List<string>();
            PdfMetadataStripper.CheckNoDocumentInfo(opened, infoProblems);
            // The tool-name scan runs on the encrypted file's raw bytes, because comment lines are
            // outside the encrypted strings and streams.
            PdfMetadataStripper.CheckNoToolNameComment(bytes, infoProblems);
            if (infoProblems.Count > 0)
                problems.Add("パスワードを掛けた出力に、文書情報（作成者・日付・作成した道具の名前等）が残っています。");

            var metadataProblems = new List<string>();
            PdfMetadataStripper.CheckNoMetadata(opened, metadataProblems);
            if (metadataProblems.Count > 0)
                problems.Add("パスワードを掛けた出力に、XMPメタデータ（作成した道具・日時等の情報）が残っています。");
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            // Only the exception type name is reported, not its message.
            problems.Add($"パスワードを掛けた出力を、同じパスワードで開いて確かめられませんでした（{ex.GetType().Name}）。");
        }

        return problems;
    }

    /// <summary>
    /// Returns true only when the document opens and the password callback never ran. The callback
    /// sets asked and aborts, and any exception counts as not opening.
    /// </summary>
    private static bool OpensWithoutPassword(byte[] bytes)
    {
        try
        {
            bool asked = false;
            using var document = PdfReader.Open(new MemoryStream(bytes, writable: false), PdfDocumentOpenMode.ReadOnly,
                args =>
                {
                    asked = true;
                    args.Abort = true;
                });
            return !asked && document != null;
        }
        catch
        {
            return false;
        }
    }

    // 同じパスワードで開いた中の文書の内容が、元（検証を済ませた出力）と同じかを確かめる。
    // 内容ストリームの領域は、フィルタ無しに伸ばした生のバイト列で比べ、Flate等の圧縮の
    // 書き出しの違いに左右されないようにする。
    private static bool SamePage(PdfPage a, PdfPage b)
    {
        if (!SameRect(a.MediaBox, b.MediaBox) || !SameRect(a.CropBox, b.CropBox) ||
            a.Elements.GetInteger("/Rotate") != b.Elements.GetInteger("/Rotate"))
            return false;

        // Each page's content streams are joined before comparing, so "q " plus "Q" matches a
        // single "q Q" stream.
        if (!ContentBytes(a).AsSpan().SequenceEqual(ContentBytes(b)))
            return false;

        // XObjects are sorted by name on each side and compared in pairs by their stream's Value
        // bytes. Counts must match, and entries without a stream are skipped.
        var aXObjects = XObjectBytes(a);
        var bXObjects = XObjectBytes(b);
        return aXObjects.Count == bXObjects.Count &&
               Enumerable.Zip(aXObjects, bXObjects).All(p => p.First.AsSpan().SequenceEqual(p.Second));
    }

    /// <summary>
    /// Each corner coordinate may differ by less than 0.001, so 595.0 and 595.0004 count as equal.
    /// </summary>
    private static bool SameRect(PdfRectangle a, PdfRectangle b)
        => Math.Abs(a.X1 - b.X1) < 0.001 && Math.Abs(a.Y1 - b.Y1) < 0.001 &&
           Math.Abs(a.X2 - b.X2) < 0.001 && Math.Abs(a.Y2 - b.Y2) < 0.001;

    /// <summary>
    /// Returns an empty array when the page has no content streams.
    /// </summary>
    private static byte[] ContentBytes(PdfPage page)
    {
        using var content = new MemoryStream();
        foreach (var stream in page.Contents)
        {
            if (stream.Stream is { } rawStream)
                content.Write(rawStream.UnfilteredValue);
        }
        return content.ToArray();
    }

    private static List<byte[]> XObjectBytes(PdfPage page)
    {
        var result = new List<byte[]>();
        var xObjects = page.Resources.Elements.GetDictionary("/XObject");
        if (xObjects == null) return result;
        foreach (string name in xObjects.Elements.Keys.OrderBy(k => k, StringComparer.Ordinal))
        {
            var item = xObjects.Elements[name];
            // An /XObject entry can be an indirect reference or a direct dictionary, and both
            // forms are resolved to the dictionary here.
            PdfDictionary? value = (item as PdfReference)?.Value as PdfDictionary ?? item as PdfDictionary;
            if (value is { Stream: { } rawStream })
                result.Add(rawStream.Value);
        }
        return result;
    }
}
