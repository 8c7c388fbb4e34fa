/*
 * Number and coordinate helpers for the NMEA parsers. Text is read with the invariant culture;
 * what does not parse gives NaN (or 0 for integers) instead of throwing.
 */
using System.Globalization;

namespace AgroBase.Models
{
    public static class GPSUtils
    {
        public static double ParseDouble(string texto)
            => double.TryParse(texto, NumberStyles.Float, CultureInfo.InvariantCulture, out var valor) ? valor : double.NaN;

        public static int ParseInt(string texto)
            => int.TryParse(texto, NumberStyles.Integer, CultureInfo.InvariantCulture, out var valor) ? valor : 0;

        /// <summary>
        /// Degrees and minutes ("dddmm.mmmm", with digitosGraus degree digits) to unsigned decimal
        /// degrees.
        /// </summary>
        public static double DmmToDecimal(string dmm, int digitosGraus)
        {
            if (dmm == null || dmm.Length <= digitosGraus) return double.NaN;
            return ParseDouble(dmm.Substring(0, digitosGraus)) + ParseDouble(dmm.Substring(digitosGraus)) / 60.0;
        }

        /// <summary>
        /// As DmmToDecimal, negative for the S and W hemispheres.
        /// </summary>
        public static double ConvertToDecimalDegrees(string dmm, string hemisferio, int digitosGraus)
        {
            var graus = DmmToDecimal(dmm, digitosGraus);
            return hemisferio is "S" or "W" ? -graus : graus;
        }

        /// <summary>
        /// An angle brought into [0, 360).
        /// </summary>
        public static double NormalizarAngulo(double angulo)
        {
            angulo %= 360.0;
            return angulo < 0 ? angulo + 360.0 : angulo;
        }
    }
}
