/*
 * Part of the PDF editing view. It declares two application-specific string data formats, one for
 * pages and one for document tabs, and a 300 ms delay. It also moves the zoom bar out of the
 * heading row and onto a full-width row below it when the heading row is too narrow to hold it
 * beside the other heading items.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using EvidenceStamper.App.ViewModels;
using ListBox = Avalonia.Controls.ListBox;

namespace EvidenceStamper.App.Views;

public partial class PdfEditView : UserControl
{
    private static readonly DataFormat<string> PdfEditPageFormat =
        DataFormat.CreateStringApplicationFormat("com.evidence-stamper.pdfedit-page");

    private static readonly TimeSpan PreviewResizeSettleDelay = TimeSpan.FromMilliseconds(300);

    private static readonly DataFormat<string> PdfEditDocumentTabFormat =
        DataFormat.CreateStringApplicationFormat("com.evidence-stamper.pdfedit-document-tab");

    private void UpdateZoomBarPlacement()
    {
        var zoomBarWidth = PagePreviewZoomHost.Bounds.Width;
        var reservedWidth = HistoryButtons.Bounds.Width
            + HeadingTextMinWidth
            + zoomBarWidth
            + PageViewSwitch.Bounds.Width
            + PageViewSwitch.Margin.Left
            + PageViewSwitch.Margin.Right;
        // A zero-width zoom bar always stays in row 0. For example, a 500-wide heading row against
        // 620 reserved width moves it to row 1.
        var belowHeading = zoomBarWidth > 0 && PageHeadingRow.Bounds.Width < reservedWidth;
        var row = belowHeading ? 1 : 0;
        // Returning early skips reassigning placement properties when the row is already correct.
        if (Grid.GetRow(PagePreviewZoomHost) == row)
            return;

        Grid.SetRow(PagePreviewZoomHost, row);
        // Below the heading, it spans columns 0 to 3, aligned left with a 6-unit top gap.
        // Otherwise it sits centered in column 2.
        Grid.SetColumn(PagePreviewZoomHost, belowHeading ? 0 : 2);
        Grid.SetColumnSpan(PagePreviewZoomHost, belowHeading ? 4 : 1);
        PagePreviewZoomHost.HorizontalAlignment = belowHeading
            ? global::Avalonia.Layout.HorizontalAlignment.Left
            : global::Avalonia.Layout.HorizontalAlignment.Center;
        PagePreviewZoomHost.Margin = belowHeading
            ? new Thickness(0, 6, 0, 0)
            : new Thickness();
    }
}
