/*
 * Turns an armed flag into a display label.
 */
using System;
using System.Globalization;
using System.Windows.Data;

namespace OperationControl.Converters;

public class ArmedToTextConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        // Only a boxed true gives "ARMADO"; false, null or non-bool gives "DESARMADO".
        bool b = value is bool v && v;
        return b ? "ARMADO" : "DESARMADO";
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        => System.Windows.Data.Binding.DoNothing;
}
