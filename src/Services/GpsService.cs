/*
 * Finds a satellite receiver by probing each serial port, keeps the first one that answers with
 * NMEA text, configures it as a correction base, and then decodes its mixed byte stream into one
 * shared reading. A five-second timer starts the scan whenever no port is open. Once a port is
 * chosen, its DataReceived handler passes every byte, under one lock, to both an NMEA sentence
 * assembler and an RTCM frame assembler. Finished sentences are sent by type to parsers that write
 * into UltimaLeitura, and position sentences queue a screen refresh through the WPF dispatcher.
 * Finished RTCM frames go to the operation's correction sender, and a separate loop can pull
 * correction bytes from an NTRIP caster over TCP and write them straight into the receiver's port.
 * ConfigurarModulo has to run after connection, because it creates the lever-arm and base-fix
 * objects that the position parser and the screen refresh read.
 */
using AgroBase.Models;
using AgroBase.Models.Enums;
using AgroBase.Services;
using OperationControl.Models;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO.Ports;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Timers;
using System.Windows;
using System.Windows.Threading;
using System.Diagnostics;
using static OperationControl.Models.VariaveisControleOperacao;


namespace OperationControl.Services
{
    /// <summary>
    /// Constructing an instance starts the reconnect timer, so port probing begins within five
    /// seconds without any further call.
    /// </summary>
    public class GpsService
    {
        /// <summary>
        /// Every probed port is opened at this rate, and ConfigurarModuloBase also sets both
        /// receiver ports to 115200, so the link keeps the same speed after configuration.
        /// </summary>
        private const int DefaultBaudRate = 115200;
        /// <summary>
        /// Created in ConfigurarModulo with the open port and this service. AtualizarCoordenadasGPS
        /// reads its Progresso for the screen, so the field is null until ConfigurarModulo reaches
        /// that assignment.
        /// </summary>
        public BaseFixService BaseFix;
        /// <summary>
        /// Built in ConfigurarModulo from the operation's frontal and lateral values.
        /// ProcessarGNGGA calls it on every GGA sentence once an ENU origin is set, so it has to
        /// exist by then.
        /// </summary>
        private GeoLeverArm? LeverArm;
        /// <summary>
        /// Fires every 5000 ms on a thread-pool thread and repeats because AutoReset is true. A
        /// tick only scans when no port is open.
        /// </summary>
        private readonly System.Timers.Timer tmrCheck = new System.Timers.Timer(5000) { AutoReset = true };
        /// <summary>
        /// Re-entry flag for tmrCheck_Elapsed. A scan over several ports can outlast the 5 s
        /// period: four silent ports at 200 + 1500 ms each take 6.8 s. Without the flag, a second
        /// tick would probe the same ports at the same time.
        /// </summary>
        private bool tmrCheckRunning = false;
        /// <summary>
        /// When true, ProcessarGNTHS turns the heading by 180 degrees before storing it. It is read
        /// nowhere else.
        /// </summary>
        private bool InverterHeading = false;
        /// <summary>
        /// True while AplicarCorrecaoRTK_Ntrip runs its loop, so a second start returns at once
        /// instead of opening a second caster connection.
        /// </summary>
        private bool LoopRTK_Ntrip = false;
        /// <summary>
        /// Requested NTRIP state. IniciarCorrecaoNtrip sets it, PararCorrecaoNtrip clears it, and
        /// the loops in AplicarCorrecaoRTK_Ntrip test it to decide whether to go on. It is also
        /// copied into the reading on each screen update.
        /// </summary>
        private bool CorrecaoRTK_Ntrip = false;
        public int TaxaAmostragemHz = 5;
        private int rtk_timeout = 60;
        /// <summary>
        /// Single reading shared by every parser. It is written from the serial event thread and
        /// handed to the UI dispatcher, and any field that a sentence does not touch keeps its
        /// previous value.
        /// </summary>
        public GPSModel UltimaLeitura = new GPSModel();


        public GpsService()
        {

            tmrCheck.Elapsed += (_, __) => tmrCheck_Elapsed();   // garante evento apenas 1x
            tmrCheck.Start();
        }
        public SerialPort? PortaGps { get; private set; }
        /// <summary>
        /// True only while a port accepted by TryConnectOnPortAsync is still open. The timer and
        /// the NTRIP loop use it to decide whether to scan or to stream.
        /// </summary>
        public bool IsConnected => PortaGps != null && PortaGps.IsOpen;
        public string? PortName => PortaGps?.PortName;

        /// <summary>
        /// Async void because it runs from the timer event. Nothing awaits it, so the flag below is
        /// the only guard against two scans overlapping.
        /// </summary>
        private async void tmrCheck_Elapsed()
        {
            if (tmrCheckRunning) return;         // evita re-entrância

            tmrCheckRunning = true;              // trava antes do 1º await
            try
            {
                if (!IsConnected)
                {
                    // The 1500 ms value is used both as the serial read and write timeout and as
                    // the sampling window for each port.
                    bool conectado = await ScanAndConnectAsync(1500);
                    if (conectado)
                    {
                        Variaveis.MostrarLog($"GPS conectado na porta {PortName}");
                    }
                    else
                    {
                        Variaveis.MostrarLog($"Nenhum GPS UM982 encontrado :(");
                    }
                }
            }
            catch (Exception ex)
            {
                // Nothing awaits this method, so an error in the configuration or base fix is
                // logged here instead of ending the process.
                Variaveis.MostrarLog("Erro ao conectar o GPS: " + ex.Message);
            }
            finally
            {
                tmrCheckRunning = false;             // destrava quando termina
            }
        }
        /// <summary>
        /// Characters of the NMEA sentence being built, from '$' up to but not including the line
        /// feed. TratarByteNmea limits it to 200 characters.
        /// </summary>
        private readonly StringBuilder _nmeaBuffer = new StringBuilder();
        /// <summary>
        /// True once '$' followed by 'G' has been seen, which means the following bytes belong to a
        /// sentence.
        /// </summary>
        private bool _nmeaInSentence = false;
        /// <summary>
        /// True for exactly one byte after '$'. That next byte decides whether the sentence is
        /// kept.
        /// </summary>
        private bool _nmeaWaitingType = false;
        /// <summary>
        /// Guards both byte assemblers, so that chunks from different DataReceived calls are never
        /// interleaved inside their state.
        /// </summary>
        private readonly object _lock = new object();
        /// <summary>
        /// Bytes of the RTCM frame being built. An empty list means the assembler is waiting for a
        /// 0xD3 preamble.
        /// </summary>
        private List<byte> _rtcmMsg = new List<byte>();
        /// <summary>
        /// Expected frame length in bytes, or -1 while the three-byte header is still incomplete.
        /// </summary>
        private int _rtcmTotalBytes = -1;
        /// <summary>
        /// Probes ports one at a time in ordinal name order and stops at the first one that yields
        /// a recognized sentence. That port is configured before true is returned. Cancellation is
        /// checked before each port, and an empty port list returns false at once.
        /// </summary>
        public async Task<bool> ScanAndConnectAsync(int timeoutPorPortaMs = 1500, CancellationToken ct = default)
        {
            if (IsConnected) return true; // já conectado
            // ordene por nome se quiser previsibilidade (COM1..COM256 => cuidado com COM>9 no Windows)
            var portas = SerialPort.GetPortNames().OrderBy(p => p).ToArray();

            foreach (var portName in portas)
            {
                if (ct.IsCancellationRequested) break;

                // Each probe costs the 200 ms settle delay plus up to timeoutPorPortaMs of
                // sampling, unless sentences arrive sooner.
                bool achou = await TryConnectOnPortAsync(portName, timeoutPorPortaMs, ct);
                if (achou)
                {
                    // Configuration is awaited here, so a caller sees true only after the base-fix
                    // attempt, or the fallback command list, has finished.
                    await ConfigurarModulo();
                    return true;
                }
            }
            return false; // nada encontrado
        }

