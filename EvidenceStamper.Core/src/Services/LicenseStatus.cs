/*
 * Holds the result of a license check and derives from it whether use is allowed and how much
 * trial time is left.
 */
namespace EvidenceStamper.Core.Services;

public enum LicenseKind
{
    None,          // 未アクティベート
    Full,          // フルライセンス（期限なし）
    TrialActive,   // トライアル中（期限内）
    TrialExpired,  // トライアル期限切れ
}

public sealed class LicenseStatus
{
    public LicenseKind Kind { get; init; }
    public string Name { get; init; } = string.Empty;
    public DateTime? ExpiresOn { get; init; }

    public bool IsAuthenticated => Kind is LicenseKind.Full or LicenseKind.TrialActive;

    public int DaysRemaining
    {
        get
        {
            if (Kind != LicenseKind.TrialActive || ExpiresOn is null) return 0;
            // The expiry day itself is counted: expiring today gives 1, tomorrow gives 2, and a
            // date already passed clamps to 0.
            return Math.Max(0, (ExpiresOn.Value.Date - DateTime.Today).Days + 1);
        }
    }

    public TimeSpan? TrialRemaining
        => Kind == LicenseKind.TrialActive && ExpiresOn is not null
            ? (ExpiresOn.Value.Date.AddDays(1) - DateTime.Now)
            : null;
}
