/*
 * Issues and checks license keys bound to a person's name, and reads and writes the saved license
 * file. Trial keys add the expiry date both to the HMAC input and to the visible key text.
 * Validation never decodes the code part: it recomputes the expected key for the name and compares
 * both sides after canonicalizing. GetStatus loads the JSON file and tries the full-key check
 * first, then the trial-key check.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace EvidenceStamper.Core.Services;

// ライセンス認証。
//
//   氏名 → NFKC → 空白をすべて除去・英小文字を大文字化
//        → UTF-8 → HMACSHA256(秘密鍵) → 先頭 15 バイト
//        → 32 文字表で 15 文字 → 5 文字ずつ「-」で結合 → 「ES-」を付ける
//
// 文字表は紛らわしい文字（I O 0 1）を除いた 32 文字。
public static class LicenseService
{
    // 256 bit の秘密鍵（64 文字の hex）。実際の鍵に置き換えて使う。
    private static readonly byte[] SecretKey =
        Convert.FromHexString("0000000000000000000000000000000000000000000000000000000000000000");

    private const string Alphabet = "ABCDEFGHJKLMNPQRSTUVWXYZ23456789";
    private const string LicenseFileName = "license.json";

    /// <summary>
    /// Saving targets this path, while status checks read from LicenseReadPath below.
    /// </summary>
    public static string LicenseFilePath => AppDataFolder.FilePath(LicenseFileName);

    private static string LicenseReadPath => AppDataFolder.ReadPath(LicenseFileName);

    #region 名前・キーの正規化

    /// <summary>
    /// 氏名を正規化する（NFKC → 空白をすべて除去 → 英小文字を大文字化）。
    /// 全角・半角の表記ゆれがあっても同じキーになるよう、先にここで畳み込む。
    /// </summary>
    public static string NormalizeName(string name)
    {
        string normalized = name.Normalize(NormalizationForm.FormKC);
        var sb = new StringBuilder(normalized.Length);
        foreach (char ch in normalized)
        {
            if (char.IsWhiteSpace(ch)) continue;
            sb.Append(ch is >= 'a' and <= 'z' ? (char)(ch - 32) : ch);
        }
        return sb.ToString();
    }

    /// <summary>秘密鍵から、その人のライセンスキーを計算する。</summary>
    public static string ComputeKey(string name)
    {
        string n = NormalizeName(name);
        if (n.Length == 0) throw new ArgumentException("氏名が空です。", nameof(name));

        byte[] mac = HMACSHA256.HashData(SecretKey, Encoding.UTF8.GetBytes(n));
        var ch = new char[15];
        // Each byte is reduced mod 32, and because 256 is a multiple of 32, every character is
        // equally likely. The 15 characters carry 75 bits of the MAC.
        for (int i = 0; i < ch.Length; i++) ch[i] = Alphabet[mac[i] % 32];
        string s = new string(ch);   // 15 文字
        return "ES-" + s.Substring(0, 5) + "-" + s.Substring(5, 5) + "-" + s.Substring(10);
    }

    /// <summary>入力されたキーが、この氏名に対する正規のキーかを判定する。</summary>
    public static bool ValidateKey(string name, string key)
    {
        // Blank inputs, and names that normalize to nothing, return false here rather than
        // reaching ComputeKey, which would throw.
        if (string.IsNullOrWhiteSpace(name) || string.IsNullOrWhiteSpace(key)) return false;
        if (NormalizeName(name).Length == 0) return false;
        // 貼り付け時に大小文字・空白・ハイフンが変わることがあるので、
        // 英数字だけを取り出して大文字で比べる。
        return CanonicalizeKey(key) == CanonicalizeKey(ComputeKey(name));
    }

    /// <summary>キーを「英数字だけ・大文字」に畳み込む（比較専用。表示には使わない）。</summary>
    private static string CanonicalizeKey(string key)
    {
        var sb = new StringBuilder(key.Length);
        foreach (char ch in key)
        {
            // char.IsAscii drops full-width characters, and hyphens and spaces also vanish. For
            // example, "es-abcde fghjk" becomes "ESABCDEFGHJK".
            if (char.IsAscii(ch) && char.IsLetterOrDigit(ch))
                sb.Append(char.ToUpperInvariant(ch));
        }
        return sb.ToString();
    }

    #endregion

    #region トライアル (期限付き) のキー

    // トライアルキーの接頭辞。続く 8 桁が有効期限（yyyyMMdd）。
    private const string TrialPrefix = "EST";
    private const string TrialDateFormat = "yyyyMMdd";

    public static string ComputeTrialKey(string name, DateTime expiresOn)
    {
        string n = NormalizeName(name);
        if (n.Length == 0) throw new ArgumentException("氏名が空です。", nameof(name));

        string stamp = expiresOn.Date.ToString(TrialDateFormat, CultureInfo.InvariantCulture);
        // The bar separates name from date in the HMAC input, so a trial key's code differs from
        // the full key for the same name.
        string payload = n + "|" + stamp;
        byte[] mac = HMACSHA256.HashData(SecretKey, Encoding.UTF8.GetBytes(payload));
        var ch = new char[15];
        for (int i = 0; i < ch.Length; i++) ch[i] = Alphabet[mac[i] % 32];
        string s = new string(ch);   // 15 文字
        return TrialPrefix + "-" + stamp + "-" + s.Substring(0, 5) + "-" + s.Substring(5, 5) + "-" + s.Substring(10);
    }

    /// <summary>キーが正規のトライアル発行であれば、その有効期限を返す。</summary>
    public static bool TryParseTrialKey(string name, string key, out DateTime expiresOn)
    {
        expiresOn = default;
        if (string.IsNullOrWhiteSpace(name) || string.IsNullOrWhiteSpace(key)) return false;
        if (NormalizeName(name).Length == 0) return false;

        string ck = CanonicalizeKey(key);
        if (!ck.StartsWith(TrialPrefix, StringComparison.Ordinal)) return false;

        string rest = ck.Substring(TrialPrefix.Length);
        // After the prefix, the canonical key must hold exactly 8 date digits plus 15 code
        // characters, 23 in all.
        if (rest.Length != TrialDateFormat.Length + 15) return false;
        if (!DateTime.TryParseExact(rest.Substring(0, TrialDateFormat.Length), TrialDateFormat,
                CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime exp)) return false;

        string expected;
        try { expected = ComputeTrialKey(name, exp); }
        catch (ArgumentException) { return false; }

        if (CanonicalizeKey(expected) != ck) return false;

        expiresOn = exp;
        return true;
    }

    #endregion

    #region 保存されたライセンスの参照・保存

    /// <summary>現在のライセンス状態（フル / トライアル中 / トライアル期限切れ / 無効）を返す。</summary>
    public static LicenseStatus GetStatus() => GetStatus(LicenseReadPath);

    public static LicenseStatus GetStatus(string filePath)
    {
        try
        {
            if (!File.Exists(filePath)) return new LicenseStatus { Kind = LicenseKind.None };
            var data = JsonSerializer.Deserialize<LicenseData>(File.ReadAllText(filePath));
            if (data is null) return new LicenseStatus { Kind = LicenseKind.None };

            // A full key is tried first, so a stored key that passes as full is never read as a
            // trial.
            if (ValidateKey(data.Name, data.Key))
                return new LicenseStatus { Kind = LicenseKind.Full, Name = data.Name };

            if (TryParseTrialKey(data.Name, data.Key, out DateTime expires))
            {
                // The comparison is by whole day, so a trial stays active through its entire
                // expiry date.
                bool active = DateTime.Today <= expires.Date;
                return new LicenseStatus
                {
                    Kind = active ? LicenseKind.TrialActive : LicenseKind.TrialExpired,
                    Name = data.Name,
                    ExpiresOn = expires,
                };
            }
            return new LicenseStatus { Kind = LicenseKind.None };
        }
        catch
        {
            // Any failure reading or deserializing the file, such as malformed JSON, reports no
            // license instead of throwing.
            return new LicenseStatus { Kind = LicenseKind.None };
        }
    }

    /// <summary>有効なライセンス（フルまたはトライアル中）があればその名前を返す。</summary>
    public static bool TryGetActivatedName(out string name) => TryGetActivatedName(LicenseReadPath, out name);

    public static bool TryGetActivatedName(string filePath, out string name)
    {
        LicenseStatus status = GetStatus(filePath);
        name = status.IsAuthenticated ? status.Name : string.Empty;
        return status.IsAuthenticated;
    }

    /// <summary>ライセンスを保存する。</summary>
    public static void SaveActivation(string name, string key) => SaveActivation(name, key, LicenseFilePath);

    public static void SaveActivation(string name, string key, string filePath)
    {
        string? dir = Path.GetDirectoryName(filePath);
        if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);

        // The saved name is what later validation normalizes. ActivatedAt is written as a record
        // only and is not read by GetStatus.
        var data = new LicenseData { Name = name.Trim(), Key = key.Trim(), ActivatedAt = DateTime.Now };
        File.WriteAllText(filePath, JsonSerializer.Serialize(data, new JsonSerializerOptions { WriteIndented = true }));
    }

    private sealed class LicenseData
    {
        public string Name { get; set; } = string.Empty;
        public string Key { get; set; } = string.Empty;
        public DateTime ActivatedAt { get; set; }
    }

    #endregion
}