        /// <summary>
        /// Returns true, and leaves the port open and assigned to PortaGps, only when the sample
        /// matches. Every other outcome closes the port and returns false. That includes exceptions
        /// from Open or Write and a cancelled delay.
        /// </summary>
        private async Task<bool> TryConnectOnPortAsync(string portName, int timeoutMs, CancellationToken ct)
        {
            SerialPort? porta = null;
            try
            {
                // The same timeout governs serial reads and writes, so a blocked write to a wrong
                // device fails instead of stalling the scan.
                porta = new SerialPort(portName, DefaultBaudRate)
                {
                    ReadTimeout = timeoutMs,
                    WriteTimeout = timeoutMs,
                    NewLine = "\n"
                };
                // Open throws for a port that is in use or missing, and the catch turns that into
                // false so the scan moves on.
                porta.Open();


                // Asks for GGA output, so that a receiver whose logs are off still sends a
                // sentence for the sample to match. ConfigurarModuloBase uses the same command
                // text.
                string nmea = $"gngga com3 1\r\n";
                // The byte count uses the string length, which equals the ASCII byte count for
                // this text.
                porta.Write(Encoding.ASCII.GetBytes(nmea), 0, nmea.Length);
                // Gives the device time to answer before sampling. Cancelling ct here throws, and
                // the catch handles it.
                await Task.Delay(200,ct);

                // Tenta ler um pouco e validar o conteúdo
                string recebido = await LerAmostraAsync(porta, timeoutMs, ct);

                if (EhGpsUm982OuNmea(recebido))
                {
                    // elege essa porta como ativa e liga o evento de DataReceived
                    PortaGps = porta;
                    // Removing the handler first keeps it attached exactly once, even if this port
                    // object was subscribed before.
                    PortaGps.DataReceived -= PortaGPS_DataReceived;
                    PortaGps.DataReceived += PortaGPS_DataReceived;
                    return true;
                }

                // não era GPS: fecha e tenta a próxima
                porta.Close();
                return false;
            }
            catch
            {
                // Close has its own try because it can throw on a port that failed partway through
                // opening.
                try { porta?.Close(); } catch { }
                return false;
            }
        }

        /// <summary>
        /// Polls the port every 50 ms and appends whatever bytes are waiting, decoded as ASCII. It
        /// stops when timeoutMs passes, ct is cancelled, a read fails, or the text contains a
        /// header that EhGpsUm982OuNmea accepts. For example, a chunk holding "$GNGGA" ends
        /// sampling at once, while "$GNRMC" or a cut "$GN" does not. A cancelled
        /// Task.Delay throws out of this method into the caller's catch.
        /// </summary>
        private async Task<string> LerAmostraAsync(SerialPort porta, int timeoutMs, CancellationToken ct)
        {
            var inicio = DateTime.UtcNow;
            var buffer = new StringBuilder();

            while ((DateTime.UtcNow - inicio).TotalMilliseconds < timeoutMs && !ct.IsCancellationRequested)
            {
                try
                {
                    // lê o que estiver disponível
                    int bytes = porta.BytesToRead;
                    if (bytes > 0)
                    {
                        var temp = new byte[bytes];
                        // Read may return fewer bytes than requested, so only lidos bytes are
                        // decoded.
                        int lidos = porta.Read(temp, 0, bytes);
                        if (lidos > 0)
                        {
                            buffer.Append(Encoding.ASCII.GetString(temp, 0, lidos));
                            // pare cedo se já viu algo típico
                            if (EhGpsUm982OuNmea(buffer.ToString()))
                                break;
                        }
                    }
                }
                catch { break; }

                await Task.Delay(50, ct);
            }
            return buffer.ToString();
        }

        /// <summary>
        /// Accepts the sample only if it contains one of these specific sentence headers, and
        /// rejects an empty or null sample. For example, a sample holding only "$GNRMC" is
        /// rejected here, so that port is closed.
        /// </summary>
        private bool EhGpsUm982OuNmea(string? recebido)
        {
            if (string.IsNullOrEmpty(recebido)) return false;
            // Ajuste conforme sua realidade: aqui validamos por NMEA comum
            return recebido.Contains("$GPTXT")
                || recebido.Contains("$GPRMC")
                || recebido.Contains("$GPGGA")
                || recebido.Contains("$GPGLL")
                || recebido.Contains("$GNGGA") 
                || recebido.Contains("$GPVTG")
                || recebido.Contains("$GPGSV")
                ||  recebido.Contains("$GNTHS");
        }

        /// <summary>
        /// PortaGps is cleared in finally, so IsConnected becomes false even if Close or Dispose
        /// throws, and the next timer tick starts a new scan.
        /// </summary>
        public void Disconnect()
        {
            try
            {
                if (PortaGps != null)
                {
                    if (PortaGps.IsOpen) PortaGps.Close();
                    PortaGps.Dispose();
                }
            }
            catch { }
            finally { PortaGps = null; }
        }
        /// <summary>
        /// Builds the lever-arm model and the base-fix service, then awaits the base-fix attempt
        /// with fixed port names, base id and limits. IniciarCorrecaoNtrip and PararCorrecaoNtrip
        /// are passed as the NTRIP activate and deactivate callbacks. If the attempt reports
        /// failure, the fixed base command list is written instead, with 60 as the fixing time.
        /// </summary>
        public async Task ConfigurarModulo()
        {
            Variaveis.MostrarLog("Iniciando configuração do módulo GPS...");
            LeverArm = new GeoLeverArm(
                 VariaveisControleOperacao.LeverArmFrontal,   // front
                 VariaveisControleOperacao.LeverArmLateral,    // right
                 false, false   // remote ou não / para frente ou para trás
             );
            // PortaGps must already be set. That holds when this method is reached from
            // ScanAndConnectAsync.
            BaseFix = new BaseFixService(PortaGps, this);
            bool sucesso = await BaseFix.FixarBaseViaNtripAsync(
                   portaUsb: "com3",
                   portaEntrada: "com3",
                   portaSaida: "com3",
                   baseId: "957",
                   segsFixEstavel: 120,
                   maxJanelaSegs: 600,
                   madK: 3.5,
                   startNtrip: () => IniciarCorrecaoNtrip(),
                   stopNtrip: () => PararCorrecaoNtrip());

            if (!sucesso)
            {
                // Both ports are passed as com3 here, which overrides the com2 default for the
                // output port.
                await ConfigurarModuloBase("com3", "com3", 60);
            }
        }

