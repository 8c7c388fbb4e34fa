/*
 * Picks one of three brushes by comparing a value with warning and critical thresholds.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;
using System.Windows.Media;

namespace OperationControl.Converters;


public class TempRangeToBrushConverter : IMultiValueConverter
{
    /// <summary>
    /// Static, so every binding shares the same three brush instances.
    /// </summary>
    private static readonly SolidColorBrush Ok = new((Color)ColorConverter.ConvertFromString("#2ECC71"));
    private static readonly SolidColorBrush Warn = new((Color)ColorConverter.ConvertFromString("#F1C40F"));
    private static readonly SolidColorBrush Crit = new((Color)ColorConverter.ConvertFromString("#E74C3C"));

    public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
    {
        // Expected order: value, warning, critical, with defaults 0, 50 and 55 for non-double
        // entries; fewer than three values gives Ok.
        if (values.Length < 3)
            return Ok;

        double val = values[0] is double v ? v : 0.0;
        double warn = values[1] is double vw ? vw : 50.0;
        double crit = values[2] is double vc ? vc : 55.0;

        // Critical is tested first and both bounds are inclusive: with the defaults, 52 gives
        // Warn, 55 gives Crit and 49.9 gives Ok.
        if (val >= crit) return Crit;
        if (val >= warn) return Warn;
        return Ok;
    }

    public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
        => throw new NotSupportedException();
}
