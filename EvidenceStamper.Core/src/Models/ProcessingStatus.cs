/*
 * States of an item's conversion: pending, converting, ready or failed.
 */
namespace EvidenceStamper.Core.Models;

public enum ProcessingStatus
{
    Pending,
    Converting,
    Ready,
    Failed
}
