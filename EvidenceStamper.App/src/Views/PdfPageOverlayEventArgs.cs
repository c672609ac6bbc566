using EvidenceStamper.App.ViewModels;
using EvidenceStamper.Core.Services;

namespace EvidenceStamper.App.Views;

// PdfPageOverlay が知らせる操作の内容。位置・移動量はどれもページの幅・高さに対する比率。

/// <summary>ドラッグで描いた矩形。</summary>
public sealed record RedactionDrawnEventArgs(PdfRedactionGeometry.NormalizedRect Rect);

/// <summary>選んだパッチ。null は選択解除。</summary>
public sealed record ClipPatchSelectedEventArgs(Guid? Id);

/// <summary>切り出しの移動量。</summary>
public sealed record ClipMovedEventArgs(double DeltaX, double DeltaY);

/// <summary>クリックで選んだテキスト。null は選択解除。</summary>
public sealed record TextSelectedEventArgs(Guid? Id);

/// <summary>テキスト層でドラッグして選んだ文字範囲（先頭と末尾の文字の番号）。</summary>
public sealed record TextRangeSelectedEventArgs(PdfTextLayer Layer, int First, int Last);

/// <summary>見開きの切れ目の位置。</summary>
public sealed record SpreadCutMovedEventArgs(double Position);

/// <summary>動かしたテキストとその移動量。</summary>
public sealed record TextMovedEventArgs(Guid Id, double DeltaX, double DeltaY);

/// <summary>インライン編集で確定したテキスト。Id が null なら新しいテキスト。</summary>
public sealed record TextCommittedEventArgs(Guid? Id, double AnchorX, double AnchorY, string Text, double FontSizePoint, uint ColorArgb);
