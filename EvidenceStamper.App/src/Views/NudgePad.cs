/*
 * Builds a three-by-three grid of flat buttons in code: four arrow buttons around a centre reset
 * button, with the corner cells left empty. The arrows share Command and each sends its direction
 * string as the parameter, while the centre button runs ResetCommand. The styled properties are
 * not bound into the children, so OnPropertyChanged copies each new value onto the buttons, and
 * ApplyTips rebuilds the tooltips from TargetName and each arrow's word in Arrows.
 */
using System.Windows.Input;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;

namespace EvidenceStamper.App.Views;

/// <summary>
/// 対象の位置を上下左右へ少しずつ動かす十字のボタンと、中央の「既定に戻す」ボタンです。
/// </summary>
/// <remarks>
/// 矢印のボタンは <see cref="Command"/> に向き（"Up"・"Down"・"Left"・"Right"）を渡し、
/// 中央のボタンは <see cref="ResetCommand"/> を実行します。五つのボタンは同じ幅と高さ（<see cref="ButtonSize"/>）に揃えます。
/// </remarks>
public sealed class NudgePad : UserControl
{
    /// <summary>矢印のボタンが向きを引数にして実行するコマンドです。</summary>
    public static readonly StyledProperty<ICommand?> CommandProperty =
        AvaloniaProperty.Register<NudgePad, ICommand?>(nameof(Command));

    /// <summary>中央のボタンが実行するコマンドです。</summary>
    public static readonly StyledProperty<ICommand?> ResetCommandProperty =
        AvaloniaProperty.Register<NudgePad, ICommand?>(nameof(ResetCommand));

    /// <summary>ツールチップに出す対象名です（例＝「スタンプ位置」）。</summary>
    public static readonly StyledProperty<string> TargetNameProperty =
        AvaloniaProperty.Register<NudgePad, string>(nameof(TargetName), "位置");

    /// <summary>中央のボタンのツールチップです。</summary>
    public static readonly StyledProperty<string?> ResetTipProperty =
        AvaloniaProperty.Register<NudgePad, string?>(nameof(ResetTip));

    /// <summary>ボタンの幅と高さです。</summary>
    public static readonly StyledProperty<double> ButtonSizeProperty =
        AvaloniaProperty.Register<NudgePad, double>(nameof(ButtonSize), 26);

    // Direction, glyph, grid cell and the word used in the tooltip of each arrow button.
    private static readonly (string Direction, string Glyph, int Row, int Column, string Word)[] Arrows =
    {
        ("Up", "▲", 0, 1, "上"),
        ("Left", "◀", 1, 0, "左"),
        ("Right", "▶", 1, 2, "右"),
        ("Down", "▼", 2, 1, "下"),
    };

    /// <summary>
    /// Arrow buttons in the same order as Arrows, so ApplyTips can pair _arrows[i] with
    /// Arrows[i].Word.
    /// </summary>
    private readonly Button[] _arrows;
    private readonly Button _reset;

    /// <summary>
    /// The children are built once here; the property handlers below only update them afterwards.
    /// </summary>
    public NudgePad()
    {
        var grid = new Grid
        {
            RowDefinitions = new RowDefinitions("Auto,Auto,Auto"),
            ColumnDefinitions = new ColumnDefinitions("Auto,Auto,Auto"),
            HorizontalAlignment = HorizontalAlignment.Left
        };

        // Creates one button per Arrows entry and places it in that entry's grid cell.
        _arrows = new Button[Arrows.Length];
        for (var i = 0; i < Arrows.Length; i++)
        {
            var (direction, glyph, row, column, _) = Arrows[i];
            var button = CreateButton(glyph, row, column);
            button.CommandParameter = direction;
            _arrows[i] = button;
            grid.Children.Add(button);
        }

        // The reset button takes the centre cell (row 1, column 1), between the left and right
        // arrows.
        _reset = CreateButton("●", 1, 1);
        grid.Children.Add(_reset);
        Content = grid;

        // The default TargetName raises no property change, so the tips are set here once.
        ApplyTips();
    }

    public ICommand? Command
    {
        get => GetValue(CommandProperty);
        set => SetValue(CommandProperty, value);
    }

    public ICommand? ResetCommand
    {
        get => GetValue(ResetCommandProperty);
        set => SetValue(ResetCommandProperty, value);
    }

    public string TargetName
    {
        get => GetValue(TargetNameProperty);
        set => SetValue(TargetNameProperty, value);
    }

    public string? ResetTip
    {
        get => GetValue(ResetTipProperty);
        set => SetValue(ResetTipProperty, value);
    }

    public double ButtonSize
    {
        get => GetValue(ButtonSizeProperty);
        set => SetValue(ButtonSizeProperty, value);
    }

    private static Button CreateButton(string glyph, int row, int column)
    {
        // Width and Height start at 26, the same as ButtonSize's default, because the ButtonSize
        // handler only runs when that property changes.
        var button = new Button
        {
            Content = new TextBlock
            {
                Text = glyph,
                FontSize = 9,
                VerticalAlignment = VerticalAlignment.Center,
                HorizontalAlignment = HorizontalAlignment.Center
            },
            Classes = { "flat" },
            Padding = new Thickness(0),
            Margin = new Thickness(1),
            MinWidth = 0,
            MinHeight = 0,
            HorizontalContentAlignment = HorizontalAlignment.Center,
            VerticalContentAlignment = VerticalAlignment.Center,
            Width = 26,
            Height = 26
        };
        Grid.SetRow(button, row);
        Grid.SetColumn(button, column);
        return button;
    }

    protected override void OnPropertyChanged(AvaloniaPropertyChangedEventArgs change)
    {
        // The base call runs first so that Avalonia's own handling of the change still happens.
        base.OnPropertyChanged(change);

        // The children are not bound to these properties, so each change is copied to them here.
        if (change.Property == CommandProperty)
        {
            // All four arrows get the same command; the direction comes from each button's
            // CommandParameter.
            foreach (var button in _arrows)
                button.Command = Command;
        }
        else if (change.Property == ResetCommandProperty)
            _reset.Command = ResetCommand;
        else if (change.Property == TargetNameProperty || change.Property == ResetTipProperty)
            ApplyTips();
        else if (change.Property == ButtonSizeProperty)
        {
            // Append adds the reset button, so all five buttons are resized together and stay
            // square.
            foreach (var button in _arrows.Append(_reset))
            {
                button.Width = ButtonSize;
                button.Height = ButtonSize;
            }
        }
    }

    /// <summary>
    /// For example "スタンプ位置を上へ動かします" for the up button when TargetName is "スタンプ位置".
    /// </summary>
    private void ApplyTips()
    {
        // The tooltips are rebuilt on each call, so a new TargetName replaces all four arrow tips
        // at once.
        for (var i = 0; i < Arrows.Length; i++)
            ToolTip.SetTip(_arrows[i], $"{TargetName}を{Arrows[i].Word}へ動かします");
        ToolTip.SetTip(_reset, ResetTip);
    }
}
