/*
 * Multiplies a bound number by the converter parameter, one way only.
 */
using System;
using System.Globalization;
using System.Windows.Data;

namespace OperationControl.Converters;

public class MultiplyConverter : IValueConverter
{
    /// <summary>
    /// Both operands are read with invariant culture: value 40 with parameter "0.5" gives 20.0, a
    /// missing parameter multiplies by 1, and a null value gives integer 0.
    /// </summary>
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        if (value == null) return 0;
        double number = System.Convert.ToDouble(value, CultureInfo.InvariantCulture);
        double multiplier = System.Convert.ToDouble(parameter ?? 1, CultureInfo.InvariantCulture);
        return number * multiplier;
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        => Binding.DoNothing;
}
