/*
 * Negates booleans in both directions; null or any non-bool value counts as false and so converts
 * to true.
 */
using System.Windows.Data;

namespace QI.App.Controls;

/// <summary>Converter that inverts a boolean value.</summary>
internal sealed class InvertBooleanConverter : IValueConverter
{
    /// <summary>
    /// Shared instance; the converter holds no state.
    /// </summary>
    public static InvertBooleanConverter Instance { get; } = new();

    public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture) => !(value is bool b && b);
    public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture) => !(value is bool b && b);
}
