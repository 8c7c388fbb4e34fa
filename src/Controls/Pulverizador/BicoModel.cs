/*
 * Holds one nozzle's state as a plain object that raises PropertyChanged for binding.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;

namespace OperationControl.Controls.Pulverizador {
    public class BicoModel : INotifyPropertyChanged {
        public int Index { get; set; }

        private double _anguloControle;
        public double AnguloControle {
            get => _anguloControle;
            // The setter raises the event on every assignment, even when the value is unchanged.
            set { _anguloControle = value; OnPropertyChanged(); }
        }

        /// <summary>
        /// OpeningAngle, TempoAtuado, Atuacoes and Index are auto-properties that raise no
        /// notification, so changing them after a binding has read them leaves the target stale.
        /// </summary>
        public double OpeningAngle { get; set; }

        private bool _isCommandOn;
        public bool IsCommandOn {
            get => _isCommandOn;
            set { _isCommandOn = value; OnPropertyChanged(); }
        }

        private bool _isSpraying;
        public bool IsSpraying {
            get => _isSpraying;
            set { _isSpraying = value; OnPropertyChanged(); }
        }

        private double _vazao;
        public double Vazao {
            get => _vazao;
            set { _vazao = value; OnPropertyChanged(); }
        }

        public double TempoAtuado { get; set; }
        public int Atuacoes { get; set; }

        public event PropertyChangedEventHandler? PropertyChanged;
        /// <summary>
        /// CallerMemberName fills propName with the calling property's name, so setters pass no
        /// argument.
        /// </summary>
        protected void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string? propName = null)
            => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propName));
    }
}
