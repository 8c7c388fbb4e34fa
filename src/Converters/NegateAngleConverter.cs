/*
 * Flips the sign of a bound angle in both directions, so values round-trip; the input must be a
 * boxed double.
 */
using System;
using System.Globalization;
using System.Windows.Data;

namespace OperationControl.Converters;

public class NegateAngleConverter : IValueConverter
{
    public object Convert(object v, Type t, object p, CultureInfo c) => -(double)v;
    public object ConvertBack(object v, Type t, object p, CultureInfo c) => -(double)v;
}