        /// <summary>
        /// Writes fourteen receiver commands one at a time: the two port speeds, unlog for com1 to
        /// com3, base mode with the given id, time and distance, the RTCM messages on the output
        /// port, GGA on the USB port, and saveconfig last. With the 2 s start delay and 500 ms
        /// after each command, a call takes about 2000 + 14 × 500 = 9000 ms.
        /// </summary>
        private async Task ConfigurarModuloBase(string porta_usb = "com3", string porta_saida = "com2", int tempo_fixacao = 60)
        {
                            // The base id is fixed, and the minimum distance here is "0", whereas
                            // ConfigurarModulo's base-fix call passes 3.5.
                            string base_id = "957";
                            string distancia_min = "0";


                            string[] comandos = new string[]
                            {
                                $"config {porta_usb} {DefaultBaudRate}\r\n",
                                $"config {porta_saida} {DefaultBaudRate}\r\n",
                $"unlog com1\r\n",
                $"unlog com2\r\n",
                $"unlog com3\r\n",
                                $"mode base {base_id} time {tempo_fixacao} {distancia_min}\r\n",
                                $"RTCM1006 {porta_saida} 10\r\n",    // Referência da estação
                                $"RTCM1033 {porta_saida} 30\r\n",    // Descrição estação/antena
                                $"RTCM1074 {porta_saida} 1\r\n",    // GPS MSM4
                                        $"RTCM1124 {porta_saida} 1\r\n",    // BDS MSM4
                                        $"RTCM1094 {porta_saida} 1\r\n",    // GAL MSM4
                                        $"RTCM1084 {porta_saida} 1\r\n",    // GLO MSM4
                                        $"gngga {porta_usb} 1\r\n",          // NMEA GGA na virtual
                                $"saveconfig\r\n"
                            };

                            await Task.Delay(2000); // espera inicialização do driver

                            foreach (string cmd in comandos)
                            {
                                byte[] cmdBytes = Encoding.ASCII.GetBytes(cmd);
                                // No reply is read, so the fixed delay is the only pacing.
                                // PortaGps must be open, or Write throws to the caller.
                                PortaGps.Write(cmdBytes, 0, cmdBytes.Length);
                                await Task.Delay(500); // tempo para o GPS processar
                            }
        }
        /// <summary>
        /// Runs on the port's event thread. It takes every byte waiting at that moment and feeds
        /// each one, in order, to both assemblers, because NMEA text and binary RTCM frames arrive
        /// interleaved on the same stream. Any failure, including the port being closed underneath,
        /// is logged rather than rethrown.
        /// </summary>
        private void PortaGPS_DataReceived(object sender, SerialDataReceivedEventArgs e)
        {
            try
            {
                if (!PortaGps.IsOpen) return;
                int n = PortaGps.BytesToRead;
                // An event with nothing waiting returns without touching the reading. This can
                // happen when an earlier read already took the bytes.
                if (n <= 0) return;
                byte[] buf = new byte[n];
                PortaGps.Read(buf, 0, n);

                // Each assembler skips bytes it has no frame for: the RTCM side until 0xD3, and
                // the NMEA side until '$'.
                lock (_lock)
                {
                    for (int i = 0; i < buf.Length; i++)
                    {
                        byte b = buf[i];
                        TratarByteNmea(b);
                        TratarByteRtcm(b);
                    }
                }
                // Marks the reading as alive for any received chunk, even one that completed no
                // sentence.
                UltimaLeitura.Momento = DateTime.Now;
                UltimaLeitura.Inicializado = true;
            }
            catch (Exception ex)
            {
                Variaveis.MostrarLog("Erro ao processar dados da porta serial: " + ex.Message);
            }
        }
        /// <summary>
        /// A small state machine. '$' always restarts a sentence, and the byte after it must be 'G'
        /// or the sentence is dropped. After that, printable bytes are collected until a line feed
        /// hands the text to ProcessarDadosNMEA. For "$GNGGA,...\r\n" the buffer becomes
        /// "$GNGGA,..." with the carriage return skipped. A sentence whose second character is not
        /// 'G' is discarded at that byte.
        /// </summary>
        private void TratarByteNmea(byte b)
        {
            // 0x24 is '$'. It resets the buffer even mid-sentence, so a truncated sentence is
            // dropped when the next one starts.
            if (b == 0x24)
            {
                _nmeaBuffer.Clear();
                _nmeaBuffer.Append('$');
                _nmeaWaitingType = true;
                _nmeaInSentence = false;
            }
            else if (_nmeaWaitingType)
            {
                _nmeaWaitingType = false;
                // 0x47 is 'G', so only talkers that start with G, such as GP, GN, GL, GA and GB,
                // reach the parsers.
                if (b == 0x47)
                {
                    _nmeaBuffer.Append('G');
                    _nmeaInSentence = true;
                }
                else
                {
                    _nmeaBuffer.Clear();
                    _nmeaInSentence = false;
                }
            }
            else
            {
                if (!_nmeaInSentence) return;
                // The 0x0D carriage return is skipped, so sentences end cleanly at 0x0A.
                if (b == 0x0D) return;
                if (b == 0x0A)
                {
                    string sentence = _nmeaBuffer.ToString();
                    _nmeaBuffer.Clear();
                    _nmeaInSentence = false;

                    if (!string.IsNullOrWhiteSpace(sentence))
                    {
                        // Trim keeps the '$', so the prefix checks in ProcessarDadosNMEA still
                        // match.
                        ProcessarDadosNMEA(sentence.Trim());
                    }
                }
                else
                {
                    // Bytes outside 0x20 to 0x7E are not stored. This includes binary RTCM bytes
                    // that fall inside a sentence window.
                    if (b >= 0x20 && b <= 0x7E)
                        _nmeaBuffer.Append((char)b);
                    // A sentence longer than 200 characters, for example after a lost line feed,
                    // is abandoned, and the assembler waits for the next '$'.
                    if (_nmeaBuffer.Length > 200)
                    {
                        _nmeaBuffer.Clear();
                        _nmeaInSentence = false;
                    }
                }
            }
        }

        /// <summary>
        /// Collects an RTCM 3 frame: the 0xD3 preamble, two bytes whose low 10 bits give the
        /// payload length, the payload, then three trailing check bytes. The total is computed once
        /// three bytes are in. For the header D3 00 13 the length is 0x013 = 19, so the frame
        /// completes at 3 + 19 + 3 = 25 bytes.
        /// </summary>
        private void TratarByteRtcm(byte b)
        {
            if (_rtcmMsg.Count == 0)
            {
                if (b != 0xD3) return;
                _rtcmMsg.Add(b);
                _rtcmTotalBytes = -1;
            }
            else
            {
                _rtcmMsg.Add(b);
                if (_rtcmMsg.Count == 3 && _rtcmTotalBytes < 0)
                {
                    // The 0x03 mask keeps the two high length bits from the second byte. Combined
                    // with the third byte, this allows up to 1023 payload bytes.
                    int len = ((_rtcmMsg[1] & 0x03) << 8) | _rtcmMsg[2];
                    _rtcmTotalBytes = 3 + len + 3;
                }
                // The whole frame, header and trailing bytes included, is passed on at its exact
                // count. The list is then cleared, so the next 0xD3 starts a new frame.
                if (_rtcmTotalBytes > 0 && _rtcmMsg.Count == _rtcmTotalBytes)
                {
                    // ToArray gives the callee its own array, so clearing the list next does not
                    // change the frame passed on.
                    OnRtcmMessage(_rtcmMsg.ToArray());
                    _rtcmMsg.Clear();
                    _rtcmTotalBytes = -1;
                }
            }
        }
        /// <summary>
        /// Passes each completed frame to the operation's correction sender. It is called while
        /// _lock is held, on the serial event thread.
        /// </summary>
        private void OnRtcmMessage(byte[] msg)
        {
            VariaveisControleOperacao.EnviarDadosCorrecaoRTCM(msg);
        }

