/*
 * Displays a centred text label through a single dependency property bound in the markup.
 */
using System.Windows;
using System.Windows.Controls;

namespace OperationControl.Controls
{
    public partial class RiskMeter : UserControl
    {
        /// <summary>
        /// Defaults to "Risco" when no Label is set.
        /// </summary>
        public static readonly DependencyProperty LabelProperty =
            DependencyProperty.Register(nameof(Label), typeof(string), typeof(RiskMeter),
                new PropertyMetadata("Risco"));

        public RiskMeter()
        {
            InitializeComponent();
        }

        public string Label
        {
            get => (string)GetValue(LabelProperty);
            set => SetValue(LabelProperty, value);
        }
    }
}
