/*
 * Lets a view test whether a bound string matches a fixed ConverterParameter, for example to
 * highlight the selected option.
 */
using System.Globalization;
using System.Windows.Data;

namespace NorroRex.Converters;

public sealed class StringEqualsConverter : IValueConverter
{
    // Returns true when the bound string equals the ConverterParameter.
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        // Uses ordinal, case-sensitive comparison, and a null or non-string on either side yields
        // false.
        return value is string s && parameter is string p && s == p;
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
    {
        throw new NotSupportedException();
    }
}
