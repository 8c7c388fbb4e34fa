/*
 * One GNSS reading, filled field by field from the NMEA sentences by GpsService on the base and
 * sent as JSON inside each rover's telemetry.
 */
using AgroBase.Models.Enums;

namespace AgroBase.Models
{
    public class GPSModel
    {
        public DateTime Momento { get; set; }
        public DateTime DataHora { get; set; }
        public DateTime UltimoComandoRespondido { get; set; }
        public bool Inicializado { get; set; }
        public int Heartbeat { get; set; }

        public double Latitude { get; set; }
        public double Longitude { get; set; }
        public double LatitudeAnt { get; set; }
        public double LongitudeAnt { get; set; }
        public double Altitude { get; set; }
        public double AltitudeElipsoidal { get; set; }

        /// <summary>
        /// Origin of the local frame: the first RTK fixed position.
        /// </summary>
        public bool EnuOriginSet { get; set; }
        public double Lat0 { get; set; }
        public double Lon0 { get; set; }

        public TiposCorrecaoGPS QualidadeFix { get; set; }
        public TiposDimensaoCorrecaoGPS FixDimensao { get; set; }
        public int NumeroSatelites { get; set; }
        public double PrecisaoHorizontal { get; set; }
        public double PrecisaoCm { get; set; }
        public double PDOP { get; set; }
        public double VDOP { get; set; }
        public double IdadeCorrecao { get; set; }
        public string BaseID { get; set; } = "";
        public bool Ntrip_ativado { get; set; }

        public double OrientacaoReal { get; set; }
        public string TipoOrientacao { get; set; } = "";
        public double AnguloCarroDefinido { get; set; }
        public double VariacaoMagnetica { get; set; }
        public double CursoVerdadeiro { get; set; }
        public double Velocidade { get; set; }
        public double LeverArmLateral { get; set; }

        public GPSTimestampModel TimestampPos { get; set; } = new();
        public GPSTimestampModel TimestampOri { get; set; } = new();

        public List<GPSSatelitesEmVistaModel> SatelitesEmVista { get; set; } = new();
    }

    /// <summary>
    /// Monotonic time in seconds at which a position or heading was read.
    /// </summary>
    public class GPSTimestampModel
    {
        public double valor { get; set; }
    }

    public class GPSSatelitesEmVistaModel
    {
        public string TipoSistema { get; set; } = "";
        public List<GPSSatelitesEmVistaSentencaModel> Sentencas { get; set; } = new();
    }

    public class GPSSatelitesEmVistaSentencaModel
    {
        public int SentencaAtual { get; set; }
        public int SentencasTotal { get; set; }
        public int QuantidadeSatelites { get; set; }
        public List<GPSSatelitesEmVistaDadosModel> Dados { get; set; } = new();
    }

    public class GPSSatelitesEmVistaDadosModel
    {
        public string PRN { get; set; } = "";
        public double Elevacao { get; set; }
        public double Azimute { get; set; }
        public double QualidadeSinal { get; set; }
    }

    /// <summary>
    /// One position sample taken while the base position is being fixed.
    /// </summary>
    public record GgaFix(DateTime TimestampUtc, double LatDeg, double LonDeg, double AltElipsoidalM, TiposCorrecaoGPS FixQuality);
}
