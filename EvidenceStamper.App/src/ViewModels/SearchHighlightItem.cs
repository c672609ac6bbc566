namespace EvidenceStamper.App.ViewModels;

/// <summary>One highlight rectangle in display point space.</summary>
public sealed record SearchHighlightItem(
    EvidenceStamper.Core.Services.PdfRedactionGeometry.NormalizedRect Rect,
    bool IsChecked,
    bool IsFocused);
