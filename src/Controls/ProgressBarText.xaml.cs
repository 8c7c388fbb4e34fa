/*
 * Shows a progress bar whose centred caption is either the caller's Text or the bar's position in
 * its range, formatted as a percentage. Minimum, Maximum, Value, Text and ValueFormat share one
 * change callback that recomputes the read-only DisplayText, which the markup binds to the
 * caption. The brush and corner properties only feed markup bindings. The constructor computes the
 * caption once because default values raise no change callback.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace OperationControl.Controls
{
    /// <summary>
    /// Barra com texto centralizado usando apenas WPF.
    /// Text, se definido, substitui o valor formatado.
    /// </summary>
    public partial class ProgressBarText : UserControl
    {
        /// <summary>
        /// Range and value changes all go to OnAnyChange so the percentage caption stays in step;
        /// the bar itself reads these through bindings.
        /// </summary>
        public static readonly DependencyProperty MinimumProperty =
            DependencyProperty.Register(nameof(Minimum), typeof(double), typeof(ProgressBarText),
                new PropertyMetadata(0d, OnAnyChange));

        public static readonly DependencyProperty MaximumProperty =
            DependencyProperty.Register(nameof(Maximum), typeof(double), typeof(ProgressBarText),
                new PropertyMetadata(100d, OnAnyChange));

        public static readonly DependencyProperty ValueProperty =
            DependencyProperty.Register(nameof(Value), typeof(double), typeof(ProgressBarText),
                new PropertyMetadata(0d, OnAnyChange));

        public static readonly DependencyProperty TextProperty =
            DependencyProperty.Register(nameof(Text), typeof(string), typeof(ProgressBarText),
                new PropertyMetadata(null, OnAnyChange));

        /// <summary>
        /// Composite format string that receives the percentage as argument 0; the default rounds
        /// to a whole number and appends a percent sign.
        /// </summary>
        public static readonly DependencyProperty ValueFormatProperty =
            DependencyProperty.Register(nameof(ValueFormat), typeof(string), typeof(ProgressBarText),
                new PropertyMetadata("{0:0}%", OnAnyChange));

        /// <summary>
        /// The brush properties have no callback because they never affect the caption.
        /// </summary>
        public static readonly DependencyProperty BarBrushProperty =
            DependencyProperty.Register(nameof(BarBrush), typeof(Brush), typeof(ProgressBarText),
                new PropertyMetadata(new SolidColorBrush(Color.FromRgb(46, 204, 113))));

        public static readonly DependencyProperty BackgroundBrushProperty =
            DependencyProperty.Register(nameof(BackgroundBrush), typeof(Brush), typeof(ProgressBarText),
                new PropertyMetadata(new SolidColorBrush(Color.FromRgb(34, 34, 34))));

        public static readonly DependencyProperty BorderBrushProperty =
            DependencyProperty.Register(nameof(BorderBrush), typeof(Brush), typeof(ProgressBarText),
                new PropertyMetadata(new SolidColorBrush(Color.FromRgb(68, 68, 68))));

        public static readonly DependencyProperty TextBrushProperty =
            DependencyProperty.Register(nameof(TextBrush), typeof(Brush), typeof(ProgressBarText),
                new PropertyMetadata(Brushes.White));

        public static readonly DependencyProperty CornerRadiusProperty =
            DependencyProperty.Register(nameof(CornerRadius), typeof(double), typeof(ProgressBarText),
                new PropertyMetadata(4d));

        /// <summary>
        /// Read-only key: only this class can set DisplayText, through the private setter, so
        /// bindings and callers can read the caption but cannot overwrite it.
        /// </summary>
        private static readonly DependencyPropertyKey DisplayTextPropertyKey =
            DependencyProperty.RegisterReadOnly(nameof(DisplayText), typeof(string), typeof(ProgressBarText),
                new PropertyMetadata(""));

        public static readonly DependencyProperty DisplayTextProperty = DisplayTextPropertyKey.DependencyProperty;

        public ProgressBarText()
        {
            InitializeComponent();

            SizeChanged += (_, __) => InvalidateVisual();
            // Fills DisplayText from the defaults, since default metadata does not fire
            // OnAnyChange and the caption would otherwise stay empty until some property changed.
            UpdateDisplayText();
        }

        public double Minimum { get => (double)GetValue(MinimumProperty); set => SetValue(MinimumProperty, value); }
        public double Maximum { get => (double)GetValue(MaximumProperty); set => SetValue(MaximumProperty, value); }
        public double Value { get => (double)GetValue(ValueProperty); set => SetValue(ValueProperty, value); }

        public string Text { get => (string)GetValue(TextProperty); set => SetValue(TextProperty, value); }
        public string ValueFormat { get => (string)GetValue(ValueFormatProperty); set => SetValue(ValueFormatProperty, value); }

        public Brush BarBrush { get => (Brush)GetValue(BarBrushProperty); set => SetValue(BarBrushProperty, value); }
        public Brush BackgroundBrush { get => (Brush)GetValue(BackgroundBrushProperty); set => SetValue(BackgroundBrushProperty, value); }
        public Brush BorderBrush { get => (Brush)GetValue(BorderBrushProperty); set => SetValue(BorderBrushProperty, value); }
        public Brush TextBrush { get => (Brush)GetValue(TextBrushProperty); set => SetValue(TextBrushProperty, value); }

        public double CornerRadius { get => (double)GetValue(CornerRadiusProperty); set => SetValue(CornerRadiusProperty, value); }

        public string DisplayText { get => (string)GetValue(DisplayTextProperty); private set => SetValue(DisplayTextPropertyKey, value); }

        private static void OnAnyChange(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var ctl = (ProgressBarText)d;
            ctl.UpdateDisplayText();
        }

        private void UpdateDisplayText()
        {
            // Whitespace-only Text counts as unset and falls through to the formatted percentage.
            if (!string.IsNullOrWhiteSpace(Text))
            {
                DisplayText = Text;
                return;
            }

            double range = (Maximum - Minimum);
            // An empty or inverted range yields 0 instead of dividing by zero or by a negative
            // width; Value is not clamped, so out-of-range values give results below 0% or above
            // 100%.
            double norm = range <= 0 ? 0 : (Value - Minimum) / range;
            // Example: Minimum 20, Maximum 220 and Value 70 give norm 0.25, which the default
            // format turns into "25%"; a null ValueFormat falls back to that same default, and the
            // number is formatted with the current culture.
            DisplayText = string.Format(ValueFormat ?? "{0:0}%", norm * 100.0);
        }
    }
}