        /// <summary>
        /// Dispatches by prefix in a fixed order. The exact GGA, RMC, VTG, GSV and THS prefixes are
        /// tried before the generic checks on characters 3 to 5. So "$GNRMC" goes to
        /// ProcessarGNRMC, while "$GPRMC" falls through to ProcessarGxRMC. "$GNGLL" and "$GNGSA"
        /// are recognized by their type letters, whatever the talker. Only the GGA branches refresh
        /// the screen here; the GLL and generic RMC parsers call the refresh themselves.
        /// </summary>
        private void ProcessarDadosNMEA(string sentenca)
        {
            // Captured before parsing, so UltimoComandoRespondido records when the sentence
            // arrived, including unknown ones.
            DateTime timestamp = DateTime.Now;
            if (string.IsNullOrWhiteSpace(sentenca)) return;

            if (sentenca.StartsWith("$GPGGA"))
            {
                ProcessarGPGGA(sentenca);
                AtualizarCoordenadasGPS(); // Centralizado
            }
            else if (sentenca.StartsWith("$GNGGA") || sentenca.StartsWith("$GLGGA"))
            {
                ProcessarGNGGA(sentenca);
                AtualizarCoordenadasGPS(); // Centralizado
            }

            else if (sentenca.StartsWith("$GNRMC"))
            {
                ProcessarGNRMC(sentenca);
            }
            else if (sentenca.StartsWith("$GNVTG") || sentenca.StartsWith("$GPVTG"))
            {
                ProcessarGNVTG(sentenca);
            }
            else if (sentenca.StartsWith("$GPGSV") || sentenca.StartsWith("$GLGSV") || sentenca.StartsWith("$GBGSV") || sentenca.StartsWith("$GAGSV"))
            {
                ProcessarGSV(sentenca);
            }
            else if (sentenca.StartsWith("$GNTHS") || sentenca.StartsWith("$GPTHS") || sentenca.StartsWith("$GATHS"))
            {
                ProcessarGNTHS(sentenca);
            }
            else if (sentenca.Length > 6 && sentenca[3] == 'G' && sentenca[4] == 'L' && sentenca[5] == 'L')
            {
                ProcessarGNGLL(sentenca);
            }
            else if (sentenca.Length > 6 && sentenca[3] == 'G' && sentenca[4] == 'S' && sentenca[5] == 'A')
            {
                ProcessarGxGSA(sentenca);
            }
            else if (sentenca.Length > 6 && sentenca[3] == 'R' && sentenca[4] == 'M' && sentenca[5] == 'C')
            {
                ProcessarGxRMC(sentenca);
            }
            else
            {
                // Unrecognized sentences still count as answered, because the timestamp below is
                // set after this branch.
                Variaveis.MostrarLog($"Sentença desconhecida: {sentenca}");
            }

            UltimaLeitura.UltimoComandoRespondido = timestamp;
        }

        /// <summary>
        /// Reads GGA fields by fixed index, so a sentence with fewer than ten fields throws
        /// IndexOutOfRange, which reaches the logging catch in PortaGPS_DataReceived. Unlike
        /// ProcessarGNGGA, it sets no fix quality, no ellipsoidal height and no lever-arm shift.
        /// Numeric fields that fail to parse become 0.
        /// </summary>
        private void ProcessarGPGGA(string sentenca)
        {
            var campos = sentenca.Split(',');
            // Monotonic seconds from Stopwatch, unaffected by wall-clock changes, stored as the
            // position time stamp.
            UltimaLeitura.TimestampPos.valor = (double)Stopwatch.GetTimestamp() / Stopwatch.Frequency;
            UltimaLeitura.Momento = DateTime.Now;

            // An empty latitude or hemisphere field leaves the previous latitude unchanged.
            if (campos[2] != "" && campos[3] != "")
            {
                UltimaLeitura.Latitude = GPSUtils.ConvertToDecimalDegrees(campos[2], campos[3], 2);
            }
            if (campos[4] != "" && campos[5] != "")
            {
                UltimaLeitura.Longitude = GPSUtils.ConvertToDecimalDegrees(campos[4], campos[5], 3);
            }

            // Extrai a quantidade de satélites visíveis (campo 7)
            UltimaLeitura.NumeroSatelites = int.TryParse(campos[7], out int satelites) ? satelites : 0;

            // Extrai a precisão horizontal (HDOP - campo 8)
            UltimaLeitura.PrecisaoHorizontal = double.TryParse(campos[8], NumberStyles.Float, CultureInfo.InvariantCulture, out double precisao) ? precisao : 0;

            // Extrai a altitude (campo 9)
            UltimaLeitura.Altitude = double.TryParse(campos[9], NumberStyles.Float, CultureInfo.InvariantCulture, out double altitude) ? altitude : 0;
        }


