#pragma warning disable AVLN3001 // Preferred InitializeComponent placement
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using EvidenceStamper.App.ViewModels;

#nullable disable

namespace EvidenceStamper.App.Views;

public partial class PdfEditView : UserControl
{
    partial void InitializeComponent();

    private Control CreateListPanel()
    {
        return new VirtualizingStackPanel();
    }

    private ItemsControl CreatePreviewRow()
    {
        var row = new ItemsControl();
        row.Classes.Add("previewRow");
        // The multiColumn class follows IsMultiColumn on the data context, so styles can target
        // rows with more than one column.
        row.BindClass("multiColumn", new Binding("IsMultiColumn"), null);
        row.Bind(ItemsControl.ItemsSourceProperty, new Binding("Pages"));
        // Negative side margins offset the per-item spacing at the row edges.
        row.Margin = new Thickness(-5, 0, -5, 12);
        row.ItemsPanel = new FuncTemplate<Panel>(CreatePreviewRowPanel);
        row.ItemTemplate = new FuncDataTemplate<PdfEditPageViewModel>((page, _) => CreatePageItem());
        return row;
    }

    private Panel CreatePreviewRowPanel()
    {
        var grid = new UniformGrid();
        // Rows is fixed at one so the pages sit side by side; Template priority lets a style in
        // the view override it.
        grid.SetValue(UniformGrid.RowsProperty, 1, BindingPriority.Template);
        grid.Bind(UniformGrid.ColumnsProperty, new Binding("Columns"));
        return grid;
    }
}
