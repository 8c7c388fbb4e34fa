/*
 * Rotates a circular dial against Heading and an arrow toward CourseHeading, and colours the
 * border and the difference readout by how far the heading is off course. Setting Heading or
 * CourseHeading runs a single callback. That callback rotates the dial, then calls
 * UpdateCourseArrow, which sets the arrow angle and DifHeading and then calls UpdateChrome.
 * Finally it raises PropertyChanged for DifHeading. CourseHeading defaults to NaN, meaning no
 * course: the arrow and two readouts are collapsed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace OperationControl.Controls
{
    public partial class HeadingIndicator : UserControl, System.ComponentModel.INotifyPropertyChanged
    {

        // Mostra labels 0, 10, 20..350 (false = marcas de 10°)
        public static readonly DependencyProperty ShowDegreeLabelsProperty =
            DependencyProperty.Register(nameof(ShowDegreeLabels), typeof(bool), typeof(HeadingIndicator),
                new PropertyMetadata(false));

        /// <summary>
        /// Any degree value is accepted; differences are wrapped by NormalizeDelta, so 370 and 10
        /// give the same result.
        /// </summary>
        public static readonly DependencyProperty HeadingProperty =
            DependencyProperty.Register(nameof(Heading), typeof(double), typeof(HeadingIndicator),
                new PropertyMetadata(0.0, OnHeadingOrCourseChanged));

        /// <summary>
        /// NaN is the "no course" value; setting NaN again hides the arrow and the readouts.
        /// </summary>
        public static readonly DependencyProperty CourseHeadingProperty =
            DependencyProperty.Register(nameof(CourseHeading), typeof(double), typeof(HeadingIndicator),
                new PropertyMetadata(double.NaN, OnHeadingOrCourseChanged));

        /// <summary>
        /// Diferença entre o heading e o curso, em graus [-180..180)
        /// </summary>
        public double DifHeading { get; set; } = 0;


        public HeadingIndicator()
        {
            InitializeComponent();
            // The XAML text blocks bind to DifHeading, CourseHeading and Heading on this instance.
            DataContext = this;

            // Marcas a cada 10° (0..350), e maiores a cada 30° (0..330)
            MinorAngles = Enumerable.Range(0, 36).Select(i => i * 10.0).ToList();
            MajorAngles = Enumerable.Range(0, 12).Select(i => i * 30.0).ToList();
        }

        public List<double> MinorAngles { get; }
        public List<double> MajorAngles { get; }

        public bool ShowDegreeLabels
        {
            get => (bool)GetValue(ShowDegreeLabelsProperty);
            set => SetValue(ShowDegreeLabelsProperty, value);
        }

        public double Heading
        {
            get => (double)GetValue(HeadingProperty);
            set => SetValue(HeadingProperty, value);
        }

        public double CourseHeading
        {
            get => (double)GetValue(CourseHeadingProperty);
            set => SetValue(CourseHeadingProperty, value);
        }


        private static void OnHeadingOrCourseChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {

            var ctl = (HeadingIndicator)d;

            // Dial gira com o negativo do heading para que 0 fique no topo (Norte)
            if (ctl.DialRotation != null)
                ctl.DialRotation.Angle = -ctl.Heading;

            // Runs after the dial rotation on every change of either property, so the arrow,
            // DifHeading and the colours always follow the latest pair of values.
            ctl.UpdateCourseArrow();

            // DifHeading is a plain property with no notification of its own. Its readout
            // refreshes only here, so assigning it from elsewhere does not update the display.
            ctl.Raise(nameof(DifHeading));

        }
        public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;

        private void Raise(string name)
        => PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(name));


        /// <summary>
        /// Normaliza ângulo para [-180..180] (suporta deltas > 360).
        /// </summary>
        private static double NormalizeDelta(double deg)
        {
            // Example: 370 % 360 gives 10, which is returned as is. 190 gives 190, which is 180 or
            // more, so it becomes -170. -190 is below -180, so it becomes 170. 180 becomes -180,
            // so the result lies in [-180, 180).
            deg %= 360.0;
            if (deg >= 180) deg -= 360;
            if (deg < -180) deg += 360;
            return deg;
        }

        /// <summary>
        /// Posiciona/gira a seta verde de curso baseada em CourseHeading vs Heading.
        /// </summary>
        private void UpdateCourseArrow()
        {

            // Guards against running before InitializeComponent has assigned the named elements.
            if (CourseArrow == null || CourseRotation == null) return;

            if (double.IsNaN(CourseHeading))
            {
                // Sem curso válido: esconde a seta
                CourseArrow.Visibility = Visibility.Collapsed;
                txtHeading.Visibility = Visibility.Collapsed;
                txtHeadingCourse.Visibility = Visibility.Collapsed;
                DifHeading = Heading;
                // Still run so the border falls back to the base brush, since UpdateChrome treats
                // a missing course as zero difference.
                UpdateChrome();
                return;
            }
            else
            {
                CourseArrow.Visibility = Visibility.Visible;
                txtHeading.Visibility = Visibility.Visible;
                txtHeadingCourse.Visibility = Visibility.Visible;
            }

            // Delta até o curso; normaliza para [-180..180] (sempre o menor caminho)
            double delta = NormalizeDelta(CourseHeading - Heading);
            // The arrow polygon points up, and this rotation is measured from the current heading.
            // Example: heading 350, course 10 gives NormalizeDelta(-340) = 20, so the arrow turns
            // 20° clockwise.
            CourseRotation.Angle = delta;

            // Opposite sign to the arrow angle: it is positive when the heading lies clockwise of
            // the course. With heading 350 and course 10 it is -20.
            DifHeading = NormalizeDelta(Heading - CourseHeading);
            UpdateChrome();


        }

        private void UpdateChrome()
        {
            if (Chrome == null) return;

            var haveCourse = !double.IsNaN(CourseHeading);
            // Without a course the difference counts as 0, which always selects the base brush.
            var delta = haveCourse ? Math.Abs(DifHeading) : 0;

            var cor = new SolidColorBrush(Color.FromRgb(0x2E, 0xCC, 0x71));
            // Thresholds on |DifHeading|: below 5 keeps the base brush, which matches the arrow
            // fill. From 5 up to under 10 gives the second brush, and 10 or more gives the third.
            // Example: -7 gives 7, which selects the second brush.
            if (delta >= 10) cor = new SolidColorBrush(Color.FromRgb(0xE7, 0x4C, 0x3C));
            else if (delta >= 5) cor = new SolidColorBrush(Color.FromRgb(0xF1, 0xC4, 0x0F));

            Chrome.BorderBrush = cor;
            // The difference text turns white when there is no course; the border still takes the
            // base brush.
            txtHeadingDif.Foreground = haveCourse ? cor : new SolidColorBrush(Colors.White);
        }
    }
}
