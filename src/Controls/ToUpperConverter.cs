/*
 * A one-way binding converter that gives the value's text upper-cased by the current culture and
 * ignores the culture argument; null stays null, and converting back throws.
 */
using System.Globalization;

namespace RadioOnline.Controls;

public class ToUpperConverter : IValueConverter
{
    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        value?.ToString()?.ToUpper();

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        throw new NotSupportedException();
}
