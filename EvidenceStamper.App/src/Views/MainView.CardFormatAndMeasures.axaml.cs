using System;
using Avalonia.Controls;
using Avalonia.Input;

namespace EvidenceStamper.App.Views;

public partial class MainView : UserControl
{
    /// <summary>
    /// Drag and drop sides must share this identifier.
    /// </summary>
    private static readonly DataFormat<string> EvidenceCardFormat = DataFormat.CreateStringApplicationFormat("com.evidence-stamper.evidence-card");

    internal static double DesiredWidth(Control c)
    {
        return c.DesiredSize.Width;
    }

    private static double ColumnHeightForSlider(double slider, ref StampSliderMetrics a)
    {
        // The taller of check row and slider row wins, e.g. max(40, 10+20) + 8 = 48.
        return Math.Max(a.checkRow, a.sliderRowWithoutSlider + slider) + a.fixedPart;
    }
}
