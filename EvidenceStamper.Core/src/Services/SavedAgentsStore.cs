using System.Text.Json;
using EvidenceStamper.Core.Models;

namespace EvidenceStamper.Core.Services;

/// <summary>
/// The service agents saved in a previous session, kept across app launches.
///
/// Saved on this computer, under the OS's user folder for the current account, so the name and the
/// position do not have to be typed out again every time the app is launched.
/// </summary>
public static class SavedAgentsStore
{
    public const string FileName = "saved_agents.json";

    public static string FilePath => AppDataFolder.FilePath(FileName);

    /// <summary>The file to read, in the OS's user folder.</summary>
    public static string ReadPath => AppDataFolder.ReadPath(FileName);

    /// <summary>
    /// Every agent saved in <paramref name="path"/>, in the order they were saved, and <paramref name="unreadable"/>
    /// when the file is there but no longer parses.
    ///
    /// A nonexistent file is the normal first run, not a failure; a file that exists but does not read is
    /// a failure, and says so through <paramref name="unreadable"/> so the caller keeps a copy of it
    /// before writing a new one over it. Empty entries are dropped.
    /// </summary>
    public static List<PartyEntry> Load(string path, out bool unreadable)
    {
        unreadable = false;
        try
        {
            if (!File.Exists(path)) return [];
            var read = JsonSerializer.Deserialize<List<PartyEntry>>(File.ReadAllText(path));
            // A file holding the JSON literal null counts as unreadable, not as an empty list.
            if (read is null)
            {
                unreadable = true;
                return [];
            }
            // Null items in the array are dropped, so callers never see a null entry.
            read.RemoveAll(entry => entry is null);
            return read;
        }
        catch
        {
            unreadable = true;
            return [];
        }
    }

    /// <summary>
    /// Saves <paramref name="agents"/> to <paramref name="path"/>.
    ///
    /// When <paramref name="keepUnreadableOriginal"/> is on and a file is already there, that file is
    /// copied aside under a timestamped name before the new one is written.
    /// </summary>
    public static bool Save(IEnumerable<PartyEntry> agents, string path, bool keepUnreadableOriginal)
    {
        try
        {
            var directory = Path.GetDirectoryName(path);
            if (!string.IsNullOrEmpty(directory)) Directory.CreateDirectory(directory);

            if (keepUnreadableOriginal && File.Exists(path))
                File.Copy(path, UnreadableCopyPath(path));

            File.WriteAllText(path, JsonSerializer.Serialize(agents.ToList()));
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// The name contains the local time to the second, plus -2, -3, … when that name is already
    /// taken, so an earlier copy is never overwritten.
    /// </summary>
    private static string UnreadableCopyPath(string path)
    {
        var directory = Path.GetDirectoryName(path) ?? string.Empty;
        var stem = Path.GetFileNameWithoutExtension(path);
        var stamp = $"{stem}.読めなかった分-{DateTime.Now:yyyyMMdd-HHmmss}";
        var candidate = Path.Combine(directory, $"{stamp}.json");
        for (int attempt = 2; File.Exists(candidate); attempt++)
            candidate = Path.Combine(directory, $"{stamp}-{attempt}.json");
        return candidate;
    }
}
