/*
 * Fixed labels for which side a party is on, each mapped to a two-digit CSV code.
 */
namespace EvidenceStamper.Core.Models;

public static class PartySideOptions
{
    public const string Petitioner = "提起側";
    public const string Respondent = "相手側";

    public static readonly string[] All =
    {
        Petitioner,
        Respondent,
    };

    /// <summary>
    /// Only an exact Respondent match gives "02". Any other text, including null, gives "01".
    /// </summary>
    public static string ToCsvCode(string side)
    {
        return side == Respondent ? "02" : "01";
    }
}
