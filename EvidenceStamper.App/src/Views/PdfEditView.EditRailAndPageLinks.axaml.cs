/*
 * Builds, in code, the controls that display page lists: a thumbnail tile for the edit rail, a
 * page link button followed by a separator, and the panels that lay them out. Every visual binds
 * by property name to its data context, so each item object must expose those names. Taps and
 * clicks go to the class's EditRailThumbnail_Tapped and OnNoTextPageClick handlers.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Media.Immutable;

namespace EvidenceStamper.App.Views;

public partial class PdfEditView : UserControl
{
    private static Panel CreateThumbnailListPanel()
    {
        return new StackPanel { Spacing = 6 };
    }

    private Control CreateEditRailThumbnail()
    {
        var border = new Border();
        border.Classes.Add("pdfEditThumb");
        // The "selected" style class follows IsCurrentlyEditing, so the highlight changes with the
        // item without rebuilding the tile.
        border.BindClass("selected", new Binding("IsCurrentlyEditing"), null);
        // Size is applied only when the resource resolves to a double; otherwise the border keeps
        // its default size and is sized by its content.
        if (this.TryFindResource("ThumbTileWidth", out var width) && width is double tileWidth)
        {
            border.Width = tileWidth;
        }
        if (this.TryFindResource("ThumbTileHeight", out var height) && height is double tileHeight)
        {
            border.Height = tileHeight;
        }
        border.Background = new ImmutableSolidColorBrush(Colors.White);
        // Handling bubbled taps as well as direct ones lets taps on the inner image, overlay or
        // label reach the handler.
        border.AddHandler(InputElement.TappedEvent, EditRailThumbnail_Tapped, RoutingStrategies.Direct | RoutingStrategies.Bubble);

        // The star row holds the page preview and the auto row holds the index label beneath it.
        var grid = new Grid { RowDefinitions = new RowDefinitions("*,Auto") };
        border.Child = grid;

        var viewbox = new Viewbox { Margin = new Thickness(4) };
        Grid.SetRow(viewbox, 0);
        grid.Children.Add(viewbox);

        var pageGrid = new Grid();
        viewbox.Child = pageGrid;

        // The image keeps its native size so the Viewbox does all the scaling, which scales the
        // overlay and page number mark in the same grid by the same factor and keeps them aligned.
        var image = new Image { Stretch = Stretch.None };
        image.Bind(Image.SourceProperty, new Binding("Thumbnail"));
        pageGrid.Children.Add(image);

        var overlay = new PdfPageOverlay();
        overlay.Bind(PdfPageOverlay.OverlayProperty, new Binding("ThumbnailOverlay"));
        pageGrid.Children.Add(overlay);

        var pageNumberMark = new PdfPageNumberMarkView();
        pageNumberMark.Bind(PdfPageNumberMarkView.MarkProperty, new Binding("PageNumberMark"));
        pageGrid.Children.Add(pageNumberMark);

        var indexText = new TextBlock
        {
            FontSize = 11,
            HorizontalAlignment = HorizontalAlignment.Center,
            Margin = new Thickness(0, 0, 0, 4),
        };
        Grid.SetRow(indexText, 1);
        indexText.Bind(TextBlock.TextProperty, new Binding("DisplayIndex"));
        // A dynamic resource lets the text colour follow theme changes.
        indexText[!TextBlock.ForegroundProperty] = new DynamicResourceExtension("MutedTextBrush");
        grid.Children.Add(indexText);

        return border;
    }

    private static Panel CreateWrapItemsPanel()
    {
        return new WrapPanel();
    }

    private Control CreateNoTextPageLink()
    {
        var panel = new StackPanel { Orientation = Orientation.Horizontal };

        var button = new Button();
        button.Classes.Add("searchPageLink");
        button.AddHandler(Button.ClickEvent, OnNoTextPageClick, RoutingStrategies.Direct | RoutingStrategies.Bubble);
        ToolTip.SetTip(button, "このページを開きます");

        var label = new TextBlock
        {
            FontSize = 11.5,
            TextDecorations = TextDecorations.Underline,
        };
        label.Bind(TextBlock.TextProperty, new Binding("Label"));
        button.Content = label;
        panel.Children.Add(button);

        // The separator sits outside the button, so it is neither underlined nor clickable.
        var separator = new TextBlock
        {
            FontSize = 11.5,
            VerticalAlignment = VerticalAlignment.Center,
        };
        separator.Bind(TextBlock.TextProperty, new Binding("Separator"));
        panel.Children.Add(separator);

        return panel;
    }
}
