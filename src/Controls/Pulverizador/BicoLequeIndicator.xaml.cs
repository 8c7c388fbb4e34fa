/*
 * Declares the bindable state of one nozzle indicator: two on/off flags, two angles, a flow value,
 * an actuated time and an actuation count. Each value is a WPF dependency property with a false or
 * zero default and no change callback. The class only stores what bindings or callers set, and it
 * neither derives one value from another nor reacts when one changes.
 */
using System.Windows;
using System.Windows.Controls;

namespace OperationControl.Controls.Pulverizador {
    public partial class BicoLequeIndicator : UserControl {

        /// <summary>
        /// Registered without a change or coercion callback, so any bool is kept as set. Bindings
        /// write through SetValue directly, so logic added to the CLR wrapper below would not run
        /// for bound updates.
        /// </summary>
        public static readonly DependencyProperty IsCommandOnProperty =
        DependencyProperty.Register(
            nameof(IsCommandOn),
            typeof(bool),
            typeof(BicoLequeIndicator),
            new PropertyMetadata(false));

        public bool IsCommandOn {
            get => (bool)GetValue(IsCommandOnProperty);
            set => SetValue(IsCommandOnProperty, value);
        }




        public static readonly DependencyProperty IsSprayingProperty =
            DependencyProperty.Register(
                nameof(IsSpraying),
                typeof(bool),
                typeof(BicoLequeIndicator),
                new PropertyMetadata(false));

        public bool IsSpraying {
            get => (bool)GetValue(IsSprayingProperty);
            set => SetValue(IsSprayingProperty, value);
        }




        /// <summary>
        /// Both angles default to 0.0 and accept any double, including negatives or NaN, because no
        /// validation callback is registered.
        /// </summary>
        public static readonly DependencyProperty AnguloControleProperty =
        DependencyProperty.Register(
            nameof(AnguloControle),
            typeof(double),
            typeof(BicoLequeIndicator),
            new PropertyMetadata(0.0));

        public double AnguloControle {
            get => (double)GetValue(AnguloControleProperty);
            set => SetValue(AnguloControleProperty, value);
        }






        public static readonly DependencyProperty OpeningAngleProperty =
        DependencyProperty.Register(
            nameof(OpeningAngle),
            typeof(double),
            typeof(BicoLequeIndicator),
            new PropertyMetadata(0.0));

        public double OpeningAngle {
            get => (double)GetValue(OpeningAngleProperty);
            set => SetValue(OpeningAngleProperty, value);
        }




        public static readonly DependencyProperty VazaoProperty =
            DependencyProperty.Register(
                nameof(Vazao),
                typeof(double),
                typeof(BicoLequeIndicator),
                new PropertyMetadata(0.0));

        public double Vazao {
            get => (double)GetValue(VazaoProperty);
            set => SetValue(VazaoProperty, value);
        }



        public static readonly DependencyProperty TempoAtuadoProperty =
            DependencyProperty.Register(
                nameof(TempoAtuado),
                typeof(double),
                typeof(BicoLequeIndicator),
                new PropertyMetadata(0.0));

        public double TempoAtuado {
            get => (double)GetValue(TempoAtuadoProperty);
            set => SetValue(TempoAtuadoProperty, value);
        }




        /// <summary>
        /// The metadata default here must be the int literal 0 rather than 0.0, because WPF throws
        /// at registration when the default value's type differs from the registered property type.
        /// </summary>
        public static readonly DependencyProperty AtuacoesProperty =
            DependencyProperty.Register(
                nameof(Atuacoes),
                typeof(int),
                typeof(BicoLequeIndicator),
                new PropertyMetadata(0));

        public int Atuacoes {
            get => (int)GetValue(AtuacoesProperty);
            set => SetValue(AtuacoesProperty, value);
        }


    }
}
