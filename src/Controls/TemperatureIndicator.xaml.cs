/*
 * Shows a temperature reading as labelled text, plus a white marker sliding over a green-to-red
 * bar, and blinks a translucent red overlay while the value is critical. Value changes move the
 * marker, animated if AnimateOnChange is set, and re-check the critical state. Min and Max
 * changes and resize only reposition the marker, without animation; load also re-checks the
 * critical state. The blink is a storyboard held in _blinkSb, started on entering the critical
 * zone and stopped on leaving it or on unload.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace OperationControl.Controls
{

    public partial class TemperatureIndicator : UserControl
    {
        #region Dependency properties

        public static readonly DependencyProperty ValueProperty =
            DependencyProperty.Register(nameof(Value), typeof(double), typeof(TemperatureIndicator),
                new PropertyMetadata(0d, OnValueChanged));

        public static readonly DependencyProperty MinProperty =
            DependencyProperty.Register(nameof(Min), typeof(double), typeof(TemperatureIndicator),
                new PropertyMetadata(0d, OnAnyRangeChanged));

        public static readonly DependencyProperty MaxProperty =
            DependencyProperty.Register(nameof(Max), typeof(double), typeof(TemperatureIndicator),
                new PropertyMetadata(80d, OnAnyRangeChanged));

        /// <summary>
        /// WarnStart and CritStart have no callback and are read only when Value changes, so
        /// editing them takes effect on the next Value change.
        /// </summary>
        public static readonly DependencyProperty WarnStartProperty =
            DependencyProperty.Register(nameof(WarnStart), typeof(double), typeof(TemperatureIndicator),
                new PropertyMetadata(50d));

        public static readonly DependencyProperty CritStartProperty =
            DependencyProperty.Register(nameof(CritStart), typeof(double), typeof(TemperatureIndicator),
                new PropertyMetadata(55d));

        public static readonly DependencyProperty LabelProperty =
            DependencyProperty.Register(nameof(Label), typeof(string), typeof(TemperatureIndicator),
                new PropertyMetadata("Temperatura"));

        public static readonly DependencyProperty UnitsProperty =
            DependencyProperty.Register(nameof(Units), typeof(string), typeof(TemperatureIndicator),
                new PropertyMetadata(" °C"));

        public static readonly DependencyProperty AnimateOnChangeProperty =
            DependencyProperty.Register(nameof(AnimateOnChange), typeof(bool), typeof(TemperatureIndicator),
                new PropertyMetadata(true));

        public static readonly DependencyProperty BlinkOnCriticalProperty =
            DependencyProperty.Register(nameof(BlinkOnCritical), typeof(bool), typeof(TemperatureIndicator),
                new PropertyMetadata(true));

        #endregion

        /// <summary>
        /// Running blink storyboard; it is non-null exactly while blinking, set only by StartBlink
        /// and cleared by StopBlink.
        /// </summary>
        private Storyboard? _blinkSb;

        public TemperatureIndicator()
        {
            InitializeComponent();

            // Atualiza o marcador ao carregar e ao redimensionar. The blink stops on unload and is
            // started again on load if the value is still critical.
            Loaded += (_, __) => { UpdateMarker(false); UpdateCriticalBlink(); };
            Unloaded += (_, __) => StopBlink();
            SizeChanged += (_, __) => UpdateMarker(false);
        }

        /// <summary>Valor atual (em °C ou a unidade do App).</summary>
        public double Value { get => (double)GetValue(ValueProperty); set => SetValue(ValueProperty, value); }

        /// <summary>Mínimo da escala (padrão 0 °C).</summary>
        public double Min { get => (double)GetValue(MinProperty); set => SetValue(MinProperty, value); }

        /// <summary>Máximo da escala (padrão 80 °C).</summary>
        public double Max { get => (double)GetValue(MaxProperty); set => SetValue(MaxProperty, value); }

        /// <summary>Início da zona de atenção (amarelo).</summary>
        public double WarnStart { get => (double)GetValue(WarnStartProperty); set => SetValue(WarnStartProperty, value); }

        /// <summary>Início da zona crítica (vermelho).</summary>
        public double CritStart { get => (double)GetValue(CritStartProperty); set => SetValue(CritStartProperty, value); }

        /// <summary>Rótulo (dentro do componente).</summary>
        public string Label { get => (string)GetValue(LabelProperty); set => SetValue(LabelProperty, value); }

        /// <summary>Unidades (aparece ao lado do valor). Ex.: " °C" ou " F".</summary>
        public string Units { get => (string)GetValue(UnitsProperty); set => SetValue(UnitsProperty, value); }

        /// <summary>Se verdadeiro, anima o ponteiro quando o valor muda.</summary>
        public bool AnimateOnChange { get => (bool)GetValue(AnimateOnChangeProperty); set => SetValue(AnimateOnChangeProperty, value); }

        /// <summary>Se verdadeiro, pisca o fundo quando entra em zona crítica.</summary>
        public bool BlinkOnCritical { get => (bool)GetValue(BlinkOnCriticalProperty); set => SetValue(BlinkOnCriticalProperty, value); }

        // ----------------- Eventos -----------------

        private static void OnValueChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var ctrl = (TemperatureIndicator)d;
            ctrl.UpdateMarker(ctrl.AnimateOnChange);
            ctrl.UpdateCriticalBlink();
        }

        private static void OnAnyRangeChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var ctrl = (TemperatureIndicator)d;
            ctrl.UpdateMarker(false);
        }

        private void UpdateMarker(bool animated = false)
        {
            // Before load the layout width is not meaningful; the Loaded handler repositions the
            // marker once it is.
            if (!IsLoaded) return;

            // largura útil (subtrai bordas/padding aproximados)
            double usableW = ActualWidth - 12;
            // The 12 subtracted equals the left plus right margin of 6 on the bar grid in the
            // markup; a control too narrow leaves the marker where it is.
            if (usableW <= 0) return;

            // clamp do valor dentro do range
            double v = Math.Max(Min, Math.Min(Max, Value));

            // posição normalizada (0..1)
            double denom = Math.Max(1e-6, (Max - Min));
            // The 1e-6 floor avoids dividing by zero when Min equals Max; with Max below Min the
            // clamp yields Min, so t is 0.
            double t = (v - Min) / denom;

            // Example: ActualWidth 212 gives usableW 200; with Min 0, Max 80 and Value 60, t is
            // 0.75 and targetX 150, so X becomes 145 after centring.
            double targetX = t * usableW;

            if (MarkerTT == null) return;

            if (animated)
            {
                // Subtracting 5, half the 10-unit marker width, centres the marker on targetX;
                // Math.Max keeps it from moving left of the bar's start.
                var anim = new DoubleAnimation
                {
                    To = Math.Max(0, targetX - 5),
                    Duration = TimeSpan.FromMilliseconds(140),
                    EasingFunction = new CubicEase() { EasingMode = EasingMode.EaseOut }
                };
                // SnapshotAndReplace starts the new animation from wherever a still-running one
                // has the marker, so rapid updates glide instead of jumping.
                MarkerTT.BeginAnimation(TranslateTransform.XProperty, anim, HandoffBehavior.SnapshotAndReplace);
            }
            else
            {
                // aplicação direta
                MarkerTT.BeginAnimation(TranslateTransform.XProperty, null);
                // The animation must be cleared first because an animated value overrides the
                // local X, and without that this assignment would not show.
                MarkerTT.X = Math.Max(0, targetX - 5);
            }
        }

        private void UpdateCriticalBlink()
        {
            // Blinking is off entirely when it is disabled or when the critical threshold does not
            // lie above the warning threshold.
            if (!BlinkOnCritical || CritStart <= WarnStart)
            {
                StopBlink();
                return;
            }

            // With the defaults of 50 and 55, Value 55 starts the blink and 54.9 stops it.
            if (Value >= CritStart)
                StartBlink();
            else
                StopBlink();
        }

        private void StartBlink()
        {
            // Already blinking: repeated critical readings leave the running pulse alone.
            if (_blinkSb != null) return;

            // Pulses the red alpha from 0 to 34 over 600 ms and back, forever, until StopBlink
            // stops the storyboard.
            var a = new ColorAnimation
            {
                From = Color.FromArgb(0, 255, 0, 0),
                To = Color.FromArgb(34, 255, 0, 0),
                Duration = TimeSpan.FromMilliseconds(600),
                AutoReverse = true,
                RepeatBehavior = RepeatBehavior.Forever,
                EasingFunction = new SineEase { EasingMode = EasingMode.EaseInOut }
            };

            // cria um brush dedicado para a animação
            var brush = new SolidColorBrush(Color.FromArgb(0, 255, 0, 0));
            // A new brush is made on each start and placed on the overlay, so the animated colour
            // shows in AlertGlow and StopBlink can later find it there.
            AlertGlow.Background = brush;

            _blinkSb = new Storyboard();
            Storyboard.SetTarget(_blinkSb, brush);
            Storyboard.SetTargetProperty(_blinkSb, new PropertyPath(SolidColorBrush.ColorProperty));
            _blinkSb.Children.Add(a);
            _blinkSb.Begin();
        }

        private void StopBlink()
        {
            // Runs on every non-critical Value change, so it must also work when nothing is
            // blinking.
            _blinkSb?.Stop();
            _blinkSb = null;

            // garante que o fundo volte a ficar transparente
            var brush = AlertGlow?.Background as SolidColorBrush;
            // Sets the brush's own colour back to fully transparent red so the overlay shows
            // nothing once the animation is removed.
            if (brush != null)
                brush.Color = Color.FromArgb(0, 255, 0, 0);
        }
    }
}