        /// <summary>
        /// Reads GGA fields with bounds checks and defaults, converts degrees and minutes to signed
        /// decimal degrees, and writes all values together. With the sample sentence, latitude is
        /// 23 + 47.66704552 / 60 = 23.79445076, negated for S. Longitude is 46 + 38.29711708 / 60 =
        /// 46.63828528, negated for W. Once an ENU origin exists, the stored position is replaced
        /// by the pair returned from LeverArm.
        /// </summary>
        private void ProcessarGNGGA(string sentenca)
        {
            //GGA      Essential fix data which provide 3D location and accuracy data.
            //RMC      Recommended Minimum Navigation Information
            //GSA      GPS DOP and active satellites
            //GRS      GPS range residuals
            //GST      GPS Pseudorange Noise Statistics
            //VTG      Track made good and ground speed
            //ZDA      UTC day, month, and year, and local time zone
            // $GNGGA  HHMMSS.SS, Lat, N/S, Lon, E/W, Quality,  numSV,   HDOP, Alt,M, sep, M, diffAge, diffStation*cs
            /// //GNGGA,125239.00,2347.66704552,S,04638.29711708,W,4,25,0.8,731.336,M,-21.165,M,0.5,0149*7C
            var culture = CultureInfo.InvariantCulture;
            string[] parts = sentenca.Split(',');

            string utc_str = parts.Length > 1 ? parts[1] : "";
            string rawLat = parts.Length > 2 ? parts[2] : "";
            string latHem = parts.Length > 3 ? parts[3] : "";
            string rawLon = parts.Length > 4 ? parts[4] : "";
            string lonHem = parts.Length > 5 ? parts[5] : "";
            string qualityStr = parts.Length > 6 ? parts[6] : "0";
            string numSVStr = parts.Length > 7 ? parts[7] : "0";
            string hdopStr = parts.Length > 8 ? parts[8] : "99.9";
            string rawAlt = parts.Length > 9 ? parts[9] : "0";
            string rawGeoidSep = parts.Length > 11 ? parts[11] : "0";
            string diffStationId = parts.Length > 14 ? parts[14] : "";

            string ageCorrStr = parts.Length > 13 ? parts[13] : "";

            // Latitude (ddmm.mmmmmm)
            double latitude = 0.0;
            if (!string.IsNullOrEmpty(rawLat))
            {
                // double.Parse throws on a malformed field. The exception is logged by
                // PortaGPS_DataReceived, and nothing from this sentence is stored because the
                // writes come later.
                double degrees = double.Parse(rawLat.Substring(0, 2), culture);          // dd
                double minutes = double.Parse(rawLat.Substring(2), culture);             // mm.mmmmmm
                latitude = degrees + (minutes / 60.0);                                   // ddReal
                if (latHem.Equals("S", StringComparison.OrdinalIgnoreCase))
                    latitude *= -1.0;
            }

            // Longitude (dddmm.mmmmmm)
            double longitude = 0.0;
            if (!string.IsNullOrEmpty(rawLon))
            {
                double degrees = double.Parse(rawLon.Substring(0, 3), culture);          // ddd
                double minutes = double.Parse(rawLon.Substring(3), culture);             // mm.mmmmmm
                longitude = degrees + (minutes / 60.0);
                if (lonHem.Equals("W", StringComparison.OrdinalIgnoreCase))
                    longitude *= -1.0;
            }

            // Orthometric altitude (MSL height above geoid)
            double orthometricHeight = 0.0;
            // TryParse sets the out value to 0 on failure, so an unreadable altitude is stored as
            // 0.
            double.TryParse(rawAlt, NumberStyles.Float, culture, out orthometricHeight);

            // Geoid separation (e.g., -21.165 in your example)
            double geoidSeparation = 0.0;
            // With the sample, 731.336 + (-21.165) gives an ellipsoidal height of 710.171 below.
            double.TryParse(rawGeoidSep, NumberStyles.Float, culture, out geoidSeparation);

            // Ellipsoidal (WGS-84) height = orthometricHeight + geoidSeparation
            double ellipsoidalHeight = orthometricHeight + geoidSeparation;

            // HDOP
            double hdopValue = 0.0;
            // An empty HDOP field parses to 0. The 99.9 default applies only when the field is
            // absent.
            double.TryParse(hdopStr, NumberStyles.Float, culture, out hdopValue);

            // Quantidade de satélites usados
            int satellites = 0;
            int.TryParse(numSVStr, out satellites);

            // Tipo de correção (0–9)
            int fixQualityInt = 0;
            // The quality code is cast straight to TiposCorrecaoGPS, so that enum's numbers must
            // match the GGA quality codes for the RTK check below to work.
            int.TryParse(qualityStr, out fixQualityInt);

            // Latência (age of differential corrections) in seconds
            double ageOfDiffCorrections = -1.0;
            // -1 stays as the marker when the age field is empty.
            if (!string.IsNullOrWhiteSpace(ageCorrStr))
                double.TryParse(ageCorrStr, NumberStyles.Float, culture, out ageOfDiffCorrections);

            // -----------------------
            // 2) Atualiza o modelo três vetores de uma vez só
            // -----------------------

            UltimaLeitura.TimestampPos.valor = (double)Stopwatch.GetTimestamp() / Stopwatch.Frequency;
            UltimaLeitura.Momento = DateTime.Now;
            // The ...Ant fields get the antenna position before any lever-arm adjustment, while
            // Latitude and Longitude may be replaced below.
            UltimaLeitura.LatitudeAnt = latitude;
            UltimaLeitura.Latitude = latitude;
            UltimaLeitura.LongitudeAnt = longitude;
            UltimaLeitura.Longitude = longitude;
            UltimaLeitura.Altitude = orthometricHeight;
            UltimaLeitura.AltitudeElipsoidal = ellipsoidalHeight;
            UltimaLeitura.PrecisaoHorizontal = hdopValue;
            UltimaLeitura.NumeroSatelites = satellites;
            UltimaLeitura.QualidadeFix = (TiposCorrecaoGPS)fixQualityInt;
            UltimaLeitura.IdadeCorrecao = ageOfDiffCorrections;
            UltimaLeitura.BaseID = diffStationId;
            // Builds local time from the UTC time of day on today's UTC date, so "125239.00" gives
            // 12:52:39.000 UTC. The Substring parse needs at least six characters and throws on
            // non-digits.
            if (!string.IsNullOrEmpty(utc_str) && utc_str.Length >= 6)
            {
                int hh = int.Parse(utc_str.Substring(0, 2), culture);
                int mm = int.Parse(utc_str.Substring(2, 2), culture);
                string rest = utc_str.Substring(4);
                double secD = double.Parse(rest, culture);

                // Seconds are split into whole and fractional parts, so 39.25 gives 39 s and 250
                // ms.
                var utc = new TimeSpan(0, hh, mm, (int)Math.Floor(secD), (int)Math.Round((secD - Math.Floor(secD)) * 1000d));
                var today = DateTime.UtcNow.Date;
                UltimaLeitura.DataHora = today.Add(utc).ToLocalTime();
            }

            // fix enu origem para teste!
            if (!UltimaLeitura.EnuOriginSet && UltimaLeitura.QualidadeFix == 
                TiposCorrecaoGPS.RTK_Fixed)
            {
                // The first RTK fixed position becomes the origin. Nothing in this class clears
                // EnuOriginSet, so later fixes never move it.
                UltimaLeitura.Lat0 = latitude;
                UltimaLeitura.Lon0 = longitude;
                UltimaLeitura.EnuOriginSet = true;
            }
            if (UltimaLeitura.EnuOriginSet)
            {
                // From then on, every GGA position passes through the lever arm together with
                // OrientacaoReal, which ProcessarGNTHS updates. Before the first RTK fixed
                // reading, the stored position is the antenna's own.
                var (lat_central, lon_central) = LeverArm.FixLeverArmLatLon_Fast(latitude, longitude, UltimaLeitura.OrientacaoReal);
                UltimaLeitura.Latitude = lat_central;
                UltimaLeitura.Longitude = lon_central;
            }
        }

        /// <summary>
        /// Reads only the magnetic variation from "$GNRMC"; its position, speed and date are not
        /// used. It is parsed with the invariant culture, a failed parse stores 0, and a west
        /// variation is stored as negative, as in ProcessarGxRMC. A sentence with fewer than
        /// eleven fields throws, and the caller logs it.
        /// </summary>
        private void ProcessarGNRMC(string sentenca)
        {
            var campos = sentenca.Split(',');
            string variacaoMagneticaStr = campos[10];

            UltimaLeitura.Momento = DateTime.Now;

            // Extrai a variação magnética (campo 10)
            double.TryParse(variacaoMagneticaStr, NumberStyles.Float, CultureInfo.InvariantCulture, out double variacaoMagnetica);
            if (campos.Length > 11 && campos[11].StartsWith("W")) variacaoMagnetica = -variacaoMagnetica;
            UltimaLeitura.VariacaoMagnetica = variacaoMagnetica;
        }


        /// <summary>
        /// Takes the true course from field 1 and the speed from field 7, which is the km/h value
        /// in the NMEA VTG layout. Both are parsed with the invariant culture, so unreadable
        /// values store 0. A sentence with fewer than eight fields throws.
        /// </summary>
        private void ProcessarGNVTG(string sentenca)
        {
            var campos = sentenca.Split(',');
            string velocidadeStr = campos[7];
            string cursoVerdadeiroStr = campos[1];

            UltimaLeitura.Momento = DateTime.Now;
            double.TryParse(cursoVerdadeiroStr, NumberStyles.Float, CultureInfo.InvariantCulture, out double cursoVerdadeiro);
            UltimaLeitura.CursoVerdadeiro = cursoVerdadeiro;

            double.TryParse(velocidadeStr, NumberStyles.Float, CultureInfo.InvariantCulture, out double velocidade);
            UltimaLeitura.Velocidade = velocidade;
        }

