/*
 * Four forms of proof: electronic record, original, copy or digitized paper.
 */
namespace EvidenceStamper.Core.Models;

public enum EvidenceProofType
{
    ElectronicRecord,
    OriginalDocument,
    Copy,
    PaperDigitized,
}
