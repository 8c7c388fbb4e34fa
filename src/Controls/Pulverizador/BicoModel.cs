using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;

namespace OperationControl.Controls.Pulverizador {
    /// <summary>
    /// This holds per-nozzle state for binding to BicoLequeIndicator. Index is 1-based and is set
    /// by PulverizadorIndicator.
    /// </summary>
    public class BicoModel : INotifyPropertyChanged {
        public int Index { get; set; }

        private double _angulo;
        public double AnguloControle {
            get => _angulo;
            set { _angulo = value; OnPropertyChanged(); }
        }

        /// <summary>
        /// OpeningAngle, TempoAtuado, Atuacoes and Index do not raise PropertyChanged. A binding
        /// shows their value at bind time but not later changes.
        /// </summary>
        public double OpeningAngle { get; set; }

        private bool _isOn;
        public bool IsCommandOn {
            get => _isOn;
            set { _isOn = value; OnPropertyChanged(); }
        }

        private bool _spr;
        public bool IsSpraying {
            get => _spr;
            set { _spr = value; OnPropertyChanged(); }
        }

        private double _vz;
        public double Vazao {
            get => _vz;
            set { _vz = value; OnPropertyChanged(); }
        }

        public double TempoAtuado { get; set; }
        public int Atuacoes { get; set; }

        public event PropertyChangedEventHandler? PropertyChanged;
        /// <summary>
        /// CallerMemberName fills in the calling property's name, so setters can call this with no
        /// arguments.
        /// </summary>
        protected void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string? propName = null)
            => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propName));
    }
}
