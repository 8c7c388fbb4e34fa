/*
 * Drives the operator's control bar and a fold-out manual joystick. Button clicks become stop,
 * start/finish and homing calls on VariaveisControleOperacao. Keyboard or mouse-drag input becomes
 * steer and throttle values clamped to -1..1. Every assignment to SteerCmd or ThrottleCmd raises
 * CommandChanged, which this control handles itself: it reduces each value to a direction by its
 * sign and sends only when that direction changes. Keyboard and joystick input act only while
 * TgManual is checked, and telemetry arrives through AtualizarDadosControle into the bound
 * dependency properties.
 */
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Animation;
using OperationControl.Models;
using OperationControl.Windows;

namespace OperationControl.Controls;

public partial class ManualControlPad : UserControl, System.ComponentModel.INotifyPropertyChanged
{
    /// <summary>
    /// Enum member names as strings, used as the items of the movement-type ComboBox.
    /// </summary>
    public ObservableCollection<string> MoveModes { get; } = new();

    /// <summary>
    /// Keys currently held down, so that key auto-repeat does not reapply a command on every
    /// repeated key-down.
    /// </summary>
    private HashSet<Key> _pressedKeys = new();
    /// <summary>
    /// Last movement and steering directions sent. Starting at the enum default means the first
    /// non-zero command differs and is sent.
    /// </summary>
    private AgroBase.Models.Enums.Direcao _lastMovKey = default;
    private AgroBase.Models.Enums.Direcao _lastDirKey = default;
    
    public ManualControlPad()
    {
        InitializeComponent();
        
        MoveModes.Clear();
        foreach (var m in Enum.GetNames(typeof(AgroBase.Models.Enums.TipoMovimentoDirecional)))
            MoveModes.Add(m);

        // Seeds the user's movement-type choice from MoveType as it stands at construction.
        MoveTypeControl = MoveType;

        
        // Pad has no ActualWidth or ActualHeight before layout, so the thumb can only be placed
        // once the control is loaded.
        Loaded += (_, __) => UpdateThumb();
        
        // A Height above zero means the panel is open, so it is re-measured and snapped to its new
        // natural height without animating.
        SizeChanged += (_, __) =>
        {
            if (ManualContainer.Height > 0)
                AnimateManual(open: true, instant: true);
        };

        EmergencyClicked += ManualControlPad_EmergencyClicked;
        PauseClicked += ManualControlPad_PauseClicked;
        ReferenceClicked += ManualControlPad_ReferenceClicked;
        // The null-forgiving operator is needed because this handler's sender parameter is
        // non-nullable while EventHandler's is nullable.
        CommandChanged += ManualControlPad_CommandChanged!;
    }

