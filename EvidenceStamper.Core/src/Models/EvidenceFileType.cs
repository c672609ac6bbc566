/*
 * Kinds of source file, from PDF and Office formats to images and text.
 */
namespace EvidenceStamper.Core.Models;

public enum EvidenceFileType
{
    Pdf,
    Word,
    Excel,
    PowerPoint,
    Image,
    Text,
}
