namespace EvidenceStamper.App.Views;

/// <summary>
/// スタンプ列の幅の内訳：チェック行、スライダーを除いたスライダー行、固定部分。
/// </summary>
internal readonly record struct StampSliderMetrics(double checkRow, double sliderRowWithoutSlider, double fixedPart);