        /// <summary>
        /// Keeps satellites in view as a tree: one entry per two-letter talker, one entry per
        /// sentence number, and the satellites of each sentence read in groups of four fields from
        /// index 4. For "$GPGSV,3,1,11,..." the talker is "GP", this is sentence 1 of 3, and 11
        /// satellites are in view. A sentence's Dados list is replaced on each arrival, but its
        /// total and its count keep the values from its first arrival.
        /// </summary>
        private void ProcessarGSV(string sentenca)
        {
            var campos = sentenca.Split(',');

            string tipoSistema = sentenca.Substring(1, 2);
            string quantidadeSentencasStr = campos[1];
            string sentencaAtualStr = campos[2];
            string satelitesVisiveisStr = campos[3];
            UltimaLeitura.Momento = DateTime.Now;
            int.TryParse(sentencaAtualStr, out int sentAtual);
            int.TryParse(quantidadeSentencasStr, out int sentTotal);
            int.TryParse(satelitesVisiveisStr, out int satTotal);

            if (!UltimaLeitura.SatelitesEmVista.Any(x => x.TipoSistema == tipoSistema))
            {
                UltimaLeitura.SatelitesEmVista.Add(new GPSSatelitesEmVistaModel
                {
                    TipoSistema = tipoSistema,
                    Sentencas = new List<GPSSatelitesEmVistaSentencaModel>()
                });
            }

            var tipoSis = UltimaLeitura.SatelitesEmVista.First(x => x.TipoSistema == tipoSistema);

            if (!tipoSis.Sentencas.Any(x => x.SentencaAtual == sentAtual))
            {
                tipoSis.Sentencas.Add(new GPSSatelitesEmVistaSentencaModel
                {
                    SentencaAtual = sentAtual,
                    SentencasTotal = sentTotal,
                    QuantidadeSatelites = satTotal,
                    Dados = new List<GPSSatelitesEmVistaDadosModel>()
                });
            }

            var dadoSentenca = tipoSis.Sentencas.First(x => x.SentencaAtual == sentAtual);
            dadoSentenca.Dados = new List<GPSSatelitesEmVistaDadosModel>();

            // The i + 3 check skips a trailing group with fewer than four fields.
            for (int i = 4; i < campos.Length; i += 4)
            {
                if (i + 3 < campos.Length)
                {
                    // PRN is kept as text. The other three fields are parsed with the invariant
                    // culture, with 0 on failure.
                    string prnStr = campos[i];
                    string elevacaoStr = campos[i + 1];
                    string azimuteStr = campos[i + 2];
                    string qualidadeSinalStr = campos[i + 3];

                    double.TryParse(elevacaoStr, NumberStyles.Float, CultureInfo.InvariantCulture, out double elevacao);
                    double.TryParse(azimuteStr, NumberStyles.Float, CultureInfo.InvariantCulture, out double azimute);
                    double.TryParse(qualidadeSinalStr, NumberStyles.Float, CultureInfo.InvariantCulture, out double qualidadeSinal);

                    dadoSentenca.Dados.Add(new GPSSatelitesEmVistaDadosModel
                    {
                        PRN = prnStr,
                        Elevacao = elevacao,
                        Azimute = azimute,
                        QualidadeSinal = qualidadeSinal
                    });
                }
            }
        }


        /// <summary>
        /// Reads the heading from field 1 and the mode indicator that comes before the '*' in field
        /// 2. A sentence with only two fields throws at campos[2], and the catch logs it. An empty
        /// heading field returns silently and keeps the previous heading. This parser does not
        /// refresh the screen, so a new heading shows up through AtualizarCoordenadasGPS on the
        /// next position sentence.
        /// </summary>
        private void ProcessarGNTHS(string sentenca)
        {
            var campos = sentenca.TrimStart('$').Split(',');

            if (campos.Length < 2)
            {
                Variaveis.MostrarLog("Sentença incompleta.");
                return;
            }
            if (campos.Length > 2)
            {
                if (string.IsNullOrEmpty(campos[1]))
                {
                    return;
                }
            }
            try
            {
                // Segundo campo: ANGULO da direção do GNSS em formato decimal invertido
                double angulo = double.Parse(campos[1], CultureInfo.InvariantCulture);
                // Field 2 must contain '*'. Without it, index 1 of the split throws, and the catch
                // logs the error.
                string nivelConfiabilidade = campos[2].Split('*')[0];
                string checkSum = campos[2].Split('*')[1];
                UltimaLeitura.TimestampOri.valor = (double)Stopwatch.GetTimestamp() / Stopwatch.Frequency;
                UltimaLeitura.Momento = DateTime.Now;
                // With inversion on, 30 degrees becomes 30 - 180 = -150 before NormalizarAngulo is
                // applied.
                UltimaLeitura.OrientacaoReal = InverterHeading
                    ? GPSUtils.NormalizarAngulo(angulo - 180.0)
                    : angulo;

                UltimaLeitura.TipoOrientacao = nivelConfiabilidade;
            }
            catch (Exception ex)
            {
                Variaveis.MostrarLog("Erro ao processar a sentença: " + ex.Message);
            }
        }

        /// <summary>
        /// Stores a position only when the status is A, the mode is not N, and both conversions
        /// give finite numbers, and then signs it by hemisphere. For the sample, mode "A" sets
        /// Autonomous, and "131837.00" becomes 13:18:37 UTC on today's date. A sentence with fewer
        /// than seven fields is ignored. The screen refresh runs even when the position was
        /// rejected.
        /// </summary>
        private void ProcessarGNGLL(string sentenca)
        {
            // Exemplo: $GNGLL,2331.85713883,S,04628.89322317,W,131837.00,A,A*48
            var campos = sentenca.Split(',');
            if (campos.Length < 7) return;

            string latRaw = campos[1];
            string latHem = campos[2]; // N/S
            string lonRaw = campos[3];
            string lonHem = campos[4]; // E/W
            string utc = campos[5];    // hhmmss.sss
            string status = campos[6]; // A=válido
            // The mode field carries the checksum, so the text after '*' is cut off. Without an
            // eighth field, the mode is empty and the fix quality is left unchanged.
            string mode = campos.Length > 7 ? campos[7].Split('*')[0] : ""; // modo de correção

            // Atualiza lat/lon apenas se status for válido e mode não for "N"
            bool valid = status == "A" && mode != "N";

            if (valid && !string.IsNullOrWhiteSpace(latRaw) && !string.IsNullOrWhiteSpace(lonRaw))
            {
                double lat = AgroBase.Models.GPSUtils.DmmToDecimal(latRaw, 2);
                double lon = AgroBase.Models.GPSUtils.DmmToDecimal(lonRaw, 3);
                if (!double.IsInfinity(lat) && !double.IsNaN(lat) && !double.IsInfinity(lon) && !double.IsNaN(lon))
                {
                    if (latHem == "S") lat = -lat;
                    if (lonHem == "W") lon = -lon;
                    UltimaLeitura.Latitude = lat;
                    UltimaLeitura.Longitude = lon;
                }
            }

            // Atualiza horário UTC se possível
            if (!string.IsNullOrEmpty(utc) && utc.Length >= 6)
            {
                string hh = utc.Substring(0, 2);
                string mm = utc.Substring(2, 2);
                string ss = utc.Substring(4);
                // The fractional pattern is tried first, then whole seconds. If neither matches,
                // DataHora keeps its old value.
                if (TimeSpan.TryParseExact($"{hh}:{mm}:{ss}", @"hh\:mm\:ss\.ff", CultureInfo.InvariantCulture, out var t) ||
                    TimeSpan.TryParseExact($"{hh}:{mm}:{ss}", @"hh\:mm\:ss", CultureInfo.InvariantCulture, out t))
                {
                    UltimaLeitura.DataHora = DateTime.UtcNow.Date.Add(t).ToLocalTime();
                }
            }

            // Mapeia modo de correção
            if (!string.IsNullOrEmpty(mode))
            {
                if (mode == "R") UltimaLeitura.QualidadeFix = TiposCorrecaoGPS.RTK_Fixed;
                else if (mode == "F") UltimaLeitura.QualidadeFix = TiposCorrecaoGPS.RTK_Float;
                else if (mode == "D") UltimaLeitura.QualidadeFix = TiposCorrecaoGPS.DGPS;
                else if (mode == "E") UltimaLeitura.QualidadeFix = TiposCorrecaoGPS.Estimated;
                else if (mode == "A") UltimaLeitura.QualidadeFix = TiposCorrecaoGPS.Autonomous;
                else if (mode == "N") UltimaLeitura.QualidadeFix = TiposCorrecaoGPS.NoFix;
                else UltimaLeitura.QualidadeFix = TiposCorrecaoGPS.NoFix;
            }

            AtualizarCoordenadasGPS();
        }

