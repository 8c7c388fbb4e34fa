/*
 * Maps a bool binding to opacity. True gives EnabledOpacity (1.0), while false, null or any
 * non-bool value gives DisabledOpacity (0.35). Converting back is ignored.
 */
using System.Globalization;
using System.Windows.Data;

namespace OperationControl.Controls
{
    public class BoolToOpacityConverter : IValueConverter
    {
        public object Convert(object v, Type t, object p, CultureInfo c)
            => v is bool b && b ? EnabledOpacity : DisabledOpacity;

        public object ConvertBack(object v, Type t, object p, CultureInfo c)
            => Binding.DoNothing;

        public double EnabledOpacity { get; set; } = 1.0;
        public double DisabledOpacity { get; set; } = 0.35;
    }
}
