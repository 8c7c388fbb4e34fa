/*
 * Converts a lateral error and a bar width into a horizontal pixel offset.
 */
using System;
using System.Globalization;
using System.Windows.Data;

namespace OperationControl.Converters;

public class LateralErrorToOffsetConverter : IMultiValueConverter
{
    public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
    {
        if (values.Length < 2)
            return 0;

        // Parsed with the binding's culture; fewer than two values gives integer 0.
        double lateralError = System.Convert.ToDouble(values[0], culture);
        double barWidth = System.Convert.ToDouble(values[1], culture);

        double scale = 0.4;
        // The offset works out to 0.2 × error × width: an error of 1.0 on a 300 px bar gives 60
        // px, and a negative error gives a negative offset.
        double px = (lateralError * 0.5) * (barWidth * scale);

        return px;
    }

    public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
    {
        throw new NotSupportedException();
    }

}
