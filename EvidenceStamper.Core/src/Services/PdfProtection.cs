/*
 * PDF protection levels: none, permissions only, or a required password.
 */
namespace EvidenceStamper.Core.Services;

public enum PdfProtection
{
    None,

    PermissionsOnly,

    PasswordRequired,
}
