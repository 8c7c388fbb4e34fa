using System;
using System.Windows;
using System.Windows.Data;

namespace OperationControl.Controls.Pulverizador {
    /// <summary>
    /// This converts a boom height in centimetres into a top margin in pixels. It maps 1 cm to 1
    /// px, measured upward from GroundTop.
    /// </summary>
    public class AlturaBarraToMarginFisicaConverter : IValueConverter {
        // Topo absoluto da roda no espaço do grid bruto
        public double GroundTop { get; set; } = 1006;

        // Topo do vidro (80 px)
        public double Top80Px { get; set; } = 430;

        // Altura máxima real (80 px)
        public double AlturaMaxCm { get; set; } = 150.0;

        // Offset total da barra (lever arm + gap) em pixels na base
        public double BarraOffset { get; set; } = 49.0;

        /// <summary>
        /// A non-double value, such as null or an int, yields a zero Thickness.
        /// </summary>
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture) {
            // --- Converter segura ---
            if (value is not double alturaReal)
                return new Thickness(0);

            // --- Se valor inválido ou zero → barra colada na base ---
            if (alturaReal <= 0 || double.IsNaN(alturaReal) || double.IsInfinity(alturaReal)) {
                // With the defaults, this gives 1006 - 49 = 957 px, the margin of a 0 cm height.
                return new Thickness(0, GroundTop - BarraOffset, 0, 0);
            }

            // --- Vai para o eixo onde 0 cm = base da roda ---
            double base_y = GroundTop - alturaReal;

            // --- Margem superior absoluta ---
            double topMargin = base_y - BarraOffset;

            // --- Clamp: nunca acima do topo do vidro ---
            if (topMargin < Top80Px)
                topMargin = Top80Px;

            // --- Clamp extra: nunca ultrapassar altura máxima física do vidro ---
            double minAbs = GroundTop - AlturaMaxCm - BarraOffset;
            // minAbs is 807 with the defaults, so the result is never below 807. For example, a
            // height of 100 gives 1006 - 100 - 49 = 857, but a height of 600 would give 357 and is
            // raised to 807, the margin of the 150 cm maximum.
            if (topMargin < minAbs)
                topMargin = minAbs;

            return new Thickness(0, topMargin, 0, 0);
        }

        /// <summary>
        /// This is one-way only. Any value converts back to 0.0.
        /// </summary>
        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture) {
            return 0.0;
        }
    }
}