        /// <summary>
        /// Takes the fix dimension, the count of filled satellite slots and the DOP values from a
        /// GSA sentence of at least 17 fields. The count can only raise NumeroSatelites: with 25
        /// from GGA and 12 listed here, the value stays 25. DOP values that come back as NaN or
        /// infinity leave the stored HDOP, PDOP and VDOP unchanged.
        /// </summary>
        private void ProcessarGxGSA(string sentenca)
        {
            var campos = sentenca.Split(',');
            if (campos.Length < 17) return; // $GxGSA padrão: 18 campos

            // The fix-type number is cast to TiposDimensaoCorrecaoGPS without a range check, so
            // that enum's values have to match the GSA codes.
            var modoFix = (TiposDimensaoCorrecaoGPS)GPSUtils.ParseInt(campos[2]); // 1=sem fix, 2=2D, 3=3D

            // Conta satélites usados na solução (campos 3..14 do GSA)
            int used = 0;
            // Slots 3 to 14 are the twelve satellite ID positions, so used ranges from 0 to 12.
            for (int i = 3; i <= 14 && i < campos.Length; i++)
                if (!string.IsNullOrWhiteSpace(campos[i])) used++;

            // DOPs:
            double pdop = GPSUtils.ParseDouble(campos[15]);
            double hdop = GPSUtils.ParseDouble(campos[16]);
            // VDOP is the last standard field, so its checksum is cut at '*'. With exactly 17
            // fields VDOP is NaN, and the old value is kept.
            double vdop = campos.Length > 17 ? GPSUtils.ParseDouble(campos[17].Split('*')[0]) : double.NaN;

            // Precisão horizontal vinda do HDOP:
            if (!double.IsInfinity(hdop) && !double.IsNaN(hdop))
                UltimaLeitura.PrecisaoHorizontal = hdop;

            // Número de satélites efetivamente usados (máx. entre GSA e o que já tinha do GGA)
            if (used > 0)
                UltimaLeitura.NumeroSatelites = Math.Max(UltimaLeitura.NumeroSatelites, used);

            // Guarda DOPs válidos; senão mantém os anteriores
            UltimaLeitura.PDOP = (!double.IsInfinity(pdop) && !double.IsNaN(pdop)) ? pdop : UltimaLeitura.PDOP;
            UltimaLeitura.VDOP = (!double.IsInfinity(vdop) && !double.IsNaN(vdop)) ? vdop : UltimaLeitura.VDOP;
            UltimaLeitura.FixDimensao = modoFix;
        }

        /// <summary>
        /// Handles RMC from talkers other than GN. It needs at least 12 fields and stores a
        /// position only when the status is A, but it always tries speed, course, date and magnetic
        /// variation. Speed is stored in km/h. The mode letter maps to fix quality in the
        /// same way as in the GLL parser, and the screen refresh follows.
        /// </summary>
        private void ProcessarGxRMC(string sentenca)
        {
            // Exemplo GP/GN: $GxRMC,hhmmss.sss,A,2345.6789,S,04645.1234,W,dd.d,DDD.d,ddmmyy,DDD.d,E,mode*cs
            var campos = sentenca.Split(',');
            if (campos.Length < 12) return; // precisa minimamente até o mode (pode ser menor em algumas saídas)

            string utcHhmmssSss = campos[1];    // hhmmss.sss
            string status = campos[2];          // A/V
            string rawLat = campos[3];          // ddmm.mmmmmm
            string latH = campos[4];            // N/S
            string rawLon = campos[5];          // dddmm.mmmmmm
            string lonH = campos[6];            // E/W
            string spkn = campos[7];          // knots
            string cogDeg = campos[8];          // deg (0..360)
            string ddmmyy = campos[9];          // DDMMYY
            string magVar = campos[10];         // variação magnética
            string magH = campos[11];         // E/W

            // The mode is read from field 12, or from field 13 when field 12 is empty, with any
            // checksum cut off.
            string modo = "";
            if (campos.Length > 12)
            {
                var raw = campos[12];
                int star = raw.IndexOf('*');
                modo = (star >= 0 ? raw.Substring(0, star) : raw).Trim();
                if (modo.Length == 0 && campos.Length > 13)
                {
                    raw = campos[13];
                    star = raw.IndexOf('*');
                    modo = (star >= 0 ? raw.Substring(0, star) : raw).Trim();
                }
            }

            bool valid = status == "A";

            // Latitude/Longitude em decimal se válidos
            if (valid && !string.IsNullOrWhiteSpace(rawLat) && !string.IsNullOrWhiteSpace(rawLon))
            {
                // These minimum lengths require the degree digits plus at least two minute digits
                // before DmmToDecimal is called.
                if (rawLat.Length >= 4 && rawLon.Length >= 5)
                {
                    double lat = GPSUtils.DmmToDecimal(rawLat, 2);
                    double lon = GPSUtils.DmmToDecimal(rawLon, 3);
                    if (!double.IsNaN(lat) && !double.IsInfinity(lat) && !double.IsNaN(lon) && !double.IsInfinity(lon))
                    {
                        if (latH == "S") lat = -lat;
                        if (lonH == "W") lon = -lon;
                        UltimaLeitura.Latitude = lat;
                        UltimaLeitura.Longitude = lon;
                    }
                }
            }

            // Speed is stored whenever it parses, even when the status is V, converted from knots
            // to km/h as the VTG parser stores it.
            if (double.TryParse(spkn, NumberStyles.Float, CultureInfo.InvariantCulture, out double spdKn))
            {
                UltimaLeitura.Velocidade = spdKn * 1.852;
            }

            // COG (Course Over Ground) se válido
            // NÃO mexe na orientação do veículo.
            if (double.TryParse(cogDeg, NumberStyles.Float, CultureInfo.InvariantCulture, out double cog))
                UltimaLeitura.CursoVerdadeiro = cog;

            // UTC combinado (só se válidos)
            DateTime? utcDate = null;
            // Date and time are combined only when both fields are present. Seconds use two
            // digits, so fractions are dropped, and the year is 2000 plus the two-digit value.
            if (!string.IsNullOrEmpty(utcHhmmssSss) && utcHhmmssSss.Length >= 6 &&
                !string.IsNullOrEmpty(ddmmyy) && ddmmyy.Length == 6)
            {
                string hh = utcHhmmssSss.Substring(0, 2);
                string mm = utcHhmmssSss.Substring(2, 2);
                string ss = utcHhmmssSss.Substring(4, 2);

                string dd = ddmmyy.Substring(0, 2);
                string MM = ddmmyy.Substring(2, 2);
                string yy = ddmmyy.Substring(4, 2);
                // int.Parse throws on non-digit year text outside any try, so the rest of this
                // sentence is skipped and PortaGPS_DataReceived logs the error.
                int year = 2000 + int.Parse(yy, CultureInfo.InvariantCulture);

                // An impossible value such as month 13 makes the constructor throw; that exception
                // is swallowed, so DataHora keeps its old value.
                if (int.TryParse(dd, out int dDay) && int.TryParse(MM, out int dMon) &&
                    int.TryParse(hh, out int dHour) && int.TryParse(mm, out int dMin) && int.TryParse(ss, out int dSec))
                {
                    try { utcDate = new DateTime(year, dMon, dDay, dHour, dMin, dSec, DateTimeKind.Utc); }
                    catch { }
                }
            }

            if (utcDate.HasValue) UltimaLeitura.DataHora = utcDate.Value.ToLocalTime();

            // Variação magnética (campo 11/12 do RMC)
            if (double.TryParse(magVar, NumberStyles.Float, CultureInfo.InvariantCulture, out double magVarNum))
            {
                // West variation is stored as negative, so 21.3 W becomes -21.3.
                if (magH == "W") magVarNum = -magVarNum;
                UltimaLeitura.VariacaoMagnetica = magVarNum;
            }

            // Modo de correção (A/D/E/F/R/…)
            if (!string.IsNullOrEmpty(modo))
            {
                if (modo == "R") UltimaLeitura.QualidadeFix = TiposCorrecaoGPS.RTK_Fixed;
                else if (modo == "F") UltimaLeitura.QualidadeFix = TiposCorrecaoGPS.RTK_Float;
                else if (modo == "D") UltimaLeitura.QualidadeFix = TiposCorrecaoGPS.DGPS;
                else if (modo == "E") UltimaLeitura.QualidadeFix = TiposCorrecaoGPS.Estimated;
                else if (modo == "A") UltimaLeitura.QualidadeFix = TiposCorrecaoGPS.Autonomous;
                else if (modo == "N") UltimaLeitura.QualidadeFix = TiposCorrecaoGPS.NoFix;
                else UltimaLeitura.QualidadeFix = TiposCorrecaoGPS.NoFix;
            }

            AtualizarCoordenadasGPS();
        }



