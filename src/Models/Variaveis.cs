/*
 * Holds process-wide MQTT and GPS service instances and a logger that writes to debug output.
 * IniciarMQTT first unsubscribes from and drops the topics of any previous MQTT service. It then
 * connects a new client to the local broker, registers the position, RTCM and device topics, and
 * creates GpsService last.
 */
using AgroBase.Models;
using AgroBase.Services;
using AgroMonitor;
using OperationControl.Services;
using System.Diagnostics;
using System.IO.Ports;


namespace OperationControl.Models
{
    public class Variaveis
    {
        public static MqttService MqttService;
        public static GpsService GpsService;

        public static void MostrarLog(string message)
        {
            Debug.WriteLine(message);
        }

        /// <summary>
        /// As async void it cannot be awaited by callers, so GpsService stays null until every
        /// topic registration has completed.
        /// </summary>
        public static async void IniciarMQTT()
        {
            if (MqttService != null)
            {
                var topicosLeitura = MqttService.Topicos.Where(x => x.Inscrever);
                foreach (var topico in topicosLeitura)
                {
                    await MqttService.UnsubscribeAsync(topico);
                }
                MqttService.Topicos.Clear();
            }

            MqttService = new MqttService("localhost", 1883, "base", true, (string msg) => MostrarLog("[MQTT localhost:1883] - " + msg));

            // assinar tópico de posição
            await MqttService.AdicionarNovoTopico(VariaveisMonitoramento.TopicoMqttPosicao, false);

            // assinar tópico de correção RTCM
            await MqttService.AdicionarNovoTopico(VariaveisMonitoramento.TopicoMqttRTCM, false);

            // assinar tópico de disposotivos para ping (LED) e device_id
            await MqttService.AdicionarNovoTopico(VariaveisMonitoramento.TopicoMqttDispositivos, true, 1, async (MqttService.MqttTopicosMensagensModel message) => {
                // Each device message's payload is passed to AdicionarNovoRoverNaRede, and
                // failures are logged instead of escaping the MQTT handler.
                try
                {

                    VariaveisControleOperacao.AdicionarNovoRoverNaRede(message.Mensagem);
                }
                catch (Exception ex)
                {
                    MostrarLog("Erro ao deserializar ping do rover: " + ex.Message);
                }
            }); 
            
            GpsService = new GpsService();
        }
    }
}
