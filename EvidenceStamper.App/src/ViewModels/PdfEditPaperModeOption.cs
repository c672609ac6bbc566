using EvidenceStamper.Core.Models;

namespace EvidenceStamper.App.ViewModels;

/// <summary>用紙に合わせるときの選択肢。大きさと向きが null なら「元のまま」（用紙に載せない）。</summary>
public sealed record PdfEditPaperModeOption(
    string Label,
    EvidencePaperSize? Size,
    EvidencePaperOrientation? Orientation);
