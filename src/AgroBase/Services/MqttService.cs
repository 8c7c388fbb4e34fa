/*
 * MQTT client of the base over MQTTnet. It connects on creation, keeps the registered topics,
 * subscribes those marked Inscrever and hands each incoming message to its topic's handler. With
 * reconectar set it connects again when the link drops and subscribes every topic again.
 */
using System.Text;
using MQTTnet;
using MQTTnet.Protocol;

namespace AgroBase.Services
{
    public class MqttService
    {
        /// <summary>
        /// A registered topic: its name, whether it is subscribed, its QoS and its message handler.
        /// </summary>
        public class MqttTopicoModel
        {
            public string Topico { get; set; }
            public bool Inscrever { get; set; }
            public int QoS { get; set; }
            public Func<MqttTopicosMensagensModel, Task>? Handler { get; set; }
        }

        public class MqttTopicosMensagensModel
        {
            public string Mensagem { get; set; }
        }

        private const int EsperaReconexaoMs = 2000;

        private readonly IMqttClient _cliente;
        private readonly MqttClientOptions _opcoes;
        /// <summary>
        /// Controls both Conectar's retry loop and whether a dropped link starts a new attempt.
        /// </summary>
        private readonly bool _reconectar;
        private readonly Action<string> _log;
        /// <summary>
        /// Latest connection attempt. PublishAsync awaits it, and the disconnect handler replaces
        /// it with a new attempt.
        /// </summary>
        private Task _conexao;

        /// <summary>
        /// Every read and add of this list locks the list itself.
        /// </summary>
        public List<MqttTopicoModel> Topicos { get; } = new();

        public MqttService(string host, int porta, string clientId, bool reconectar, Action<string> log)
        {
            _reconectar = reconectar;
            _log = log;
            // With a clean session the broker keeps no subscriptions between connections. That is
            // why ConnectedAsync subscribes every marked topic again on each connect.
            _opcoes = new MqttClientOptionsBuilder()
                .WithTcpServer(host, porta)
                .WithClientId(clientId)
                .WithCleanSession()
                .Build();

            _cliente = new MqttClientFactory().CreateMqttClient();
            // Wired before the first connect, so no message arriving right after connecting misses
            // dispatch.
            _cliente.ApplicationMessageReceivedAsync += MensagemRecebida;
            // Runs on every successful connect, reconnects included. It subscribes only topics
            // whose Inscrever is set at that moment, so a topic cleared by UnsubscribeAsync is not
            // renewed.
            _cliente.ConnectedAsync += async _ =>
            {
                _log("Conectado");
                foreach (var topico in TopicosInscritos())
                    await Inscrever(topico);
            };
            _cliente.DisconnectedAsync += e =>
            {
                // A new attempt starts only when the link had been up.
                if (e.ClientWasConnected)
                {
                    _log("Desconectado: " + e.Reason);
                    // Not awaited; storing it makes later publishes wait for the new attempt.
                    if (_reconectar) _conexao = Conectar();
                }
                return Task.CompletedTask;
            };

            _conexao = Conectar();
        }

        /// <summary>
        /// Tries until connected, or once when reconnecting is off.
        /// </summary>
        private async Task Conectar()
        {
            // With _reconectar set, this loops every 2 s until the broker accepts. Without it, a
            // failure returns normally: _conexao then completes, and a later publish fails at the
            // client and is logged.
            while (true)
            {
                try
                {
                    await _cliente.ConnectAsync(_opcoes);
                    return;
                }
                catch (Exception ex)
                {
                    _log("Falha ao conectar: " + ex.Message);
                    if (!_reconectar) return;
                }
                await Task.Delay(EsperaReconexaoMs);
            }
        }

        private List<MqttTopicoModel> TopicosInscritos()
        {
            // The copy is taken under the lock, so subscription and dispatch iterate a snapshot
            // while AdicionarNovoTopico may add to the list.
            lock (Topicos) return Topicos.Where(x => x.Inscrever).ToList();
        }

        private async Task Inscrever(MqttTopicoModel topico)
        {
            try
            {
                // The int QoS is cast straight to the MQTTnet level (0, 1 or 2); no other value is
                // checked here.
                await _cliente.SubscribeAsync(new MqttClientSubscribeOptionsBuilder()
                    .WithTopicFilter(topico.Topico, (MqttQualityOfServiceLevel)topico.QoS)
                    .Build());
            }
            catch (Exception ex)
            {
                _log($"Falha ao assinar {topico.Topico}: {ex.Message}");
            }
        }

        private async Task MensagemRecebida(MqttApplicationMessageReceivedEventArgs e)
        {
            var nome = e.ApplicationMessage.Topic;
            var mensagem = new MqttTopicosMensagensModel { Mensagem = e.ApplicationMessage.ConvertPayloadToString() };
            // Matching is exact string equality on the topic name. A filter with + or # is
            // subscribed, but its handler is not called for the concrete topics it matches.
            // Duplicate registrations each get the message, in list order.
            foreach (var topico in TopicosInscritos().Where(x => x.Topico == nome && x.Handler != null))
            {
                try
                {
                    await topico.Handler!(mensagem);
                }
                catch (Exception ex)
                {
                    // A failing handler is logged, and the remaining handlers for the topic still
                    // run.
                    _log($"Erro ao tratar mensagem de {nome}: {ex.Message}");
                }
            }
        }

        /// <summary>
        /// Registers the topic; when inscrever is set it is subscribed now if connected, and on
        /// every (re)connection.
        /// </summary>
        public async Task AdicionarNovoTopico(string topico, bool inscrever, int qos = 1, Func<MqttTopicosMensagensModel, Task>? handler = null)
        {
            var item = new MqttTopicoModel { Topico = topico, Inscrever = inscrever, QoS = qos, Handler = handler };
            // Added before subscribing, so a reconnect in between still picks it up. When offline,
            // ConnectedAsync subscribes it on the next connect.
            lock (Topicos) Topicos.Add(item);
            if (inscrever && _cliente.IsConnected)
                await Inscrever(item);
        }

        public async Task UnsubscribeAsync(MqttTopicoModel topico)
        {
            // Cleared first, so reconnections skip it and MensagemRecebida no longer dispatches to
            // its handler, even when offline. The entry stays in Topicos.
            topico.Inscrever = false;
            if (!_cliente.IsConnected) return;
            try
            {
                await _cliente.UnsubscribeAsync(topico.Topico);
            }
            catch (Exception ex)
            {
                _log($"Falha ao cancelar {topico.Topico}: {ex.Message}");
            }
        }

        /// <summary>
        /// The text is sent as UTF-8 bytes.
        /// </summary>
        public Task PublishAsync(MqttTopicoModel topico, string mensagem, bool reter)
            => PublishAsync(topico, Encoding.UTF8.GetBytes(mensagem), reter);

        /// <summary>
        /// Waits for a pending connection first; a message that cannot be sent is logged and
        /// dropped.
        /// </summary>
        public async Task PublishAsync(MqttTopicoModel topico, byte[] mensagem, bool reter)
        {
            try
            {
                // With reconnection on, this can wait indefinitely while the broker is
                // unreachable, since Conectar keeps retrying.
                await _conexao;
                await _cliente.PublishAsync(new MqttApplicationMessageBuilder()
                    .WithTopic(topico.Topico)
                    .WithPayload(mensagem)
                    .WithQualityOfServiceLevel((MqttQualityOfServiceLevel)topico.QoS)
                    .WithRetainFlag(reter)
                    .Build());
            }
            catch (Exception ex)
            {
                _log($"Falha ao publicar em {topico.Topico}: {ex.Message}");
            }
        }
    }
}
