namespace EvidenceStamper.Core.Services;

/// <summary>PDF 編集の保存結果。どのページがどう変わったかを呼び出し側へ伝える。</summary>
/// <param name="OutsideRemovedPageNumbers">文書範囲外の白塗り指定が消えた 1 始まりの旧ページ番号。</param>
public sealed record PdfEditSaveResult(IReadOnlyList<int> OutsideRemovedPageNumbers)
{
    /// <summary>画像化（ラスタライズ）した 1 始まりの旧ページ番号。</summary>
    public IReadOnlyList<int> RasterizedPageNumbers { get; init; } = Array.Empty<int>();
}
