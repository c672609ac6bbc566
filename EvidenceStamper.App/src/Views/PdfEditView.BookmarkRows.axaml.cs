/*
 * Builds each row of the bookmark list in code rather than markup. A row has a header grid holding
 * an indent, a title that swaps with an inline text box while editing, and the page number, with a
 * strip of level and delete buttons below it. Every part binds to properties of the row's data
 * context, so one factory call serves any item. The action buttons reach their commands through
 * the enclosing view's data context and pass the row item as the parameter. The inline editor
 * focuses itself and selects its text once loaded.
 */
using System;
using System.ComponentModel;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Threading;
using EvidenceStamper.App.ViewModels;

namespace EvidenceStamper.App.Views;

public partial class PdfEditView : UserControl
{
    /// <summary>しおり一覧の1行（見出し・ページ番号・階層の上げ下げと削除）。</summary>
    private Control CreateBookmarkRow()
    {
        var row = new Border();
        row.Classes.Add("bookmarkRow");
        // The selected and editing style classes follow the item's IsSelected and IsEditing flags,
        // so styles keyed on the bookmarkRow class can restyle the whole row in either state.
        row.BindClass("selected", new Binding("IsSelected"), null);
        row.BindClass("editing", new Binding("IsEditing"), null);
        row.Tapped += BookmarkRow_Tapped;
        row.DoubleTapped += BookmarkRow_DoubleTapped;

        // The reading bar is added to the grid first and spans all three columns, so when
        // IsReading shows it, it lies beneath the indent, title and page number.
        var readingBar = new Border();
        Grid.SetColumnSpan(readingBar, 3);
        readingBar.Classes.Add("bookmarkReadingBar");
        readingBar.Bind(Visual.IsVisibleProperty, new Binding("IsReading"));

        var indent = new Border();
        Grid.SetColumn(indent, 0);
        // Column 0 is Auto-sized, so the bound IndentWidth alone sets how far the title is pushed
        // right.
        indent.Bind(Layoutable.WidthProperty, new Binding("IndentWidth"));

        var title = new TextBlock
        {
            FontSize = 11.5,
            TextTrimming = TextTrimming.CharacterEllipsis,
            VerticalAlignment = VerticalAlignment.Center,
        };
        Grid.SetColumn(title, 1);
        title.Bind(TextBlock.TextProperty, new Binding("Title"));
        // Title and editor share column 1 and are shown by IsNotEditing and IsEditing
        // respectively, so those two item flags decide which one fills the cell.
        title.Bind(Visual.IsVisibleProperty, new Binding("IsNotEditing"));
        title.Bind(ToolTip.TipProperty, new Binding("Title"));

        var editor = new TextBox
        {
            FontSize = 11.5,
            MinHeight = 0,
            Padding = new Thickness(5, 2, 5, 2),
            BorderThickness = new Thickness(1.5),
            VerticalContentAlignment = VerticalAlignment.Center,
            Watermark = "見出しを入力",
        };
        Grid.SetColumn(editor, 1);
        // The editor binds EditText rather than Title, so typing changes a separate property and
        // the title shown elsewhere stays as it was.
        editor.Bind(TextBox.TextProperty, new Binding("EditText"));
        editor.Bind(Visual.IsVisibleProperty, new Binding("IsEditing"));
        editor.Bind(BorderBrushProperty, new DynamicResourceExtension("AccentBrush"));
        editor.KeyDown += BookmarkEditor_KeyDown;
        editor.LostFocus += BookmarkEditor_LostFocus;
        editor.Loaded += InlineEditor_Loaded;

        var pageNumber = new TextBlock
        {
            FontSize = 11,
            Margin = new Thickness(10, 0, 2, 0),
            VerticalAlignment = VerticalAlignment.Center,
        };
        Grid.SetColumn(pageNumber, 2);
        pageNumber.Bind(TextBlock.TextProperty, new Binding("PageNumber"));
        pageNumber.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("MutedTextBrush"));
        ToolTip.SetTip(pageNumber, "しおりの付いたページ");

        // With Auto,*,Auto the page number keeps its natural width and the title gets whatever is
        // left, trimming with an ellipsis when too long.
        var header = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto") };
        header.Children.Add(readingBar);
        header.Children.Add(indent);
        header.Children.Add(title);
        header.Children.Add(editor);
        header.Children.Add(pageNumber);

        var actions = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 4,
            Margin = new Thickness(0, 5, 0, 1),
        };
        actions.Bind(Visual.IsVisibleProperty, new Binding("ShowActions"));
        actions.Children.Add(CreateBookmarkActionButton(
            "OutdentBookmarkCommand", "CanOutdent",
            "1つ上の階層へ（下の階層のしおりも一緒に上がります）", "outdent", "階層↑"));
        actions.Children.Add(CreateBookmarkActionButton(
            "IndentBookmarkCommand", "CanIndent",
            "1つ下の階層へ（直前の行の1つ下まで・3階層まで）", "indent", "階層↓"));
        actions.Children.Add(CreateBookmarkActionButton(
            "DeleteBookmarkCommand", null,
            "このしおりを外します（下の階層のしおりは1つ上がります。「元に戻す」で戻せます）", "trash", "削除"));

        var content = new StackPanel();
        content.Children.Add(header);
        content.Children.Add(actions);
        row.Child = content;
        return row;
    }

    private static Button CreateBookmarkActionButton(string commandName, string? enabledPath, string tip, string iconKind, string label)
    {
        var button = new Button();
        button.Classes.Add("flat");
        button.Classes.Add("bookmarkAction");
        // When no path is given, as for the delete button, IsEnabled stays unbound and only the
        // command itself can disable the button.
        if (enabledPath is not null)
            button.Bind(InputElement.IsEnabledProperty, new Binding(enabledPath));
        // The command lives on the page view model, which is reached through the enclosing
        // PdfEditView. The row itself is passed as the parameter by the empty binding below.
        button.Bind(Button.CommandProperty, new Binding("DataContext." + commandName)
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(PdfEditView) },
        });
        // An empty binding yields the button's own DataContext, which is the bookmark item
        // inherited from the row.
        button.Bind(Button.CommandParameterProperty, new Binding());
        ToolTip.SetTip(button, tip);

        var icon = new PdfEditIcon { Kind = iconKind, Width = 11, Height = 11 };
        icon.Bind(PdfEditIcon.IconBrushProperty, new DynamicResourceExtension("MutedTextBrush"));

        var content = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 3 };
        content.Children.Add(icon);
        content.Children.Add(new TextBlock
        {
            Text = label,
            FontSize = 10.5,
            VerticalAlignment = VerticalAlignment.Center,
        });
        button.Content = content;
        return button;
    }

    /// <summary>編集欄を表示にしたタイミングでカーソルを当て、全体を選択する。</summary>
    private void InlineEditor_Loaded(object? sender, RoutedEventArgs e)
    {
        if (sender is TextBox textBox)
            Dispatcher.UIThread.Post(() => { textBox.Focus(); textBox.SelectAll(); });
    }
}
