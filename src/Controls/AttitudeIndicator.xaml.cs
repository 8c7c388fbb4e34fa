/*
 * Turns raw attitude and lateral readings into values the XAML binds to. RollDeg rotates the World
 * grid directly, pitch becomes a pixel shift of the horizon band, and the lateral error is scaled
 * into the disabled slider's -1..1 range. Any change to roll, pitch, pixel scale or either limit
 * runs OnAngleChanged, which recomputes the pitch offset and recolours the border from the larger
 * absolute angle. Lateral changes take a separate path through OnLateralChanged and UpdateLateral,
 * which leaves the border alone.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace OperationControl.Controls
{
    public partial class AttitudeIndicator : UserControl
    {
        public AttitudeIndicator()
        {
            InitializeComponent();
            // The XAML bindings resolve against this control's own properties through its root
            // element, so the control's own DataContext still comes from its parent, whose
            // bindings on RollDeg, PitchDeg and LateralError resolve there.
            Chrome.DataContext = this;
            // Property callbacks fire only on change, so the border needs an explicit first
            // colouring; with both angles at their 0 default it comes out green.
            UpdateChrome();
        }

        public static readonly DependencyProperty RollDegProperty =
            DependencyProperty.Register(nameof(RollDeg), typeof(double), typeof(AttitudeIndicator),
                new PropertyMetadata(0.0, OnAngleChanged));
        public static readonly DependencyProperty PitchDegProperty =
            DependencyProperty.Register(nameof(PitchDeg), typeof(double), typeof(AttitudeIndicator),
                new PropertyMetadata(0.0, OnAngleChanged));
        /// <summary>
        /// Pixels of horizon shift per degree of pitch; with the default 2, a 10° pitch moves the
        /// band 20 px.
        /// </summary>
        public static readonly DependencyProperty PxPerDegProperty =
            DependencyProperty.Register(nameof(PxPerDeg), typeof(double), typeof(AttitudeIndicator),
                new PropertyMetadata(2.0, OnAngleChanged));
        /// <summary>
        /// Both limits are in degrees and compared with MaxAbsAngle; they share OnAngleChanged, so
        /// editing a limit recolours the border at once.
        /// </summary>
        public static readonly DependencyProperty WarningLimitProperty =
            DependencyProperty.Register(nameof(WarningLimit), typeof(double), typeof(AttitudeIndicator),
                new PropertyMetadata(10.0, OnAngleChanged));
        public static readonly DependencyProperty CriticalLimitProperty =
            DependencyProperty.Register(nameof(CriticalLimit), typeof(double), typeof(AttitudeIndicator),
                new PropertyMetadata(18.0, OnAngleChanged));

        /// <summary>
        /// Derived value written only through the private key, so bindings can read it but not set
        /// it.
        /// </summary>
        private static readonly DependencyPropertyKey PitchOffsetPxPropertyKey =
            DependencyProperty.RegisterReadOnly(nameof(PitchOffsetPx), typeof(double), typeof(AttitudeIndicator),
                new PropertyMetadata(0.0));
        public static readonly DependencyProperty PitchOffsetPxProperty = PitchOffsetPxPropertyKey.DependencyProperty;

        public double PitchOffsetPx
        {
            get => (double)GetValue(PitchOffsetPxProperty);
            private set => SetValue(PitchOffsetPxPropertyKey, value);
        }

        public double RollDeg { get => (double)GetValue(RollDegProperty); set => SetValue(RollDegProperty, value); }
        public double PitchDeg { get => (double)GetValue(PitchDegProperty); set => SetValue(PitchDegProperty, value); }
        public double PxPerDeg { get => (double)GetValue(PxPerDegProperty); set => SetValue(PxPerDegProperty, value); }
        public double WarningLimit { get => (double)GetValue(WarningLimitProperty); set => SetValue(WarningLimitProperty, value); }
        public double CriticalLimit { get => (double)GetValue(CriticalLimitProperty); set => SetValue(CriticalLimitProperty, value); }

        public double LateralError
        {
            get => (double)GetValue(LateralErrorProperty);
            set => SetValue(LateralErrorProperty, value);
        }
        public double LateralMaxAbs
        {
            get => (double)GetValue(LateralMaxAbsProperty);
            set => SetValue(LateralMaxAbsProperty, value);
        }

        public static readonly DependencyProperty LateralErrorProperty =
            DependencyProperty.Register(nameof(LateralError), typeof(double), typeof(AttitudeIndicator),
                new PropertyMetadata(0.0, OnLateralChanged));
        public static readonly DependencyProperty LateralMaxAbsProperty =
            DependencyProperty.Register(nameof(LateralMaxAbs), typeof(double), typeof(AttitudeIndicator),
                new PropertyMetadata(50.0, OnLateralChanged));

        private static readonly DependencyPropertyKey LateralNormalizedPropertyKey =
            DependencyProperty.RegisterReadOnly(nameof(LateralNormalized), typeof(double), typeof(AttitudeIndicator),
                new PropertyMetadata(0.0));
        public static readonly DependencyProperty LateralNormalizedProperty = LateralNormalizedPropertyKey.DependencyProperty;

        public double LateralNormalized
        {
            get => (double)GetValue(LateralNormalizedProperty);
            private set => SetValue(LateralNormalizedPropertyKey, value);
        }

        /// <summary>
        /// Roll -12° and pitch 5° give 12, which with the default limits of 10 and 18 selects the
        /// warning colour.
        /// </summary>
        public double MaxAbsAngle => Math.Max(Math.Abs(RollDeg), Math.Abs(PitchDeg));

        public event PropertyChangedEventHandler PropertyChanged;
        private void Raise(string n) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(n));

        private static void OnAngleChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var a = (AttitudeIndicator)d;
            // Sign flip: pitch 5° at 2 px per degree gives -10, and a negative TranslateTransform
            // Y moves the horizon band up 10 px.
            a.PitchOffsetPx = -a.PitchDeg * a.PxPerDeg;
            a.Raise(nameof(PitchOffsetPx));
            a.Raise(nameof(MaxAbsAngle));
            a.UpdateChrome();
        }

        private void UpdateChrome()
        {
            // Guards against running before InitializeComponent has created the named Border.
            if (Chrome == null) return;
            double max = MaxAbsAngle;
            // Critical is tested first so it wins once both limits are passed, and >= means an
            // angle exactly at a limit already escalates.
            if (max >= CriticalLimit)      Chrome.BorderBrush = new SolidColorBrush(Color.FromRgb(0xE7, 0x4C, 0x3C));
            else if (max >= WarningLimit)  Chrome.BorderBrush = new SolidColorBrush(Color.FromRgb(0xF1, 0xC4, 0x0F));
            else                            Chrome.BorderBrush = new SolidColorBrush(Color.FromRgb(0x2E, 0xCC, 0x71));
        }

        private static void OnLateralChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var a = (AttitudeIndicator)d;
            a.UpdateLateral();
            a.Raise(nameof(LateralNormalized));
        }

        private void UpdateLateral()
        {
            // The floor keeps a zero or negative LateralMaxAbs from dividing by zero; such a value
            // makes almost any error clamp to ±1.
            double max = Math.Max(0.0001, LateralMaxAbs);
            double v = LateralError / max;
            // With the default 50, error 20 gives 0.4, while error -80 gives -1.6 and is clamped
            // to -1, pinning the slider at its end.
            if (v > 1) v = 1;
            if (v < -1) v = -1;
            LateralNormalized = v;
        }
    }
}