    public static readonly DependencyProperty EmergencyActivatedProperty = DependencyProperty.Register(nameof(EmergencyActivated), typeof(bool), typeof(ManualControlPad), new PropertyMetadata(false));
    public static readonly DependencyProperty PauseActivatedProperty = DependencyProperty.Register(nameof(PauseActivated), typeof(bool), typeof(ManualControlPad), new PropertyMetadata(false));
    public static readonly DependencyProperty RefActivatedProperty = DependencyProperty.Register(nameof(RefActivated), typeof(bool), typeof(ManualControlPad), new PropertyMetadata(false));
    public static readonly DependencyProperty SpeedSpKmhProperty = DependencyProperty.Register(nameof(SpeedSpKmh), typeof(double), typeof(ManualControlPad), new PropertyMetadata(0.0));
    public static readonly DependencyProperty SpeedCurKmhProperty = DependencyProperty.Register(nameof(SpeedCurKmh), typeof(double), typeof(ManualControlPad), new PropertyMetadata(0.0));
    public static readonly DependencyProperty AngleSpDegProperty = DependencyProperty.Register(nameof(AngleSpDeg), typeof(double), typeof(ManualControlPad), new PropertyMetadata(0.0));
    public static readonly DependencyProperty AngleCurDegProperty = DependencyProperty.Register(nameof(AngleCurDeg), typeof(double), typeof(ManualControlPad), new PropertyMetadata(0.0));
    public static readonly DependencyProperty MoveTypeProperty = DependencyProperty.Register(nameof(MoveType), typeof(AgroBase.Models.Enums.TipoMovimentoDirecional), typeof(ManualControlPad), new PropertyMetadata(default(AgroBase.Models.Enums.TipoMovimentoDirecional)));
    /// <summary>
    /// SpeedControl, AngleControl and MaxSteerDeg bind two-way by default. MaxSteerDeg (default 30)
    /// caps the angle slider.
    /// </summary>
    public static readonly DependencyProperty SpeedControlProperty = DependencyProperty.Register(nameof(SpeedControl), typeof(double), typeof(ManualControlPad),new FrameworkPropertyMetadata(0.0, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault));
    public static readonly DependencyProperty AngleControlProperty = DependencyProperty.Register(nameof(AngleControl), typeof(double), typeof(ManualControlPad), new FrameworkPropertyMetadata(0.0, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault));
    public static readonly DependencyProperty MoveTypeControlProperty = DependencyProperty.Register(nameof(MoveTypeControl), typeof(AgroBase.Models.Enums.TipoMovimentoDirecional), typeof(ManualControlPad), new PropertyMetadata(default(AgroBase.Models.Enums.TipoMovimentoDirecional)));
    public static readonly DependencyProperty MaxSteerDegProperty = DependencyProperty.Register(nameof(MaxSteerDeg), typeof(double), typeof(ManualControlPad), new FrameworkPropertyMetadata(30.0, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault));

    public bool EmergencyActivated { get => (bool)GetValue(EmergencyActivatedProperty); set => SetValue(EmergencyActivatedProperty, value); }
    public bool PauseActivated { get => (bool)GetValue(PauseActivatedProperty); set => SetValue(PauseActivatedProperty, value); }
    public bool RefActivated { get => (bool)GetValue(RefActivatedProperty); set => SetValue(RefActivatedProperty, value); }
    public double SpeedSpKmh { get => (double)GetValue(SpeedSpKmhProperty); set => SetValue(SpeedSpKmhProperty, value); }
    public double SpeedCurKmh { get => (double)GetValue(SpeedCurKmhProperty); set => SetValue(SpeedCurKmhProperty, value); }
    public double AngleSpDeg { get => (double)GetValue(AngleSpDegProperty); set => SetValue(AngleSpDegProperty, value); }
    public double AngleCurDeg { get => (double)GetValue(AngleCurDegProperty); set => SetValue(AngleCurDegProperty, value); }
    public AgroBase.Models.Enums.TipoMovimentoDirecional MoveType { get => (AgroBase.Models.Enums.TipoMovimentoDirecional)GetValue(MoveTypeProperty); set => SetValue(MoveTypeProperty, value); }
    public double SpeedControl { get => (double)GetValue(SpeedControlProperty); set => SetValue(SpeedControlProperty, value); }
    public double AngleControl { get => (double)GetValue(AngleControlProperty); set => SetValue(AngleControlProperty, value); }
    public AgroBase.Models.Enums.TipoMovimentoDirecional MoveTypeControl { get => (AgroBase.Models.Enums.TipoMovimentoDirecional)GetValue(MoveTypeControlProperty); set => SetValue(MoveTypeControlProperty, value); }
    public double MaxSteerDeg { get => (double)GetValue(MaxSteerDegProperty); set => SetValue(MaxSteerDegProperty, value); }

    private double _steerCmd, _throttleCmd;
    /// <summary>
    /// Both setters clamp, notify bindings, raise CommandChanged and move the thumb on every
    /// assignment, even when the value is unchanged.
    /// </summary>
    public double SteerCmd { get => _steerCmd; private set { _steerCmd = Math.Clamp(value, -1, 1); Raise(nameof(SteerCmd)); CommandChanged?.Invoke(this, EventArgs.Empty); UpdateThumb(); } }
    public double ThrottleCmd { get => _throttleCmd; private set { _throttleCmd = Math.Clamp(value, -1, 1); Raise(nameof(ThrottleCmd)); CommandChanged?.Invoke(this, EventArgs.Empty); UpdateThumb(); } }
    
