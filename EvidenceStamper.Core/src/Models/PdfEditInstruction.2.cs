/*
 * Abstract base record for PDF edits; PdfRedactionInstruction derives from it.
 */
namespace EvidenceStamper.Core.Models;

public abstract record PdfEditInstruction;
