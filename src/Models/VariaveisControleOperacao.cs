/*
 * Keeps the ground station's shared table of rovers and sends every operator command to them over
 * MQTT. A rover enters the table through AdicionarNovoRoverNaRede, which subscribes its heartbeat,
 * command, telemetry and parameter topics. From then on, telemetry and parameter messages refresh
 * its entry and the screens. Each call to AtualizarListaRoversNaRede recomputes which rovers have
 * gone silent for TempoRoverVivo seconds or more. The command methods build an
 * OperacaoComandoBaseModel and hand it to EnviarDadosControle, which publishes it as JSON on the
 * command topic of SelectedRoverId, so the rover chosen on screen is the one commanded. Additions
 * to and removals from RoversNaRede in this class are made under _RoversLock, because MQTT
 * handlers change the list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using AgroBase;
using AgroBase.Models;
using AgroBase.Models.Enums;
using AgroBase.Models.Operacoes;
using Newtonsoft.Json;

using System.Diagnostics;



namespace OperationControl.Models
{
    public class VariaveisControleOperacao
    {
        public static double LeverArmFrontal { get; } = 0;

        public static double LeverArmLateral { get; } = 0;

        /// <summary>
        /// Marker id for the base station: it is the default selection and heads the device list
        /// sent to the main window.
        /// </summary>
        public static readonly string BaseMarkerID = "BASE";
        /// <summary>
        /// Lock for RoversNaRede, which the telemetry and parameter handlers modify from MQTT
        /// callbacks.
        /// </summary>
        private static readonly object _RoversLock = new();
        /// <summary>
        /// One entry per rover id; a parameters message replaces an entry as a whole object instead
        /// of updating it.
        /// </summary>
        public static List<OperacaoParametrosModel> RoversNaRede { get; set; } = new();

        /// <summary>
        /// Liveness window: a rover whose last telemetry arrived this many seconds ago or more is
        /// treated as dead.
        /// </summary>
        private static double TempoRoverVivo = 5; //5 segundos

        /// <summary>
        /// Re-entry flag for AdicionarNovoRoverNaRede; while one add is running, further calls
        /// return at once.
        /// </summary>
        private static bool AdicionandoNovoRover = false;

        /// <summary>
        /// Connected with a base fix whose CorrecaoAbsoluta is true gives atencao; connected
        /// without that gives ok; a missing or disconnected GpsService gives erro.
        /// </summary>
        public static StatusModulo StatusBase => Variaveis.GpsService?.IsConnected == true && Variaveis.GpsService?.BaseFix?.CorrecaoAbsoluta == true
                                                        ? StatusModulo.atencao
                                                        : Variaveis.GpsService?.IsConnected == true
                                                            ? StatusModulo.ok
                                                            : StatusModulo.erro;

        /// <summary>
        /// Every command method publishes to this id, and EnviarDadosControle sends only if a
        /// command topic for it is registered.
        /// </summary>
        public static string SelectedRoverId { get; set; } = BaseMarkerID;

        /// <summary>
        /// Null when no listed rover has the selected id; read under _RoversLock, because the
        /// parameters handler replaces entries from MQTT callbacks.
        /// </summary>
        public static OperacaoParametrosModel? RoverEmFoco { get { lock (_RoversLock) return RoversNaRede.FirstOrDefault(x => x.RoverId == SelectedRoverId); } }

        public static bool BaseEmFoco => SelectedRoverId == BaseMarkerID;

        //Adiciona um novo Rover a lista de Rovers na rede, e adiciona os tópicos MQTT para ele
        public static async void AdicionarNovoRoverNaRede(string device_id)
        {
            // A call arriving during another add is dropped, not queued, so its id is only added
            // by a later call.
            if (AdicionandoNovoRover)
                return;
            AdicionandoNovoRover = true;

            try
            {
                // A null or empty id adds nothing; the finally block still clears the flag.
                if (!string.IsNullOrEmpty(device_id))
                {
                    var rover_ja_adicionado = false;
                    lock (_RoversLock)
                    {
                        rover_ja_adicionado = RoversNaRede.Any(x => x.RoverId == device_id);
                    }
                    // The new entry starts unconfigured and alive, with its reading time set to
                    // now, so the liveness check gives it TempoRoverVivo seconds to send its first
                    // telemetry.
                    if (!rover_ja_adicionado)
                    {
                        lock (_RoversLock)
                        {
                            RoversNaRede.Add(new OperacaoParametrosModel()
                            {
                                RoverId = device_id,
                                Configurado = false,
                                Alive = true,
                                DadosLeitura = new OperacaoSensoriamentoLogModel() { Momento = DateTime.Now }
                            });
                        }

                        //Ao adicionar um novo rover, adicionar os novos tópicos mqtt (telemetria, heartbeat, comandos do usuario)

                        var t_hbt = Variaveis.MqttService.Topicos.Any(x => x.Topico == VariaveisEquipamento.TopicoMqttHeartbeat.Replace("<id>", device_id));
                        // Each topic name comes from its template with "<id>" replaced by the
                        // device id, and is subscribed only if Topicos lacks it, so repeating an
                        // id never subscribes twice. Heartbeat and command topics get no message
                        // handler.
                        if (!t_hbt)
                            await Variaveis.MqttService.AdicionarNovoTopico(VariaveisEquipamento.TopicoMqttHeartbeat.Replace("<id>", device_id), false, 2, null);

                        var t_cmd = Variaveis.MqttService.Topicos.Any(x => x.Topico == VariaveisEquipamento.TopicoMqttComandos.Replace("<id>", device_id));
                        if (!t_cmd)
                            await Variaveis.MqttService.AdicionarNovoTopico(VariaveisEquipamento.TopicoMqttComandos.Replace("<id>", device_id), false, 2, null);



                        var t_tel = Variaveis.MqttService.Topicos.Any(x => x.Topico == VariaveisEquipamento.TopicoMqttTelemetria.Replace("<id>", device_id));
                        if (!t_tel)
                            await Variaveis.MqttService.AdicionarNovoTopico(VariaveisEquipamento.TopicoMqttTelemetria.Replace("<id>", device_id), true, 1, async (message) =>
                            {
                                try
                                {

                                    string json = message.Mensagem;
                                    // An empty payload is ignored; a payload that fails to parse
                                    // is caught below and logged with the rover id.
                                    if (!string.IsNullOrEmpty(json))
                                    {
                                        var objRetorno = JsonConvert.DeserializeObject<OperacaoSensoriamentoLogModel>(json);
                                        if (objRetorno != null)
                                        {
                                            // The lock covers only the lookup and the swap; the
                                            // screen refresh runs after it is released.
                                            lock (_RoversLock)
                                            {
                                                //Obtem o rover desejado
                                                var rover = RoversNaRede.FirstOrDefault(x => x.RoverId == device_id);
                                                //Atualiza os dados de leitura
                                                if (rover != null)
                                                {
                                                    // The whole reading is replaced, not merged, and its
                                                    // time is overwritten with the local arrival time,
                                                    // so liveness depends on when messages arrive here,
                                                    // not on the time the rover wrote.
                                                    objRetorno.Momento = DateTime.Now; //Atualiza o momento da última leitura
                                                    rover.DadosLeitura = objRetorno;
                                                }
                                            }



                                            //Atualiza os dados na tela (se necessário)
                                            ((App)App.Current).Shell.Main?.AtualizarDadosTela_Telemetria(device_id);
                                        }
                                    }
                                }
                                catch (Exception ex)
                                {
                                    //Erro ao deserializar os dados de telemetria
                                    Variaveis.MostrarLog($"Erro ao deserializar dados de telemetria do rover {device_id}: {ex.Message}");
                                }
                            });

                        var t_par = Variaveis.MqttService.Topicos.Any(x => x.Topico == VariaveisEquipamento.TopicoMqttParametros.Replace("<id>", device_id));
                        if (!t_par)
                            await Variaveis.MqttService.AdicionarNovoTopico(VariaveisEquipamento.TopicoMqttParametros.Replace("<id>", device_id), true, 1, async (message) =>
                            {
                                try
                                {

                                    string json = message.Mensagem;
                                    if (!string.IsNullOrEmpty(json))
                                    {
                                        // The parameters payload is parsed as a full rover entry,
                                        // including RoverId and Controle.
                                        var objRetorno = JsonConvert.DeserializeObject<OperacaoParametrosModel>(json);
                                        lock (_RoversLock)
                                        {
                                            //Obtem o rover desejado
                                            var rover = RoversNaRede.FirstOrDefault(x => x.RoverId == device_id);
                                            //Substitui o rover pelos dados atualizados
                                            if (rover != null)
                                            {
                                                // The new object goes to the end of the list, and
                                                // all its fields come from the JSON, not from the
                                                // old entry. If the rover is no longer listed,
                                                // nothing is stored, but the screen is still
                                                // refreshed.
                                                RoversNaRede.Remove(rover); //Remove o rover antigo
                                                RoversNaRede.Add(objRetorno); //Adiciona o rover com os dados atualizados
                                            }
                                        }
                                        ((App)App.Current).Shell.Main?.AtualizarDadosTela_ParametrosOperacao(objRetorno.Controle);
                                    }
                                }
                                catch (Exception ex)
                                {
                                    //Erro ao deserializar os dados de parametros
                                    Variaveis.MostrarLog($"Erro ao deserializar dados de parametros do rover {device_id}: {ex.Message}");
                                }
                            });

                        //Ao adicionar um novo rover, atualizar a lista de dispositivos no main window
                        var dispositivos_ids = new List<string>() { BaseMarkerID }; //Obtém os IDs dos dispositivos na rede 
                        // The base id comes first; Union drops duplicates and keeps first-seen
                        // order, e.g. rovers R1, R2 give BASE, R1, R2. The parameter request that
                        // follows goes to device_id, whichever device is selected.
                        lock (_RoversLock)
                        {
                            dispositivos_ids = dispositivos_ids.Union(RoversNaRede.Select(x => x.RoverId).ToList()).ToList();
                        }
                        ((App)App.Current).Shell.Main?.AtualizarListaDispositivos(dispositivos_ids); //Atualiza a lista no main window

                        //Requisita os dados de configuração do novo rover
                        RequisitarParametrosOperacao(device_id);
                    }
                }

            }
            finally
            {
                // Cleared even when a subscription throws, so later adds are not blocked.
                AdicionandoNovoRover = false;
            }
        }

        //Verifica se os rovers ainda estão "vivos", e caso não estejam, marca os rovers "mortos" como desconectados no mapa
        private static bool AtualizandoListaRovers = false;
        /// <summary>
        /// Sets Alive on every listed rover from the age of its last reading and marks dead ones as
        /// disconnected on the map. A rover that becomes alive again gets Alive true, but its
        /// marker is not changed here. The same drop-if-busy flag as the add applies.
        /// </summary>
        public static async void AtualizarListaRoversNaRede()
        {
            if (AtualizandoListaRovers)
                return;
            AtualizandoListaRovers = true;

            try
            {
                //Atualiza o status dos rovers na rede, e verifica se algum deles ficou inativo
                var rovers_atual = new List<OperacaoParametrosModel>(); //Clone da lista atual
                lock (_RoversLock)
                {
                    // Iterates a copy, so the lock is not held during map updates and a list
                    // change from an MQTT handler cannot break the loop.
                    rovers_atual = new List<OperacaoParametrosModel>(RoversNaRede);
                }
                foreach (var rover in rovers_atual)
                {
                    // Example: a reading stamped 4.9 s ago stays alive; one 5.0 s old or more is
                    // dead, and its marker is set to desconectado again on every call while it
                    // stays silent.
                    rover.Alive = (DateTime.Now - rover.DadosLeitura.Momento).TotalSeconds < TempoRoverVivo;
                    if (!rover.Alive)
                    {
                        //Se o rover não está "vivo", atualiza o status do marcador no mapa
                        ((App)App.Current).Shell.Main?.MAP?.markers?.UpdateMarkerInfo(rover.RoverId, StatusOperacao.desconectado);
                    }
                }
            }
            finally
            {
                AtualizandoListaRovers = false;
            }

        }

        /// <summary>
        /// Envia os dados de Heartbeat fim de manter a conexão com o Rover
        /// </summary>
        [DebuggerHidden]
        public static async void EnviarDadosHeartbeat()
        {
            //Seleciona os topicos relacionados ao heartbeat
            var topicos = Variaveis.MqttService.Topicos.Where(x => x.Topico.Contains(VariaveisEquipamento.TopicoMqttHeartbeat.Split("/")[^1]));
            // Matching uses only the last "/"-separated segment of the heartbeat template, so
            // every registered topic containing that text gets the payload "0", published one
            // after another.
            foreach (var topico in topicos)
            {
                await Variaveis.MqttService.PublishAsync(topico, "0", false);
            }
        }

        /// <summary>
        /// Does nothing when no command topic is registered for rover_id; otherwise the whole
        /// command object is published as JSON.
        /// </summary>
        private static async void EnviarDadosControle(string rover_id, OperacaoComandoBaseModel controle)
        {
            //Seleciona o tópico relacionado aos comandos do rover em questão
            var topico = Variaveis.MqttService.Topicos.FirstOrDefault(x => x.Topico == VariaveisEquipamento.TopicoMqttComandos.Replace("<id>", rover_id));
            if (topico is not null)
            {
                var json = JsonConvert.SerializeObject(controle);
                await Variaveis.MqttService.PublishAsync(topico, json, false);
            }
        }

        /// <summary>
        /// One fixed position topic serves all rovers; nothing is sent if it is not registered.
        /// </summary>
        public static async void EnviarDadosPosicao(GPSModel posicao)
        {
            //Seleciona o tópico relacionado ao envio da posição
            var topico = Variaveis.MqttService.Topicos.FirstOrDefault(x => x.Topico == AgroMonitor.VariaveisMonitoramento.TopicoMqttPosicao);
            if (topico is not null)
            {
                var json = JsonConvert.SerializeObject(posicao);
                await Variaveis.MqttService.PublishAsync(topico, json, false);
            }
        }

        /// <summary>
        /// The correction bytes are published as they are, without JSON encoding, and only if the
        /// topic is registered.
        /// </summary>
        public static async void EnviarDadosCorrecaoRTCM(byte[] correcao)
        {
            //Seleciona o tópico relacionado ao envio da correção RTCM
            var topico = Variaveis.MqttService.Topicos.FirstOrDefault(x => x.Topico == AgroMonitor.VariaveisMonitoramento.TopicoMqttRTCM);
            if (topico is not null)
            {
                await Variaveis.MqttService.PublishAsync(topico, correcao, false);
            }
        }

        /// <summary>
        /// The simulator flag overrides iniciar: (true, true) sends modoSimulador, (true, false)
        /// iniciarOperacao and (false, false) pausarOperacao.
        /// </summary>
        public static void EnviarComandoIniciarOperacao(bool iniciar, bool simulador = false)
        {
            EnviarDadosControle(SelectedRoverId,
                new OperacaoComandoBaseModel()
                {
                    Momento = DateTime.Now,
                    Dispositivo = T_Code.controleOperacao,
                    Tecla = simulador
                            ? BotoesJoystick.modoSimulador
                            : iniciar
                                ? BotoesJoystick.iniciarOperacao
                                : BotoesJoystick.pausarOperacao
                });
        }

        public static void EnviarComandoTransmissaoVideo(T_Code disp, bool ligar)
        {
            EnviarDadosControle(SelectedRoverId,
                new OperacaoComandoBaseModel()
                {
                    Momento = DateTime.Now,
                    Dispositivo = disp,
                    Tecla = ligar ? BotoesJoystick.Ligar : BotoesJoystick.Desligar
                });
        }

        /// <summary>
        /// Each flag is set only when given; an omitted flag keeps the model's default. With both
        /// omitted, nothing is sent. Example: pausa true alone sends Pausa true with Emergencia at
        /// its default.
        /// </summary>
        public static void EnviarComandoParada(bool? emergencia = null, bool? pausa = null)
        {
            var comando = new OperacaoComandoBaseModel()
            {
                Momento = DateTime.Now
            };
            if (emergencia != null) comando.Emergencia = (bool)emergencia;
            if (pausa != null) comando.Pausa = (bool)pausa;

            if (emergencia != null || pausa != null)
                EnviarDadosControle(SelectedRoverId, comando);
        }

        public static void EnviarComandoReferenciamento()
        {
            EnviarDadosControle(SelectedRoverId,
                new OperacaoComandoBaseModel()
                {
                    Momento = DateTime.Now,
                    Dispositivo = T_Code.NavDirecional,
                    Tecla = BotoesJoystick.Referenciamento
                });
        }

        /// <summary>
        /// Math.Round uses banker's rounding by default: 12.5 becomes 12, 13.5 becomes 14 and 12.6
        /// becomes 13. Only the lateral value is sent.
        /// </summary>
        public static void EnviarComandoLeverArm(double valorCm)
        {
            EnviarDadosControle(SelectedRoverId, new OperacaoComandoBaseModel()
            {
                Momento = DateTime.Now,
                Dispositivo = T_Code.navDefDistanciaLeverArmR,
                LeverArmLateral = Math.Round(valorCm, 0)
            });
        }

        /// <summary>
        /// ParametrosAlterados is also chosen when the focused rover's last telemetry reports
        /// OperacaoIniciada. IniciarComParametros is sent only when the rover is not running and
        /// Modo is set; a null RoverEmFoco counts as not running.
        /// </summary>
        public static void EnviarParametrosOperacao(OperacaoParametrosModel parametros)
        {
            // Envia parâmetros sem iniciar ou pausar operação,
            // a não ser que seu Modo de Operação seja nulo.
            // O nul Modo de Operação significa que o comando foi criado
            // dinamicamente, somente para pausar a operação.
            EnviarDadosControle(SelectedRoverId,
                new OperacaoComandoBaseModel()
                {
                    Momento = DateTime.Now,
                    Dispositivo = T_Code.controleOperacao,
                    Parametros = parametros,
                    Tecla = RoverEmFoco?.DadosLeitura?.OperacaoIniciada == true
                            || parametros.Modo == null
                            ? BotoesJoystick.ParametrosAlterados
                            : BotoesJoystick.IniciarComParametros
                });
        }

        /// <summary>
        /// Asks the given rover, or else the selected one, for its parameters; its entry changes
        /// only when a message arrives on its parameters topic.
        /// </summary>
        public static void RequisitarParametrosOperacao(string? rover_id = null)
        {
            EnviarDadosControle(rover_id ?? SelectedRoverId,
                new OperacaoComandoBaseModel()
                {
                    Momento = DateTime.Now,
                    Dispositivo = T_Code.controleOperacao,
                    Tecla = BotoesJoystick.RequisitarParametros
                });
        }

        /// <summary>
        /// Maps a direction to the joystick button bound to the matching arrow key in
        /// GeneralJoystick.DeParaComandos, e.g. Frente to the button for Up. An unbound key or an
        /// unlisted direction falls back to Desligar.
        /// </summary>
        private static BotoesJoystick DeParaDirecaoTecla(Direcao direcao)
        {
            return direcao switch
            {
                Direcao.Direita => GeneralJoystick.DeParaComandos.FirstOrDefault(x => x.key == System.Windows.Forms.Keys.Right)?.botaoJoy ?? BotoesJoystick.Desligar,
                Direcao.Esquerda => GeneralJoystick.DeParaComandos.FirstOrDefault(x => x.key == System.Windows.Forms.Keys.Left)?.botaoJoy ?? BotoesJoystick.Desligar,
                Direcao.Frente => GeneralJoystick.DeParaComandos.FirstOrDefault(x => x.key == System.Windows.Forms.Keys.Up)?.botaoJoy ?? BotoesJoystick.Desligar,
                Direcao.Tras => GeneralJoystick.DeParaComandos.FirstOrDefault(x => x.key == System.Windows.Forms.Keys.Down)?.botaoJoy ?? BotoesJoystick.Desligar,
                _ => BotoesJoystick.Desligar
            };
        }

        /// <summary>
        /// Steering command: the target angle and movement type travel in Controle under
        /// NavDirecional.
        /// </summary>
        public static void EnviarComandoDirecional(Direcao direcao, double angulo, TipoMovimentoDirecional movimento)
        {
            EnviarDadosControle(SelectedRoverId,
                new OperacaoComandoBaseModel()
                {
                    Momento = DateTime.Now,
                    Dispositivo = T_Code.NavDirecional,
                    Tecla = DeParaDirecaoTecla(direcao),
                    Controle = new OperacaoComandoBaseControleModel()
                    {
                        AnguloSP = angulo,
                        TipoMovimentoDirecional = movimento
                    }
                });
        }

        /// <summary>
        /// Point movement: only the speed percentage is sent, under NavPontual.
        /// </summary>
        public static void EnviarComandoMovimentacao(Direcao direcao, double velocidade)
        {
            EnviarDadosControle(SelectedRoverId,
                new OperacaoComandoBaseModel()
                {
                    Momento = DateTime.Now,
                    Dispositivo = T_Code.NavPontual,
                    Tecla = DeParaDirecaoTecla(direcao),
                    Controle = new OperacaoComandoBaseControleModel()
                    {
                        PercentualVelocidadeSP = velocidade
                    }
                });
        }

        /// <summary>
        /// Actuator switching: the component id and an on/off value go in the generic component
        /// fields.
        /// </summary>
        public static void EnviarComandoAtuador(string componente_id, bool status)
        {
            EnviarDadosControle(SelectedRoverId,
                new OperacaoComandoBaseModel()
                {
                    Momento = DateTime.Now,

                    Dispositivo = T_Code.Atuador,

                    _comp_id = componente_id /*Bomba | Solenoide*/,

                    _comp_value = status
                });
        }

        /// <summary>
        /// Sensor command: the value is any object, serialized as it is.
        /// </summary>
        public static void EnviarComandoSensoriamento(string componente_id, object status)
        {
            EnviarDadosControle(SelectedRoverId,
                new OperacaoComandoBaseModel()
                {
                    Momento = DateTime.Now,

                    Dispositivo = T_Code.Sensoriamento,

                    _comp_id = componente_id /*RPM | Pressao | Ultrassom | Flutuacao*/,

                    _comp_value = status
                });
        }
    }
}
