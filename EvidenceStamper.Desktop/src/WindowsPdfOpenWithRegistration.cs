/*
 * Registers the running executable as a PDF handler under a registry root supplied at
 * construction, which is HKCU\Software in ForCurrentUser. It writes a ProgId class, an
 * Applications entry named after the exe file, a Capabilities key, and a RegisteredApplications
 * value that points to that key. IsRegistered looks only at that value. SyncExePathIfRegistered
 * rewrites everything when the stored commands no longer match the current exe path. Unregister
 * removes the keys, but deletes an Applications entry only when its open command equals one this
 * class wrote. Each member opens a fresh root and disposes it before calling the shell-notify
 * action.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using EvidenceStamper.App.Services;
using Microsoft.Win32;

namespace EvidenceStamper.Desktop.Services;

/// <summary>PDF を「これを「甲」するアプリ」で開く先に登録する（HKCU のみ・管理者権限不要）。</summary>
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
public sealed class WindowsPdfOpenWithRegistration : IPdfOpenWithRegistration
{
    /// <summary>
    /// The .pdf entry under Capabilities\FileAssociations names this ProgId, and Classes\ProgId
    /// holds the handler's open command that sync and unregister read back.
    /// </summary>
    internal const string ProgId = "SeltaRia.EvidenceStamper.Pdf";
    /// <summary>
    /// A string value with this name in RegisteredApplications is the sole test for IsRegistered,
    /// and the name is also passed as registeredAppUser in the settings URI.
    /// </summary>
    internal const string RegisteredAppName = "SeltaRia.EvidenceStamper";

    /// <summary>
    /// These paths are relative to the root. Unregister deletes the Capabilities tree first, then
    /// AppKeyPath, then VendorKeyPath, each only if empty, so a parent is removed only after its
    /// child.
    /// </summary>
    internal const string VendorKeyPath = "SeltaRia";
    internal const string AppKeyPath = @"SeltaRia\EvidenceStamper";
    internal const string CapabilitiesKeyPath = @"SeltaRia\EvidenceStamper\Capabilities";

    /// <summary>
    /// Passed to SHChangeNotify to announce an association change; with this flag both item
    /// pointers are given as null.
    /// </summary>
    private const int SHCNE_ASSOCCHANGED = 0x08000000;
    private const uint SHCNF_IDLIST = 0x0000;

    /// <summary>
    /// Each public member calls this once and disposes the key it returns.
    /// </summary>
    private readonly Func<RegistryKey> _openRoot;
    private readonly string _exePath;
    /// <summary>
    /// Called after a write or delete so the shell picks up the change; it is not called when a
    /// sync finds nothing to do.
    /// </summary>
    private readonly Action _notifyShell;

    [DllImport("shell32.dll")]
    private static extern void SHChangeNotify(int eventId, uint flags, IntPtr item1, IntPtr item2);

    /// <summary>
    /// ForCurrentUser supplies HKCU\Software, the process path and the SHChangeNotify call; this
    /// constructor accepts any of the three.
    /// </summary>
    internal WindowsPdfOpenWithRegistration(Func<RegistryKey> openRoot, string exePath, Action notifyShell)
    {
        _openRoot = openRoot;
        _exePath = exePath;
        _notifyShell = notifyShell;
    }

    /// <summary>
    /// When Environment.ProcessPath is null, the path falls back to the base directory plus the
    /// domain's friendly name with ".exe" appended.
    /// </summary>
    public static WindowsPdfOpenWithRegistration ForCurrentUser() => new(
        () => Registry.CurrentUser.CreateSubKey(@"Software", writable: true),
        Environment.ProcessPath ?? Path.Combine(AppContext.BaseDirectory, AppDomain.CurrentDomain.FriendlyName + ".exe"),
        NotifyAssociationChanged);

    /// <summary>シェルの関連付けレジストリに記録する exe 名。</summary>
    private string ExeName => Path.GetFileName(_exePath);

    /// <summary>
    /// For C:\Apps\es.exe this gives "C:\Apps\es.exe" "%1". Stored commands are compared to it by
    /// exact string equality, so any change in this format makes sync rewrite.
    /// </summary>
    internal string OpenCommand => $"\"{_exePath}\" \"%1\"";
    private string IconValue => $"\"{_exePath}\",0";

    public bool IsRegistered
    {
        get
        {
            using var root = _openRoot();
            return IsRegisteredIn(root);
        }
    }

    /// <summary>
    /// Returns true when the value exists and is a string; the ProgId, Applications and
    /// Capabilities keys are not checked.
    /// </summary>
    private static bool IsRegisteredIn(RegistryKey root)
    {
        using var registeredApplications = root.OpenSubKey("RegisteredApplications");
        return registeredApplications?.GetValue(RegisteredAppName) is string;
    }

    public void Register()
    {
        using (var root = _openRoot())
        {
            // A null previous command means no older Applications entry is removed.
            Write(root, previousCommand: null);
        }

        _notifyShell();
    }

    /// <summary>登録済みならコマンドのexeパスを現在のパスに更新する（移動・リネーム・アップデートへの追従）。</summary>
    public bool SyncExePathIfRegistered()
    {
        using var root = _openRoot();
        if (!IsRegisteredIn(root))
        {
            return false;
        }

        // Read before anything is overwritten, so Write can find and remove the Applications entry
        // under the old exe name.
        var previousHandlerCommand = ReadCommand(root, @"Classes\" + ProgId);
        using (var capabilities = root.OpenSubKey(CapabilitiesKeyPath))
        {
            // Skips the rewrite only when the ProgId command, the Capabilities key and the
            // Applications entry under the current exe name all match. Example: after es.exe is
            // renamed to es2.exe, Applications\es2.exe has no command, so everything is rewritten
            // and Applications\es.exe is dropped if it still holds the old command.
            if (previousHandlerCommand == OpenCommand
                && capabilities is not null
                && ReadCommand(root, @"Classes\Applications\" + ExeName) == OpenCommand)
            {
                return false;
            }
        }

        Write(root, previousHandlerCommand);
        _notifyShell();
        return true;
    }

    public void Unregister()
    {
        using (var root = _openRoot())
        {
            // Three guarded deletes cover an entry under the current exe name that holds either
            // the old or the current command, and an entry under the old exe name. An Applications
            // key with matching name but a different command is left in place.
            var priorHandlerCommand = ReadCommand(root, @"Classes\" + ProgId);
            DeleteApplicationsKeyIfOurs(root, ExeName, priorHandlerCommand);
            DeleteApplicationsKeyIfOurs(root, ExeName, OpenCommand);
            var priorExeName = ExeNameFromCommand(priorHandlerCommand);
            if (priorExeName is not null)
            {
                DeleteApplicationsKeyIfOurs(root, priorExeName, priorHandlerCommand);
            }
            // All deletes tolerate missing keys and values, so Unregister can run again without
            // throwing for them.
            root.DeleteSubKeyTree(@"Classes\" + ProgId, throwOnMissingSubKey: false);
            root.DeleteSubKeyTree(CapabilitiesKeyPath, throwOnMissingSubKey: false);
            DeleteIfEmpty(root, AppKeyPath);
            DeleteIfEmpty(root, VendorKeyPath);

            using (var registeredApplications = root.OpenSubKey("RegisteredApplications", writable: true))
            {
                registeredApplications?.DeleteValue(RegisteredAppName, throwOnMissingValue: false);
            }
        }

        _notifyShell();
    }

    /// <summary>OS の既定アプリ一覧を開く（OS に自動では設定しない）。</summary>
    public void OpenDefaultAppsSettings()
    {
        // Tries the settings page filtered to this app first, then the general default-apps page.
        // It stops at the first Process.Start that does not throw, and does nothing if both throw.
        foreach (var uri in new[]
                 {
                     "ms-settings:defaultapps?registeredAppUser=" + Uri.EscapeDataString(RegisteredAppName),
                     "ms-settings:defaultapps",
                 })
        {
            try
            {
                var info = new ProcessStartInfo(uri) { UseShellExecute = true };
                Process.Start(info)?.Dispose();
                return;
            }
            catch
            {
            }
        }
    }

    private void Write(RegistryKey root, string? previousCommand)
    {
        // An old entry is removed only when the old exe name differs ignoring case; under the same
        // name the entry is overwritten below anyway.
        var previousExeName = ExeNameFromCommand(previousCommand);
        if (previousExeName is not null
            && !string.Equals(previousExeName, ExeName, StringComparison.OrdinalIgnoreCase))
        {
            DeleteApplicationsKeyIfOurs(root, previousExeName, previousCommand);
        }

        using (var handler = root.CreateSubKey(@"Classes\" + ProgId, writable: true))
        {
            handler.SetValue(string.Empty, "PDF（これを「甲」するアプリ）");
            using (var icon = handler.CreateSubKey("DefaultIcon", writable: true))
            {
                icon.SetValue(string.Empty, IconValue);
            }
            using var open = handler.CreateSubKey(@"shell\open\command", writable: true);
            open.SetValue(string.Empty, OpenCommand);
        }

        // Lists .pdf under SupportedTypes with the same icon and command as the ProgId.
        using (var application = root.CreateSubKey(@"Classes\Applications\" + ExeName, writable: true))
        {
            application.SetValue("FriendlyAppName", "これを「甲」するアプリ");
            using (var supported = application.CreateSubKey("SupportedTypes", writable: true))
            {
                supported.SetValue(".pdf", string.Empty);
            }
            using (var icon = application.CreateSubKey("DefaultIcon", writable: true))
            {
                icon.SetValue(string.Empty, IconValue);
            }
            using var open = application.CreateSubKey(@"shell\open\command", writable: true);
            open.SetValue(string.Empty, OpenCommand);
        }

        using (var capabilities = root.CreateSubKey(CapabilitiesKeyPath, writable: true))
        {
            capabilities.SetValue("ApplicationName", "これを「甲」するアプリ");
            capabilities.SetValue("ApplicationDescription", "証拠番号の付番とPDFの編集");
            capabilities.SetValue("ApplicationIcon", IconValue);
            using var fileAssociations = capabilities.CreateSubKey("FileAssociations", writable: true);
            fileAssociations.SetValue(".pdf", ProgId);
        }

        // Written last, so if an earlier write throws, IsRegistered stays false. The value must
        // name the same key as CapabilitiesKeyPath.
        using (var registeredApplications = root.CreateSubKey("RegisteredApplications", writable: true))
        {
            registeredApplications.SetValue(RegisteredAppName, @"Software\SeltaRia\EvidenceStamper\Capabilities");
        }
    }

    /// <summary>
    /// Returns the default value of keyPath\shell\open\command, or null when the key is missing or
    /// the value is not a string.
    /// </summary>
    private static string? ReadCommand(RegistryKey root, string keyPath)
    {
        using var command = root.OpenSubKey(keyPath + @"\shell\open\command");
        return command?.GetValue(string.Empty) as string;
    }

    /// <summary>
    /// Example: "\"C:\Apps\es.exe\" \"%1\"" gives "es.exe". It returns null for null, empty or
    /// unquoted commands, for commands with no closing quote (IndexOf returns -1), and for an empty
    /// quoted path (closing quote at 1).
    /// </summary>
    internal static string? ExeNameFromCommand(string? command)
    {
        if (string.IsNullOrEmpty(command) || command[0] != '"')
        {
            return null;
        }

        var closingQuote = command.IndexOf('"', 1);
        if (closingQuote <= 1)
        {
            return null;
        }

        return Path.GetFileName(command.Substring(1, closingQuote - 1));
    }

    /// <summary>
    /// A null command means nothing is known to be ours, so nothing is deleted.
    /// </summary>
    private static void DeleteApplicationsKeyIfOurs(RegistryKey root, string exeName, string? ourCommand)
    {
        if (ourCommand is null)
        {
            return;
        }

        var keyPath = @"Classes\Applications\" + exeName;
        if (ReadCommand(root, keyPath) == ourCommand)
        {
            root.DeleteSubKeyTree(keyPath, throwOnMissingSubKey: false);
        }
    }

    private static void DeleteIfEmpty(RegistryKey root, string keyPath)
    {
        // The key is opened read-only and disposed before DeleteSubKey, which removes only a key
        // that has no subkeys.
        using (var key = root.OpenSubKey(keyPath))
        {
            if (key is null || key.SubKeyCount > 0 || key.ValueCount > 0)
            {
                return;
            }
        }

        root.DeleteSubKey(keyPath, throwOnMissingSubKey: false);
    }

    /// <summary>エクスプローラーに関連付け変更を通知する（ベストエフォート）。</summary>
    private static void NotifyAssociationChanged()
    {
        try
        {
            // Any exception is swallowed, so a failed P/Invoke does not undo a completed registry
            // change.
            SHChangeNotify(SHCNE_ASSOCCHANGED, SHCNF_IDLIST, IntPtr.Zero, IntPtr.Zero);
        }
        catch
        {
        }
    }
}
