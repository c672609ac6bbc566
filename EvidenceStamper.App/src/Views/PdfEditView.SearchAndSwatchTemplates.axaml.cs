/*
 * Builds, in code, the item templates that PdfEditView uses for its search-hit list and its text
 * and marker color pickers, and defines a panel that sizes itself to a page's height-to-width
 * ratio. Each template factory returns a FuncDataTemplate that creates a fresh control tree per
 * item and binds it by property name to that item. Swatch buttons reach the view's own DataContext
 * for their commands through the name scope of the view instance that created the template.
 * PdfPageAspectPanel takes its width from the parent, derives its height from Aspect and gives
 * every child that same area.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;

namespace EvidenceStamper.App.Views;

public partial class PdfEditView : UserControl
{
    /// <summary>
    /// Immutable brushes can be shared by every generated row without being copied or changed per
    /// row.
    /// </summary>
    private static readonly IBrush SearchContextBrush = new ImmutableSolidColorBrush(0xFF6B737Cu);
    private static readonly IBrush SearchHitBackgroundBrush = new ImmutableSolidColorBrush(0xFFFFE68Au);

    /// <summary>検索ヒット一覧の 1 行（チェック・ページ・前後の文脈つきヒット）。</summary>
    private IDataTemplate CreateSearchHitTemplate() =>
        new FuncDataTemplate<object>((_, _) =>
        {
            var row = new Border();
            row.Classes.Add("searchHitRow");
            // The focused class follows the item's IsFocused so styles can highlight the current
            // hit.
            row.BindClass("focused", new Binding("IsFocused"), null!);
            // Registering for Bubble as well as Direct lets taps on the page label or context text
            // reach the row handler.
            row.AddHandler(InputElement.TappedEvent, OnSearchHitTapped,
                RoutingStrategies.Direct | RoutingStrategies.Bubble);
            ToolTip.SetTip(row, "押すとこのページを開きます（チェックを外した箇所は塗りません）");

            // The check box and page label size to their content, and the context text takes the
            // remaining width and wraps.
            var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,Auto,*") };
            row.Child = grid;

            var check = new CheckBox
            {
                MinHeight = 0,
                Padding = new Thickness(0),
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 2, 0),
            };
            Grid.SetColumn(check, 0);
            // CheckBox.IsChecked binds two-way by default, so unticking writes back to the item's
            // IsChecked.
            check.Bind(CheckBox.IsCheckedProperty, new Binding("IsChecked"));
            grid.Children.Add(check);

            var page = new TextBlock
            {
                FontSize = 10.5,
                Margin = new Thickness(2, 2, 6, 0),
                VerticalAlignment = VerticalAlignment.Center,
            };
            Grid.SetColumn(page, 1);
            page.Bind(TextBlock.TextProperty, new Binding("PageLabel"));
            // A resource observable keeps the foreground in step if the MutedTextBrush resource
            // changes, for example on a theme switch.
            page.Bind(TextBlock.ForegroundProperty, page.GetResourceObservable("MutedTextBrush"));
            grid.Children.Add(page);

            var text = new TextBlock
            {
                FontSize = 11,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 1, 0, 0),
                VerticalAlignment = VerticalAlignment.Center,
            };
            Grid.SetColumn(text, 2);
            // Three runs in one TextBlock let before, hit and after wrap as a single paragraph
            // while only the hit is bold with a background.
            var before = new Run { Foreground = SearchContextBrush };
            before.Bind(Run.TextProperty, new Binding("Before", BindingMode.OneWay));
            var hit = new Run { FontWeight = FontWeight.SemiBold, Background = SearchHitBackgroundBrush };
            hit.Bind(Run.TextProperty, new Binding("Hit", BindingMode.OneWay));
            var after = new Run { Foreground = SearchContextBrush };
            after.Bind(Run.TextProperty, new Binding("After", BindingMode.OneWay));
            text.Inlines = new InlineCollection { before, hit, after };
            grid.Children.Add(text);

            return row;
        });

    /// <summary>ラベルだけを出す項目。</summary>
    private static IDataTemplate CreateLabelTemplate() =>
        new FuncDataTemplate<object>((_, _) =>
        {
            // Binds the item's Label property.
            var label = new TextBlock { FontSize = 11.5 };
            label.Bind(TextBlock.TextProperty, new Binding("Label"));
            return label;
        });

    /// <summary>文字色の見本を横に並べる。</summary>
    private static ITemplate<Panel?> CreateTextColorItemsPanel() =>
        new FuncTemplate<Panel?>(() => new StackPanel { Orientation = Orientation.Horizontal });

    /// <summary>文字色の見本（丸）。</summary>
    private IDataTemplate CreateTextColorSwatchTemplate() =>
        CreateSwatchTemplate("SelectTextColorCommand", 18, 18, 9);

    /// <summary>マーカー色の見本を横に並べる。</summary>
    private static ITemplate<Panel?> CreateMarkerColorItemsPanel() =>
        new FuncTemplate<Panel?>(() => new StackPanel { Orientation = Orientation.Horizontal });

    /// <summary>マーカー色の見本（角丸の帯）。</summary>
    private IDataTemplate CreateMarkerColorSwatchTemplate() =>
        CreateSwatchTemplate("SelectMarkerColorCommand", 20, 14, 2);

    /// <summary>
    /// Shared by both swatch templates: 18×18 with radius 9 makes a circle, and 20×14 with radius 2
    /// makes a band.
    /// </summary>
    private IDataTemplate CreateSwatchTemplate(string commandName, double width, double height, double cornerRadius) =>
        new FuncDataTemplate<object>((_, _) =>
        {
            var swatch = new Button();
            swatch.Classes.Add("swatch");
            swatch.BindClass("selected", new Binding("IsSelected"), null!);
            swatch.Bind(ToolTip.TipProperty, new Binding("Label"));
            // Inside the template the DataContext is the color item, so the command is looked up
            // on the DataContext of the control named Root, found through this view's name scope.
            swatch.Bind(Button.CommandProperty, new Binding("#Root.DataContext." + commandName)
            {
                NameScope = new WeakReference<INameScope?>(NameScope.GetNameScope(this)),
            });
            // An empty Binding passes the color item itself as the command parameter.
            swatch.Bind(Button.CommandParameterProperty, new Binding());

            var chip = new Border
            {
                Width = width,
                Height = height,
                CornerRadius = new CornerRadius(cornerRadius),
            };
            chip.Bind(Border.BackgroundProperty, new Binding("Brush"));
            swatch.Content = chip;
            return swatch;
        });
}

/// <summary>
/// A4 縦の比率をそのまま確保するパネル（幅は親に合わせ、高さは幅から定める）。
/// </summary>
public sealed class PdfPageAspectPanel : Panel
{
    /// <summary>
    /// Defaults to 1.414, the height-to-width ratio of portrait A4.
    /// </summary>
    public static readonly StyledProperty<double> AspectProperty =
        AvaloniaProperty.Register<PdfPageAspectPanel, double>(nameof(Aspect), 1.414);

    static PdfPageAspectPanel()
    {
        // Changing Aspect invalidates measure so the height is recalculated.
        AffectsMeasure<PdfPageAspectPanel>(AspectProperty);
    }

    /// <summary>高さ ÷ 幅（A4 縦 1:1.414）。</summary>
    public double Aspect
    {
        get => GetValue(AspectProperty);
        set => SetValue(AspectProperty, value);
    }

    protected override Size MeasureOverride(Size availableSize)
    {
        // Unbounded width becomes 0, giving a 0×0 size instead of infinity; a width of 500 gives a
        // height of 707.
        var w = double.IsInfinity(availableSize.Width) ? 0 : availableSize.Width;
        // Zero, negative or NaN ratios fall back to 1.414.
        var aspect = Aspect > 0 && !double.IsNaN(Aspect) ? Aspect : 1.414;
        var size = new Size(w, w * aspect);
        foreach (var child in Children)
            child.Measure(size);
        return size;
    }

    protected override Size ArrangeOverride(Size finalSize)
    {
        // Every child gets the full rectangle, so children stack as overlapping layers.
        foreach (var child in Children)
            child.Arrange(new Rect(finalSize));
        return finalSize;
    }
}
