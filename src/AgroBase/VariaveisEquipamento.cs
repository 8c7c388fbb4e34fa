/*
 * MQTT topics of each rover, "<id>" standing for the rover's device id, and the time between
 * position broadcasts.
 */
namespace AgroBase.Models
{
    public static class VariaveisEquipamento
    {
        public static string TopicoMqttHeartbeat { get; } = "rover/<id>/heartbeat";
        public static string TopicoMqttComandos { get; } = "rover/<id>/comandos";
        public static string TopicoMqttTelemetria { get; } = "rover/<id>/telemetria";
        public static string TopicoMqttParametros { get; } = "rover/<id>/parametros";

        /// <summary>
        /// Milliseconds between position broadcasts (5000 = 5 s).
        /// </summary>
        public static int TempoEntrePingsConexao { get; } = 5000;
    }
}
