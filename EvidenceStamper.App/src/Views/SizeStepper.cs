/*
 * Builds, entirely in code, a small "A" button and a large "A" button around a text label, and
 * exposes the commands, label, tooltip target name and button size as styled properties. The
 * constructor creates the child controls and sets the first tooltips. After that,
 * OnPropertyChanged copies each property's new value onto the matching child, so the children
 * change only when a styled property is set. The decrease button sits on the left and the increase
 * button on the right.
 */
using System.Windows.Input;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;

namespace EvidenceStamper.App.Views;

/// <summary>
/// 対象の大きさを1段ずつ下げたり上げたりする、控えめなコントロールです。
/// </summary>
/// <remarks>
/// <para>
/// 文字のボタンを並べるのではなく、小文字の「A」と大文字の「A」を向かい合わせたボタンにしています。
/// 「A」を二つ並べた形は、縮小と拡大の関係そのものを図形で表しています。
/// 教わらなくても見分けがつき、見落としもしません。
/// </para>
/// <para>
/// 二つのボタンは、いつも同じ幅と高さ（<see cref="ButtonSize"/>）に揃えます。
/// </para>
/// </remarks>
public sealed class SizeStepper : UserControl
{
    public static readonly StyledProperty<ICommand?> DecreaseCommandProperty =
        AvaloniaProperty.Register<SizeStepper, ICommand?>(nameof(DecreaseCommand));

    public static readonly StyledProperty<ICommand?> IncreaseCommandProperty =
        AvaloniaProperty.Register<SizeStepper, ICommand?>(nameof(IncreaseCommand));

    /// <summary>ボタンの間に出す見出しです。</summary>
    public static readonly StyledProperty<string?> LabelProperty =
        AvaloniaProperty.Register<SizeStepper, string?>(nameof(Label));

    /// <summary>ツールチップに出す対象名です（例＝「表示文字」）。</summary>
    public static readonly StyledProperty<string> TargetNameProperty =
        AvaloniaProperty.Register<SizeStepper, string>(nameof(TargetName), "文字");

    /// <summary>二つのボタンの幅と高さです。</summary>
    public static readonly StyledProperty<double> ButtonSizeProperty =
        AvaloniaProperty.Register<SizeStepper, double>(nameof(ButtonSize), 26);

    /// <summary>
    /// Created once in the constructor and never replaced, so OnPropertyChanged can always update
    /// the same three controls.
    /// </summary>
    private readonly Button _decrease;
    private readonly Button _increase;
    private readonly TextBlock _label;

    public SizeStepper()
    {
        // The 10- and 15-point glyph sizes are what make the two buttons read as a small A and a
        // large A.
        _decrease = Step(10);
        _increase = Step(15);

        _label = new TextBlock
        {
            FontSize = 12,
            MinWidth = 36,
            TextAlignment = TextAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        };

        // The order of the children puts the label between the two buttons.
        Content = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 1,
            Children = { _decrease, _label, _increase }
        };

        // No change notification fires for the default TargetName, so the tooltips must be set
        // here or they would stay empty.
        ApplyTips();
    }

    public ICommand? DecreaseCommand
    {
        get => GetValue(DecreaseCommandProperty);
        set => SetValue(DecreaseCommandProperty, value);
    }

    public ICommand? IncreaseCommand
    {
        get => GetValue(IncreaseCommandProperty);
        set => SetValue(IncreaseCommandProperty, value);
    }

    public string? Label
    {
        get => GetValue(LabelProperty);
        set => SetValue(LabelProperty, value);
    }

    public double ButtonSize
    {
        get => GetValue(ButtonSizeProperty);
        set => SetValue(ButtonSizeProperty, value);
    }

    public string TargetName
    {
        get => GetValue(TargetNameProperty);
        set => SetValue(TargetNameProperty, value);
    }

    private static Button Step(double glyphSize)
    {
        var button = new Button
        {
            Content = new TextBlock
            {
                Text = "A",
                FontSize = glyphSize,
                FontWeight = FontWeight.SemiBold,
                VerticalAlignment = VerticalAlignment.Center,
                HorizontalAlignment = HorizontalAlignment.Center
            },
            Classes = { "flat" },
            Padding = new Thickness(0),
            MinWidth = 0,
            MinHeight = 0,
            HorizontalContentAlignment = HorizontalAlignment.Center,
            VerticalContentAlignment = VerticalAlignment.Center,
            Width = 26,
            Height = 26
        };
        return button;
    }

    protected override void OnPropertyChanged(AvaloniaPropertyChangedEventArgs change)
    {
        base.OnPropertyChanged(change);

        // Each branch pushes one property onto its child control. The label text stays empty until
        // Label is assigned.
        if (change.Property == DecreaseCommandProperty)
            _decrease.Command = DecreaseCommand;
        else if (change.Property == IncreaseCommandProperty)
            _increase.Command = IncreaseCommand;
        else if (change.Property == LabelProperty)
            _label.Text = Label;
        else if (change.Property == TargetNameProperty)
            ApplyTips();
        else if (change.Property == ButtonSizeProperty)
        {
            // 二つのボタンは同じ寸法に揃えます。
            foreach (var button in new[] { _decrease, _increase })
            {
                button.Width = ButtonSize;
                button.Height = ButtonSize;
            }
        }
    }

    private void ApplyTips()
    {
        // For example, a TargetName of "表示文字" gives "表示文字を1段小さくします".
        ToolTip.SetTip(_decrease, $"{TargetName}を1段小さくします");
        ToolTip.SetTip(_increase, $"{TargetName}を1段大きくします");
    }
}
