/*
 * Builds the whole MainView visual tree in code: InitializeComponent creates a NameScope, adds the
 * card styles loaded from MainView.axaml, and fills a two-row grid with a header bar and a
 * five-column work area. Each Build method creates one region, places it by grid cell or dock
 * edge, and connects its controls to the view model through string-path bindings and to theme
 * brushes through resource bindings. Controls that other code reaches later go through Register,
 * which names them in the shared scope. The scope is attached to the view and completed only after
 * every region is built, and the private lookup properties then find controls by those names.
 * Drag-and-drop, pointer and click events are routed to handler methods of the same class.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Markup.Xaml;
using Avalonia.Styling;
using EvidenceStamper.App.Converters;
using EvidenceStamper.App.ViewModels;
using Path = Avalonia.Controls.Shapes.Path;

namespace EvidenceStamper.App.Views;

public partial class MainView : UserControl
{
    /// <summary>
    /// The order of steps matters here. The loaded styles are added before any child exists, so the
    /// EvidenceCard resource and the preview thumbnail classes are in place when the regions are
    /// built. Every Register call made by the Build methods writes into nameScope. Because of that,
    /// the scope is attached to the view and marked complete only after both regions have been
    /// added.
    /// </summary>
    private void InitializeComponent()
    {
        var nameScope = new NameScope();

        Styles.Add(_evidenceCardStyles);
        Name = "Root";
        nameScope.Register("Root", this);
        DragDrop.SetAllowDrop(this, true);
        AddHandler(DragDrop.DragOverEvent, OnRootDragOver);
        AddHandler(DragDrop.DropEvent, OnRootDrop);

        var rootGrid = new Grid
        {
            Margin = new Thickness(OperationPanelSafetyMargin),
            RowDefinitions = new RowDefinitions("Auto,*")
        };
        BindResource(rootGrid, Panel.BackgroundProperty, "PageBgBrush");
        rootGrid.Children.Add(BuildHeaderBar(nameScope));
        rootGrid.Children.Add(BuildWorkArea(nameScope));
        Content = rootGrid;

        NameScope.SetNameScope(this, nameScope);
        nameScope.Complete();
    }

    /// <summary>
    /// This binds the property to an observable of the resource key instead of copying the current
    /// value. The key is resolved from the target's position in the tree, and the property follows
    /// later changes of that resource, such as a theme switch. The target needs no parent at the
    /// time this runs.
    /// </summary>
    private static void BindResource(StyledElement target, AvaloniaProperty property, string key)
        => target.Bind(property, target.GetResourceObservable(key));

    /// <summary>
    /// This sets Name and registers the element in the given scope, so the lookup properties can
    /// find it with nameof. Names must stay unique within the scope. The element is returned so
    /// construction, naming and assignment fit in one expression.
    /// </summary>
    private static T Register<T>(INameScope nameScope, string name, T element) where T : StyledElement
    {
        element.Name = name;
        nameScope.Register(name, element);
        return element;
    }

    // Controls registered above, looked up by the names they were registered under.
    private Grid PreviewHeader => this.Get<Grid>(nameof(PreviewHeader));
    /// <summary>
    /// Each of these properties runs a name lookup on every access, not a cached field read. They
    /// resolve only once InitializeComponent has attached the completed scope to the view.
    /// </summary>
    private TextBlock PreviewHeading => this.Get<TextBlock>(nameof(PreviewHeading));
    private Border PreviewFileNameBox => this.Get<Border>(nameof(PreviewFileNameBox));
    private StackPanel PreviewZoomPanel => this.Get<StackPanel>(nameof(PreviewZoomPanel));
    private Grid OperationPanel => this.Get<Grid>(nameof(OperationPanel));
    private StackPanel PaperColumn => this.Get<StackPanel>(nameof(PaperColumn));
    private Border OperationPanelDivider => this.Get<Border>(nameof(OperationPanelDivider));
    private Grid StampColumn => this.Get<Grid>(nameof(StampColumn));
    private StackPanel StampCheckRow => this.Get<StackPanel>(nameof(StampCheckRow));
    private TextBlock StampScaleHeading => this.Get<TextBlock>(nameof(StampScaleHeading));
    private Slider StampScaleSlider => this.Get<Slider>(nameof(StampScaleSlider));
    private TextBlock StampScaleValue => this.Get<TextBlock>(nameof(StampScaleValue));
    private StackPanel StampNudgeColumn => this.Get<StackPanel>(nameof(StampNudgeColumn));

    /// <summary>
    /// MainView.axaml：証拠カードの雛形（EvidenceCard）とプレビューのサムネイル用スタイル。
    /// ビューごとに読み込み、InitializeComponent で Styles に加える。
    /// </summary>
    private readonly Styles _evidenceCardStyles =
        (Styles)AvaloniaXamlLoader.Load(new Uri("avares://EvidenceStamper.App/src/Views/MainView.axaml"));

    /// <summary>一覧の 1 件分の証拠カードを、MainView.axaml の EvidenceCard から組み立てます。</summary>
    private Control BuildEvidenceItemTemplate()
        => ((IDataTemplate)_evidenceCardStyles.Resources["EvidenceCard"]!).Build(null)!;

    /// <summary>プレビューの 1 ページ分：白い枠（preview-thumb-frame）の中にページの画像を置きます。</summary>
    private static Border BuildPreviewPageTemplate()
    {
        // The "preview-thumb-image" and "preview-thumb-frame" classes tie these controls to the
        // styles loaded from MainView.axaml.
        var image = new Image();
        image.Classes.Add("preview-thumb-image");
        // The item is the page's Bitmap itself.
        image.Bind(Image.SourceProperty, new Binding("."));
        // The 8-pixel bottom margin separates consecutive pages in the vertical stack.
        var frame = new Border { Margin = new Thickness(0, 0, 0, 8), Child = image };
        frame.Classes.Add("preview-thumb-frame");
        return frame;
    }

    /// <summary>
    /// The header bar has three columns. Column 0 is a fixed 200 pixels and gets no child. Column 1
    /// stretches and holds the selection buttons. Column 2 fits the action buttons, so they stay
    /// right-aligned whatever the window width.
    /// </summary>
    private Grid BuildHeaderBar(INameScope nameScope)
    {
        var header = new Grid
        {
            Margin = new Thickness(0, 0, 0, 10),
            ColumnDefinitions = new ColumnDefinitions("200,*,Auto")
        };
        // This header occupies row 0 of the root grid, which is sized to its content.
        Grid.SetRow(header, 0);

        var selectionPanel = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(selectionPanel, 1);

        var toggleSelectAllButton = new Button
        {
            Content = "全選択／解除",
            FontSize = 11,
            Padding = new Thickness(8, 4),
            Margin = new Thickness(0, 0, 6, 0)
        };
        toggleSelectAllButton.Classes.Add("flat");
        // The command is found by name on the view's DataContext. The button's enabled state
        // therefore follows that command's CanExecute, and this code sets no IsEnabled.
        toggleSelectAllButton.Bind(Button.CommandProperty, new Binding("ToggleSelectAllCommand"));
        ToolTip.SetTip(toggleSelectAllButton, "すべてのカードの「選択」をまとめてオン／オフします");
        selectionPanel.Children.Add(toggleSelectAllButton);

        var mergeSelectedButton = new Button
        {
            Content = "選択したファイルを結合",
            FontSize = 11,
            Padding = new Thickness(8, 4),
            Margin = new Thickness(0, 0, 6, 0)
        };
        mergeSelectedButton.Classes.Add("flat");
        // This merge command works on the cards whose "選択" box is checked, not on the list's
        // highlighted item.
        mergeSelectedButton.Bind(Button.CommandProperty, new Binding("MergeSelectedCommand"));
        ToolTip.SetTip(mergeSelectedButton, "「選択」にチェックしたファイルを、枝番を付けた1つの証拠に結合します");
        selectionPanel.Children.Add(mergeSelectedButton);

        var removeSelectedButton = new Button
        {
            Content = "選択したものを削除",
            FontSize = 11,
            Padding = new Thickness(8, 4)
        };
        removeSelectedButton.Classes.Add("flat");
        // The tooltip notes that removing items from the list does not delete files that have
        // already been written out.
        removeSelectedButton.Bind(Button.CommandProperty, new Binding("RemoveSelectedCommand"));
        ToolTip.SetTip(removeSelectedButton, "「選択」にチェックしたファイルを、まとめて一覧から取り除きます（出力済みのファイルは消えません）");
        selectionPanel.Children.Add(removeSelectedButton);

        header.Children.Add(selectionPanel);

        var actionPanel = new StackPanel { Orientation = Orientation.Horizontal };
        Grid.SetColumn(actionPanel, 2);

        // The export button is registered under "ExportButton" so other code can find it by name.
        // It is the only button in the header that uses a Click handler and also has its own
        // IsEnabled binding.
        var exportButton = Register(nameScope, "ExportButton", new Button
        {
            Content = "出力する",
            FontSize = 14,
            Padding = new Thickness(16, 8),
            Margin = new Thickness(0, 0, 8, 0)
        });
        exportButton.Classes.Add("accent");
        exportButton.Click += OnExportClick;
        // The leading "!" negates IsBusy in the binding path. While the view model reports that it
        // is busy, the button is disabled, so a second export cannot start on top of a running
        // one.
        exportButton.Bind(InputElement.IsEnabledProperty, new Binding("!IsBusy"));
        actionPanel.Children.Add(exportButton);

        var statementButton = new Button
        {
            Content = "証拠説明書を作成",
            FontSize = 13,
            Padding = new Thickness(OperationPanelSafetyMargin, 8, OperationPanelSafetyMargin, 8),
            Margin = new Thickness(0, 0, 8, 0)
        };
        statementButton.Classes.Add("flat");
        // This button uses a Click handler on the view rather than a bound command.
        statementButton.Click += OnCreateEvidenceStatementClick;
        ToolTip.SetTip(statementButton, "作成済みの証拠から証拠説明書（Excel／PDF）を作ります。号証・標目を自動で流し込みます。");
        actionPanel.Children.Add(statementButton);

        var sendToPdfEditButton = new Button
        {
            Content = "PDF編集へ送る",
            FontSize = 13,
            Padding = new Thickness(OperationPanelSafetyMargin, 8, OperationPanelSafetyMargin, 8)
        };
        sendToPdfEditButton.Classes.Add("flat");
        // Like the merge and remove buttons, this command acts on the checked cards. The tooltip
        // says that stamps, rotation and paper settings are not passed on.
        sendToPdfEditButton.Bind(Button.CommandProperty, new Binding("SendToPdfEditCommand"));
        ToolTip.SetTip(sendToPdfEditButton, "「選択」にチェックした証拠を、PDF編集タブへ新しい文書として渡します（番号スタンプ・回転・用紙は付けずに、中身だけを渡します）");
        actionPanel.Children.Add(sendToPdfEditButton);

        header.Children.Add(actionPanel);
        return header;
    }

    /// <summary>
    /// The work area has five columns: the 230-pixel numbering card, a 6-pixel splitter, the
    /// 300-pixel evidence list, a second 6-pixel splitter, and the star-sized preview. The MinWidth
    /// values (180, 220 and 240) limit how far a splitter drag can shrink each content column.
    /// </summary>
    private Grid BuildWorkArea(INameScope nameScope)
    {
        var workArea = new Grid();
        Grid.SetRow(workArea, 1);
        workArea.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(230), MinWidth = 180 });
        workArea.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(6) });
        workArea.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(300), MinWidth = 220 });
        workArea.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(6) });
        workArea.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star), MinWidth = 240 });

        workArea.Children.Add(BuildNumberingCard());
        // The splitter column indexes, 1 and 3, must match the two 6-pixel columns defined above.
        // A splitter placed in a content column would cover that content instead of sitting in a
        // gap.
        workArea.Children.Add(CreateColumnSplitter(1));
        workArea.Children.Add(BuildEvidenceColumn());
        workArea.Children.Add(CreateColumnSplitter(3));
        workArea.Children.Add(BuildPreviewCard(nameScope));
        return workArea;
    }

    /// <summary>
    /// The splitter has a transparent background, so only the resize cursor shows where it is,
    /// while its full 6-pixel width still takes pointer input. With ResizeDirection set to Columns,
    /// dragging it resizes the columns on either side.
    /// </summary>
    private static GridSplitter CreateColumnSplitter(int column)
    {
        var splitter = new GridSplitter
        {
            Width = 6,
            ResizeDirection = GridResizeDirection.Columns,
            Background = Brushes.Transparent,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            VerticalAlignment = VerticalAlignment.Stretch,
            Cursor = new Cursor(StandardCursorType.SizeWestEast)
        };
        Grid.SetColumn(splitter, column);
        return splitter;
    }

    /// <summary>
    /// The numbering card has two rows. Row 0 is star-sized and holds the scrolling settings. Row 1
    /// is Auto and holds the compact drop zone, which therefore stays pinned at the bottom however
    /// long the settings list gets.
    /// </summary>
    private Border BuildNumberingCard()
    {
        var card = new Border { Padding = new Thickness(14) };
        Grid.SetColumn(card, 0);
        card.Classes.Add("card");

        var cardGrid = new Grid { RowDefinitions = new RowDefinitions("*,Auto") };
        card.Child = cardGrid;

        // The horizontal scroll bar is disabled so the wrapping text inside is measured against
        // the card's width and wraps, instead of growing sideways.
        var scrollViewer = new ScrollViewer
        {
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            AllowAutoHide = false
        };
        Grid.SetRow(scrollViewer, 0);
        cardGrid.Children.Add(scrollViewer);

        // Because AllowAutoHide is false, the vertical scroll bar stays visible when shown. The
        // 6-pixel right margin keeps the settings from running up against it.
        var settings = new StackPanel { Margin = new Thickness(0, 0, 6, 0) };
        scrollViewer.Content = settings;

        var heading = new TextBlock
        {
            Text = "付番設定",
            FontWeight = FontWeight.Bold,
            Margin = new Thickness(0, 0, 0, 10)
        };
        BindResource(heading, TextBlock.ForegroundProperty, "AccentBrush");
        settings.Children.Add(heading);

        var numberingEnabledBox = new CheckBox
        {
            Content = "番号付けを行う",
            Margin = new Thickness(0, 0, 0, 10)
        };
        // Every "Numbering." path goes through a nested object on the main view model, so the
        // whole numbering section depends on that property being set.
        numberingEnabledBox.Bind(ToggleButton.IsCheckedProperty, new Binding("Numbering.NumberingEnabled"));
        settings.Children.Add(numberingEnabledBox);

        settings.Children.Add(new TextBlock
        {
            Text = "符号",
            FontWeight = FontWeight.SemiBold,
            Margin = new Thickness(0, 4, 0, 2)
        });

        var symbolBox = new ComboBox
        {
            HorizontalAlignment = HorizontalAlignment.Stretch,
            Margin = new Thickness(0, 0, 0, 4)
        };
        // The combo box lists AvailableSymbols, and its selection is bound to SelectedSymbol.
        symbolBox.Bind(ItemsControl.ItemsSourceProperty, new Binding("Numbering.AvailableSymbols"));
        symbolBox.Bind(SelectingItemsControl.SelectedItemProperty, new Binding("Numbering.SelectedSymbol"));
        settings.Children.Add(symbolBox);

        var customSymbolBox = new TextBox { Margin = new Thickness(0, 0, 0, 10) };
        customSymbolBox.Bind(TextBox.TextProperty, new Binding("Numbering.CustomSymbolValue"));
        // The free-text symbol box appears only while the view model reports
        // IsCustomSymbolSelected, which is presumably driven by the combo box choice above.
        customSymbolBox.Bind(Visual.IsVisibleProperty, new Binding("Numbering.IsCustomSymbolSelected"));
        settings.Children.Add(customSymbolBox);

        settings.Children.Add(new TextBlock
        {
            Text = "開始番号",
            FontWeight = FontWeight.SemiBold,
            Margin = new Thickness(0, 0, 0, 2)
        });

        var startNumberGrid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto"),
            Margin = new Thickness(0, 0, 0, 10)
        };

        var startNumberBox = new TextBox
        {
            VerticalAlignment = VerticalAlignment.Center,
            VerticalContentAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(startNumberBox, 0);
        // The start number is edited as text. Any conversion between that text and the StartNumber
        // property goes through the binding system. The ▲ and ▼ buttons beside it change the
        // number through commands instead.
        startNumberBox.Bind(TextBox.TextProperty, new Binding("Numbering.StartNumber"));
        startNumberGrid.Children.Add(startNumberBox);

        var stepperPanel = new StackPanel
        {
            Margin = new Thickness(4, 0, 0, 0),
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(stepperPanel, 1);

        var incrementButton = new Button
        {
            Content = "▲",
            FontSize = 9,
            Padding = new Thickness(7, 0)
        };
        incrementButton.Classes.Add("flat");
        incrementButton.Bind(Button.CommandProperty, new Binding("Numbering.IncrementStartNumberCommand"));
        stepperPanel.Children.Add(incrementButton);

        var decrementButton = new Button
        {
            Content = "▼",
            FontSize = 9,
            Padding = new Thickness(7, 0),
            Margin = new Thickness(0, 2, 0, 0)
        };
        decrementButton.Classes.Add("flat");
        decrementButton.Bind(Button.CommandProperty, new Binding("Numbering.DecrementStartNumberCommand"));
        stepperPanel.Children.Add(decrementButton);

        startNumberGrid.Children.Add(stepperPanel);
        settings.Children.Add(startNumberGrid);

        var simpleFormatBox = new CheckBox
        {
            Margin = new Thickness(0, 0, 0, 10),
            VerticalContentAlignment = VerticalAlignment.Top,
            Content = new TextBlock
            {
                Text = "簡易表記（数字のみを表示）",
                TextWrapping = TextWrapping.Wrap
            }
        };
        // The CheckBox's content is a wrapping TextBlock rather than a plain string, so the long
        // label wraps inside the 230-pixel column. VerticalContentAlignment Top keeps the box
        // level with the first line of text.
        simpleFormatBox.Bind(ToggleButton.IsCheckedProperty, new Binding("Numbering.UseSimpleStampFormat"));
        settings.Children.Add(simpleFormatBox);

        var subSymbolEnabledBox = new CheckBox
        {
            Content = "符号にアルファベットを追加",
            Margin = new Thickness(0, 4, 0, 2)
        };
        subSymbolEnabledBox.Bind(ToggleButton.IsCheckedProperty, new Binding("Numbering.SubSymbolEnabled"));
        settings.Children.Add(subSymbolEnabledBox);

        var subSymbolBox = new TextBox { Margin = new Thickness(0, 0, 0, 10) };
        subSymbolBox.Bind(TextBox.TextProperty, new Binding("Numbering.SubSymbolValue"));
        // The sub-symbol text box stays visible when its checkbox is off. It is only disabled, so
        // its value remains on screen.
        subSymbolBox.Bind(InputElement.IsEnabledProperty, new Binding("Numbering.SubSymbolEnabled"));
        settings.Children.Add(subSymbolBox);

        settings.Children.Add(new TextBlock
        {
            Text = "スタンプの色",
            FontWeight = FontWeight.SemiBold,
            Margin = new Thickness(0, 0, 0, 2)
        });

        var stampColorBox = new ComboBox
        {
            HorizontalAlignment = HorizontalAlignment.Stretch,
            Margin = new Thickness(0, 0, 0, 10)
        };
        stampColorBox.Bind(ItemsControl.ItemsSourceProperty, new Binding("Numbering.StampColorOptions"));
        // The colour combo box and the stamp sample below both draw on the numbering object. The
        // sample's colour comes from StampBrush rather than from this control.
        stampColorBox.Bind(SelectingItemsControl.SelectedItemProperty, new Binding("Numbering.SelectedStampColorOption"));
        settings.Children.Add(stampColorBox);

        var sampleHeading = new TextBlock
        {
            Text = "スタンプ見本",
            FontWeight = FontWeight.SemiBold,
            Margin = new Thickness(0, 0, 0, 2)
        };
        // The sample's heading and frame are both hidden while numbering is turned off.
        sampleHeading.Bind(Visual.IsVisibleProperty, new Binding("Numbering.NumberingEnabled"));
        settings.Children.Add(sampleHeading);

        var sampleBorder = new Border
        {
            BorderThickness = new Thickness(1.5),
            CornerRadius = new CornerRadius(4),
            Padding = new Thickness(8, 5),
            Margin = new Thickness(0, 0, 0, 10),
            HorizontalAlignment = HorizontalAlignment.Left
        };
        sampleBorder.Bind(Visual.IsVisibleProperty, new Binding("Numbering.NumberingEnabled"));
        // The frame and the label bind to the same StampBrush, so the sample's border and text
        // change colour together whenever the stamp colour changes.
        sampleBorder.Bind(Border.BorderBrushProperty, new Binding("Numbering.StampBrush"));

        var sampleLabel = new TextBlock
        {
            FontWeight = FontWeight.Bold,
            FontSize = 13,
            TextWrapping = TextWrapping.Wrap
        };
        sampleLabel.Bind(TextBlock.TextProperty, new Binding("Numbering.SampleStampLabel"));
        sampleLabel.Bind(TextBlock.ForegroundProperty, new Binding("Numbering.StampBrush"));
        sampleBorder.Child = sampleLabel;
        settings.Children.Add(sampleBorder);

        settings.Children.Add(new Separator { Margin = new Thickness(0, 6, 0, 10) });

        var statusText = new TextBlock
        {
            TextWrapping = TextWrapping.Wrap,
            FontSize = OperationPanelSafetyMargin
        };
        // This shows the view model's StatusMessage as muted text at the bottom of the scrolling
        // settings.
        statusText.Bind(TextBlock.TextProperty, new Binding("StatusMessage"));
        BindResource(statusText, TextBlock.ForegroundProperty, "MutedTextBrush");
        settings.Children.Add(statusText);

        // This compact drop zone has a fixed height of 118 pixels and sits in the pinned row 1. It
        // is shown only while HasItems is true. When the list is empty, the large drop zone in the
        // evidence column is shown instead.
        var dropZone = new Border
        {
            Padding = new Thickness(8),
            Margin = new Thickness(0, 10, 0, 0),
            Height = 118
        };
        Grid.SetRow(dropZone, 1);
        dropZone.Classes.Add("dropZone");
        dropZone.Bind(Visual.IsVisibleProperty, new Binding("HasItems"));

        var dropZoneContent = new StackPanel
        {
            VerticalAlignment = VerticalAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Center
        };
        dropZone.Child = dropZoneContent;

        var folderIcon = new Path
        {
            Width = 24,
            Height = 24,
            Margin = new Thickness(0, 0, 0, 6)
        };
        folderIcon.Classes.Add("folderIcon");
        dropZoneContent.Children.Add(folderIcon);

        var dropHint = new TextBlock
        {
            Text = "ここにファイルをドラッグ&ドロップ",
            HorizontalAlignment = HorizontalAlignment.Center,
            TextWrapping = TextWrapping.Wrap,
            TextAlignment = TextAlignment.Center,
            FontSize = 11,
            Margin = new Thickness(0, 0, 0, 8),
            FontWeight = FontWeight.SemiBold
        };
        BindResource(dropHint, TextBlock.ForegroundProperty, "AccentBrush");
        dropZoneContent.Children.Add(dropHint);

        var addFilesButton = new Button
        {
            Content = "ファイル追加",
            FontSize = OperationPanelSafetyMargin,
            HorizontalAlignment = HorizontalAlignment.Center
        };
        addFilesButton.Classes.Add("flat");
        // This uses the same Click handler as the large "ファイルを選ぶ" button in the evidence column,
        // so both open the same file picker.
        addFilesButton.Click += OnPickFilesClick;
        dropZoneContent.Children.Add(addFilesButton);

        cardGrid.Children.Add(dropZone);
        return card;
    }

    /// <summary>
    /// The evidence column has three rows: the branch bar, the branch guide, and a star-sized row
    /// 2. Row 2 holds both the empty-state drop zone and the list. Their HasItems bindings are
    /// opposite, so only one of them is visible at a time.
    /// </summary>
    private Grid BuildEvidenceColumn()
    {
        var column = new Grid { RowDefinitions = new RowDefinitions("Auto,Auto,*") };
        Grid.SetColumn(column, 2);

        var branchBar = new Grid
        {
            Margin = new Thickness(0, 0, 0, 8),
            ColumnDefinitions = new ColumnDefinitions("*,Auto")
        };
        Grid.SetRow(branchBar, 0);

        var finishBranchButton = new Button
        {
            Content = "✅ 枝番グループ化を確定",
            FontSize = OperationPanelSafetyMargin,
            Padding = new Thickness(OperationPanelSafetyMargin, 10, OperationPanelSafetyMargin, 10)
        };
        Grid.SetColumn(finishBranchButton, 1);
        finishBranchButton.Classes.Add("accent");
        finishBranchButton.Bind(Button.CommandProperty, new Binding("FinishBranchSessionCommand"));
        // The confirm button and the guide below are both shown only while IsBranchSessionActive
        // is true. Outside a branch session, both Auto rows collapse to zero height.
        finishBranchButton.Bind(Visual.IsVisibleProperty, new Binding("IsBranchSessionActive"));
        branchBar.Children.Add(finishBranchButton);
        column.Children.Add(branchBar);

        var branchGuide = new Border
        {
            Margin = new Thickness(0, 0, 0, 8),
            Padding = new Thickness(10, 8),
            CornerRadius = new CornerRadius(6),
            BorderThickness = new Thickness(1)
        };
        Grid.SetRow(branchGuide, 1);
        // The guide takes its fill and its border from theme resources, so it follows theme
        // changes like the rest of the view.
        BindResource(branchGuide, Border.BackgroundProperty, "AccentSoftBrush");
        BindResource(branchGuide, Border.BorderBrushProperty, "AccentBrush");
        branchGuide.Bind(Visual.IsVisibleProperty, new Binding("IsBranchSessionActive"));

        var branchGuideGrid = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*") };
        branchGuide.Child = branchGuideGrid;

        var linkIcon = new TextBlock
        {
            Text = "🔗",
            FontSize = 16,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 8, 0)
        };
        Grid.SetColumn(linkIcon, 0);
        branchGuideGrid.Children.Add(linkIcon);

        var branchGuideText = new TextBlock
        {
            TextWrapping = TextWrapping.Wrap,
            FontSize = 11.5,
            VerticalAlignment = VerticalAlignment.Center,
            FontWeight = FontWeight.SemiBold,
            Text = "枝番グループ化中：まとめたいカードの「枝番」に、まとめたい順でチェックを入れてください。その順に結合され、枝番（-1／-2／-3…）が振られます。終わったら上の「枝番グループ化を確定」を押します。"
        };
        Grid.SetColumn(branchGuideText, 1);
        BindResource(branchGuideText, TextBlock.ForegroundProperty, "AccentBrush");
        branchGuideGrid.Children.Add(branchGuideText);
        column.Children.Add(branchGuide);

        var emptyDropZone = new Border();
        Grid.SetRow(emptyDropZone, 2);
        emptyDropZone.Classes.Add("dropZone");
        // The empty-state drop zone is shown only while the list has no items. It then covers the
        // same cell that the list would otherwise fill.
        emptyDropZone.Bind(Visual.IsVisibleProperty, new Binding("!HasItems"));

        var emptyContent = new StackPanel
        {
            VerticalAlignment = VerticalAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Center
        };
        emptyDropZone.Child = emptyContent;

        var largeFolderIcon = new Path
        {
            Width = 44,
            Height = 44,
            Margin = new Thickness(0, 0, 0, OperationPanelSafetyMargin)
        };
        largeFolderIcon.Classes.Add("folderIcon");
        emptyContent.Children.Add(largeFolderIcon);

        var emptyHeading = new TextBlock
        {
            Text = "ここにファイルをドラッグ&ドロップ",
            FontSize = 15,
            FontWeight = FontWeight.SemiBold,
            HorizontalAlignment = HorizontalAlignment.Center,
            Margin = new Thickness(0, 0, 0, 4)
        };
        BindResource(emptyHeading, TextBlock.ForegroundProperty, "AccentBrush");
        emptyContent.Children.Add(emptyHeading);

        var supportedFormats = new TextBlock
        {
            FontSize = OperationPanelSafetyMargin,
            TextAlignment = TextAlignment.Center,
            TextWrapping = TextWrapping.Wrap,
            HorizontalAlignment = HorizontalAlignment.Center,
            Margin = new Thickness(0, 0, 0, 14)
        };
        BindResource(supportedFormats, TextBlock.ForegroundProperty, "MutedTextBrush");
        // A string added to Inlines becomes a run of text, and the LineBreak splits the two
        // sentences onto separate lines within one centred TextBlock.
        supportedFormats.Inlines!.Add("PDF・Word・Excel・PowerPoint・画像・テキストに対応");
        supportedFormats.Inlines.Add(new LineBreak());
        supportedFormats.Inlines.Add("（PDF以外は自動でPDFに変換します）");
        emptyContent.Children.Add(supportedFormats);

        var pickFilesButton = new Button
        {
            Content = "ファイルを選ぶ",
            HorizontalAlignment = HorizontalAlignment.Center,
            FontSize = 13,
            Padding = new Thickness(16, 8)
        };
        pickFilesButton.Classes.Add("accent");
        pickFilesButton.Click += OnPickFilesClick;
        emptyContent.Children.Add(pickFilesButton);
        column.Children.Add(emptyDropZone);

        // FuncDataTemplate<EvidenceItemViewModel> applies only to items of that type. It builds a
        // new card from the EvidenceCard template for each item it realises. The card's
        // DataContext comes from the list item, not from the null passed to Build.
        var evidenceList = new ListBox
        {
            Background = Brushes.Transparent,
            BorderThickness = new Thickness(0),
            ItemTemplate = new FuncDataTemplate<EvidenceItemViewModel>((_, _) => BuildEvidenceItemTemplate())
        };
        Grid.SetRow(evidenceList, 2);
        evidenceList.Bind(ItemsControl.ItemsSourceProperty, new Binding("Items"));
        // ListBox's SelectedItem binds both ways by default. Selecting a card therefore writes the
        // view model's SelectedItem, which the preview header, preview hint and stamp controls
        // read through "SelectedItem" paths.
        evidenceList.Bind(SelectingItemsControl.SelectedItemProperty, new Binding("SelectedItem"));
        evidenceList.Bind(Visual.IsVisibleProperty, new Binding("HasItems"));
        // Turning off horizontal scrolling makes each card take the column's width, so its content
        // wraps instead of widening the list.
        ScrollViewer.SetHorizontalScrollBarVisibility(evidenceList, ScrollBarVisibility.Disabled);
        // The pointer events are plain CLR events on the control. The drag events are attached
        // routed events with no CLR event on ListBox, so they have to be hooked with AddHandler.
        evidenceList.PointerPressed += EvidenceListBox_PointerPressed;
        evidenceList.PointerMoved += EvidenceListBox_PointerMoved;
        // AllowDrop must be set on the list itself for its DragOver and Drop handlers to receive
        // drags.
        DragDrop.SetAllowDrop(evidenceList, true);
        evidenceList.AddHandler(DragDrop.DragOverEvent, EvidenceListBox_DragOver);
        evidenceList.AddHandler(DragDrop.DragLeaveEvent, EvidenceListBox_DragLeave);
        evidenceList.AddHandler(DragDrop.DropEvent, EvidenceListBox_Drop);
        column.Children.Add(evidenceList);

        return column;
    }

    /// <summary>
    /// The preview card is a DockPanel filled in a set order: the header docked at the top, then
    /// the operation panel docked at the bottom, then the preview area. The preview area is added
    /// last so that, as the DockPanel's last child, it takes all the space left between the two.
    /// </summary>
    private Border BuildPreviewCard(INameScope nameScope)
    {
        var card = new Border { Padding = new Thickness(14) };
        Grid.SetColumn(card, 4);
        card.Classes.Add("card");

        var dock = new DockPanel();
        card.Child = dock;

        var headerPanel = new StackPanel { Margin = new Thickness(0, 0, 0, 10) };
        DockPanel.SetDock(headerPanel, Dock.Top);
        headerPanel.Children.Add(BuildPreviewHeader(nameScope));
        dock.Children.Add(headerPanel);

        dock.Children.Add(BuildOperationPanel(nameScope));
        dock.Children.Add(BuildPreviewArea());
        return card;
    }

    private Grid BuildPreviewHeader(INameScope nameScope)
    {
        // The header grid and several of its parts are registered by name, so they can be found
        // later through the lookup properties.
        var header = Register(nameScope, "PreviewHeader", new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto,Auto"),
            RowDefinitions = new RowDefinitions("Auto,Auto")
        });

        var heading = Register(nameScope, "PreviewHeading", new TextBlock
        {
            Text = "プレビュー",
            FontWeight = FontWeight.Bold,
            Margin = new Thickness(0, 0, 6, 0),
            VerticalAlignment = VerticalAlignment.Center
        });
        Grid.SetColumn(heading, 0);
        BindResource(heading, TextBlock.ForegroundProperty, "AccentBrush");
        header.Children.Add(heading);

        var fileNameBox = Register(nameScope, "PreviewFileNameBox", new Border
        {
            Margin = new Thickness(10, 0, 8, 0),
            VerticalAlignment = VerticalAlignment.Center,
            Padding = new Thickness(8, 3),
            MinWidth = 150
        });
        Grid.SetColumn(fileNameBox, 1);
        fileNameBox.Classes.Add("card");
        // The file name box is shown only while HasSelection is true, so it never displays an
        // empty name.
        fileNameBox.Bind(Visual.IsVisibleProperty, new Binding("HasSelection"));

        var fileNameGrid = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto") };
        fileNameBox.Child = fileNameGrid;

        var fileNamePrefix = new TextBlock
        {
            FontSize = OperationPanelSafetyMargin,
            FontWeight = FontWeight.SemiBold,
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(fileNamePrefix, 0);
        // The name is shown in three parts: the number prefix from the view model, the editable
        // DisplayName, and a fixed ".pdf" label. Only the middle part can be edited, as the
        // tooltip explains.
        fileNamePrefix.Bind(TextBlock.TextProperty, new Binding("SelectedItem.FileNamePrefix"));
        BindResource(fileNamePrefix, TextBlock.ForegroundProperty, "MutedTextBrush");
        fileNameGrid.Children.Add(fileNamePrefix);

        var displayNameBox = new TextBox
        {
            FontSize = OperationPanelSafetyMargin,
            FontWeight = FontWeight.SemiBold,
            BorderThickness = new Thickness(0),
            Background = Brushes.Transparent,
            Padding = new Thickness(0),
            MinWidth = 80,
            MinHeight = 0,
            VerticalAlignment = VerticalAlignment.Center,
            VerticalContentAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(displayNameBox, 1);
        displayNameBox.Bind(TextBox.TextProperty, new Binding("SelectedItem.DisplayName"));
        BindResource(displayNameBox, TemplatedControl.ForegroundProperty, "AccentBrush");
        ToolTip.SetTip(displayNameBox, "出力ファイル名を編集できます（番号部分と拡張子は自動）");
        fileNameGrid.Children.Add(displayNameBox);

        var extension = new TextBlock
        {
            Text = ".pdf",
            FontSize = OperationPanelSafetyMargin,
            FontWeight = FontWeight.SemiBold,
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(extension, 2);
        BindResource(extension, TextBlock.ForegroundProperty, "MutedTextBrush");
        fileNameGrid.Children.Add(extension);

        header.Children.Add(fileNameBox);

        var zoomPanel = Register(nameScope, "PreviewZoomPanel", new StackPanel
        {
            Orientation = Orientation.Horizontal,
            VerticalAlignment = VerticalAlignment.Center
        });
        Grid.SetColumn(zoomPanel, 3);

        var zoomOutButton = new Button
        {
            Content = "－",
            Padding = new Thickness(6, 2),
            FontSize = OperationPanelSafetyMargin,
            Margin = new Thickness(0, 0, 2, 0)
        };
        zoomOutButton.Classes.Add("flat");
        zoomOutButton.Bind(Button.CommandProperty, new Binding("ZoomOutCommand"));
        zoomPanel.Children.Add(zoomOutButton);

        var zoomText = new TextBlock
        {
            VerticalAlignment = VerticalAlignment.Center,
            Width = 40,
            TextAlignment = TextAlignment.Center,
            FontSize = OperationPanelSafetyMargin
        };
        // The P0 format shows the zoom factor as a whole-number percentage. For example, a
        // PreviewZoom of 1.25 is shown as 125%, with spacing that follows the current culture.
        zoomText.Bind(TextBlock.TextProperty, new Binding("PreviewZoom") { StringFormat = "{0:P0}" });
        zoomPanel.Children.Add(zoomText);

        var zoomInButton = new Button
        {
            Content = "＋",
            Padding = new Thickness(6, 2),
            FontSize = OperationPanelSafetyMargin,
            Margin = new Thickness(2, 0, 0, 0)
        };
        zoomInButton.Classes.Add("flat");
        zoomInButton.Bind(Button.CommandProperty, new Binding("ZoomInCommand"));
        zoomPanel.Children.Add(zoomInButton);

        var resetZoomButton = new Button
        {
            Content = "リセット",
            Padding = new Thickness(5, 2),
            FontSize = 11,
            Margin = new Thickness(2, 0, 0, 0)
        };
        resetZoomButton.Classes.Add("flat");
        resetZoomButton.Bind(Button.CommandProperty, new Binding("ResetZoomCommand"));
        zoomPanel.Children.Add(resetZoomButton);

        header.Children.Add(zoomPanel);
        return header;
    }

    /// <summary>
    /// The operation panel is docked at the bottom and is shown only while HasSelection is true. In
    /// its grid, row 0 holds the target badge spanning all three columns. Row 1 holds the paper
    /// column, a 1-pixel divider and the stamp column, in that order from left to right.
    /// </summary>
    private Border BuildOperationPanel(INameScope nameScope)
    {
        var operationCard = new Border
        {
            Margin = new Thickness(0, 8, 0, 0),
            Padding = new Thickness(8, 3)
        };
        DockPanel.SetDock(operationCard, Dock.Bottom);
        operationCard.Classes.Add("card");
        operationCard.Bind(Visual.IsVisibleProperty, new Binding("HasSelection"));

        var operationPanel = Register(nameScope, "OperationPanel", new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,Auto,*"),
            RowDefinitions = new RowDefinitions("Auto,Auto,Auto")
        });
        operationCard.Child = operationPanel;

        var targetBadge = new Border
        {
            CornerRadius = new CornerRadius(3),
            Padding = new Thickness(7, 2),
            Margin = new Thickness(0, 2),
            HorizontalAlignment = HorizontalAlignment.Left
        };
        Grid.SetRow(targetBadge, 0);
        Grid.SetColumnSpan(targetBadge, 3);
        BindResource(targetBadge, Border.BackgroundProperty, "AccentBrush");
        // The badge is shown only while HasSelectedChild is true. Its white text is trimmed with
        // an ellipsis, so a long OperationTargetLabel does not widen the panel.
        targetBadge.Bind(Visual.IsVisibleProperty, new Binding("HasSelectedChild"));

        var targetLabel = new TextBlock
        {
            FontSize = 11,
            FontWeight = FontWeight.SemiBold,
            Foreground = Brushes.White,
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        targetLabel.Bind(TextBlock.TextProperty, new Binding("OperationTargetLabel"));
        targetBadge.Child = targetLabel;
        operationPanel.Children.Add(targetBadge);

        var paperColumn = Register(nameScope, "PaperColumn", new StackPanel
        {
            Spacing = 1,
            VerticalAlignment = VerticalAlignment.Top,
            Margin = new Thickness(0, 2, 8, 2)
        });
        Grid.SetRow(paperColumn, 1);
        Grid.SetColumn(paperColumn, 0);

        var paperSizeRow = new StackPanel { Orientation = Orientation.Horizontal };
        paperSizeRow.Children.Add(CreateOperationCaption("用紙:"));
        // Paper, orientation, rotation and fit settings are bound through "OperationTarget", while
        // the stamp settings are bound through "SelectedItem". For example, with IsA3 false, the
        // A4 button (inverted, parameter false) is checked and the A3 button (parameter true) is
        // not.
        paperSizeRow.Children.Add(CreateOptionButton("A4", "PaperSize", "OperationTarget.IsA3", true, new Thickness(0, 0, 6, 0)));
        paperSizeRow.Children.Add(CreateOptionButton("A3", "PaperSize", "OperationTarget.IsA3", false, default));
        paperColumn.Children.Add(paperSizeRow);

        var orientationRow = new StackPanel { Orientation = Orientation.Horizontal };
        orientationRow.Children.Add(CreateOperationCaption("向き:"));
        // Each pair of buttons gets its own group name, so choosing an orientation does not clear
        // the paper size choice.
        orientationRow.Children.Add(CreateOptionButton("縦", "PaperOrientation", "OperationTarget.IsLandscape", true, new Thickness(0, 0, 6, 0)));
        orientationRow.Children.Add(CreateOptionButton("横", "PaperOrientation", "OperationTarget.IsLandscape", false, default));
        paperColumn.Children.Add(orientationRow);

        var rotationRow = new StackPanel { Orientation = Orientation.Horizontal };
        rotationRow.Children.Add(CreateOperationCaption("回転:"));

        var rotateLeftButton = new Button
        {
            Content = "⟲",
            FontSize = OperationPanelSafetyMargin,
            Padding = new Thickness(6, 1)
        };
        rotateLeftButton.Classes.Add("flat");
        // Rotation has no bound value of its own. The two commands change the target's rotation,
        // and RotationDegreesText then shows the result.
        rotateLeftButton.Bind(Button.CommandProperty, new Binding("RotateSelectedCounterClockwiseCommand"));
        ToolTip.SetTip(rotateLeftButton, "反時計回りに90度回転します");
        rotationRow.Children.Add(rotateLeftButton);

        var rotateRightButton = new Button
        {
            Content = "⟳",
            FontSize = OperationPanelSafetyMargin,
            Padding = new Thickness(6, 1),
            Margin = new Thickness(2, 0, 0, 0)
        };
        rotateRightButton.Classes.Add("flat");
        rotateRightButton.Bind(Button.CommandProperty, new Binding("RotateSelectedClockwiseCommand"));
        ToolTip.SetTip(rotateRightButton, "時計回りに90度回転します");
        rotationRow.Children.Add(rotateRightButton);

        var rotationText = new TextBlock
        {
            FontSize = 11,
            VerticalAlignment = VerticalAlignment.Center,
            Width = 34,
            Margin = new Thickness(4, 0, 0, 0)
        };
        rotationText.Bind(TextBlock.TextProperty, new Binding("OperationTarget.RotationDegreesText"));
        BindResource(rotationText, TextBlock.ForegroundProperty, "MutedTextBrush");
        rotationRow.Children.Add(rotationText);
        paperColumn.Children.Add(rotationRow);

        var fitImageBox = new CheckBox
        {
            Content = "画像を用紙いっぱいに拡大",
            FontSize = 11
        };
        // "Fit image to page" is bound through OperationTarget, like the paper settings, rather
        // than through SelectedItem.
        fitImageBox.Bind(ToggleButton.IsCheckedProperty, new Binding("OperationTarget.FitImageToPage"));
        ToolTip.SetTip(fitImageBox, "写真などの画像を、用紙いっぱいまで拡大します");
        paperColumn.Children.Add(fitImageBox);

        operationPanel.Children.Add(paperColumn);

        // The divider is a bordered element one pixel wide in column 1. Its colour comes from the
        // "BorderBrush2" resource.
        var divider = Register(nameScope, "OperationPanelDivider", new Border
        {
            Width = 1,
            Margin = new Thickness(0, 2, 8, 2)
        });
        Grid.SetRow(divider, 1);
        Grid.SetColumn(divider, 1);
        BindResource(divider, Border.BackgroundProperty, "BorderBrush2");
        operationPanel.Children.Add(divider);

        operationPanel.Children.Add(BuildStampColumn(nameScope));
        return operationCard;
    }

    private static TextBlock CreateOperationCaption(string text)
    {
        var caption = new TextBlock
        {
            Text = text,
            FontSize = 11,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 4, 0)
        };
        BindResource(caption, TextBlock.ForegroundProperty, "MutedTextBrush");
        return caption;
    }

    /// <summary>
    /// The content is the button's label. The group name pairs the button with its partner, and the
    /// path names the bool property on the view model. Passing default for the margin gives the
    /// second button of a pair no extra spacing.
    /// </summary>
    private static RadioButton CreateOptionButton(string content, string groupName, string path, bool inverted, Thickness margin)
    {
        var option = new RadioButton
        {
            Content = content,
            GroupName = groupName,
            FontSize = 11,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = margin
        };
        // The button is checked while the bool equals !inverted, so the inverted button mirrors
        // it. Only a button turning on writes back: the partner that the group turns off may still
        // be bound to the previous OperationTarget, and writing false there would reset that card.
        var binding = new Binding(path) { Converter = new StringEqualsConverter(), ConverterParameter = !inverted };
        option.Bind(ToggleButton.IsCheckedProperty, binding);
        return option;
    }

    private Grid BuildStampColumn(INameScope nameScope)
    {
        // The stamp column is left-aligned in the star-sized column 2. Its settings sit in column
        // 0 and the position pad in column 1, both in the first row.
        var stampColumn = Register(nameScope, "StampColumn", new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,Auto"),
            RowDefinitions = new RowDefinitions("Auto,Auto"),
            VerticalAlignment = VerticalAlignment.Top,
            HorizontalAlignment = HorizontalAlignment.Left,
            Margin = new Thickness(0, 2)
        });
        Grid.SetRow(stampColumn, 1);
        Grid.SetColumn(stampColumn, 2);

        var stampSettings = new StackPanel
        {
            Spacing = 1,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 8, 0)
        };
        Grid.SetColumn(stampSettings, 0);

        var checkRow = Register(nameScope, "StampCheckRow", new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8
        });

        var stampEnabledBox = new CheckBox
        {
            Content = "スタンプを押す",
            FontSize = 11
        };
        // These stamp options are bound through SelectedItem, so they are stored per file, as the
        // tooltip says. They change with the list selection rather than with OperationTarget.
        stampEnabledBox.Bind(ToggleButton.IsCheckedProperty, new Binding("SelectedItem.StampEnabled"));
        ToolTip.SetTip(stampEnabledBox, "このファイルに証拠番号スタンプを押します（ファイル単位の設定です）");
        checkRow.Children.Add(stampEnabledBox);

        var whiteBackgroundBox = new CheckBox
        {
            Content = "白背景",
            FontSize = 11
        };
        whiteBackgroundBox.Bind(ToggleButton.IsCheckedProperty, new Binding("SelectedItem.StampWhiteBackground"));
        ToolTip.SetTip(whiteBackgroundBox, "スタンプ文字の背後に白の塗りつぶしを敷き、本文と重なっても読みやすくします");
        checkRow.Children.Add(whiteBackgroundBox);

        stampSettings.Children.Add(checkRow);

        var scaleRow = new StackPanel { Orientation = Orientation.Horizontal };

        var scaleHeading = Register(nameScope, "StampScaleHeading", new TextBlock
        {
            Text = "大きさ:",
            FontSize = 11,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 4, 0)
        });
        BindResource(scaleHeading, TextBlock.ForegroundProperty, "MutedTextBrush");
        scaleRow.Children.Add(scaleHeading);

        // The slider covers 0.5 to 2. A SmallChange of 0.05 moves it in (2 − 0.5) / 0.05 = 30
        // steps across the range, and a LargeChange of 0.1 moves it in 15 steps. The width comes
        // from a constant so other code can size it to match.
        var scaleSlider = Register(nameScope, "StampScaleSlider", new Slider
        {
            Width = StampScaleSliderWidth,
            Minimum = 0.5,
            Maximum = 2,
            SmallChange = 0.05,
            LargeChange = 0.1,
            VerticalAlignment = VerticalAlignment.Center
        });
        scaleSlider.Bind(RangeBase.ValueProperty, new Binding("SelectedItem.StampScale"));
        scaleRow.Children.Add(scaleSlider);

        var scaleValue = Register(nameScope, "StampScaleValue", new TextBlock
        {
            FontSize = 11,
            VerticalAlignment = VerticalAlignment.Center,
            Width = 42,
            Margin = new Thickness(4, 0, 0, 0)
        });
        // The numeric label is bound to its own StampScaleText property rather than formatting the
        // slider's value here. Its fixed width of 42 keeps the row from shifting as the text
        // changes.
        scaleValue.Bind(TextBlock.TextProperty, new Binding("SelectedItem.StampScaleText"));
        BindResource(scaleValue, TextBlock.ForegroundProperty, "MutedTextBrush");
        scaleRow.Children.Add(scaleValue);

        stampSettings.Children.Add(scaleRow);
        stampColumn.Children.Add(stampSettings);

        var nudgeColumn = Register(nameScope, "StampNudgeColumn", new StackPanel
        {
            VerticalAlignment = VerticalAlignment.Top
        });
        Grid.SetColumn(nudgeColumn, 1);

        var positionCaption = new TextBlock
        {
            Text = "位置",
            FontSize = 10,
            HorizontalAlignment = HorizontalAlignment.Center,
            Margin = new Thickness(0, 0, 0, 1)
        };
        BindResource(positionCaption, TextBlock.ForegroundProperty, "MutedTextBrush");
        nudgeColumn.Children.Add(positionCaption);

        // The nudge pad sends moves through NudgeStampCommand and resets through
        // ResetStampOffsetCommand. Both are bound on the main view model, not through
        // SelectedItem. TargetName and ResetTip supply the pad's labels.
        var nudgePad = new NudgePad
        {
            ButtonSize = 20,
            TargetName = "スタンプ位置",
            ResetTip = "スタンプ位置を既定（右上）に戻します"
        };
        nudgePad.Bind(NudgePad.CommandProperty, new Binding("NudgeStampCommand"));
        nudgePad.Bind(NudgePad.ResetCommandProperty, new Binding("ResetStampOffsetCommand"));
        nudgeColumn.Children.Add(nudgePad);

        stampColumn.Children.Add(nudgeColumn);
        return stampColumn;
    }

    /// <summary>
    /// The preview area is nested as frame, then scroll viewer, then zoom host, then page grid. The
    /// page grid stacks the page list, the message and the hint in one cell, so they overlay one
    /// another.
    /// </summary>
    private Border BuildPreviewArea()
    {
        // This background is a fixed colour literal, unlike the border brush bound below, so it
        // does not change with theme resources.
        var previewFrame = new Border
        {
            Background = new ImmutableSolidColorBrush(0xFFF0F2F5),
            BorderThickness = new Thickness(1)
        };
        BindResource(previewFrame, Border.BorderBrushProperty, "BorderBrush2");

        var scrollViewer = new ScrollViewer
        {
            HorizontalScrollBarVisibility = ScrollBarVisibility.Auto,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            AllowAutoHide = false
        };
        previewFrame.Child = scrollViewer;

        // A LayoutTransformControl applies the scale during layout rather than only at render
        // time. The scroll viewer therefore measures the zoomed size. For example, a PreviewZoom
        // of 2 doubles the extent that the scroll bars cover.
        var zoomHost = new LayoutTransformControl
        {
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Top
        };
        scrollViewer.Content = zoomHost;

        var zoomTransform = new ScaleTransform();
        // A ScaleTransform is not part of the visual tree and has no DataContext of its own.
        // Binding from zoomHost as the source makes "PreviewZoom" resolve against that control's
        // DataContext instead.
        zoomTransform.Bind(ScaleTransform.ScaleXProperty, new Binding("DataContext.PreviewZoom") { Source = zoomHost });
        zoomTransform.Bind(ScaleTransform.ScaleYProperty, new Binding("DataContext.PreviewZoom") { Source = zoomHost });
        zoomHost.LayoutTransform = zoomTransform;

        // The minimum 200 × 200 size keeps the overlaid message and hint centred in a usable area
        // when there are no pages to stretch the grid.
        var pageGrid = new Grid
        {
            MinWidth = 200,
            MinHeight = 200,
            Margin = new Thickness(8)
        };
        zoomHost.Child = pageGrid;

        // FuncDataTemplate<object> matches any item, and each item of PreviewImages is used
        // directly as the image source by the page template.
        var previewPages = new ItemsControl
        {
            HorizontalAlignment = HorizontalAlignment.Center,
            ItemTemplate = new FuncDataTemplate<object>((_, _) => BuildPreviewPageTemplate())
        };
        previewPages.Bind(ItemsControl.ItemsSourceProperty, new Binding("PreviewImages"));
        pageGrid.Children.Add(previewPages);

        var previewMessage = new TextBlock
        {
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            TextWrapping = TextWrapping.Wrap,
            MaxWidth = 300,
            TextAlignment = TextAlignment.Center
        };
        previewMessage.Bind(TextBlock.TextProperty, new Binding("PreviewMessage"));
        // The message block is visible whenever PreviewMessage is not null, so setting the message
        // to null is what hides it.
        previewMessage.Bind(Visual.IsVisibleProperty, new Binding("PreviewMessage") { Converter = ObjectConverters.IsNotNull });
        BindResource(previewMessage, TextBlock.ForegroundProperty, "MutedTextBrush");
        pageGrid.Children.Add(previewMessage);

        var selectHint = new TextBlock
        {
            Text = "左の一覧から証拠を選んでください。",
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        };
        // The hint appears only while SelectedItem is null. That is the same condition under which
        // the file name box and the operation panel are hidden through HasSelection.
        selectHint.Bind(Visual.IsVisibleProperty, new Binding("SelectedItem") { Converter = ObjectConverters.IsNull });
        BindResource(selectHint, TextBlock.ForegroundProperty, "MutedTextBrush");
        pageGrid.Children.Add(selectHint);

        return previewFrame;
    }
}
