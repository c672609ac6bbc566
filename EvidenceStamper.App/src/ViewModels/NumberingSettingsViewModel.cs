/*
 * Holds the stamp-numbering choices for a settings view and copies every edit into the one
 * NumberingSettingsData instance exposed as Data. Each generated observable field has an
 * On...Changed hook that writes the new value into Data and then calls RaiseChanged. RaiseChanged
 * re-announces the derived properties and fires Changed for outside listeners. StartNumber has no
 * backing field here and reads and writes Data directly. The two color booleans and the color
 * option record all read and write SelectedStampColor.
 */
using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using EvidenceStamper.Core.Models;
using EvidenceStamper.Core.Services;

namespace EvidenceStamper.App.ViewModels;

/// <summary>
/// Pairs a StampColor with its display label; ToString returns the label so controls that render
/// items as plain text show it.
/// </summary>
public sealed record StampColorOption(StampColor Value, string Label)
{
    public override string ToString() => Label;
}

public sealed partial class NumberingSettingsViewModel : ObservableObject
{
    public NumberingSettingsData Data { get; } = new();

    public static IReadOnlyList<StampColorOption> StampColorOptions { get; } =
    [
        new(StampColor.Red,   "赤"),
        new(StampColor.Black, "黒"),
    ];

    private static readonly IBrush StampRedBrush = new SolidColorBrush(Color.Parse("#CC3333"));
    private static readonly IBrush StampBlackBrush = new SolidColorBrush(Color.Parse("#1A1A1A"));

    public IReadOnlyList<string> AvailableSymbols => NumberingSettingsData.AvailableSymbols;

    public bool IsCustomSymbolSelected => Data.IsCustomSymbolSelected;

    public bool IsStampColorRed
    {
        get => SelectedStampColor == StampColor.Red;
        // A false write is ignored, so unchecking one radio button cannot clear the color; only
        // the button being checked sets it.
        set { if (value) SelectedStampColor = StampColor.Red; }
    }

    public bool IsStampColorBlack
    {
        get => SelectedStampColor == StampColor.Black;
        set { if (value) SelectedStampColor = StampColor.Black; }
    }

    public StampColorOption SelectedStampColorOption
    {
        // First throws if SelectedStampColor has no entry in StampColorOptions; a null written by
        // the binding is ignored.
        get => StampColorOptions.First(o => o.Value == SelectedStampColor);
        set { if (value is not null) SelectedStampColor = value.Value; }
    }

    public IBrush StampBrush => SelectedStampColor == StampColor.Red
        ? StampRedBrush
        : StampBlackBrush;

    public int StartNumber
    {
        get => Data.StartNumber;
        set
        {
            // Values below 1 are raised to 1, e.g. 0 or -5 become 1; if the result equals the
            // stored value, the setter returns before any notification or Changed event.
            var clamped = Math.Max(1, value);
            if (Data.StartNumber == clamped) return;
            Data.StartNumber = clamped;
            OnPropertyChanged();
            RaiseChanged();
        }
    }

    [RelayCommand]
    private void IncrementStartNumber() => ++StartNumber;

    /// <summary>
    /// At StartNumber 1 the result stays 1, so this command never goes below the first number.
    /// </summary>
    [RelayCommand]
    private void DecrementStartNumber() => StartNumber = Math.Max(1, StartNumber - 1);

    /// <summary>
    /// The sub-symbol is passed only while SubSymbolEnabled is true and null otherwise, so a stored
    /// SubSymbolValue does not appear in the sample when disabled.
    /// </summary>
    public string SampleStampLabel => EvidenceLabelFormatter.Format(
        Data.EffectiveSymbol, SubSymbolEnabled ? SubSymbolValue : null,
        StartNumber, null, UseSimpleStampFormat);

    [ObservableProperty]
    private string _selectedSymbol = "甲";

    [ObservableProperty]
    private string _customSymbolValue = string.Empty;

    [ObservableProperty]
    private string _subSymbolValue = "A";

    [ObservableProperty]
    private bool _numberingEnabled = true;

    [ObservableProperty]
    private bool _subSymbolEnabled;

    [ObservableProperty]
    private bool _useSimpleStampFormat;

    [ObservableProperty]
    private StampColor _selectedStampColor = StampColor.Red;

    partial void OnSelectedSymbolChanged(string value)
    {
        Data.SelectedSymbol = value;
        // StartNumber is re-announced because its getter reads Data, which has just received the
        // new symbol.
        OnPropertyChanged(nameof(IsCustomSymbolSelected));
        OnPropertyChanged(nameof(StartNumber));
        RaiseChanged();
    }

    partial void OnCustomSymbolValueChanged(string value)
    {
        Data.CustomSymbolValue = value;
        RaiseChanged();
    }

    partial void OnSubSymbolEnabledChanged(bool value)
    {
        Data.SubSymbolEnabled = value;
        RaiseChanged();
    }

    partial void OnSubSymbolValueChanged(string value)
    {
        Data.SubSymbolValue = value;
        RaiseChanged();
    }

    partial void OnNumberingEnabledChanged(bool value)
    {
        Data.NumberingEnabled = value;
        RaiseChanged();
    }

    partial void OnUseSimpleStampFormatChanged(bool value)
    {
        Data.UseSimpleStampFormat = value;
        RaiseChanged();
    }

    partial void OnSelectedStampColorChanged(StampColor value)
    {
        Data.SelectedStampColor = value;
        OnPropertyChanged(nameof(IsStampColorRed));
        OnPropertyChanged(nameof(IsStampColorBlack));
        RaiseChanged();
    }

    public event Action? Changed;

    /// <summary>
    /// Every change path ends here; the derived properties are computed from current state on each
    /// read, so they must be re-announced after each write to Data, and Changed fires last.
    /// </summary>
    private void RaiseChanged()
    {
        OnPropertyChanged(nameof(SampleStampLabel));
        OnPropertyChanged(nameof(StampBrush));
        OnPropertyChanged(nameof(SelectedStampColorOption));
        Changed?.Invoke();
    }
}
