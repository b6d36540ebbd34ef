/*
 * Turns a bound boolean into a WPF Orientation value, so a layout can switch between stacked and
 * side-by-side arrangement.
 */
using System.Globalization;
using System.Windows.Controls;
using System.Windows.Data;

namespace NorroRex.Converters;

public sealed class BoolToOrientationConverter : IValueConverter
{
    // true → Vertical; anything else → Horizontal.
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        return value is true ? Orientation.Vertical : Orientation.Horizontal;
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
    {
        // Reverse conversion is not supported, so bindings that use this converter must be
        // one-way.
        throw new NotSupportedException();
    }
}
