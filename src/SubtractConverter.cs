using System;
using System.Globalization;
using System.Windows.Data;

namespace CalvaVan;

/// <summary>
/// Subtracts the numeric converter parameter from the bound value, never going
/// below zero.
/// </summary>
public sealed class SubtractConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        // Values that are neither double nor int count as 0, so the result is 0.
        var input = value is double d ? d : value is int i ? i : 0d;
        var subtractor = 0d;
        if (parameter is string text)
        {
            // Parsed with invariant culture so "4.5" works in any locale; an unparsable parameter
            // leaves the subtractor at 0.
            double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out subtractor);
        }

        return Math.Max(0d, input - subtractor);
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        => Binding.DoNothing;
}
