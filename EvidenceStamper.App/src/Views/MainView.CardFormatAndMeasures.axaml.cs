/*
 * Declares an application-specific string data format for evidence cards, and helpers that read a
 * control's desired width and compute a column height from a slider height.
 */
using System;
using Avalonia.Controls;
using Avalonia.Input;

namespace EvidenceStamper.App.Views;

public partial class MainView : UserControl
{
    private static readonly DataFormat<string> EvidenceCardFormat = DataFormat.CreateStringApplicationFormat("com.evidence-stamper.evidence-card");

    internal static double DesiredWidth(Control control)
    {
        return control.DesiredSize.Width;
    }

    private static double ColumnHeightForSlider(double slider, ref StampSliderMetrics metrics)
    {
        // Taller of check row and slider row, plus fixed part: checkRow 30, sliderRowWithoutSlider
        // 10, slider 24 gives max(30, 34) + fixedPart.
        return Math.Max(metrics.checkRow, metrics.sliderRowWithoutSlider + slider) + metrics.fixedPart;
    }
}
