/*
 * Manages one temporary folder per running process. The folder is named from the process id and a
 * random GUID and lives under a root folder. Start creates it, GetSubdirectory and NewFilePath
 * hand out places inside it, and Dispose deletes it with everything in it. CleanUpLeftovers scans
 * the root and deletes folders whose numeric process-id prefix belongs to a process that is no
 * longer running. It skips the current folder and any name without such a prefix. Deletion errors
 * are swallowed, so locked files are left for a later clean-up.
 */
using System.Diagnostics;

namespace EvidenceStamper.Core.Services;

/// <summary>
/// 実行中のプロセス1つぶんの作業用フォルダ（RootDirectory の下に「プロセスID_識別子」の名前で作る）。
/// Dispose でフォルダごと削除する。前回までの残りは、そのプロセスが終わっていれば CleanUpLeftovers で削除する。
/// </summary>
public sealed class WorkFolderSession : IDisposable
{
    private WorkFolderSession(string rootDirectory, string sessionDirectory)
    {
        RootDirectory = rootDirectory;
        SessionDirectory = sessionDirectory;
    }

    public string RootDirectory { get; }

    public string SessionDirectory { get; }

    public bool IsDisposed { get; private set; }

    /// <summary>root の下にこのプロセスのセッション用フォルダを作って始める。</summary>
    public static WorkFolderSession Start(string rootDirectory)
    {
        // The process id in the name tells a later clean-up whether the owner is still running.
        var sessionDirectory = Path.Combine(rootDirectory, $"{Environment.ProcessId}_{Guid.NewGuid():N}");
        // This also creates the root folder when it does not exist yet.
        Directory.CreateDirectory(sessionDirectory);
        return new WorkFolderSession(rootDirectory, sessionDirectory);
    }

    /// <summary>
    /// root の下のセッション用フォルダのうち、作ったプロセスが既に終わっているものを削除する。
    /// currentSessionDirectory と、名前からプロセスが分からないフォルダは残す。
    /// </summary>
    public static void CleanUpLeftovers(string rootDirectory, string currentSessionDirectory)
    {
        if (!Directory.Exists(rootDirectory))
        {
            return;
        }

        // Full paths without a trailing separator, compared case-insensitively, make different
        // spellings of the current folder still match.
        var current = Path.GetFullPath(currentSessionDirectory).TrimEnd(Path.DirectorySeparatorChar);
        foreach (var directory in Directory.EnumerateDirectories(rootDirectory))
        {
            if (string.Equals(Path.GetFullPath(directory).TrimEnd(Path.DirectorySeparatorChar), current, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            var name = Path.GetFileName(directory);
            var separator = name.IndexOf('_');
            // Only the text before the first '_' is parsed, so "1234_ab…" gives 1234, while "_x"
            // or "abc_x" are kept. A folder is also kept when its id now belongs to some other
            // running process.
            if (separator <= 0 || !int.TryParse(name.AsSpan(0, separator), out var processId) || IsRunning(processId))
            {
                continue;
            }

            TryDeleteDirectory(directory);
        }
    }

    /// <summary>セッション用フォルダの下のサブフォルダ（無ければ作る）。</summary>
    public string GetSubdirectory(string name)
    {
        var path = Path.Combine(SessionDirectory, name);
        // This does nothing when the folder already exists.
        Directory.CreateDirectory(path);
        return path;
    }

    /// <summary>セッション用フォルダ内の、重ならない新しいファイルのパス（ファイルは作らない）。</summary>
    public string NewFilePath(string prefix, string extension)
    {
        // The GUID in N form is 32 hex digits without hyphens, so names do not collide; no file is
        // created here.
        return Path.Combine(SessionDirectory, $"{prefix}_{Guid.NewGuid():N}{extension}");
    }

    /// <summary>セッション用フォルダを中身ごと削除する。</summary>
    public void Dispose()
    {
        // Repeated calls do nothing. The flag is set before deleting, so a failed delete is not
        // retried by this object.
        if (IsDisposed)
        {
            return;
        }
        IsDisposed = true;
        TryDeleteDirectory(SessionDirectory);
    }

    private static bool IsRunning(int processId)
    {
        try
        {
            // GetProcessById throws ArgumentException when no process has that id, which is
            // counted as not running below.
            using var process = Process.GetProcessById(processId);
            return !process.HasExited;
        }
        catch (ArgumentException)
        {
            return false;
        }
        catch (Exception)
        {
            // A process that cannot be inspected is treated as running, so its folder is kept.
            return true;
        }
    }

    private static void TryDeleteDirectory(string path)
    {
        try
        {
            if (Directory.Exists(path))
            {
                Directory.Delete(path, recursive: true);
            }
        }
        catch (Exception)
        {
            // Files still in use stay until a later clean-up.
        }
    }
}