    public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;
    private void Raise(string n) => PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(n));

    public event EventHandler? EmergencyClicked;
    public event EventHandler? PauseClicked;
    public event EventHandler? ReferenceClicked;
    public event EventHandler? CommandChanged;


    private void OnEmergencyClick   (object s, RoutedEventArgs e) => EmergencyClicked?.Invoke(this, EventArgs.Empty);
    private void OnRefClick         (object s, RoutedEventArgs e) => ReferenceClicked?.Invoke(this, EventArgs.Empty);
    private void OnPauseClick       (object s, RoutedEventArgs e) => PauseClicked?.Invoke(this, EventArgs.Empty);

    /// <summary>
    /// Handles both Checked and Unchecked. Closing zeroes both commands, which through
    /// CommandChanged sends the default directions, so the last key or drag direction is not left
    /// standing, and forgets the held keys, whose key-up a closed pad ignores.
    /// </summary>
    private void OnManualToggle(object s, RoutedEventArgs e)
    {
        var open = TgManual.IsChecked == true;
        AnimateManual(open);
        if (!open) { SteerCmd = 0; ThrottleCmd = 0; _pressedKeys.Clear(); }

        // Takes keyboard focus so the preview key handlers below receive arrow and WASD keys.
        Focus();
        
        VariaveisControleOperacao.RoverEmFoco?.Controle.MovimentoAutomatico = !open;
        VariaveisControleOperacao.EnviarParametrosOperacao(new(){Controle = VariaveisControleOperacao.RoverEmFoco?.Controle});
    }

    /// <summary>
    /// Measuring with infinite height gives ManualInner's natural height, which is the target
    /// height when opening.
    /// </summary>
    private void AnimateManual(bool open, bool instant = false)
    {
        ManualInner.Measure(new Size(this.ActualWidth, double.PositiveInfinity));
        var targetH = open ? ManualInner.DesiredSize.Height : 0;

        // The container must be visible before it grows, or the animation would run on collapsed
        // content.
        if (open && ManualContainer.Visibility != Visibility.Visible)
            ManualContainer.Visibility = Visibility.Visible;

        // The background canvas covers the 64 px button row plus the panel's target height.
        cnvFundo.Height = 64 + targetH;

        if (instant)
        {
            // Clears a finished animation, whose held value would override the local Height.
            ManualContainer.BeginAnimation(HeightProperty, null);
            ManualContainer.Height = targetH;
            if (!open) ManualContainer.Visibility = Visibility.Collapsed;
            return;
        }

        var anim = new DoubleAnimation { To = targetH, Duration = TimeSpan.FromMilliseconds(180), EasingFunction = new CubicEase { EasingMode = EasingMode.EaseInOut } };
        // When closing, collapsing waits for the animation to finish so the shrink stays visible.
        if (!open) anim.Completed += (_, __) => ManualContainer.Visibility = Visibility.Collapsed;
        ManualContainer.BeginAnimation(HeightProperty, anim);
    }

    protected override void OnPreviewKeyDown(KeyEventArgs e)
    {
        base.OnPreviewKeyDown(e);
        if (TgManual.IsChecked != true) return;

        // A repeated key-down for a key already held is swallowed without resetting the command.
        if (_pressedKeys.Contains(e.Key)) { e.Handled = true; return; }

        _pressedKeys.Add(e.Key);

        switch (e.Key)
        {
            case Key.Up or Key.W:    ThrottleCmd =  1; break;
            case Key.Down or Key.S:  ThrottleCmd = -1; break;
            case Key.Right or Key.D: SteerCmd    =  1; break;
            case Key.Left or Key.A:  SteerCmd    = -1; break;
            // The chained assignment sets ThrottleCmd first, then SteerCmd, so CommandChanged
            // fires twice.
            case Key.Space:          SteerCmd = ThrottleCmd = 0; break;
            // Unchecking raises Unchecked, whose handler OnManualToggle closes the pad.
            case Key.Escape:         TgManual.IsChecked = false; break;
        }
        // Every key pressed while manual mode is open is marked handled, so it does not reach the
        // sliders or the ComboBox.
        e.Handled = true;
    }
    protected override void OnPreviewKeyUp(KeyEventArgs e)
    {
        base.OnPreviewKeyUp(e);
        if (TgManual.IsChecked != true) return;

        _pressedKeys.Remove(e.Key);

        switch (e.Key)
        {
            // Releasing either key of a pair zeroes that axis, even if the opposite key is still
            // held.
            case Key.Up or Key.W or Key.Down or Key.S:  ThrottleCmd = 0; break;
            case Key.Left or Key.A or Key.Right or Key.D: SteerCmd = 0; break;
        }
    }
    
    private void Pad_MouseDown(object s, MouseButtonEventArgs e)
    {
        if (TgManual.IsChecked != true) return;
        // Starts a drag and applies the press point at once, so a single click also commands
        // motion. The pad's border takes the capture, so its move and up handlers keep firing.
        _drag = true; ((UIElement)s).CaptureMouse();
        UpdateFromMouse(e.GetPosition(Pad));
    }
    
    private void Pad_MouseMove(object s, MouseEventArgs e)
    {   
        if (_drag && TgManual.IsChecked == true) UpdateFromMouse(e.GetPosition(Pad));
    }
    
    /// <summary>
    /// Runs regardless of manual mode. Releasing recentres the stick, stopping both axes.
    /// </summary>
    private void Pad_MouseUp(object s, MouseButtonEventArgs e)  
    { 
        _drag = false; 
        ((UIElement)s).ReleaseMouseCapture(); 
        SteerCmd = 0; 
        ThrottleCmd = 0; 
    }
    
    /// <summary>
    /// Maps a point in Pad to stick values. For a 160x160 pad, the centre is (80,80) and maxR is
    /// 70. A point at (10,10) gives dx=dy=-70 and r≈99, which is scaled to about -49.5 each, so
    /// Steer≈-0.71 and Throttle≈+0.71. Y is negated because screen Y grows downward.
    /// </summary>
    private void UpdateFromMouse(Point p)
    {
        var W = Pad.ActualWidth;
        var H = Pad.ActualHeight;
        double cx = W * 0.5;
        double cy = H * 0.5;
        double dx = p.X - cx;
        double dy = p.Y - cy;
        // The 10 px inset matches the thumb's 10 px radius, keeping it inside the ring. This
        // assumes the pad is larger than 20 px, so that maxR stays positive.
        double maxR = Math.Min(W, H) * 0.5 - 10; 
        double r = Math.Sqrt(dx * dx + dy * dy);
        
        if (r > maxR) 
        { 
            dx *= maxR / r; 
            dy *= maxR / r; 
        }
        
        // SteerCmd is set before ThrottleCmd, so every mouse move raises CommandChanged twice.
        SteerCmd = dx / maxR;
        ThrottleCmd = -dy / maxR;
    }

    private bool _drag;

    /// <summary>
    /// Inverse of UpdateFromMouse: turns the -1..1 commands back into a pixel offset from the pad
    /// centre.
    /// </summary>
    private void UpdateThumb()
    {
        if (Thumb == null || ThumbTT == null || Pad == null) return;

        var W = Pad.ActualWidth;
        var H = Pad.ActualHeight;

        double maxR = Math.Min(W, H) * 0.5 - 10;

        ThumbTT.X = SteerCmd * maxR;
        ThumbTT.Y = -ThrottleCmd * maxR;
    }

    /// <summary>
    /// Each argument left null keeps its property unchanged, so callers can pass only what changed.
    /// For example, AtualizarDadosControle(velKmh: 3.2) updates only SpeedCurKmh.
    /// </summary>
    public void AtualizarDadosControle(double? angMax = null, double? angSp = null, double? angCur = null,AgroBase.Models.Enums.TipoMovimentoDirecional? tipoMov = null,double? velSp = null,  double? velKmh = null, bool? emg = null, bool? pause = null, bool? refing = null)
    {
        if (angMax.HasValue) MaxSteerDeg = angMax.Value;
        if (angSp.HasValue)  AngleSpDeg = angSp.Value;
        if (angCur.HasValue) AngleCurDeg = angCur.Value;
        if (tipoMov.HasValue) MoveType = tipoMov.Value;

        if (velSp.HasValue)  SpeedSpKmh = velSp.Value;
        if (velKmh.HasValue) SpeedCurKmh = velKmh.Value;

        if (emg.HasValue) EmergencyActivated = emg.Value;
        if (pause.HasValue) PauseActivated = pause.Value;
        if (refing.HasValue) RefActivated = refing.Value;
    }

    /// <summary>
    /// Flips the local emergency state and passes the new value along, so the button acts as a
    /// latch.
    /// </summary>
    private void ManualControlPad_EmergencyClicked(object? sender, EventArgs e)
    {
        EmergencyActivated = !EmergencyActivated;

        
        VariaveisControleOperacao.EnviarComandoParada(EmergencyActivated);
    }

    private void ManualControlPad_PauseClicked(object? sender, EventArgs e)
    {
        // With an operation running, the button offers to finish it. Otherwise it offers to start
        // one.
        if (VariaveisControleOperacao.RoverEmFoco?.DadosLeitura?.OperacaoIniciada == true)
        {
            if (MessageBox.Show($"Deseja finalizar a operação em andamento?", "Finalizar Operação", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
            {
                VariaveisControleOperacao.EnviarComandoIniciarOperacao(false, false);
            }
        }
        else
        {
                // In automatic mode, starting requires at least one selected street on the loaded
                // map. A missing map or street list also fails this test. In manual mode the check
                // is skipped.
                if (TgManual.IsChecked != true && ((App)Application.Current).Shell.Main?.MAP?.RuasMapaCarregado?.Any(x => x.Selected) != true)
                {
                    MessageBox.Show($"Para iniciar a operação automática, é necessário carregar um mapa e selecionar as ruas onde o equipamento irá operar!",
                        "Parametrização",  MessageBoxButton.OK,  MessageBoxImage.Warning);
                }
                else
                {
                    if (MessageBox.Show($"Deseja iniciar a operação com os parâmetros atuais?", "Iniciar Operação", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
                    {
                        VariaveisControleOperacao.EnviarComandoIniciarOperacao(true, true);
                    }
                }
        }
    }

    private void ManualControlPad_ReferenceClicked(object? sender, EventArgs e)
    {
        RefActivated = !RefActivated;
        VariaveisControleOperacao.EnviarComandoReferenciamento();
    }

    /// <summary>
    /// Reduces each axis to a direction by its sign and sends only on a change of direction. Going
    /// from steer 0.3 to 0.8 stays Direita and sends nothing, while returning to 0 sends the
    /// default once. Speed and angle are read from the sliders at that moment. Convert.ToInt32
    /// rounds halves to even, so 2.5 becomes 2. Moving a slider alone sends nothing.
    /// </summary>
    private void ManualControlPad_CommandChanged(object sender, EventArgs e)
    {
        var DirKey = _steerCmd < 0 ? AgroBase.Models.Enums.Direcao.Esquerda : _steerCmd > 0 ? AgroBase.Models.Enums.Direcao.Direita : default;

        if (_lastDirKey != DirKey)
        {
            VariaveisControleOperacao.EnviarComandoDirecional(DirKey, Convert.ToInt32(AngleControl), MoveTypeControl);  
            _lastDirKey = DirKey;
        }
        
        var MovKey = _throttleCmd < 0 ? AgroBase.Models.Enums.Direcao.Tras : _throttleCmd > 0 ? AgroBase.Models.Enums.Direcao.Frente : default;

        if (_lastMovKey != MovKey)
        {
            VariaveisControleOperacao.EnviarComandoMovimentacao(MovKey, Convert.ToInt32(SpeedControl));
            _lastMovKey = MovKey;
        }
    }
}
