using EvidenceStamper.Core.Models;

namespace EvidenceStamper.App.ViewModels;

/// <summary>
/// 証明種類の選択肢（値と表示名）です。
/// </summary>
public sealed record ProofTypeOption(EvidenceProofType Value, string Label);
