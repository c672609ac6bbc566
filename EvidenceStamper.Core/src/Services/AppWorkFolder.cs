/*
 * Keeps one lazily created work-folder session per process behind a lock, and starts a fresh one
 * if the previous session was disposed. The session is deleted on process exit or by an explicit
 * End call. StartAndCleanUpLeftovers reads Current first, so the live session folder exists and is
 * excluded when older session folders under the temp root are swept.
 */
namespace EvidenceStamper.Core.Services;

/// <summary>
/// 作業用フォルダ（変換済みPDF・出力用PDFの実体）の管理。プロセスあたり1つの WorkFolderSession を保持し、
/// 最初の利用で作られる。終了時（ProcessExit 通知）に掃除するが、ハードクラッシュ等でその通知が
/// 届かなかった残りは、次回の起動時（StartAndCleanUpLeftovers）にまとめて掃除する。
/// </summary>
public static class AppWorkFolder
{
    private static readonly object Gate = new();
    private static WorkFolderSession? _session;
    /// <summary>
    /// Sessions can be recreated after End, so this flag makes sure the ProcessExit handler is
    /// attached only once per process.
    /// </summary>
    private static bool _processExitHooked;

    /// <summary>作業用フォルダの親フォルダ（掃除の範囲）。</summary>
    public static string RootDirectory =>
        Path.Combine(Path.GetTempPath(), "EvidenceStamperX");

    public static WorkFolderSession Current
    {
        get
        {
            lock (Gate)
            {
                // A disposed session is replaced rather than returned, so callers never get a
                // deleted folder through Current.
                if (_session is null || _session.IsDisposed)
                {
                    _session = WorkFolderSession.Start(RootDirectory);
                    if (!_processExitHooked)
                    {
                        AppDomain.CurrentDomain.ProcessExit += (_, _) => End();
                        _processExitHooked = true;
                    }
                }
                return _session;
            }
        }
    }

    public static string GetSubdirectory(string name) => Current.GetSubdirectory(name);

    public static string NewFilePath(string namePrefix, string extension) => Current.NewFilePath(namePrefix, extension);

    /// <summary>
    /// 前回の異常終了（クラッシュ等で終了時の掃除が走らなかった）で残った作業用フォルダを掃除する。
    /// 今走らせている自分のセッションのフォルダは除く。起動時に1回呼ぶ。
    /// </summary>
    public static void StartAndCleanUpLeftovers()
    {
        var current = Current;
        WorkFolderSession.CleanUpLeftovers(current.RootDirectory, current.SessionDirectory);
    }

    /// <summary>現在の作業用フォルダを丸ごと削除する（終了処理）。</summary>
    public static void End()
    {
        lock (Gate)
        {
            _session?.Dispose();
            // Clearing the field makes the next Current call start a new session instead of
            // reusing the disposed one.
            _session = null;
        }
    }
}
