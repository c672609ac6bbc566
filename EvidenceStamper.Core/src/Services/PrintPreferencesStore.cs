using System.Text.Json;
using System.Text.Json.Serialization;
using EvidenceStamper.Core.Models;

namespace EvidenceStamper.Core.Services;

/// <summary>
/// The print settings the printing dialog was last left on, per user.
///
/// Kept under the OS's user folder, like SavedAgentsStore.
/// </summary>
public static class PrintPreferencesStore
{
    public const string FileName = "print_settings.json";

    private static readonly JsonSerializerOptions Options = new()
    {
        Converters = { new JsonStringEnumConverter() },
    };

    /// <summary>Last saved choice, or <c>null</c> when nothing was saved yet (or it cannot be read).</summary>
    public static PrintPreferences? Load() => Load(AppDataFolder.ReadPath(FileName));

    internal static PrintPreferences? Load(string path)
    {
        // Any read or parse failure gives null, so the dialog falls back to its defaults instead
        // of failing.
        try
        {
            return File.Exists(path)
                ? JsonSerializer.Deserialize<PrintPreferences>(File.ReadAllText(path), Options)
                : null;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>Saves the given choice into the OS's user folder.</summary>
    public static bool Save(PrintPreferences preferences) => Save(preferences, AppDataFolder.FilePath(FileName));

    /// <summary>
    /// Returns false instead of throwing, so a failed save never stops printing.
    /// </summary>
    internal static bool Save(PrintPreferences preferences, string path)
    {
        try
        {
            var directory = Path.GetDirectoryName(path);
            if (!string.IsNullOrEmpty(directory)) Directory.CreateDirectory(directory);
            // Enums are written as names by the converter, so the file stays readable if the enum
            // values are reordered.
            File.WriteAllText(path, JsonSerializer.Serialize(preferences, Options));
            return true;
        }
        catch
        {
            return false;
        }
    }
}