        #region Função NTRIP / RTCM

        /// <summary>
        /// Streams corrections from a fixed NTRIP mountpoint into the receiver port. It returns at
        /// once if no port is open, a loop is already running, or APIService.HasInternet is false.
        /// Each pass opens a TCP connection, sends a GET for the mountpoint with optional Basic
        /// authorization, and treats a first reply line containing "200 OK" as success; that
        /// matches both "ICY 200 OK" and "HTTP/1.0 200 OK". After an exception the loop waits 5 s
        /// and retries. A refused reply waits 5 s and ends the loop, and a closed stream reconnects
        /// at once.
        /// </summary>
        private async Task AplicarCorrecaoRTK_Ntrip()
        {
            if (!IsConnected || LoopRTK_Ntrip || !APIService.HasInternet)
                return;
            LoopRTK_Ntrip = true;
            // The NTRIP_HOST and NTRIP_PORTA environment variables point it at another caster, e.g. on this machine.
            string host = Environment.GetEnvironmentVariable("NTRIP_HOST") ?? "gps-ntrip.ibge.gov.br";
            int port = int.TryParse(Environment.GetEnvironmentVariable("NTRIP_PORTA"), out int portaNtrip) ? portaNtrip : 2101;
            string mountpoint = "EESC0";

            // Credenciais – ajuste conforme seu caso. Deixe vazio se não exigir autenticação.
            string username = "YOUR_NTRIP_USERNAME";
            string password = "YOUR_NTRIP_PASSWORD";

            // HasInternet is checked again only before each connection attempt, not while data is
            // streaming.
            while (CorrecaoRTK_Ntrip && APIService.HasInternet)
            {
                try
                {
                    // The credentials are the Base64 of "username:password". An empty username
                    // sends no Authorization header.
                    string credentials = string.IsNullOrEmpty(username) ? "" :
                        Convert.ToBase64String(Encoding.ASCII.GetBytes($"{username}:{password}"));

                    string request =
                        $"GET /{mountpoint} HTTP/1.0\r\n" +
                        $"User-Agent: NTRIP Client/2.0\r\n" +
                        $"Accept: */*\r\n" +
                        $"Connection: keep-alive\r\n" +
                        (!string.IsNullOrEmpty(credentials) ? $"Authorization: Basic {credentials}\r\n" : "") +
                        "\r\n";

                    // The using blocks dispose the client, stream and writer after each pass, so
                    // every retry opens a fresh TCP connection.
                    using (TcpClient client = new TcpClient(host, port))
                    using (NetworkStream stream = client.GetStream())
                    using (StreamWriter writer = new StreamWriter(stream, Encoding.ASCII))
                    {
                        writer.Write(request);
                        writer.Flush();

                        // The first line of the caster's reply decides between streaming and
                        // giving up. The reply is read byte by byte, so no correction byte sent in
                        // the same packet is taken from the stream, and the header lines of an
                        // HTTP reply are skipped up to the blank line.
                        async Task<string> LerLinha()
                        {
                            var linha = new StringBuilder();
                            var umByte = new byte[1];
                            while (await stream.ReadAsync(umByte, 0, 1) > 0 && umByte[0] != '\n') linha.Append((char)umByte[0]);
                            return linha.ToString().TrimEnd('\r');
                        }
                        string? response = await LerLinha();
                        if (response.StartsWith("HTTP")) while (await LerLinha() != "") { }
                        // If PararCorrecaoNtrip cleared the flag while connecting, the reply is
                        // ignored and the outer loop ends.
                        if (CorrecaoRTK_Ntrip)
                        {
                            if (response?.Contains("200 OK") == true)
                            {
                                Variaveis.MostrarLog("Conexão bem-sucedida ao mountpoint!");

                                byte[] buffer = new byte[4096];
                                int bytesRead;
                                // Loop de recebimento dos dados RTCM
                                while (CorrecaoRTK_Ntrip && (bytesRead = await stream.ReadAsync(buffer, 0, buffer.Length)) > 0)
                                {
                                    if (PortaGps?.IsOpen == true)
                                    {
                                        // Chunks are written to the receiver exactly as
                                        // received, without passing through TratarByteRtcm.
                                        PortaGps.Write(buffer, 0, bytesRead);
                                    }
                                }
                            }
                            else
                            {
                                Variaveis.MostrarLog("Falha na conexão com NTRIP: " + response);
                                await Task.Delay(5000); // espera antes de tentar reconectar
                                // break leaves the outer while, so a refused request is not
                                // retried until IniciarCorrecaoNtrip starts a new loop.
                                break;
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    Variaveis.MostrarLog("Erro na conexão RTK: " + ex.Message);
                    await Task.Delay(5000); // espera antes de tentar reconectar
                }
            }

            // Cleared when the loop ends, so a later IniciarCorrecaoNtrip can start it again.
            LoopRTK_Ntrip = false;
        }
        #endregion


        /// <summary>
        /// Copies the current heading and NTRIP state into the reading and advances a heartbeat
        /// that counts 0 to 9 and wraps, so 9 becomes 0. It then queues the screen update on the UI
        /// dispatcher without waiting for it. Errors inside the queued update are logged on the UI
        /// thread and never reach the serial handler.
        /// </summary>
        private void AtualizarCoordenadasGPS()
        {
            UltimaLeitura.AnguloCarroDefinido = UltimaLeitura.OrientacaoReal;
            UltimaLeitura.Ntrip_ativado = CorrecaoRTK_Ntrip;
            UltimaLeitura.Heartbeat = (UltimaLeitura.Heartbeat + 1) % 10;
            Application.Current.Dispatcher.BeginInvoke(new Action(() =>
            {
                try
                {
                    ((App)Application.Current).Shell.Main.AtualizarDadosTela_GNSS(UltimaLeitura, VariaveisControleOperacao.BaseMarkerID, BaseFix.Progresso);
                    ((App)Application.Current).Shell.Main.AtualizarDadosTela_Heading(UltimaLeitura.AnguloCarroDefinido, double.NaN);
                }
                catch (Exception ex)
                {
                    Variaveis.MostrarLog("Erro ao atualizar UI GNSS: " + ex.Message);
                }
            }));
        }
        /// <summary>
        /// Marks NTRIP as requested and starts the streaming loop on the thread pool without
        /// awaiting it, so the returned task is already complete. If a loop is still running, the
        /// new one returns at once, and the running loop continues because the flag is set again.
        /// </summary>
        private async Task IniciarCorrecaoNtrip()
        {
            Variaveis.MostrarLog("Iniciando correção NTRIP...");
            CorrecaoRTK_Ntrip = true;
            _ = Task.Run(async () => await AplicarCorrecaoRTK_Ntrip());
        }
        /// <summary>
        /// Only clears the request flag. The running loop stops at its next check, so corrections
        /// may still flow briefly after this returns.
        /// </summary>
        private async Task PararCorrecaoNtrip()
        {
            Variaveis.MostrarLog("Parando correção NTRIP...");
            CorrecaoRTK_Ntrip = false;
        }
    }
}
