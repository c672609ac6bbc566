/*
 * Builds the item panels and templates for the view's lists in code, after the AXAML tree loads,
 * and wires pointer-press handlers that also receive already-handled presses. Each preview row is
 * a nested ItemsControl laid out as a one-row grid of page tiles, built from the
 * PdfEditThumbnailTemplate resource.
 */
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
    /// <summary>
    /// AXAML の木を読み込み、コードで組む一覧の並べ方・テンプレートと、処理済みの押下も見る必要があるハンドラーをつなぐ。
    /// </summary>
    private void InitializeComponent()
    {
        InitializeComponent(loadXaml: true);
        DocumentList.ItemsPanel = CreateDocumentListItemsPanel();
        DocumentList.ItemTemplate = CreateDocumentRowTemplate();
        BookmarkList.ItemTemplate = new FuncDataTemplate<PdfBookmarkRowViewModel>((_, _) => CreateBookmarkRow());
        ThumbnailsList.ItemsPanel = new FuncTemplate<Panel>(CreateWrapItemsPanel);
        ThumbnailsList.ItemTemplate = new FuncDataTemplate<PdfEditPageViewModel>((_, _) => BuildPageThumbTile());
        PagePreviewList.ItemsPanel = new FuncTemplate<Panel>(() => (Panel)CreateListPanel());
        PagePreviewList.ItemTemplate = new FuncDataTemplate<PdfEditPagePreviewRow>((_, _) => CreatePreviewRow());
        EditRail.ItemsPanel = new FuncTemplate<Panel>(CreateThumbnailListPanel);
        EditRail.ItemTemplate = new FuncDataTemplate<PdfEditPageViewModel>((_, _) => CreateEditRailThumbnail());
        MarkerSwatchList.ItemsPanel = CreateMarkerColorItemsPanel();
        MarkerSwatchList.ItemTemplate = CreateMarkerColorSwatchTemplate();
        TextSwatchList.ItemsPanel = CreateTextColorItemsPanel();
        TextSwatchList.ItemTemplate = CreateTextColorSwatchTemplate();
        PaperModeList.ItemTemplate = CreateLabelTemplate();
        SearchHitList.ItemTemplate = CreateSearchHitTemplate();
        NoTextPageList.ItemsPanel = new FuncTemplate<Panel>(CreateWrapItemsPanel);
        NoTextPageList.ItemTemplate = new FuncDataTemplate<PdfSearchPageLink>((_, _) => CreateNoTextPageLink());
        // ListBox items mark the press handled when they select, and the drag start and the split
        // hover still have to see it.
        ThumbnailsList.AddHandler(PointerPressedEvent, ThumbnailsList_PointerPressed, handledEventsToo: true);
        PagePreviewList.AddHandler(PointerPressedEvent, PagePreviewList_PointerPressed, handledEventsToo: true);
    }

    private Control CreateListPanel()
    {
        return new VirtualizingStackPanel();
    }

    private ItemsControl CreatePreviewRow()
    {
        var row = new ItemsControl();
        row.Classes.Add("previewRow");
        row.BindClass("multiColumn", new Binding("IsMultiColumn"), null);
        row.Bind(ItemsControl.ItemsSourceProperty, new Binding("Pages"));
        // The -5 side margins let the row's tiles reach 5 units past each edge of the list item.
        row.Margin = new Thickness(-5, 0, -5, 12);
        row.ItemsPanel = new FuncTemplate<Panel>(CreatePreviewRowPanel);
        row.ItemTemplate = new FuncDataTemplate<PdfEditPageViewModel>((page, _) => CreatePageItem());
        return row;
    }

    /// <summary>プレビュー行の 1 ページ分タイル（リソースの PdfEditThumbnailTemplate から作る）。</summary>
    private Control CreatePageItem()
        => ((IDataTemplate)Resources["PdfEditThumbnailTemplate"]).Build(null);

    private Panel CreatePreviewRowPanel()
    {
        var grid = new UniformGrid();
        // Rows is fixed at one, at Template priority so a local value can still override it.
        // Columns follows the row's binding, so Columns = 3 gives three equal-width tiles side by
        // side.
        grid.SetValue(UniformGrid.RowsProperty, 1, BindingPriority.Template);
        grid.Bind(UniformGrid.ColumnsProperty, new Binding("Columns"));
        return grid;
    }
}
