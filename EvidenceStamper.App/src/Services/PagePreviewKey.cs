using EvidenceStamper.Core.Models;

namespace EvidenceStamper.App.Services;

/// <summary>
/// ページプレビュー画像の印。描画を変えるもの（元ページ・回転・見開きの切り取り・白黒化としきい値）と
/// 描画幅のどれかが変われば別の印になる。
/// </summary>
/// <param name="Width">描画幅（画素）。0 は幅を問わない比較用、-1 は別の幅の画像を仮に出している印。</param>
internal readonly record struct PagePreviewKey(
    string SourcePdfPath,
    int SourcePageIndex,
    int RotationDegrees,
    PdfSpreadCrop? SpreadCrop,
    bool Binarize,
    int BinarizeThreshold,
    int Width)
{
    /// <summary>ページを <paramref name="width"/> 画素幅で描くときの印。</summary>
    public static PagePreviewKey For(PdfEditPage page, int width)
        => new(
            page.SourcePdfPath,
            page.SourcePageIndex,
            page.RotationDegrees,
            page.SpreadCrop,
            page.Binarize,
            // The threshold only changes the picture while binarizing is on.
            page.Binarize ? page.BinarizeThreshold : 0,
            width);
}
