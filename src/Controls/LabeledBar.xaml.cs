/*
 * Lays out a label, a ProgressBar and a right-hand text in one row, all driven by dependency
 * properties declared here. The XAML reaches these properties through RelativeSource AncestorType
 * bindings rather than DataContext. The parent's DataContext is therefore left alone, and
 * consumers can bind any of these properties from their own view models. The control runs no code
 * of its own beyond the property wrappers, so every visual change comes from WPF bindings.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace OperationControl.Controls
{
    public partial class LabeledBar : UserControl
    {
        public LabeledBar()
        {
            InitializeComponent();
        }

        /// <summary>
        /// An empty default leaves the left column, which is Auto-sized, at just its text margin.
        /// </summary>
        public static readonly DependencyProperty LabelProperty =
            DependencyProperty.Register(nameof(Label), typeof(string), typeof(LabeledBar),
                new PropertyMetadata(""));

        /// <summary>
        /// Minimum and Maximum go straight to the ProgressBar, whose range base keeps Value within
        /// them. With the defaults 0..100, a Value of 120 draws a full bar and -5 draws an empty
        /// one.
        /// </summary>
        public static readonly DependencyProperty MinimumProperty =
            DependencyProperty.Register(nameof(Minimum), typeof(double), typeof(LabeledBar),
                new PropertyMetadata(0.0));

        public static readonly DependencyProperty MaximumProperty =
            DependencyProperty.Register(nameof(Maximum), typeof(double), typeof(LabeledBar),
                new PropertyMetadata(100.0));

        /// <summary>
        /// Value has no change callback; the bound ProgressBar is the only thing that reacts to it.
        /// </summary>
        public static readonly DependencyProperty ValueProperty =
            DependencyProperty.Register(nameof(Value), typeof(double), typeof(LabeledBar),
                new PropertyMetadata(0.0));

        /// <summary>
        /// A composite format string with one placeholder; with the default, 42.6 formats as "43%".
        /// </summary>
        public static readonly DependencyProperty ValueFormatProperty =
            DependencyProperty.Register(nameof(ValueFormat), typeof(string), typeof(LabeledBar),
                new PropertyMetadata("{0:0}%"));

        /// <summary>
        /// Free text shown in the right column; it is not derived from Value.
        /// </summary>
        public static readonly DependencyProperty RightTextProperty =
            DependencyProperty.Register(nameof(RightText), typeof(string), typeof(LabeledBar),
                new PropertyMetadata(""));

        /// <summary>
        /// Default brushes are created once, when the property is registered, and shared by every
        /// LabeledBar that sets none of its own. Assign a new brush rather than changing the
        /// default one.
        /// </summary>
        public static readonly DependencyProperty BarBrushProperty =
            DependencyProperty.Register(nameof(BarBrush), typeof(Brush), typeof(LabeledBar),
                new PropertyMetadata(new SolidColorBrush(Color.FromRgb(0x2E, 0xCC, 0x71))));

        public static readonly DependencyProperty BackgroundBrushProperty =
            DependencyProperty.Register(nameof(BackgroundBrush), typeof(Brush), typeof(LabeledBar),
                new PropertyMetadata(new SolidColorBrush(Color.FromRgb(0x22, 0x22, 0x22))));

        /// <summary>
        /// In the XAML this feeds only the ProgressBar's border.
        /// </summary>
        public static readonly DependencyProperty BorderBrushProperty =
            DependencyProperty.Register(nameof(BorderBrush), typeof(Brush), typeof(LabeledBar),
                new PropertyMetadata(new SolidColorBrush(Color.FromRgb(0x44, 0x44, 0x44))));

        /// <summary>
        /// Used as the foreground of both text blocks, so one setting recolours the label and the
        /// right text together.
        /// </summary>
        public static readonly DependencyProperty TextBrushProperty =
            DependencyProperty.Register(nameof(TextBrush), typeof(Brush), typeof(LabeledBar),
                new PropertyMetadata(Brushes.White));

        /// <summary>
        /// Bindings, styles and XAML set the dependency property directly and skip this wrapper, so
        /// any logic belongs in a property callback, not in the setter.
        /// </summary>
        public string Label
        {
            get => (string)GetValue(LabelProperty);
            set => SetValue(LabelProperty, value); 
        }

        public double Minimum
        {
            get => (double)GetValue(MinimumProperty);
            set => SetValue(MinimumProperty, value);
        }

        public double Maximum
        {
            get => (double)GetValue(MaximumProperty);
            set => SetValue(MaximumProperty, value);
        }

        public double Value
        {
            get => (double)GetValue(ValueProperty);
            set => SetValue(ValueProperty, value);
        }

        public string ValueFormat
        {
            get => (string)GetValue(ValueFormatProperty);
            set => SetValue(ValueFormatProperty, value);
        }

        public string RightText
        {
            get => (string)GetValue(RightTextProperty);
            set => SetValue(RightTextProperty, value);
        }

        public Brush BarBrush
        {
            get => (Brush)GetValue(BarBrushProperty);
            set => SetValue(BarBrushProperty, value);
        }

        public Brush BackgroundBrush
        {
            get => (Brush)GetValue(BackgroundBrushProperty);
            set => SetValue(BackgroundBrushProperty, value);
        }

        public Brush BorderBrush
        {
            get => (Brush)GetValue(BorderBrushProperty);
            set => SetValue(BorderBrushProperty, value);
        }

        public Brush TextBrush
        {
            get => (Brush)GetValue(TextBrushProperty);
            set => SetValue(TextBrushProperty, value);
        }
    }
}
