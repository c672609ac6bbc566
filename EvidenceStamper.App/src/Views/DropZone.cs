/*
 * Lists where a dropped evidence card lands relative to a target card.
 */
namespace EvidenceStamper.App.Views;

/// <summary>証拠カードをドラッグして落とした位置：カードの前・後ろ、又は重ねる（結合）。</summary>
public enum DropZone
{
    Before,
    After,
    Stack,
}
