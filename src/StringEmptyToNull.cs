/*
 * A WPF converter that passes values to the target unchanged. On the way back it turns blank or
 * whitespace-only strings into null and leaves every other value as it is.
 */
using System;
using System.Windows.Data;

namespace HDP135V6.Ver11
{
    public class StringEmptyToNull : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            return value;
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            if (value is string str && string.IsNullOrWhiteSpace(str))
            {
                return null;
            }

            return value;
        }
    }
}
