using System.Globalization;
using Avalonia.Data;
using Avalonia.Data.Converters;

namespace EvidenceStamper.App.Converters;

/// <summary>
/// 値の文字列がパラメーターの文字列と等しいかを返す変換。選択肢のボタンを文字列の設定値へ結び付けるのに使い、
/// 戻すときはチェックされたボタンのパラメーターを値にする。
/// </summary>
public sealed class StringEqualsConverter : IValueConverter
{
    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
        => string.Equals(value?.ToString(), parameter?.ToString(), StringComparison.Ordinal);

    /// <summary>
    /// Only a button turning on writes back; one turning off leaves the value to the button that
    /// was chosen.
    /// </summary>
    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        => value is true ? parameter : BindingOperations.DoNothing;
}
