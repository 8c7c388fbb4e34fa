/*
 * Feeds rover and base telemetry into the operator window and sends the operator's commands back
 * out. Public update methods may be called from any thread, so each one queues its UI work with
 * Dispatcher.BeginInvoke and logs exceptions instead of throwing. Choosing a device in the combo
 * box sets SelectedRoverId, which acts as a gate: map markers are refreshed for every device, but
 * the panels only show the selected one. The diagnostics labels are decoded from their names into
 * a module code and component label. The label the operator clicks drives the health details, the
 * tracking plot, the actuator test panel and the mandatory-module save.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using OperationControl.Controls;
using OperationControl.Models;
using MediaPlayer = LibVLCSharp.Shared.MediaPlayer;
using LibVLCSharp.Shared;
using AgroBase.Models;
using AgroBase.Models.Enums;
using AgroBase.Models.Operacoes;
using AgroBase.Models.Modules;
using AgroBase.Services;
using static OperationControl.Controls.MapViewControl;
using static OperationControl.Models.Variaveis;
using static OperationControl.Models.VariaveisControleOperacao;

namespace OperationControl.Windows
{
    /// <summary>
    /// Lógica interna para MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {

        /// <summary>
        /// Wraps the ScottPlot control on the tracking tab; the module-specific series are pushed
        /// into it by PreencherAbaAcompanhamento.
        /// </summary>
        GraficoModel graficoAcompanhamento;
        /// <summary>
        /// One LibVLC instance is shared by both players; it must outlive them, so
        /// MainWindow_Closed disposes it only after both stream stop calls have released their
        /// players.
        /// </summary>
        private LibVLC? _libVLC;
        private MediaPlayer? _playerFront;
        private MediaPlayer? _playerWeed;
        private Media? _mediaFront;
        private Media? _mediaWeed;
        /// <summary>
        /// Builds the UI and creates the two video players, but starts no stream yet; streams only
        /// start when a rover is selected in cmbDispositivo_SelectionChanged.
        /// </summary>
        public MainWindow()
        {
            InitializeComponent();

            // Seeds the combo box with only the currently selected id; AtualizarListaDispositivos
            // queues its work on the dispatcher, so it runs after the constructor returns and the
            // named controls already exist.
            AtualizarListaDispositivos([VariaveisControleOperacao.SelectedRoverId]);
            graficoAcompanhamento = new GraficoModel(pltSaude_Acompanhamento);

            // LibVLC option strings: a network cache of 1000 ms plus the two clock options, which
            // apply to both RTP camera streams created from this instance.
            _libVLC = new LibVLC(
                    "--network-caching=1000",
                    "--clock-jitter=0",
                    "--clock-synchro=0"
                );
            // Each VideoView gets its own MediaPlayer so the front and weed cameras can be started
            // and stopped independently.
            _playerFront = new MediaPlayer(_libVLC);
            VideoFront.MediaPlayer = _playerFront;
            _playerWeed = new MediaPlayer(_libVLC);
            VideoWeed.MediaPlayer = _playerWeed;

            Loaded += MainWindow_Loaded;
            Closed += MainWindow_Closed;
        }

        private void MainWindow_Loaded(object sender, RoutedEventArgs e)
        {
        }

        /// <summary>
        /// On close, both streams are stopped with finalizar true, which disposes media and players
        /// and still sends a stop-transmission command for each camera; LibVLC is disposed last.
        /// </summary>
        private void MainWindow_Closed(object? sender, EventArgs e)
        {
            PararStreamCameraFrontal(true);
            PararStreamCameraErvas(true);
            _libVLC?.Dispose();
        }

        /// <summary>
        /// Rebuilds the device list and makes sure each device has a map marker, then restores the
        /// previous selection if it is still in the list.
        /// </summary>
        public void AtualizarListaDispositivos(List<string> dispositivos)
        {
            System.Windows.Application.Current.Dispatcher.BeginInvoke(() =>
            {
                try
                {
                    // Clearing the items drops the current selection, which raises
                    // SelectionChanged with a null item; the handler returns early on null, so
                    // nothing is reloaded until SelectedIndex is set again below.
                    cmbDispositivo.Items.Clear();
                    foreach (var dispositivo in dispositivos)
                    {
                        cmbDispositivo.Items.Add(dispositivo);
                        // Markers are only created once per id; later position changes go through
                        // UpdateMarkerPosition in AtualizarDadosTela_Telemetria.
                        if (!MAP.markers.Added(dispositivo))
                        {
                            // The base marker is placed from the local GNSS service's last
                            // reading, falling back to 0,0 and heading 0 when there is no reading
                            // yet.
                            if (dispositivo == VariaveisControleOperacao.BaseMarkerID)
                                MAP.markers.AddMarker(dispositivo, true, Variaveis.GpsService?.UltimaLeitura?.Latitude ?? 0, Variaveis.GpsService?.UltimaLeitura?.Longitude ?? 0, Variaveis.GpsService?.UltimaLeitura?.OrientacaoReal ?? 0, null, "Base");
                            else
                            {
                                // A rover id that is not found in RoversNaRede still goes into the
                                // combo box, but gets no marker.
                                var rover = VariaveisControleOperacao.RoversNaRede.FirstOrDefault(x => x.RoverId == dispositivo);
                                if (rover != null)
                                    MAP.markers.AddMarker(dispositivo, false, rover.DadosLeitura?.Gps?.Latitude ?? 0, rover.DadosLeitura?.Gps?.Longitude ?? 0, rover.DadosLeitura?.Gps?.AnguloCarroDefinido ?? 0);
                            }
                        }
                    }

                    // Setting SelectedIndex raises cmbDispositivo_SelectionChanged, which reloads
                    // the panels and restarts the streams for that device; an id that is absent
                    // gives -1 and leaves nothing selected.
                    int index = dispositivos.IndexOf(VariaveisControleOperacao.SelectedRoverId);
                    if (index > -1) cmbDispositivo.SelectedIndex = index;
                }
                catch (Exception ex)
                {
                    Variaveis.MostrarLog("Erro ao atualizar UI lista dispositivos: " + ex.Message);
                }
            });
        }

        // Quando um dispositivo é selecionado, carrega os dados de telemetria
        private void cmbDispositivo_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Triggered both by the operator and by code that sets SelectedIndex (list refresh,
            // marker click); a null item means the list was cleared or the id was not found.
            var selected = (sender as ComboBox)?.SelectedItem;
            if (selected == null) return;

            // The item is compared by reference with the BaseMarkerID string; the combo box holds
            // the same strings that were added from the device list.
            var base_selecionada = selected == VariaveisControleOperacao.BaseMarkerID;

            // Switching to the base from a rover stops both camera streams, since the base has no
            // cameras; BaseEmFoco is read before SelectedRoverId is updated, so it still reflects
            // the previous selection.
            if (base_selecionada && !VariaveisControleOperacao.BaseEmFoco)
            {   
                PararStreamCameraFrontal();
                PararStreamCameraErvas();
            }

            // SelectedRoverId must be set before AtualizarDadosTela_Telemetria, because that
            // method returns early for any id other than the selected one.
            VariaveisControleOperacao.SelectedRoverId = selected.ToString();
            MAP.markers.SetMarkerFocused(selected.ToString(), true);
            AtualizarDadosTela_Telemetria(selected.ToString());

            // Summary, diagnostics, manual control and operation settings only apply to a rover,
            // so they are disabled while the base is selected; the GNSS panel stays enabled for
            // base fixing.
            brdResumo.IsEnabled = !base_selecionada;
            brdDiagnostico.IsEnabled = !base_selecionada;
            brdControle.IsEnabled = !base_selecionada;
            brdAjustesOperacao.IsEnabled = !base_selecionada;

            // Selecting a rover loads its lever arm into the slider, asks the rover for its
            // operation parameters and restarts both streams; the start methods dispose any
            // previous Media before creating a new one.
            if (!base_selecionada)
            {
                // The rover reports centimetres and each slider unit is 10 cm.
                sldGNSS_LeverArm.Value = (VariaveisControleOperacao.RoverEmFoco.DadosLeitura?.Gps?.LeverArmLateral ?? 0) / 10;
                btnParametros_Atualizar_Click(sender, e);
                IniciarStreamCameraFrontal();
                IniciarStreamCameraErvas();
            }
        }

        // Limpa a tela de telemetria (quando nenhum dispositivo está selecionado)
        public void LimparDadosTela_Telemetria(string rover_id)
        {
            System.Windows.Application.Current.Dispatcher.BeginInvoke(() =>
            {
                try
                {
                    if (!string.IsNullOrEmpty(rover_id))
                    {
                    }
                    else
                    {

                    }
                }
                catch (Exception ex)
                {
                    Variaveis.MostrarLog("Erro ao atualizar UI telemetria (clear): " + ex.Message);
                }
            });
        }

        public void AtualizarDadosTela_Telemetria(string rover_id)
        {
            // Marker positions are updated for every device on every call, whether or not it is
            // selected, so the map tracks all rovers while the side panels show just one.
            bool rover_base = rover_id == VariaveisControleOperacao.BaseMarkerID;
            var rover = VariaveisControleOperacao.RoversNaRede.FirstOrDefault(x => x.RoverId == rover_id);
            var dados_leitura = rover?.DadosLeitura;

            // atualizando o map no marker
            if (rover_base)
            {
                // The base position comes from the local GPS service, not from RoversNaRede.
                MAP.markers.UpdateMarkerPosition(rover_id, Variaveis.GpsService?.UltimaLeitura?.Latitude, Variaveis.GpsService?.UltimaLeitura?.Longitude, Variaveis.GpsService?.UltimaLeitura?.OrientacaoReal);
            }
            else if (dados_leitura != null)
            {
                // The controller's predicted path is turned into [longitude, latitude] pairs, the
                // order the marker manager is given here, and drawn with the rover's marker; it is
                // null when there is no simulation.
                var simulacaoMPC = dados_leitura.Controle?.SimulacaoMPC?.Select(x => new[] { x.longitude, x.latitude })?.ToList();
                MAP.markers.UpdateMarkerPosition(rover_id, dados_leitura.Gps?.Latitude, dados_leitura.Gps?.Longitude, dados_leitura.Gps?.OrientacaoReal, simulacaoMPC);

                MAP.markers.UpdateMarkerInfo(rover_id, dados_leitura.StatusOperacao);
            }

            // atualizando os dados na tela
            if (rover_id != VariaveisControleOperacao.SelectedRoverId) return;

            // Only the selected device reaches this point; the panel updates are queued to the UI
            // thread, and each one runs only when its part of the reading is present.
            System.Windows.Application.Current.Dispatcher.BeginInvoke(() =>
            {
                try
                {
                    // For the base only the status label, the GNSS panel and the heading indicator
                    // are filled, using the local GPS service's last reading or an empty GPSModel.
                    if (rover_id == VariaveisControleOperacao.BaseMarkerID)
                    {
                        MostrarLog("Atualizando dados da tela para a base");
                        lblDispositivos_Status.Content = VariaveisControleOperacao.StatusBase.ToString();
                        // icone is false so the status text is not given a lock prefix; mandatorio
                        // true makes an Inativo status show red instead of gray.
                        AplicarStatusModuloNaLabel(lblDispositivos_Status, VariaveisControleOperacao.StatusBase, true, false);

                        AtualizarDadosTela_GNSS(Variaveis.GpsService?.UltimaLeitura ?? new(), VariaveisControleOperacao.BaseMarkerID);
                        AtualizarDadosTela_Heading(Variaveis.GpsService?.UltimaLeitura?.AnguloCarroDefinido ?? 0);
                    }
                    else if (dados_leitura != null)
                    {
                        MostrarLog($"Atualizando dados da tela para o dispositivo {rover_id}");

                        lblDispositivos_Status.Content = (rover?.DadosLeitura?.Status ?? default).ToString();
                        AplicarStatusModuloNaLabel(lblDispositivos_Status, rover?.DadosLeitura?.Status ?? default, true, false);

                        // Runs inside this dispatcher callback because it touches the diagnostics
                        // labels directly and has no Dispatcher call of its own.
                        AtualizarDadosTela_Diagnosticos(rover);

                        if (dados_leitura.Trajetoria != null) AtualizarDadosTela_Resumo(dados_leitura);
                        if (dados_leitura.Gps != null) AtualizarDadosTela_GNSS(dados_leitura.Gps, rover_id);
                        // pausa receives the inverse of OperacaoIniciada, and the last argument is
                        // true only when the operation status is Pausado.
                        if (dados_leitura.Controle != null) AtualizarDadosTela_Controle(dados_leitura.Controle, dados_leitura.Direcional.AnguloMedio, dados_leitura.Movimentacao.VelocidadeMedia, dados_leitura.Emergencia, !dados_leitura.OperacaoIniciada, dados_leitura.StatusOperacao == StatusOperacao.Pausado);
                        if (dados_leitura.Trajetoria != null) AtualizarDadosTela_Mapa(dados_leitura.Trajetoria);
                        // In manual mode, or without a trajectory, the course heading is NaN, so
                        // the heading indicator gets no path course to show.
                        if (dados_leitura.Gps != null) AtualizarDadosTela_Heading(dados_leitura.Gps.AnguloCarroDefinido, dados_leitura.Modo == ModoOperacao.Manual ? double.NaN : dados_leitura.Trajetoria?.AnguloCaminho ?? double.NaN);
                        if (dados_leitura.IMU != null) AtualizarDadosTela_IMU(dados_leitura.IMU.InclinacaoLateral, dados_leitura.IMU.InclinacaoFrontal);
                        if (dados_leitura.LivoxLidar != null) AtualizarDadosTela_LIDAR(dados_leitura.LivoxLidar.bboxes);
                    }
                }
                catch (Exception ex)
                {
                    Variaveis.MostrarLog($"Erro ao atualizar UI telemetria (set): {ex.Message}");
                }
            });
        }

        /// <summary>
        /// Fills the summary progress bars and text rows from one sensing log entry; the progress
        /// bars take the percentages as they arrive.
        /// </summary>
        public void AtualizarDadosTela_Resumo(OperacaoSensoriamentoLogModel dados)
        {
            System.Windows.Application.Current.Dispatcher.BeginInvoke(() =>
            {
                try
                {
                    pgbResumo_RuaAtual.Value = dados.Trajetoria.PercentualRuaAtual;
                    lblResumo_RuaAtual.Content = $"{dados.Trajetoria.CorredorAtual.DistanciaPercorridaCorredor.ToString("0.00")} m / {dados.Trajetoria.CorredorAtual.DistanciaTotal.ToString("0.00")} m ({dados.Trajetoria.CorredorAtual.Idx + 1})";

                    pgbResumo_AreaTotal.Value = dados.Trajetoria.PercentualOperacao;
                    lblResumo_AreaTotal.Content = dados.Trajetoria.DistanciaPercorrida.ToString("0.00") + " m / " + dados.Trajetoria.DistanciaTotal.ToString("0.00") + " m";

                    pgbResumo_Bateria.Value = dados.Bateria.PorcentagemBateria;
                    // The remaining battery time in minutes is shown as a TimeSpan, e.g. 90
                    // minutes prints as 01:30:00.
                    lblResumo_Bateria.Content = $"{dados.Bateria.TensaoInstantanea.ToString("0.00")} V ({TimeSpan.FromMinutes(dados.Bateria.TempoEstimadoRestanteMinutos)})";

                    pgbResumo_Herbicida.Value = dados.Atuador.PercentualReservatorio;
                    lblResumo_Herbicida.Content = dados.Atuador.VolumeReservatorio.ToString("0.00") + " L (" + 0.ToString("0.00") + " m)";

                    pgbResumo_Infestacao.Value = dados.Atuador.PercentualErvasTerreno;
                    lblResumo_Infestacao.Content = dados.Atuador.VazaoMedia.ToString("0.00") ?? "";

                    pgbResumo_Conexao.Value = 0.0;
                    lblResumo_Conexao.Content = $"0,0 dBi (0,00 m)";

                    lblResumo_OperacaoLiberada.Content = $"Operação         " + (dados.OperacaoLiberada ? "🔓 Liberada" : "🔒 Bloqueada");
                    lblResumo_OperacaoModo.Content = $"Modo               {dados.Modo}";
                    // The wait time in seconds is appended only while the operation is
                    // AguardandoReinicio, e.g. 12.4 s shows as "(12)".
                    lblResumo_OperacaoStatus.Content = $"Status               {dados.StatusOperacao}" + (dados.StatusOperacao == StatusOperacao.AguardandoReinicio ? " (" + dados.TempoAguardandoSeg.ToString("0") + ")" : "");
                    lblResumo_StatusCarro.Content = $"Carro                {dados.Trajetoria.StatusCarro}";
                    lblResumo_TemperaturaGeral.Content = "Temperatura     " + (dados.DadosPerformance.CPU_temp ?? 0).ToString("0.00") + " °C";
                    // An empty estimated operation time falls back to 00:00:00.
                    lblResumo_OperacaoDuracao.Content = "Duração            " + dados.TempoDecorrido.ToString("HH:mm:ss") + " / " + ((string.IsNullOrEmpty(dados.Trajetoria.TempoEstimadoOperacao)) ? "00:00:00" : dados.Trajetoria.TempoEstimadoOperacao);

                }
                catch (Exception ex)
                {
                    Variaveis.MostrarLog("Erro ao atualizar UI Resumo: " + ex.Message);
                }
            });
        }

        /// <summary>
        /// Recolors every diagnostics label from the rover's module health and then refreshes the
        /// tracking and options tabs for the label the operator has selected.
        /// </summary>
        private void AtualizarDadosTela_Diagnosticos(OperacaoParametrosModel dados)
        {
            // Blank-line separators in the release error text are replaced by "; " so several
            // reasons fit the wrapping TextBlock.
            lblDiagnosticos_Impedimento.Text = "Impedimento: " + (string.IsNullOrEmpty(dados.DadosLeitura.ErroOperacaoLiberada) ? ("Nenhum") : (dados.DadosLeitura.ErroOperacaoLiberada.Replace("\n\n", "; ")));

            // The labels sit in a Canvas inside a Grid in the border, so the Canvas is looked up
            // among the Grid's children when the border's child is not a Canvas itself.
            var canvas = brdDiagnostico.Child as Canvas ?? (brdDiagnostico.Child as Panel)?.Children.OfType<Canvas>().FirstOrDefault();
            if (canvas == null) return;

            // Every label whose name has the lblDiagnosticos_ prefix is handled, including ones
            // whose name does not parse to a module code, which are skipped just below.
            foreach (var lbl in canvas.Children.OfType<Label>().Where(x => x.Name.StartsWith("lblDiagnosticos_")))
            {
                // Only the module code and the component label are used in this loop; the port
                // profile and the use flag are discarded.
                var (modulo, mod_label, port_profile, use) = GetModuleData(lbl);

                // (T_Code)(-1) is the marker GetModuleData returns when the name does not map to a
                // module.
                if (modulo == (T_Code)(-1)) continue;

                var status_modulo_pendente = dados.DadosLeitura.ModulosSaude.FirstOrDefault(x => x.modulo == modulo);

                // A per-component health entry is matched by label; when none exists, the
                // module-wide status from the line above is used instead.
                var status_modulo = status_modulo_pendente?.saude_individual?.FirstOrDefault(x => x.label == mod_label);
                // With a component label, the mandatory flag is that component's ComponentesEmUso
                // entry in the reading; without one, it is the module's Utilizar flag in the
                // rover's parameters.
                var mandatorio = mod_label != "" ? dados.DadosLeitura.ModulosMandatorios?.FirstOrDefault(x => x.Dispositivo == modulo)?.ComponentesEmUso?.Any(x => x.Key == mod_label && x.Value) ?? false : dados.ModulosMandatorios?.Any(x => x.Dispositivo == modulo && x.Utilizar) ?? false;
                // With neither a component nor a module health entry, default(StatusModulo) is
                // applied, which falls to whichever case of the switch matches the enum's zero
                // value.
                AplicarStatusModuloNaLabel(lbl, status_modulo?.status ?? status_modulo_pendente?.status ?? default, mandatorio);
            }

            // inicial is false so the plot keeps its series and the options panels keep their
            // visibility while new values come in.
            PreencherAbaAcompanhamento(false);
            PreencherAbaOpcoes(false);
        }

        /// <summary>
        /// Maps a module status to a label color and, when icone is true, swaps the lock icon at
        /// the start of the text.
        /// </summary>
        private void AplicarStatusModuloNaLabel(Label lbl, StatusModulo status, bool mandatorio, bool icone = true)
        {
            Brush backgroundColor;
            Brush fontColor = Brushes.White;

            // Unlisted status values fall to DarkGray.
            switch (status)
            {
                // An inactive module is only shown as an error (red) when it is mandatory;
                // otherwise it is gray.
                case StatusModulo.Inativo: backgroundColor = mandatorio ? Brushes.Red : Brushes.Gray; break;
                case StatusModulo.Ocioso: backgroundColor = Brushes.SteelBlue; break;
                case StatusModulo.Erro: backgroundColor = Brushes.Red; break;
                case StatusModulo.Emergencia: backgroundColor = Brushes.Orange; break;
                case StatusModulo.Conectado: backgroundColor = Brushes.Green; break;
                default: backgroundColor = Brushes.DarkGray; break;
            }

            lbl.Background = backgroundColor;
            lbl.Foreground = fontColor;

            if (icone)
            {
                var content = lbl.Content?.ToString() ?? "";
                // Each lock icon is a surrogate pair, two UTF-16 chars, so dropping the first two
                // chars removes the icon written by the previous call before the new one is
                // prepended.
                content = content.Remove(0, 2);
                lbl.Content = (mandatorio ? "🔒" : "🔓") + content;
            }
        }

        /// <summary>
        /// Decodes a diagnostics label into its module code, component label, port profile from the
        /// Tag, and whether the focused rover reports that part as started.
        /// </summary>
        private (T_Code modulo, string mod_label, S_Code port_profile, bool use) GetModuleData(Label lbl)
        {
            bool use = false;

            // The same (-1) markers as a failed parse are returned, so callers need only one
            // check.
            if (lbl is null) return ((T_Code)(-1), "", (S_Code)(-1), use);

            // Extrai o nome do módulo e sua label
            // Ex: 
            //  SEN_LEDOP -> SEN, LEDOP
            //  ATU_B01 -> ATU, B01
            var raw = lbl.Name.Replace("lblDiagnosticos_", "");
            // Only the first two parts are used, e.g. SEN_AB3V gives SEN and AB3V, ATU_BOMBA gives
            // ATU and BOMBA, and NPC gives NPC with an empty label.
            var parts = raw.Split('_');

            string modulo = parts[0];
            string mod_label = parts.Length > 1 ? parts[1] : "";

            // Converte para enum
            if (!Enum.TryParse<T_Code>(modulo, true, out var _modulo)) return ((T_Code)(-1), "", (S_Code)(-1), use);

            // Determina se controla um perfil da porta do rover
            string port_profile_tag = lbl.Tag?.ToString() ?? "sVZO";
            // When the label has no Tag, a fixed default string is parsed; if parsing fails the
            // result is ignored and the out value is default(S_Code).
            Enum.TryParse<S_Code>(port_profile_tag, true, out var _port_profile);

            // Without a focused rover, use stays false.
            var rover_foco = RoverEmFoco;
            if (rover_foco is not null)
            {
                // MOV and DIR look up the component by ID in their driver lists, ATU and SEN use
                // the started-flags dictionaries keyed by label, and GPS uses a single flag; other
                // modules leave use false.
                switch (_modulo)
                {
                    case T_Code.MOV: use = rover_foco.DadosLeitura?.Movimentacao?.Dados?.FirstOrDefault(x => x.ID == mod_label)?.Iniciado ?? false; break;
                    case T_Code.DIR: use = rover_foco.DadosLeitura?.Direcional?.Dados?.FirstOrDefault(x => x.ID == mod_label)?.Iniciado ?? false; break;
                    case T_Code.ATU: use = rover_foco.DadosLeitura.Atuador.Iniciados.TryGetValue(mod_label, out bool atuadorIniciado) ? atuadorIniciado : false; break;
                    case T_Code.SEN: use = rover_foco.DadosLeitura.Iniciados.TryGetValue(mod_label, out bool sensorIniciado) ? sensorIniciado : false; break;
                    case T_Code.GPS: use = rover_foco.DadosLeitura.Gps.Inicializado; break;
                }
            }

            return (_modulo, mod_label, _port_profile, use);
        }

        /// <summary>
        /// The diagnostics label last clicked; every health, plot, options and save action decodes
        /// its module from this label, and it stays null until the first click.
        /// </summary>
        Label _labelModuloSelecionado;
        /// <summary>
        /// Wired to every diagnostics label through the Diagnostico style's EventSetter.
        /// </summary>
        private void DiagnosticoModulo_Click(object sender, MouseButtonEventArgs e)
        {
            if (sender is not Label lbl) return;

            // The previous selection's yellow border and glow are removed first, so only one label
            // is highlighted at a time.
            if (_labelModuloSelecionado != null)
            {
                _labelModuloSelecionado.BorderBrush = Brushes.Transparent;
                _labelModuloSelecionado.BorderThickness = new Thickness(1);
                _labelModuloSelecionado.Effect = null;
            }

            _labelModuloSelecionado = lbl;

            _labelModuloSelecionado.BorderBrush = Brushes.Yellow;
            _labelModuloSelecionado.BorderThickness = new Thickness(2);
            _labelModuloSelecionado.Effect = new System.Windows.Media.Effects.DropShadowEffect
            {
                Color = System.Windows.Media.Colors.Yellow,
                BlurRadius = 8,
                ShadowDepth = 0,
                Opacity = 0.9
            };

            // The details are read from RoverEmFoco at click time; only the tracking and options
            // tabs are refreshed later, from AtualizarDadosTela_Diagnosticos.
            AtualizarDetalhesModulo();
        }
        /// <summary>
        /// Fills the health panel for the selected module: title, started state, status and health
        /// percentage, bus timing, latency, reasons, checkboxes and the operating conditions list.
        /// </summary>
        private void AtualizarDetalhesModulo()
        {
            var (modulo, label, port_profile, use) = GetModuleData(_labelModuloSelecionado);

            if (modulo == (T_Code)(-1)) return;
            var rover_foco = RoverEmFoco;

            // Health comes from ModulosSaude by module code, while the mapped device also has to
            // match the component label as Mod_ID.
            var status_modulo_pendente = rover_foco?.DadosLeitura?.ModulosSaude?.FirstOrDefault(x => x.modulo == modulo);
            var dispositivo = rover_foco?.DadosLeitura?.DispositivosMapeados?.FirstOrDefault(x => x.Dispositivo == modulo && x.Mod_ID == label);
            // The message box is shown only when neither source has data, and the panel keeps the
            // previous module's values.
            if (dispositivo == null && status_modulo_pendente == null)
            {
                System.Windows.MessageBox.Show($"Sem dados para o módulo {modulo} ({label})");
                return;
            }

            // Status, health and reasons each prefer the component entry and fall back to the
            // module entry.
            var status_modulo = status_modulo_pendente?.saude_individual?.FirstOrDefault(x => x.label == label);
            var status = status_modulo?.status ?? status_modulo_pendente?.status ?? default;
            // A missing reason list becomes an empty list, so the join yields an empty string,
            // which the impediment field shows as "Nenhum".
            var motivos = string.Join(", ", status_modulo?.motivos ?? status_modulo_pendente?.motivos ?? new());

            // titulo
            lblSaude_Descricao.Content = $"Módulo {modulo} {label}";

            // iniciado
            lblSaude_Iniciado.Content = use ? "Iniciado" : "Não Iniciado";

            // status
            lblSaude_Status.Content = $"{(status_modulo?.status ?? status_modulo_pendente?.status ?? default)} (Saúde {status_modulo?.saude ?? status_modulo_pendente?.saude ?? 0}%)";

            // velocidade
            lblSaude_CAN.Content = $"CAN {dispositivo?.VelocidadeBarramento ?? 0} ms";

            // latência
            lblSaude_Latencia.Content = $"Latência {dispositivo?.Latencia ?? 0} ms";

            // impedimento
            lblSaude_Impedimento.Text = $"Impedimento: {(motivos == "" ? "Nenhum" : motivos)}";

            // mandatorio
            bool mandatorio = rover_foco?.ModulosMandatorios?.Any(x => x.Dispositivo == modulo && x.Mandatorio) ?? false;

            // em uso
            bool placa_em_uso = label != "" ? rover_foco?.ModulosMandatorios?.FirstOrDefault(x => x.Dispositivo == modulo)?.ComponentesEmUso?.Any(x => x.Key == label && x.Value) ?? false : rover_foco?.ModulosMandatorios?.Any(x => x.Dispositivo == modulo && x.Utilizar) ?? false;

            // The mandatory checkbox is disabled in the XAML, so this value is what
            // btnSaude_Salvar sends back unchanged.
            chbSaude_Mandatorio.IsChecked = mandatorio;
            chbSaude_EmUso.IsChecked = placa_em_uso;

            // lista de condições
            lstSaude_CondicoesOperacionais.Items.Clear();
            // Conditions come only from the module-wide entry; severity is printed with no
            // decimals, e.g. 37.6 prints as 38%.
            if (status_modulo_pendente?.condicoes_operacionais != null)
            {
                foreach (var cond in status_modulo_pendente.condicoes_operacionais)
                    lstSaude_CondicoesOperacionais.Items.Add($"{cond.descricao} (Valor: {cond.valor}, Severidade: {cond.severidade:0}%)");
            }

            #region Aba de acompantahamento atualiza a cada sensoriamento
            // tab de acompanhamento
            PreencherAbaAcompanhamento(true);
            #endregion

            #region Aba de opções atualiza apenas por comando manual
            // tab de opções
            PreencherAbaOpcoes(true);
            #endregion
        }
        /// <summary>
        /// Chooses which readings to plot for the selected module and port profile and appends them
        /// with the reading's timestamp; inicial is true when a label is clicked and false on
        /// periodic refreshes.
        /// </summary>
        private void PreencherAbaAcompanhamento(bool inicial)
        {
            var (modulo, label, port_profile, use) = GetModuleData(_labelModuloSelecionado);
            if (modulo == (T_Code)(-1)) return;

            // Every series in one call shares this timestamp, which is also what Limpar receives
            // at the end.
            var momento = RoverEmFoco?.DadosLeitura?.Momento;

            // SEN plots battery bus values for the BAT profile or a single temperature for TMP;
            // other SEN profiles send no series.
            if (modulo == T_Code.SEN)
            {
                if (port_profile == S_Code.BAT)
                {
                    var driver_bateria = RoverEmFoco?.DadosLeitura?.Bateria?.Barramentos?.FirstOrDefault(x => x.ID == label);
                    graficoAcompanhamento.Atualizar(inicial, momento,
                    [
                        new GraficoModel.GraficoParametrosModel { Label = "Corrente", Unidade = "mA", Valor = driver_bateria?.Corrente },
                        new GraficoModel.GraficoParametrosModel { Label = "Tensão", Unidade = "V", Valor = driver_bateria?.Tensao },
                        new GraficoModel.GraficoParametrosModel { Label = "Potência", Unidade = "mW", Valor = driver_bateria?.Potencia },
                        new GraficoModel.GraficoParametrosModel { Label = "Energia", Unidade = "J", Valor = driver_bateria?.Energia },
                        new GraficoModel.GraficoParametrosModel { Label = "Temperatura", Unidade = "°C", Valor = driver_bateria?.Temperatura },
                    ]);
                }
                else if (port_profile == S_Code.TMP)
                {
                    // FirstOrDefault on a dictionary returns a default pair when the key is
                    // missing, so the value is then null instead of an exception being thrown.
                    var temperatura = RoverEmFoco?.DadosLeitura?.Temperaturas?.FirstOrDefault(x => x.Key == label).Value;
                    graficoAcompanhamento.Atualizar(inicial, momento, [new GraficoModel.GraficoParametrosModel { Label = "Temperatura", Unidade = "°C", Valor = temperatura }]);
                }
            }
            else if (modulo == T_Code.ATU)
            {
                var atu = RoverEmFoco?.DadosLeitura?.Atuador;
                // Command states are plotted as 100 or 0 so they share the scale of the percentage
                // series.
                if (port_profile == S_Code.BCN_CMD)
                {
                    var atu_driver = RoverEmFoco?.DadosLeitura?.Controle?.BicosAtuados?.FirstOrDefault(x => x.ID == label);
                    graficoAcompanhamento.Atualizar(inicial, momento,
                    [
                        new GraficoModel.GraficoParametrosModel { Label = "Cmd", Unidade = "", Valor = atu_driver?.ComandoAtuar == true ? 100 : 0 },
                        new GraficoModel.GraficoParametrosModel { Label = "Vazão", Unidade = "mL/s", Valor = atu_driver?.MediaNivelFluxo },
                    ]);
                }
                else if (port_profile == S_Code.PMP_CMD)
                {
                    graficoAcompanhamento.Atualizar(inicial, momento,
                    [
                        new GraficoModel.GraficoParametrosModel { Label = "Cmd", Unidade = "", Valor = atu?.ComandoBomba == true ? 100 : 0 },
                        new GraficoModel.GraficoParametrosModel { Label = "Potência", Unidade = "%", Valor = atu?.LeituraPotenciaBomba },
                        new GraficoModel.GraficoParametrosModel { Label = "Pressão", Unidade = "psi", Valor = atu?.PressaoLinha }
                    ]);
                }
                else if (port_profile == S_Code.BAR)
                {
                    graficoAcompanhamento.Atualizar(inicial, momento,
                    [
                        new GraficoModel.GraficoParametrosModel { Label = "Pressão", Unidade = "psi", Valor = atu?.PressaoLinha }
                    ]);
                }
                else if (port_profile == S_Code.FLX)
                {
                    graficoAcompanhamento.Atualizar(inicial, momento,
                    [
                        new GraficoModel.GraficoParametrosModel { Label = "Fluxo", Unidade = "mL/s", Valor = atu?.VazaoInstantanea },
                    ]);
                }
                else if (port_profile == S_Code.RSV)
                {
                    graficoAcompanhamento.Atualizar(inicial, momento,
                    [
                        new GraficoModel.GraficoParametrosModel { Label = "Volume", Unidade = "L", Valor = atu?.VolumeReservatorio },
                        new GraficoModel.GraficoParametrosModel { Label = "Percentual", Unidade = "%", Valor = atu?.PercentualReservatorio }
                    ]);
                }
            }
            else if (modulo == T_Code.MOV)
            {
                var direcional_atu = RoverEmFoco?.DadosLeitura?.Movimentacao?.Dados?.FirstOrDefault(x => x.ID == label);
                graficoAcompanhamento.Atualizar(inicial, momento,
                [
                    new GraficoModel.GraficoParametrosModel { Label = "Tensão", Unidade = "V", Valor = direcional_atu?.Tensao },
                    new GraficoModel.GraficoParametrosModel { Label = "Corrente M", Unidade = "A", Valor = direcional_atu?.Corrente_Motor },
                    new GraficoModel.GraficoParametrosModel { Label = "Corrente B", Unidade = "A", Valor = direcional_atu?.Corrente_Barramento },
                    new GraficoModel.GraficoParametrosModel { Label = "Ciclo", Unidade = "%", Valor = direcional_atu?.CicloTrabalho },
                    new GraficoModel.GraficoParametrosModel { Label = "Temperatura", Unidade = "°C", Valor = direcional_atu?.TemperaturaDriver },
                    new GraficoModel.GraficoParametrosModel { Label = "RPM", Unidade = "", Valor = direcional_atu?.RPM_Roda },
                ]);
            }
            else if (modulo == T_Code.NPC)
            {
                var pc_performance = RoverEmFoco?.DadosLeitura?.DadosPerformance;
                graficoAcompanhamento.Atualizar(inicial, momento,
                [
                    new GraficoModel.GraficoParametrosModel { Label = "GPU", Unidade = "%", Valor = pc_performance?.GPU_load },
                    new GraficoModel.GraficoParametrosModel { Label = "GPU", Unidade = "°C", Valor = pc_performance?.GPU_temp },
                    new GraficoModel.GraficoParametrosModel { Label = "CPU", Unidade = "%", Valor = pc_performance?.CPU_load },
                    new GraficoModel.GraficoParametrosModel { Label = "CPU", Unidade = "°C", Valor = pc_performance?.CPU_temp },
                    new GraficoModel.GraficoParametrosModel { Label = "RAM", Unidade = "MB", Valor = pc_performance?.RAM_usage },
                ]);
            }

            // Called on every refresh whether or not any branch above matched.
            graficoAcompanhamento.Limpar(momento);
        }
        /// <summary>
        /// Shows the actuator test panel that matches the selected module and fills its read-only
        /// values.
        /// </summary>
        private void PreencherAbaOpcoes(bool inicial)

        {
            var (modulo, label, port_profile, use) = GetModuleData(_labelModuloSelecionado);
            if (modulo == (T_Code)(-1)) return;

            // Panels are hidden only on the first fill after a click; periodic refreshes leave
            // visibility as it is and just rewrite the values.
            if (inicial)
            {
                txtOpcoes_SemDados.Visibility = Visibility.Collapsed;
                panelOpcoes_Bico.Visibility = Visibility.Collapsed;
                panelOpcoes_Bomba.Visibility = Visibility.Collapsed;
            }

            // Only ATU has test panels; a non-ATU module shows the "no data" text, while an ATU
            // with another profile shows nothing.
            if (modulo == T_Code.ATU)
            {
                if (port_profile == S_Code.BCN_CMD)
                {
                    panelOpcoes_Bico.Visibility = Visibility.Visible;

                    var bico = RoverEmFoco?.DadosLeitura?.Controle?.BicosAtuados?.FirstOrDefault(x => x.ID == label);
                    bool bico_comando = bico?.ComandoAtuar ?? false;
                    // The real nozzle state is the Action pin's current value parsed
                    // case-insensitively as Estado; it is false when there is no value, and
                    // Enum.Parse throws when the text names no Estado member.
                    bool bico_leitura = bico?.ValoresLeituras?.FirstOrDefault(x => x.funcao == FuncoesPinout.Action)?.atual?.valor != null ? (Estado)Enum.Parse(typeof(Estado), bico.ValoresLeituras.FirstOrDefault(x => x.funcao == FuncoesPinout.Action)?.atual?.valor.ToString() ?? "", true) == Estado.Ligado : false;
                    txtBico_Titulo.Text = $"Bico {label} - Testes";
                    txtBico_Comando.Text = bico_comando ? "Ligado" : "Desligado";
                    txtBico_StatusReal.Text = bico_leitura ? "Ligado" : "Desligado";
                    txtBico_TempoLigado.Text = (bico?.TempoAtuado ?? 0).ToString("0.00") + " ms";
                    txtBico_Vazao.Text = (bico?.MediaNivelFluxo ?? 0).ToString("0.00") + " L/min";
                    txtBico_Pressao.Text = (RoverEmFoco?.DadosLeitura?.Atuador?.PressaoLinha ?? 0).ToString("0.00") + " psi";
                    txtBico_Atuacoes.Text = (bico?.Atuacoes ?? 0).ToString();
                }
                else if (port_profile == S_Code.PMP_CMD)
                {
                    panelOpcoes_Bomba.Visibility = Visibility.Visible;

                    var atu = RoverEmFoco?.DadosLeitura;
                    bool comando = atu?.Atuador?.ComandoBomba ?? false;
                    bool leitura = atu?.Atuador?.LeituraComandoBomba ?? false;
                    double potencia = atu?.Atuador?.LeituraPotenciaBomba ?? 0;

                    txtBomba_Comando.Text = comando ? "Ligado" : "Desligado";
                    txtBomba_StatusReal.Text = leitura ? "Ligado" : "Desligado";
                    txtBomba_PressaoLinha.Text = (atu?.Atuador?.PressaoLinha ?? 0).ToString("0.00") + " psi";
                    txtBomba_Potencia.Text = potencia.ToString("0") + " %";
                }
            }
            else
            {
                // Visibility is only ever set to Visible here; it is collapsed again by the next
                // call with inicial true.
                txtOpcoes_SemDados.Visibility = Visibility.Visible;
            }
        }

        #region ABA DE OPÇÕES
        // Evento de mudança de valor do slider do bico
        private void sldBico_Angular_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            // Convert.ToInt32 rounds halves to even, e.g. 2.5 shows as 2°.
            lblBico_Angulo.Content = $"{Convert.ToInt32(sldBico_Angular.Value)}°";
        }
        /// <summary>
        /// Sends an on command to the actuator named by the selected label; the check decodes the
        /// label again, so the command follows the current selection.
        /// </summary>
        private void btnBico_Ligar_Click(object sender, RoutedEventArgs e)
        {
            var (modulo, label, port_profile, use) = GetModuleData(_labelModuloSelecionado);

            if ((modulo != T_Code.ATU) && port_profile != S_Code.BCN_CMD)
                return;

            // The component label, e.g. B01, is the actuator id sent with the command.
            EnviarComandoAtuador(label, true);
        }

        private void btnBico_Desligar_Click(object sender, RoutedEventArgs e)
        {
            var (modulo, label, port_profile, use) = GetModuleData(_labelModuloSelecionado);

            if ((modulo != T_Code.ATU) && port_profile != S_Code.BCN_CMD)
                return;

            EnviarComandoAtuador(label, false);
        }

        private void btnBomba_Ligar_Click(object sender, RoutedEventArgs e)
        {
            var (modulo, label, port_profile, use) = GetModuleData(_labelModuloSelecionado);

            if ((modulo != T_Code.ATU) && port_profile != S_Code.PMP_CMD)
                return;

            EnviarComandoAtuador(label, true);
        }

        private void btnBomba_Desligar_Click(object sender, RoutedEventArgs e)
        {
            var (modulo, label, port_profile, use) = GetModuleData(_labelModuloSelecionado);

            if ((modulo != T_Code.ATU) && port_profile != S_Code.PMP_CMD)
                return;

            EnviarComandoAtuador(label, false);
        }
        // Evento de mudança de valor do slider da bomba
        private void sldBomba_PressaoAlvo_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            // The target pressure is only shown with no decimals, e.g. 57.6 shows as 58 psi.
            lblBomba_PressaoAlvo.Content = $"{e.NewValue:0} psi";
        }
        #endregion

        /// <summary>
        /// Writes the mandatory and in-use checkboxes into the focused rover's mandatory-module
        /// list and sends the whole list to the rover.
        /// </summary>
        private void btnSaude_Salvar_Click(object sender, RoutedEventArgs e)
        {
            var (modulo, label, port_profile, use) = GetModuleData(_labelModuloSelecionado);
            if (modulo == (T_Code)(-1)) return;

            var rover_foco = RoverEmFoco;
            if (rover_foco == null)
            {
                System.Windows.MessageBox.Show($"Sem dados para o módulo {modulo} ({label})");
                return;
            }

            // The rover's own list is changed in place, so the new values are also what the health
            // panel reads on the next click.
            var modulo_mandatorio_parametros = rover_foco.ModulosMandatorios.FirstOrDefault(x => x.Dispositivo == modulo);
            
            if(modulo_mandatorio_parametros == null)
            {
                // A module with no entry yet gets one with an empty component dictionary, so the
                // indexer assignment below has a dictionary to write into.
                modulo_mandatorio_parametros = new OperacaoModulosMandatoriosModel { Dispositivo = modulo, ComponentesEmUso = new() };
                rover_foco.ModulosMandatorios.Add(modulo_mandatorio_parametros);
            }

            modulo_mandatorio_parametros.Mandatorio = chbSaude_Mandatorio.IsChecked == true;

            // With no component label the whole module's Utilizar flag is set; otherwise the
            // indexer adds or overwrites that component's entry.
            if (string.IsNullOrEmpty(label))
            {
                modulo_mandatorio_parametros.Utilizar = chbSaude_EmUso.IsChecked == true;
            }
            else
            {
                modulo_mandatorio_parametros.ComponentesEmUso[label] = chbSaude_EmUso.IsChecked == true;
            }

            // Envia comando de alteração de módulos mandatórios
            EnviarParametrosOperacao(new OperacaoParametrosModel { ModulosMandatorios = rover_foco.ModulosMandatorios });
        }

        // Comandos para Base GNSS
        public void AtualizarDadosTela_GNSS(GPSModel dados, string? marker_id = null, double progresso = double.NaN)
        {
            // Fills the GNSS panel; for the base it drives the fix button and progress, and for a
            // rover it turns the same controls into a lever-arm editor.
            System.Windows.Application.Current.Dispatcher.BeginInvoke(() =>
            {
                try
                {
                    // GNSS Correction
                    bool base_selecionada = marker_id == VariaveisControleOperacao.BaseMarkerID;

                    // The position text turns green once the receiver reports it is initialized
                    // and red before that.
                    lblGNSS_Posicao.Foreground = new SolidColorBrush(dados.Inicializado ? Colors.Green : Colors.Red);
                    // In Manual fix mode the row shows the set heading; otherwise it shows N when
                    // NTRIP is on, B when it is not, and the age of the correction, e.g. "N 1.2
                    // s".
                    lblGNSS_Correcao.Content = $"Correção    {dados.QualidadeFix} " + ((dados.QualidadeFix == TiposCorrecaoGPS.Manual) ? dados.OrientacaoReal.ToString("0.00") + "°" : ((dados.Ntrip_ativado ? "N" : "B") + " " + dados.IdadeCorrecao.ToString("0.0") + " s"));
                    lblGNSS_Satelites.Content = $"Satélites     {dados.NumeroSatelites} ({dados.PrecisaoCm.ToString("0.00")} cm)";
                    lblGNSS_Altitude.Content = $"Altitude      {dados.Altitude.ToString("0.00")} m";

                    // The progress label shows percent only when a progress value is passed;
                    // callers that pass none leave it hidden.
                    if (base_selecionada)
                    {
                        sldGNSS_LeverArm.Visibility = Visibility.Hidden;

                        if (double.IsNaN(progresso))
                        {
                            lblGNSS_Progresso.Visibility = Visibility.Hidden;
                        }
                        else
                        {
                            lblGNSS_Progresso.Visibility = Visibility.Visible;
                            lblGNSS_Progresso.Content = progresso.ToString("0.00") + "%";
                        }

                        // The base can only start a fix with an RTK or float RTK solution from the
                        // local receiver.
                        List<TiposCorrecaoGPS> fix_rtk = [TiposCorrecaoGPS.RTK, TiposCorrecaoGPS.RTKFlutuante];
                        var qualidade_apto = fix_rtk.Contains(GpsService?.UltimaLeitura?.QualidadeFix ?? 0);
                        var fix_liberado = GpsService?.BaseFix?.CorrecaoAbsoluta ?? false;
                        // The button text doubles as state: "Parar" means a fix run started in
                        // btnGNSS_FixarBase_Click is still going.
                        var quer_fixar = btnGNSS_FixarBase.Content.ToString() == "Parar";

                        // && binds tighter than ||, so the button is enabled when the quality is
                        // good and there is no absolute correction, while a fix is running, or
                        // once an absolute correction exists (to allow a re-fix).
                        btnGNSS_FixarBase.IsEnabled = qualidade_apto && !fix_liberado || quer_fixar || fix_liberado;
                        // Once an absolute correction arrives, the text falls back to "Fixar",
                        // which ends the "Parar" state.
                        btnGNSS_FixarBase.Content = (!fix_liberado && quer_fixar) ? "Parar" : "Fixar";
                    }
                    else
                    {
                        // For a rover the button applies the lever arm instead of fixing a base.
                        btnGNSS_FixarBase.IsEnabled = true;
                        sldGNSS_LeverArm.Visibility = Visibility.Visible;
                        lblGNSS_Progresso.Visibility = Visibility.Visible;
                        // The slider runs 0 to 30 in steps of 2, and each unit is 10 cm, e.g. 12
                        // shows as "120 cm".
                        lblGNSS_Progresso.Content = (sldGNSS_LeverArm.Value * 10).ToString("0") + " cm";
                        // The value turns black when the slider matches the lever arm the rover
                        // reports, rounded to whole centimetres, and red while an unsent change is
                        // pending.
                        lblGNSS_Progresso.Foreground = new SolidColorBrush(Math.Round(sldGNSS_LeverArm.Value * 10, 0) == Math.Round(dados.LeverArmLateral, 0) ? Colors.Black : Colors.Red);
                        btnGNSS_FixarBase.Content = "Aplicar";
                    }

                }
                catch (Exception ex)
                {
                    Variaveis.MostrarLog("Erro ao atualizar UI GNSS: " + ex.Message);
                }
            });
        }

        /// <summary>
        /// With the base in focus it starts or stops a base fix; with a rover it sends the slider's
        /// lever arm.
        /// </summary>
        private void btnGNSS_FixarBase_Click(object sender, RoutedEventArgs e)
        {
            if (VariaveisControleOperacao.BaseEmFoco)
            {
                // FixLiberado is the run flag that the button toggles between "Fixar" and "Parar".
                if (!GpsService.BaseFix.FixLiberado)
                {
                    // An existing absolute correction needs a confirmation, and then the receiver
                    // is reconfigured on a thread-pool task that nothing awaits.
                    if (GpsService.BaseFix.CorrecaoAbsoluta)
                    {
                        var result = System.Windows.MessageBox.Show("Mudar posição da base?", "Tem certeza que deseja fixar a posição da base novamente?", MessageBoxButton.YesNo, MessageBoxImage.Question);
                        if (result == MessageBoxResult.Yes)
                        {
                            btnGNSS_FixarBase.Content = "Parar";
                            GpsService.BaseFix.FixLiberado = true;
                            Task.Run(async () => await GpsService.ConfigurarModulo());
                        }
                    }
                    else
                    {
                        btnGNSS_FixarBase.Content = "Parar";
                        GpsService.BaseFix.FixLiberado = true;
                    }
                }
                else
                {
                    // Stopping only clears the flag; the button text is also recomputed on the
                    // next GNSS update.
                    btnGNSS_FixarBase.Content = "Fixar";
                    GpsService.BaseFix.FixLiberado = false;
                }
            }
            else
            {
                // The slider value is converted to centimetres, e.g. 12 is sent as 120.0.
                EnviarComandoLeverArm(sldGNSS_LeverArm.Value * 10.0);
            }
        }
        private void sldGNSS_LeverArm_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            // Gives immediate feedback while dragging; the black or red comparison is only
            // refreshed by the next GNSS update.
            lblGNSS_Progresso.Content = (sldGNSS_LeverArm.Value * 10).ToString("0") + " cm";
        }

        // Comandos para Controle Manual
        public void AtualizarDadosTela_Controle(OperacaoControleModel controle, double angulo, double velocidade, bool emergencia, bool pausa, bool refing)
        {
            // Passes the controller's set angle and speed with the measured angle and speed to the
            // manual control pad; the first argument is always null here.
            System.Windows.Application.Current.Dispatcher.BeginInvoke(() =>
            {
                try
                {
                    CTRL.AtualizarDadosControle(null, controle.Angulo, angulo, controle.TipoMovimento, controle.PercentualVelocidadeSPKmh, velocidade, emergencia, pausa, refing);
                }
                catch (Exception ex)
                {
                    Variaveis.MostrarLog("Erro ao atualizar UI Controle: " + ex.Message);
                }
            });
        }

        // Comandos para ajustes de algumas operacoes
        public void AtualizarDadosTela_ParametrosOperacao(OperacaoParametrosControleModel controle)
        {
            // A null model returns before anything is queued, so the fields keep their current
            // text.
            if (controle == null) return;

            System.Windows.Application.Current.Dispatcher.BeginInvoke(() =>
            {
                try
                {
                    // Values are written with ToString in the current culture, the same culture
                    // that double.Parse uses when they are saved back.
                    txtParametros_VelCErvas.Text = controle.MovVelocidadeCErvasPercent.ToString();
                    txtParametros_VelSErvas.Text = controle.MovVelocidadeSErvasPercent.ToString();
                    txtParametros_AngMax.Text = controle.DirAnguloMaximo.ToString();
                    txtParametros_RoiAtuacao.Text = controle.AtuPercentualInicioPulverizacao.ToString();
                    txtParametros_AreaAtuacao.Text = controle.AtuAlturaAreaPulverizacao.ToString();
                    txtParametros_PressaoLiha.Text = controle.AtuPressaoLinha.ToString();
                    txtParametros_PctErvaOn.Text = controle.AtuPercentualErvasBicoOn.ToString();
                    txtParametros_PctErvaOff.Text = controle.AtuPercentualErvasBicoOff.ToString();
                    txtParametros_TempoOn.Text = controle.AtuDuracaoAtuacao.ToString();
                    chbParametros_Pulverizador.IsChecked = controle.PulverizadorAutomatico;
                    chbParametros_Frenagem.IsChecked = controle.FrenagemAutomatica;
                    chbParametros_Sonar.IsChecked = controle.SonarAtivado;
                }
                catch (Exception ex)
                {
                    Variaveis.MostrarLog("Erro ao atualizar UI Parametros da Operacao: " + ex.Message);
                }
            });
        }

        /// <summary>
        /// Builds a full operation parameter set from the settings fields, the manual toggle and
        /// the map selection, and sends it to the focused rover.
        /// </summary>
        private void btnParametros_Salvar_Click(object sender, RoutedEventArgs e)
        {
            // The mode follows the manual control pad's toggle, and automatic movement is enabled
            // whenever the mode is not Manual.
            var modo = CTRL.TgManual.IsChecked == true ? ModoOperacao.Manual : ModoOperacao.Automatico;
            var rover = VariaveisControleOperacao.RoverEmFoco;

            // int.Parse and double.Parse use the current culture and throw on empty or non-numeric
            // text, so each settings field must hold a number before saving; the camera count,
            // nozzle count, tank capacity and directional settings are fixed values.
            VariaveisControleOperacao.EnviarParametrosOperacao(new OperacaoParametrosModel
            {
                Modo = modo,
                Descricao = "Operacao da base",
                QtdCamerasSolo = 1,
                QtdBicos = 4,
                CapacidadeReservatorio = 45,
                Controle = new OperacaoParametrosControleModel
                {
                    MovimentoAutomatico = modo != ModoOperacao.Manual,
                    SonarAtivado = chbParametros_Sonar.IsChecked ?? false,
                    FrenagemAutomatica = chbParametros_Frenagem.IsChecked ?? false,
                    MovVelocidadeCErvasPercent = int.Parse(txtParametros_VelCErvas.Text),
                    MovVelocidadeSErvasPercent = int.Parse(txtParametros_VelSErvas.Text),
                    DirAnguloMaximo = int.Parse(txtParametros_AngMax.Text),
                    DirTipoMovimento = TiposControladorDirecional.Automatico_Visual,
                    DirVelocidadeMovimento = 50,
                    PulverizadorAutomatico = chbParametros_Pulverizador.IsChecked ?? false,
                    AtuPercentualErvasBicoOn = double.Parse(txtParametros_PctErvaOn.Text),
                    AtuPercentualErvasBicoOff = double.Parse(txtParametros_PctErvaOff.Text),
                    AtuDuracaoAtuacao = int.Parse(txtParametros_TempoOn.Text),
                    AtuAlturaAreaPulverizacao = double.Parse(txtParametros_AreaAtuacao.Text),
                    AtuPercentualInicioPulverizacao = double.Parse(txtParametros_RoiAtuacao.Text),
                    AtuPressaoLinha = double.Parse(txtParametros_PressaoLiha.Text)
                },
                ModulosMandatorios = rover?.ModulosMandatorios,
                ParametrosMandatorios = rover?.ParametrosMandatorios,
                RuasPercorrer = MAP.RuasMapaCarregado.Where(x => x.Selected).Select(x => x.Id).ToList(),
                Mapa = MAP.CriarDadosMapa()
            });
        }

        /// <summary>
        /// Asks the focused rover for its current operation parameters; it is also called
        /// automatically each time a rover is selected.
        /// </summary>
        private void btnParametros_Atualizar_Click(object sender, RoutedEventArgs e)
        {
            VariaveisControleOperacao.RequisitarParametrosOperacao();
        }

        // Comandos para o MapViewControl

        private void MAP_MarkerClicked(object sender, MapMarkerManager.MarkerClickedEventArgs e)
        {
            // An empty marker id means a click outside every marker.
            if (string.IsNullOrEmpty(e.MarkerId))
            {
                // Se o markerId for vazio, significa que o usuário clicou fora de qualquer marker
                MostrarLog("Sem rover em foco");
                LimparDadosTela_Telemetria(e.MarkerId);
                return;
            }

            MostrarLog("Rover em foco: " + e.MarkerId);
            // Selecting through the combo box reuses cmbDispositivo_SelectionChanged; an id not in
            // the list gives -1, which clears the selection and makes that handler return early.
            int index = cmbDispositivo.Items.IndexOf(e.MarkerId);
            cmbDispositivo.SelectedIndex = index;
        }

        private void MAP_StreetMapClicked(object sender, StreetMapClickedEventArgs e)
        {
            MostrarLog("Rua clicada: " + e.StreetId + ". Ruas selecionadas: " + string.Join(",", e.SelectedStreetsIds));
        }

        // Comandos para telemetria
        private void AtualizarDadosTela_Mapa(OperacaoSensoriamentoLogTrajetoriaModel Trajetoria)
        {
            // Left and right distances arrive in metres and are shown in centimetres, e.g. 0.125
            // shows as 12.50 cm.
            lblMapaInfo_Debug.Content = $"Próximo Ponto: {Trajetoria.ProximoPonto.idxPonto} | "
                                        + (Trajetoria.ProximoPonto.Aproximando ? "Aproximando" : "Afastando")
                                        + " | Distância próximo ponto: " + Trajetoria.ProximoPonto.DistanciaAtual.ToString("0.00") + " m"
                                        + " | Distância ponto anterior: " + Trajetoria.PontoAtual.DistanciaAtual.ToString("0.00") + " m"
                                        + " | Corredor: " + (Trajetoria.CorredorAtual.Dentro ? "Dentro" : "Fora")
                                        + " | Margem: " + (Trajetoria.NaMargemDoCorredor ? "Sim" : "Não")
                                        + " | Disância Esquerda: " + (Trajetoria.DistanciaEsquerda * 100).ToString("0.00") + " cm"
                                        + " | Distância Direita: " + (Trajetoria.DistanciaDireita * 100).ToString("0.00") + " cm"
                                        + $" | Status: {Trajetoria.StatusCarro}";

            // Half the difference between the left and right distances, in cm, e.g. left 0.30 m
            // and right 0.10 m gives (0.30 - 0.10) / 2 * 100 = 10 cm; the result is positive when
            // the left distance is larger.
            var erro_lateral = (Trajetoria.DistanciaEsquerda - Trajetoria.DistanciaDireita) / 2.0 * 100;
            AtualizarDadosTela_IMU(erro_lateral: erro_lateral);
        }

        // Comandos para HDG
        public void AtualizarDadosTela_Heading(double headingRover, double headingCourse = double.NaN)
        {
            // Sets the rover's heading and the path course; NaN is passed as the course when there
            // is none.
            System.Windows.Application.Current.Dispatcher.BeginInvoke(() =>
            {
                try
                {
                    HDG.Heading = headingRover;
                    // Both values are always written, so a NaN course overwrites any earlier
                    // course.
                    HDG.CourseHeading = headingCourse;
                }
                catch (Exception ex)
                {
                    Variaveis.MostrarLog("Erro ao atualizar UI Heading: " + ex.Message);
                }
            });
        }

        // Comandos para IMU
        public void AtualizarDadosTela_IMU(double? roll = null, double? pitch = null, double? erro_lateral = null)
        {
            // Each argument is optional so callers can update roll and pitch or just the lateral
            // error without resetting the others; a null value leaves that property as it is.
            System.Windows.Application.Current.Dispatcher.BeginInvoke(() =>
            {
                try
                {
                    if (roll.HasValue) IMU.RollDeg = roll.Value;
                    if (pitch.HasValue) IMU.PitchDeg = pitch.Value;
                    if (erro_lateral.HasValue) IMU.LateralError = erro_lateral.Value;
                }
                catch (Exception ex)
                {
                    Variaveis.MostrarLog("Erro ao atualizar UI IMU: " + ex.Message);
                }
            });
        }

        // Telemetria da camera
        private void IniciarStreamCameraFrontal()
        {
            // The stream description is read from a path relative to the current working
            // directory.
            var sdpPath = Path.Combine("streams", "camera_frontal.sdp");
            // A missing file is written once from the built-in H264 RTP description on port 5000;
            // WriteAllText does not create the streams folder.
            if (!File.Exists(sdpPath))
            {
                var sdpFallback =
                "v=0\r\n" +
                "o=- 0 0 IN IP4 0.0.0.0\r\n" +
                "s=OAK H264\r\n" +
                "c=IN IP4 0.0.0.0\r\n" +
                "t=0 0\r\n" +
                "m=video 5000 RTP/AVP 96\r\n" +
                "a=rtpmap:96 H264/90000\r\n" +
                "a=fmtp:96 packetization-mode=1\r\n";
                File.WriteAllText(sdpPath, sdpFallback);
            }

            // The previous Media is disposed before a new one is made, so reselecting a rover does
            // not build up open media.
            _mediaFront?.Dispose();
            _mediaFront = new Media(_libVLC, sdpPath, FromType.FromPath);
            _playerFront.Play(_mediaFront);
            // The rover is told to start sending the front camera only after local playback has
            // started.
            EnviarComandoTransmissaoVideo(T_Code.CAM_FRONT, true);
        }

        /// <summary>
        /// finalizar true also disposes the media and player, and is only used on window close; a
        /// plain stop keeps the player for the next start.
        /// </summary>
        private void PararStreamCameraFrontal(bool finalizar = false)
        {
            // Null-conditional calls make repeated stops harmless once the player has been
            // disposed.
            _playerFront?.Stop();
            if (finalizar)
            {
                _mediaFront?.Dispose();
                _mediaFront = null;

                _playerFront?.Dispose();
                _playerFront = null;
            }
            // The stop command is sent to the rover even when the window is closing.
            EnviarComandoTransmissaoVideo(T_Code.CAM_FRONT, false);
        }

        private void IniciarStreamCameraErvas()
        {
            // The same steps as the front camera, with a different file and RTP port 5002, so both
            // streams can run at once.
            var sdpPath = Path.Combine("streams", "camera_ervas.sdp");
            if (!File.Exists(sdpPath))
            {
                var sdpFallback =
                "v=0\r\n" +
                "o=- 0 0 IN IP4 0.0.0.0\r\n" +
                "s=OAK H264\r\n" +
                "c=IN IP4 0.0.0.0\r\n" +
                "t=0 0\r\n" +
                "m=video 5002 RTP/AVP 96\r\n" +
                "a=rtpmap:96 H264/90000\r\n" +
                "a=fmtp:96 packetization-mode=1\r\n";
                File.WriteAllText(sdpPath, sdpFallback);
            }

            _mediaWeed?.Dispose();
            _mediaWeed = new Media(_libVLC, sdpPath, FromType.FromPath);
            _playerWeed.Play(_mediaWeed);
            // The weed camera uses the CAM module code, while the front camera uses CAM_FRONT.
            EnviarComandoTransmissaoVideo(T_Code.CAM, true);
        }

        /// <summary>
        /// Same stop and dispose rules as PararStreamCameraFrontal, applied to the weed camera
        /// player.
        /// </summary>
        private void PararStreamCameraErvas(bool finalizar = false)
        {
            _playerWeed?.Stop();
            if (finalizar)
            {
                _mediaWeed?.Dispose();
                _mediaWeed = null;

                _playerWeed?.Dispose();
                _playerWeed = null;
            }
            EnviarComandoTransmissaoVideo(T_Code.CAM, false);
        }

        // Telemetria do LIDAR
        public void AtualizarDadosTela_LIDAR(List<LivoxBboxModel> bboxes)
        {
            // The lidar boxes list is handed as is to the 3D viewer on the UI thread.
            System.Windows.Application.Current.Dispatcher.BeginInvoke(() =>
            {
                try
                {
                    BBoxes3D.SetBboxes(bboxes);
                }
                catch (Exception ex)
                {
                    Variaveis.MostrarLog("Erro ao atualizar UI Lidar: " + ex.Message);
                }
            });
        }
    }
}
