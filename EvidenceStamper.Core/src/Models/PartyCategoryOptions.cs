/*
 * Fixed labels for a party's category, each mapped to a two-digit CSV code.
 */
namespace EvidenceStamper.Core.Models;

public static class PartyCategoryOptions
{
    public const string PartyOrRelated = "当事者・関係者等";
    public const string Agent = "代理人";

    public static readonly string[] All =
    {
        PartyOrRelated,
        Agent,
    };

    /// <summary>
    /// Only an exact Agent match gives "02". Any other text, including null or unknown labels,
    /// gives "01".
    /// </summary>
    public static string ToCsvCode(string category)
    {
        return category == Agent ? "02" : "01";
    }
}
