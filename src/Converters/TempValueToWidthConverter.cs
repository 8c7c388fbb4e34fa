/*
 * Turns a value within a min–max range into a bar width in pixels, in proportion to where the
 * value sits in that range.
 */
using System;
using System.Linq;
using System.Globalization;
using System.Windows.Data;

namespace OperationControl.Converters;

public class TempValueToWidthConverter : IMultiValueConverter
{
    public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
    {
        // Expected order: value, min, max, container width. A non-double entry falls back to 0, 0,
        // 100 or 0; fewer than four values, or a zero width, gives 0.
        if (values.Length < 4) return 0.0;

        double val = values[0] is double v ? v : 0.0;
        double min = values[1] is double vmin ? vmin : 0.0;
        double max = values[2] is double vmax ? vmax : 100.0;
        double barWidth = values[3] is double vw ? vw : 0.0;  // largura real do container

        if (barWidth <= 0) return 0.0;

        // Clamped first, so out-of-range values fill nothing or the whole bar. Example: 75 in
        // 50–100 on 200 px gives ratio 0.5, so 100 px; the small floor avoids dividing by zero
        // when min equals max.
        val = Math.Max(min, Math.Min(max, val));
        double ratio = (val - min) / Math.Max(0.000001, (max - min)); // 0..1
        return Math.Max(0.0, ratio * barWidth);                   // agora retorna px
    }

    public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
        => throw new NotSupportedException();
}
