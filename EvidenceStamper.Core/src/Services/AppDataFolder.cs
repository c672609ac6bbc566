/*
 * Resolves where user-facing files are written and read. The root is the roaming application-data
 * folder, or a test override. Reads fall back to an older sibling folder only when the file is
 * missing from the new one.
 */
namespace EvidenceStamper.Core.Services;

/// <summary>
/// 設定・履歴などAPP本体がユーザー宛てに書き出すファイルの置き場（%AppData%\EvidenceStamper）。
/// テンポラリファイルは置かない。
/// </summary>
public static class AppDataFolder
{
    /// <summary>
    /// 保存先フォルダのルートを仮想化するための内部用オーバーライド。
    /// null のときはOS標準の%AppData%を使う。実運用では常に null
    /// （テストから一時ディレクトリに差し替えられる）。
    /// </summary>
    internal static string? BaseDirectoryOverride { get; set; }

    /// <summary>
    /// DoNotVerify returns the path even when the folder does not exist yet, so nothing is created
    /// or checked here.
    /// </summary>
    private static string BaseDirectory =>
        BaseDirectoryOverride
        ?? Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData, Environment.SpecialFolderOption.DoNotVerify);

    public static string FolderPath => Path.Combine(BaseDirectory, "EvidenceStamper");

    /// <summary>このAPPの旧保存先（%AppData%\EvidenceStamperX）。読み込み専用のフォールバック用。</summary>
    public static string PreviousFolderPath => Path.Combine(BaseDirectory, "EvidenceStamperX");

    public static string FilePath(string fileName) => Path.Combine(FolderPath, fileName);

    /// <summary>
    /// 読み込み用のパスを求める。新しい保存先にファイルが無く、古い保存先にあるときだけ
    /// 古い保存先のパスを返す。
    /// </summary>
    public static string ReadPath(string fileName) =>
        ChooseReadPath(FilePath(fileName), Path.Combine(PreviousFolderPath, fileName));

    /// <summary>
    /// Example: current missing and previous present gives previous. Both missing gives current, so
    /// a first read fails on the new location.
    /// </summary>
    internal static string ChooseReadPath(string currentPath, string previousPath)
        => !File.Exists(currentPath) && File.Exists(previousPath) ? previousPath : currentPath;
}
