namespace EvidenceStamper.App.Services;

/// <summary>
/// Per-user "Open with → FileStampus" registration for PDFs. Windows keeps the final, definitive
/// "which app opens .pdf" choice in the user's Set-Defaults-by-app store (<c>UserChoice</c>), which
/// a plain class registration — however it's done — can only nominate a candidate for, not take.
/// This service therefore does all three pieces: registers the OpenCommand entry in
/// HKCU\Software\Classes (idempotent, per-user, no admin/elevation), registers us in the
/// RegisteredApplications list so we appear under Settings → Apps → Default apps, and can open
/// exactly that Settings page so the user can flip the PDF association over.
/// </summary>
public interface IPdfOpenWithRegistration
{
    /// <summary>True when this user's PDF UserChoice currently points at FileStampus. Never throws; a read failure reports false.</summary>
    bool IsRegistered { get; }

    /// <summary>Registers the per-user "Open with" entry for PDFs; safe to repeat.</summary>
    void Register();

    /// <summary>Symmetric removal when the if-enabled setting toggles off. Never throws.</summary>
    void Unregister();

    /// <summary>Opens Settings → Apps → Default apps, the one surface where the per-user UserChoice (the actual winner) is written. Falls back to the generic Default apps page on builds without the per-extension deep link.</summary>
    void OpenDefaultAppsSettings();
}
