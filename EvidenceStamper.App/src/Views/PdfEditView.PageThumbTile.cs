/*
 * Builds, in code, the tile that shows one page thumbnail in the PDF edit view. The tile is a
 * Border holding a single Grid whose children overlap. In drawing order they are the scaled page
 * image with its overlay and page-number mark, a selection tint, a bookmark badge, an index label,
 * a bookmark-mode panel with an add button, and left and right split markers. Nearly every part
 * binds to properties of the tile's DataContext, the page item. Bookmark-mode visibility and the
 * add command instead go through RootBinding to the DataContext of the element named Root.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Path = Avalonia.Controls.Shapes.Path;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;

namespace EvidenceStamper.App.Views;

public partial class PdfEditView
{
    /// <summary>編集中サムネの 1 ページ分タイル（DataContext はそのページのサムネ）。
    /// シングルクリック＝選択、ダブルクリック＝プレビュー。</summary>
    private Control BuildPageThumbTile()
    {
        var tile = new Border
        {
            Margin = new Thickness(0, 0, 8, 8),
            Background = new ImmutableSolidColorBrush(0xFFFFFFFF),
        };
        tile.Classes.Add("pdfEditThumb");
        tile.BindClass("selected", new Binding("IsSelected"), null);
        // Width and height are set only when the resource resolves to a double; otherwise they
        // stay unset and the tile sizes to its content.
        if (this.FindResource("PageThumbTileWidth") is double tileWidth)
        {
            tile.Width = tileWidth;
        }

        if (this.FindResource("PageThumbTileHeight") is double tileHeight)
        {
            tile.Height = tileHeight;
        }

        tile.Tapped += Thumbnail_Tapped;
        tile.DoubleTapped += Thumbnail_DoubleTapped;

        // This Grid has no rows or columns, so every child fills the same cell. The order of the
        // Add calls below sets which layer draws on top.
        var layers = new Grid();
        tile.Child = layers;

        // ページ画像＋差し込み＋ページ番号
        var pageGrid = new Grid();
        // Stretch.None keeps the image at its own pixel size, so the overlay and number mark in
        // the same cell line up with it. The Viewbox around pageGrid then scales all three
        // together to fit the tile.
        var image = new Image { Stretch = Stretch.None };
        image.Bind(Image.SourceProperty, new Binding("Thumbnail"));
        pageGrid.Children.Add(image);

        var overlay = new PdfPageOverlay();
        overlay.Bind(PdfPageOverlay.OverlayProperty, new Binding("ThumbnailOverlay"));
        pageGrid.Children.Add(overlay);

        var pageNumberMark = new PdfPageNumberMarkView();
        pageNumberMark.Bind(PdfPageNumberMarkView.MarkProperty, new Binding("PageNumberMark"));
        pageGrid.Children.Add(pageNumberMark);

        layers.Children.Add(new Viewbox
        {
            Margin = new Thickness(4),
            Child = pageGrid,
        });

        // 選択中の色かぶせ
        var selectedTint = new Border { Margin = new Thickness(4) };
        selectedTint.Classes.Add("pdfEditThumbSelectedTint");
        // Tied to the same IsSelected value as the "selected" class, so the tint shows only while
        // the page is selected and sits above the page image.
        selectedTint.Bind(Visual.IsVisibleProperty, new Binding("IsSelected"));
        layers.Children.Add(selectedTint);

        // しおり付きページの印
        var bookmarkPath = new Path
        {
            Data = Geometry.Parse("M7,3 H17 V21 L12,16.5 L7,21 Z"),
            Stroke = new ImmutableSolidColorBrush(0xFFFFFFFF),
            StrokeThickness = 1.4,
            StrokeJoin = PenLineJoin.Round,
        };
        // Taking the fill from a resource observable means the badge follows later changes to
        // AccentBrush instead of keeping the brush found at build time.
        bookmarkPath.Bind(Shape.FillProperty, bookmarkPath.GetResourceObservable("AccentBrush"));

        // The path coordinates lie in a 24 by 24 box. The Canvas supplies that box so the Viewbox
        // scales the shape as one unit to 26 by 26.
        var bookmarkCanvas = new Canvas { Width = 24, Height = 24 };
        bookmarkCanvas.Children.Add(bookmarkPath);

        // IsHitTestVisible is false, so clicks on the badge fall through to the tile and still
        // select it or open the preview.
        var bookmarkBadge = new Viewbox
        {
            Width = 26,
            Height = 26,
            HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Top,
            Margin = new Thickness(0, -1, 3, 0),
            IsHitTestVisible = false,
            Child = bookmarkCanvas,
        };
        bookmarkBadge.Bind(Visual.IsVisibleProperty, new Binding("HasBookmark"));
        layers.Children.Add(bookmarkBadge);

        // ページ番号＋テキスト層の印
        var indexText = new TextBlock
        {
            FontSize = 10.5,
            Foreground = new ImmutableSolidColorBrush(0xFFFFFFFF),
            VerticalAlignment = VerticalAlignment.Center,
        };
        indexText.Bind(TextBlock.TextProperty, new Binding("DisplayIndex"));

        var separator = new Border
        {
            Width = 1,
            Height = 10,
            Background = new ImmutableSolidColorBrush(0x66FFFFFF),
            VerticalAlignment = VerticalAlignment.Center,
        };
        // The separator and the glyph both use HasTextLayerMark, so they hide together and leave
        // only the page number when there is no mark.
        separator.Bind(Visual.IsVisibleProperty, new Binding("HasTextLayerMark"));

        var textLayerGlyph = new PdfTextLayerGlyph
        {
            Width = 11,
            Height = 11,
            VerticalAlignment = VerticalAlignment.Center,
        };
        textLayerGlyph.Bind(PdfTextLayerGlyph.MarkProperty, new Binding("TextLayerMark"));
        textLayerGlyph.Bind(Visual.IsVisibleProperty, new Binding("HasTextLayerMark"));
        textLayerGlyph.Bind(ToolTip.TipProperty, new Binding("TextLayerMarkTip"));

        var indexRow = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 4,
        };
        indexRow.Children.Add(indexText);
        indexRow.Children.Add(separator);
        indexRow.Children.Add(textLayerGlyph);

        layers.Children.Add(new Border
        {
            Background = new ImmutableSolidColorBrush(0xB3000000),
            CornerRadius = new CornerRadius(3),
            Padding = new Thickness(5, 1, 5, 1),
            Margin = new Thickness(5),
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Top,
            Child = indexRow,
        });

        // しおりモード中だけ出る「+しおり」
        var bookmarkModePanel = new Panel();
        // Bookmark mode is read from the root element's DataContext, not from the page item.
        // RootBinding supplies the name scope that lets "#Root" be found.
        bookmarkModePanel.Bind(Visual.IsVisibleProperty, RootBinding("#Root.DataContext.IsBookmarkModeActive"));

        var hoverTint = new Border { Margin = new Thickness(4) };
        hoverTint.Classes.Add("bookmarkHoverTint");
        bookmarkModePanel.Children.Add(hoverTint);

        var addBookmarkButton = new Button
        {
            Padding = new Thickness(8, 3, 8, 3),
            FontSize = 11,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Bottom,
            Margin = new Thickness(0, 0, 0, 8),
        };
        addBookmarkButton.Classes.Add("accent");
        addBookmarkButton.Classes.Add("bookmarkAdd");
        addBookmarkButton.Bind(Button.CommandProperty, RootBinding("#Root.DataContext.AddBookmarkCommand"));
        // A path-less Binding passes the tile's own DataContext, the page item, as the parameter,
        // so AddBookmarkCommand receives the page that was clicked.
        addBookmarkButton.Bind(Button.CommandParameterProperty, new Binding());
        ToolTip.SetTip(addBookmarkButton, "このページにしおりを足します（左の目次で見出しを打ちます）");

        var buttonContent = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 4,
        };
        buttonContent.Children.Add(new PdfEditIcon
        {
            Kind = "plus",
            Width = 11,
            Height = 11,
            IconBrush = new ImmutableSolidColorBrush(0xFFFFFFFF),
            VerticalAlignment = VerticalAlignment.Center,
        });
        buttonContent.Children.Add(new TextBlock
        {
            Text = "しおり",
            FontSize = 11,
            VerticalAlignment = VerticalAlignment.Center,
        });
        addBookmarkButton.Content = buttonContent;
        bookmarkModePanel.Children.Add(addBookmarkButton);
        layers.Children.Add(bookmarkModePanel);

        // 切り出し位置の印（左右）
        var splitMarkerLeft = new Border
        {
            HorizontalAlignment = HorizontalAlignment.Left,
            Margin = new Thickness(-7, -4, 0, -4),
        };
        splitMarkerLeft.Classes.Add("pdfEditSplitMarker");
        splitMarkerLeft.Bind(Visual.IsVisibleProperty, new Binding("ShowSplitMarkerLeft"));
        layers.Children.Add(splitMarkerLeft);

        var splitMarkerRight = new Border
        {
            HorizontalAlignment = HorizontalAlignment.Right,
            Margin = new Thickness(0, -4, -7, -4),
        };
        splitMarkerRight.Classes.Add("pdfEditSplitMarker");
        splitMarkerRight.Bind(Visual.IsVisibleProperty, new Binding("ShowSplitMarkerRight"));
        layers.Children.Add(splitMarkerRight);

        return tile;
    }

    /// <summary>ビューの名前空間で "#Root" を引けるバインディング。</summary>
    private Binding RootBinding(string path)
    {
        // The name scope is read from the view when this binding is created. If the view has no
        // scope yet, "#Root" cannot be resolved. A weak reference keeps the binding from holding
        // the scope alive.
        return new Binding(path)
        {
            NameScope = new WeakReference<INameScope?>(NameScope.GetNameScope(this)),
        };
    }
}
