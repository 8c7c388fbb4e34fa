/*
 * Exposes the sprayer view's numeric and boolean inputs as dependency properties and keeps Bicos,
 * a collection of BicoModel objects, sized to QtdBicos. QtdBicos is the only property with a
 * change callback. Setting it runs AtualizarBicos, which grows or shrinks Bicos in place. The
 * other properties are stored as set, with zero or false defaults and no range checks.
 */
using OperationControl.Controls.Pulverizador;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;

namespace OperationControl.Controls {
    public partial class PulverizadorIndicator : UserControl {

        public static readonly DependencyProperty DistanciaEntreBicosCmProperty =
        DependencyProperty.Register(
            nameof(DistanciaEntreBicosCm),
            typeof(double),
            typeof(PulverizadorIndicator),
            new PropertyMetadata(default(double)));

        public double DistanciaEntreBicosCm {
            get => (double)GetValue(DistanciaEntreBicosCmProperty);
            set => SetValue(DistanciaEntreBicosCmProperty, value);
        }

        public static readonly DependencyProperty ComprimentoBarraCmProperty =
        DependencyProperty.Register(
            nameof(ComprimentoBarraCm),
            typeof(double),
            typeof(PulverizadorIndicator),
            new PropertyMetadata(default(double)));

        public double ComprimentoBarraCm {
            get => (double)GetValue(ComprimentoBarraCmProperty);
            set => SetValue(ComprimentoBarraCmProperty, value);
        }

        public static readonly DependencyProperty AlturaBarraProperty =
            DependencyProperty.Register(
                nameof(AlturaBarra),
                typeof(double),
                typeof(PulverizadorIndicator),
                new PropertyMetadata(default(double)));

        public double AlturaBarra {
            get => (double)GetValue(AlturaBarraProperty);
            set => SetValue(AlturaBarraProperty, value);
        }



        public static readonly DependencyProperty IsBombaOnProperty =
         DependencyProperty.Register(
             nameof(IsBombaOn),
             typeof(bool),
             typeof(PulverizadorIndicator),
             new PropertyMetadata(false));

        public bool IsBombaOn {
            get => (bool)GetValue(IsBombaOnProperty);
            set => SetValue(IsBombaOnProperty, value);
        }





        public static readonly DependencyProperty PressaoLinhaProperty =
         DependencyProperty.Register(
             nameof(PressaoLinha),
             typeof(double),
             typeof(PulverizadorIndicator),
             new PropertyMetadata(default(double)));

        public double PressaoLinha {
            get => (double)GetValue(PressaoLinhaProperty);
            set => SetValue(PressaoLinhaProperty, value);
        }



        public static readonly DependencyProperty TempoAtuadoProperty =
         DependencyProperty.Register(
             nameof(TempoAtuado),
             typeof(double),
             typeof(PulverizadorIndicator),
             new PropertyMetadata(default(double)));

        public double TempoAtuado {
            get => (double)GetValue(TempoAtuadoProperty);
            set => SetValue(TempoAtuadoProperty, value);
        }





        public static readonly DependencyProperty VazaoInstantaneaProperty =
         DependencyProperty.Register(
             nameof(VazaoInstantanea),
             typeof(double),
             typeof(PulverizadorIndicator),
             new PropertyMetadata(default(double)));

        public double VazaoInstantanea {
            get => (double)GetValue(VazaoInstantaneaProperty);
            set => SetValue(VazaoInstantaneaProperty, value);
        }



        /// <summary>
        /// WPF runs the callback only when the effective value changes, so setting the same count
        /// again leaves Bicos untouched. With the default of 0, the collection starts empty.
        /// </summary>
        public static readonly DependencyProperty QtdBicosProperty =
        DependencyProperty.Register(
            nameof(QtdBicos),
            typeof(int),
            typeof(PulverizadorIndicator),
            new PropertyMetadata(default(int), OnQtdBicosChanged));

        public int QtdBicos {
            get => (int)GetValue(QtdBicosProperty);
            set => SetValue(QtdBicosProperty, value);
        }

        /// <summary>
        /// Created once and get-only, so one instance lasts for the control's lifetime.
        /// AtualizarBicos edits it in place, so ObservableCollection add and remove notifications
        /// are what keep a bound view in step.
        /// </summary>
        public ObservableCollection<BicoModel> Bicos { get; } = new();

        /// <summary>
        /// The callback is static, as dependency-property callbacks are, so it casts d back to the
        /// instance whose QtdBicos changed.
        /// </summary>
        private static void OnQtdBicosChanged(DependencyObject d, DependencyPropertyChangedEventArgs e) {
            if (d is PulverizadorIndicator uc)
                uc.AtualizarBicos();
        }

        /// <summary>
        /// Brings Bicos to QtdBicos by appending or trimming at the end, so existing models keep
        /// their state. For example, going from 3 to 5 adds models with Index 4 and 5, and going
        /// from 5 to 2 removes the models with Index 5, 4 and 3.
        /// </summary>
        private void AtualizarBicos() {
            int novaQtd = QtdBicos;

            // A negative count is treated as zero, which empties the collection.
            if (novaQtd < 0)
                novaQtd = 0;

            int atual = Bicos.Count;

            if (novaQtd > atual) {
                // Index is one-based and continues from the current count. It matches the position
                // only because removals always take the last item.
                for (int i = atual + 1; i <= novaQtd; i++)
                    Bicos.Add(new BicoModel { Index = i });
            } else if (novaQtd < atual) {
                // Removing from the end keeps the remaining Index values contiguous from 1.
                while (Bicos.Count > novaQtd)
                    Bicos.RemoveAt(Bicos.Count - 1);
            }
        }



        public static readonly DependencyProperty LarguraRuaCmProperty =
        DependencyProperty.Register(
            nameof(LarguraRuaCm),
            typeof(double),
            typeof(PulverizadorIndicator),
            new PropertyMetadata(default(double)));

        public double LarguraRuaCm {
            get => (double)GetValue(LarguraRuaCmProperty);
            set => SetValue(LarguraRuaCmProperty, value);
        }



        /// <summary>
        /// LarguraRuaCm and ErroLateralCm, like the other plain properties here, accept any double,
        /// including negatives.
        /// </summary>
        public static readonly DependencyProperty ErroLateralCmProperty =
        DependencyProperty.Register(
            nameof(ErroLateralCm),
            typeof(double),
            typeof(PulverizadorIndicator),
            new PropertyMetadata(default(double)));

        public double ErroLateralCm {
            get => (double)GetValue(ErroLateralCmProperty);
            set => SetValue(ErroLateralCmProperty, value);
        }






    }
}
