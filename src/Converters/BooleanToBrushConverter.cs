/*
 * Chooses between two brushes from a boolean.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;
using System.Windows.Media;

namespace OperationControl.Converters;

/// <summary>
/// Both brushes are settable, so each instance declared in XAML can use its own pair.
/// </summary>
public class BooleanToBrushConverter : IValueConverter
{
    // OnBrush e OffBrush COM INICIALIZADORES
    public Brush OnBrush { get; set; } = new SolidColorBrush(Color.FromRgb(0x2E, 0xCC, 0x71)); // verde
    public Brush OffBrush { get; set; } = new SolidColorBrush(Color.FromRgb(0xE7, 0x4C, 0x3C)); // vermelho

    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        // Only a boxed true gives OnBrush; false, null or any non-bool gives OffBrush.
        bool b = value is bool v && v;
        return b ? OnBrush : OffBrush;
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        => Binding.DoNothing;
}
