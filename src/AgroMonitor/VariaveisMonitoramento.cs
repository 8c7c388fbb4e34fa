/*
 * MQTT topics the base shares with every rover: its position, the RTCM corrections and the
 * device ids the rovers announce.
 */
namespace AgroMonitor
{
    public static class VariaveisMonitoramento
    {
        public static string TopicoMqttPosicao { get; } = "base/posicao";
        public static string TopicoMqttRTCM { get; } = "base/rtcm";
        public static string TopicoMqttDispositivos { get; } = "dispositivos";
    }
}
