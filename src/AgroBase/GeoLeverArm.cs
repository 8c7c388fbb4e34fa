/*
 * Lever-arm correction: moves a GNSS antenna position to the vehicle's reference point from the
 * heading, given how far the antenna sits ahead of and to the right of that point, in metres.
 */
namespace AgroBase.Models
{
    public class GeoLeverArm
    {
        private const double RaioTerraM = 6378137.0;

        private readonly double _frontal;
        private readonly double _lateral;
        private readonly bool _remoto;
        private readonly bool _paraTras;

        /// <param name="frontal">Antenna distance ahead of the reference point (m).</param>
        /// <param name="lateral">Antenna distance to the right of the reference point (m).</param>
        /// <param name="remoto">True moves the position out to the remote point instead of back from the antenna.</param>
        /// <param name="paraTras">True when the heading points to the vehicle's rear.</param>
        public GeoLeverArm(double frontal, double lateral, bool remoto, bool paraTras)
        {
            _frontal = frontal;
            _lateral = lateral;
            _remoto = remoto;
            _paraTras = paraTras;
        }

        /// <summary>
        /// Flat-earth step over the offset rotated by the heading (degrees clockwise from north).
        /// </summary>
        public (double latitude, double longitude) FixLeverArmLatLon_Fast(double latitude, double longitude, double headingGraus)
        {
            var heading = (headingGraus + (_paraTras ? 180.0 : 0.0)) * Math.PI / 180.0;
            var norte = _frontal * Math.Cos(heading) - _lateral * Math.Sin(heading);
            var leste = _frontal * Math.Sin(heading) + _lateral * Math.Cos(heading);
            var sinal = _remoto ? 1.0 : -1.0;

            var dLat = sinal * norte / RaioTerraM * 180.0 / Math.PI;
            var dLon = sinal * leste / (RaioTerraM * Math.Cos(latitude * Math.PI / 180.0)) * 180.0 / Math.PI;
            return (latitude + dLat, longitude + dLon);
        }
    }
}
