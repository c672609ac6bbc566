/*
 * An integer spin box control in which a text box and up/down repeat buttons edit a two-way
 * bindable Value kept within Minimum..Maximum. Typed text takes effect only on Enter, on focus
 * loss, on a step or on a CommitPendingText call. The arrow keys and buttons first commit any
 * pending text and then step by one. Any change to Value or to either bound clamps Value again and
 * rewrites the text, so the text box shows the stored value.
 */
namespace EvidenceStamper.App.Views;

using System.Linq;

using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;

using System;
using System.Globalization;
using System.Text;

public partial class NumberSpinBox: UserControl {
    /// <summary>
    /// Two-way by default, so a value clamped by this control is written back to the bound source.
    /// </summary>
    public static readonly StyledProperty<int> ValueProperty = AvaloniaProperty.Register<NumberSpinBox, int>(
        nameof(Value),
        defaultValue: 1,
        defaultBindingMode: Avalonia.Data.BindingMode.TwoWay);

    public static readonly StyledProperty<int> MinimumProperty = AvaloniaProperty.Register<NumberSpinBox, int>(
        nameof(Minimum),
        defaultValue: 1);

    public static readonly StyledProperty<int> MaximumProperty = AvaloniaProperty.Register<NumberSpinBox, int>(
        nameof(Maximum),
        defaultValue: 99);

    private readonly TextBox _text;

    public NumberSpinBox() {
        InitializeComponent();
        _text = this.FindControl<TextBox>("PART_Text")!;

        this.FindControl<RepeatButton>("PART_Up")!.Click += (_, _) => Step(1);
        this.FindControl<RepeatButton>("PART_Down")!.Click += (_, _) => Step(-1);

        _text.LostFocus += (_, _) => Commit();
        _text.KeyDown += OnKeyDown;
        _text.Text = Value.ToString(CultureInfo.InvariantCulture);
    }

    public int Value {
        get => GetValue(ValueProperty);
        set => SetValue(ValueProperty, value);
    }

    public int Minimum {
        get => GetValue(MinimumProperty);
        set => SetValue(MinimumProperty, value);
    }

    public int Maximum {
        get => GetValue(MaximumProperty);
        set => SetValue(MaximumProperty, value);
    }

    /// <summary>
    /// Applies text that was typed but not yet committed by Enter or focus loss.
    /// </summary>
    public void CommitPendingText() => Commit();

    protected override void OnPropertyChanged(AvaloniaPropertyChangedEventArgs change) {
        base.OnPropertyChanged(change);
        // Assigning the clamped Value raises this handler again, and that nested pass writes the
        // text, so returning here skips writing the stale number; e.g. Maximum lowered to 10 with
        // Value 42 gives Value 10 and the text "10".
        if (change.Property == ValueProperty || change.Property == MinimumProperty || change.Property == MaximumProperty) {
            var clamped = Clamp(Value);
            if (clamped != Value) {
                Value = clamped;
                return;
            }

            // Covers changes raised before the constructor assigns _text; the constructor writes
            // the initial text itself.
            if (_text is not null) {
                _text.Text = Value.ToString(CultureInfo.InvariantCulture);
            }
        }
    }

    private void OnKeyDown(object? sender, KeyEventArgs e) {
        switch (e.Key) {
            case Key.Up:
                Step(1);
                e.Handled = true;
                break;
            case Key.Down:
                Step(-1);
                e.Handled = true;
                break;
            case Key.Enter:
                Commit();
                e.Handled = true;
                break;
        }
    }

    private void Step(int delta) {
        // Committing first makes a step start from any freshly typed number instead of discarding
        // it.
        Commit();
        Value = Clamp(Value + delta);
    }

    private void Commit() {
        // FormKC folds compatibility characters such as full-width digits into ASCII, so "１２"
        // parses as 12; unparsable text leaves Value unchanged and the line below restores its
        // text.
        var text = (_text.Text ?? string.Empty).Normalize(NormalizationForm.FormKC).Trim();
        if (int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out var value)) {
            Value = Clamp(value);
        }

        _text.Text = Value.ToString(CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// A maximum below the minimum is raised to it, so Math.Clamp never gets inverted bounds; e.g.
    /// Clamp(5, 10, 3) returns 10.
    /// </summary>
    public static int Clamp(int value, int minimum, int maximum) => Math.Clamp(value, minimum, Math.Max(minimum, maximum));

    private int Clamp(int value) => Clamp(value, Minimum, Maximum);

}
