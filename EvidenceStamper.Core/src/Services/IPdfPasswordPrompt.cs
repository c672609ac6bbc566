namespace EvidenceStamper.Core.Services;

/// <summary>
/// Asks the user for the passwords of encrypted PDFs.
/// </summary>
public interface IPdfPasswordPrompt
{
    /// <summary>
    /// Asks for the password of an encrypted PDF. Returns null when the user
    /// cancels.
    /// </summary>
    Task<string?> AskAsync(string fileName, bool previousAttemptWasWrong, CancellationToken cancellationToken = default);
}
