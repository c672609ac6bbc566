/*
 * License states: none, full, or a trial that is active or expired.
 */
namespace EvidenceStamper.Core.Services;

public enum LicenseKind
{
    None,
    Full,
    TrialActive,
    TrialExpired,
}
