/*
 * Colours a heading difference by its size in degrees.
 */
using System;
using System.Globalization;
using System.Windows.Data;
using System.Windows.Media;

namespace OperationControl.Converters;

public class DifHeadingToColorConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        // The sign is ignored, so -7 gives Gold like 7; non-double input counts as 0 and gives
        // White.
        double abs = value is double v ? Math.Abs(v) : 0.0; // 0..180
        if (abs < 4.0) return Brushes.White;   // <4°
        if (abs < 10.0) return Brushes.Gold;    // <10°
        return Brushes.Red;                     // >=10°
    }
    /// <summary>
    /// Returns the brush unchanged.
    /// </summary>
    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) => value;
}
