/*
 * Builds the document list's items panel and per-row template in code instead of XAML. Each row
 * created by the template binds to its item's merge flag, display name, edit text and editing
 * flags, and wires this view's double-tap, key, focus-loss and load handlers. The close button
 * reaches a command on the element named Root and passes the row's item as its parameter.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Path = Avalonia.Controls.Shapes.Path;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using EvidenceStamper.App.Converters;

namespace EvidenceStamper.App.Views;

public partial class PdfEditView : UserControl
{
    private static readonly StringEqualsConverter stringEqualsConverter = new();

    private readonly record struct PreviewZoomAnchor(Guid? DocumentId, int RowIndex, Point Point, double FractionY, double FractionX);

    /// <summary>
    /// Items are stacked vertically with a 2-pixel gap between rows.
    /// </summary>
    private static ITemplate<Panel?> CreateDocumentListItemsPanel() =>
        new FuncTemplate<Panel?>(() => new StackPanel { Spacing = 2 });

    /// <summary>
    /// Both template arguments are ignored, so each row is a fresh control tree that takes its
    /// values only from bindings to the inherited DataContext.
    /// </summary>
    private FuncDataTemplate<object> CreateDocumentRowTemplate() =>
        new FuncDataTemplate<object>((_, _) => BuildDocumentRow());

    // 文書一覧の1行：結合対象のチェック・名前（表示／編集）・閉じるボタン。
    private Control BuildDocumentRow()
    {
        var row = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"),
            Background = Brushes.Transparent
        };
        // The transparent background set above makes empty parts of the grid hit-testable, so a
        // double-tap anywhere in the row raises this event.
        row.DoubleTapped += DocumentRow_DoubleTapped;

        var mergeCheck = new CheckBox
        {
            Margin = new Thickness(0, 0, 6, 0),
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(mergeCheck, 0);
        mergeCheck.Bind(ToggleButton.IsCheckedProperty, new Binding("IsSelectedForMerge"));
        ToolTip.SetTip(mergeCheck, "「結合」「証拠番号付けタブへ送る」の対象にする");
        row.Children.Add(mergeCheck);

        var nameText = new TextBlock
        {
            FontSize = 11.5,
            TextTrimming = TextTrimming.CharacterEllipsis,
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(nameText, 1);
        nameText.Classes.Add("docName");
        nameText.Bind(TextBlock.TextProperty, new Binding("DisplayName"));
        // The label and the editor share column 1, and the IsNotEditing and IsEditing bindings
        // decide which of the two is shown.
        nameText.Bind(Visual.IsVisibleProperty, new Binding("IsNotEditing"));
        nameText.Bind(ToolTip.TipProperty, new Binding("DisplayName"));
        row.Children.Add(nameText);

        var nameEditor = new TextBox
        {
            FontSize = 11.5,
            MinHeight = 0,
            Padding = new Thickness(5, 2, 5, 2),
            BorderThickness = new Thickness(1.5),
            VerticalContentAlignment = VerticalAlignment.Center,
            Watermark = "文書の名前"
        };
        Grid.SetColumn(nameEditor, 1);
        nameEditor.Bind(TextBox.TextProperty, new Binding("EditText"));
        nameEditor.Bind(Visual.IsVisibleProperty, new Binding("IsEditing"));
        // Binding to the resource observable lets the border follow later changes to the
        // AccentBrush resource.
        nameEditor.Bind(TemplatedControl.BorderBrushProperty, nameEditor.GetResourceObservable("AccentBrush"));
        ToolTip.SetTip(nameEditor, "保存・一括保存・証拠番号付けタブへ送るときのファイル名になります（「.pdf」は保存のときに付きます）");
        nameEditor.KeyDown += DocumentNameEditor_KeyDown;
        nameEditor.LostFocus += DocumentNameEditor_LostFocus;
        nameEditor.Loaded += InlineEditor_Loaded;
        row.Children.Add(nameEditor);

        var closeButton = new Button
        {
            Margin = new Thickness(4, 0, 0, 0),
            Content = new Path
            {
                Data = Geometry.Parse("M0,0 L8,8 M8,0 L0,8"),
                StrokeThickness = 1.8,
                StrokeLineCap = PenLineCap.Round,
                Width = 8,
                Height = 8
            }
        };
        Grid.SetColumn(closeButton, 2);
        closeButton.Classes.Add("tabClose");
        // The row is built in code, so "#Root" is resolved through the view's name scope given
        // here.
        closeButton.Bind(Button.CommandProperty, new Binding("#Root.DataContext.CloseDocumentCommand")
        {
            NameScope = new WeakReference<INameScope?>(Avalonia.Controls.NameScope.GetNameScope(this))
        });
        // A binding with no path yields the DataContext itself, so the command receives this row's
        // document item.
        closeButton.Bind(Button.CommandParameterProperty, new Binding());
        ToolTip.SetTip(closeButton, "この文書を一覧から外します（「元に戻す」で戻せます）");
        row.Children.Add(closeButton);

        return row;
    }
}
