/*
 * Surveys a fixed base position for a GNSS receiver and programs it over one serial port.
 * FixarBaseViaNtripAsync drives the run. It sends rover-mode commands and can start an external
 * NTRIP feed. EsperarFixEAmostrarAsync then polls GpsService readings through LerProximoGgaAsync
 * and keeps only RTK fixed samples once FixLiberado is set. FiltrarEAgrupar drops outliers with a
 * median/MAD test and averages the rest, and AplicarBaseFixAsync writes the base-mode and RTCM
 * output commands. The timestamps and flags these steps share also drive Progresso, ProgressoGeral
 * and ProgressoStr.
 */
using AgroBase.Models;
using AgroBase.Models.Enums;
using AgroBase.Services;
using OperationControl.Models;
using System.Diagnostics;
using System.Globalization;
using System.IO.Ports;
using System.Net.Http;
using System.Text;

namespace OperationControl.Services
{
    public class BaseFixService
    {
        /// <summary>
        /// Commands go out on this port as ASCII lines, and this class never reads from it;
        /// readings arrive through gpsService.
        /// </summary>
        private readonly SerialPort _Porta;
        /// <summary>
        /// Accepted RTK fixed samples of the current run; it is replaced by a fresh list when
        /// sampling starts, and ProgressoStr reports its count.
        /// </summary>
        public List<GgaFix> amostras_pos = new(1000);

        /// <summary>
        /// inicioProcesso marks the start of sampling, inicioFix the first sample of the current
        /// unbroken fixed stretch, and fimProcesso the end of the whole run; the progress
        /// properties are computed from them.
        /// </summary>
        private DateTime? inicioProcesso = null;
        private DateTime? inicioFix = null;
        private DateTime? fimProcesso = null;
        /// <summary>
        /// These are defaults only; each run overwrites both from its arguments.
        /// </summary>
        private int segundosFixEstavel = 120;
        private int maxJanelaSegundos = 120;

        /// <summary>
        /// CorrecaoAbsoluta holds the outcome of the last run and CorrecaoEmAndamento blocks a
        /// concurrent run. FixLiberado must be set true from outside before any fixed sample is
        /// accepted; the success path and the too-few-samples path both reset it to false.
        /// </summary>
        public bool CorrecaoAbsoluta = false;
        public bool CorrecaoEmAndamento = false;
        public bool FixLiberado = false;

        private readonly GpsService gpsService;
        /// <summary>
        /// Heartbeat of the last reading consumed; starting at -1 lets the first read accept any
        /// heartbeat other than -1.
        /// </summary>
        private int _lastReadHeartbeat = -1;

        public BaseFixService(SerialPort porta, GpsService service)
        {
            _Porta = porta;
            gpsService = service;
        }

        /// <summary>
        /// Percent of the required stable fixed time elapsed since inicioFix, pinned to 100 once
        /// the run has ended; e.g. 60 s into a 120 s requirement gives 50. It is not capped while
        /// running.
        /// </summary>
        public double Progresso
            => inicioFix == null ? 0 : ((fimProcesso != null) ? 100 : ((DateTime.UtcNow - inicioFix.Value).TotalSeconds / segundosFixEstavel) * 100);

        /// <summary>
        /// Percent of the whole sampling window elapsed, e.g. 300 s of a 600 s window gives 50; it
        /// is not capped and keeps growing after the run ends, since inicioProcesso is not cleared.
        /// </summary>
        public double ProgressoGeral
            => inicioProcesso == null ? 0 : ((DateTime.UtcNow - inicioProcesso.Value).TotalSeconds / maxJanelaSegundos) * 100;


        public string ProgressoStr
        {
            // Takes the first state that matches: running, finished with success, finished with
            // failure, or never run; durations are measured from the start of sampling, not from
            // receiver setup.
            get
            {
                string text = "";

                if (CorrecaoEmAndamento)
                {
                    text = $"Recebendo correção RTK via Ntrip. Progresso geral: {ProgressoGeral.ToString("0.00")}%, Progresso correção: {Progresso.ToString("0.00")}%";
                }
                else if (CorrecaoAbsoluta && inicioProcesso != null && fimProcesso != null)
                {
                    text = $"Correção absoluta concluída com {amostras_pos.Count} amostras em {((fimProcesso.Value - inicioProcesso).Value.TotalSeconds).ToString("0.00")} segundos";
                }
                else if (inicioProcesso != null && fimProcesso != null)
                {
                    text = $"Correção absoluta falhou com {amostras_pos.Count} amostras em {((fimProcesso.Value - inicioProcesso).Value.TotalSeconds).ToString("0.00")} segundos";
                }
                else
                {
                    text = "Correção absoluta não realizada";
                }

                return text;
            }
        }


        // Principal: fixa a base em absoluto via GPS "modo rover parado" + Ntrip (se o cliente já espetou o celular na ESP32)
        public async Task<bool> FixarBaseViaNtripAsync(
            string portaUsb = "com3",       // USB do COM6 da ESP32
            string portaEntrada = "com2",   // RXD2 (UM980) - só para ligar a conversão TTL
            string portaSaida = "com2",     // TXD2 (RTCM out)
            string baseId = "957",          // ID arbitrário
            int segsFixEstavel = 120,
            int maxJanelaSegs = 600,
            double madK = 3.5,
            Func<Task>? startNtrip = null,
            Func<Task>? stopNtrip = null)
        {
            // Refuses to start while a run is active or when APIService reports no internet, since
            // the corrections arrive over the network.
            if (CorrecaoEmAndamento || !APIService.HasInternet)
                return false;

            // Set before the first await, so a second call made meanwhile returns false.
            CorrecaoEmAndamento = true;

            // Clearing the end stamp makes Progresso and ProgressoStr treat the run as unfinished.
            fimProcesso = null;
            segundosFixEstavel = segsFixEstavel;
            maxJanelaSegundos = maxJanelaSegs;

            try
            {
                await ConfigurarComoRoverParadoAsync(portaUsb, portaEntrada);

                if (startNtrip != null) await startNtrip.Invoke();

                var amostras = await EsperarFixEAmostrarAsync();
                // A run that never reached fixed, or held it only briefly, yields fewer than 10
                // samples and is reported as failed without changing the receiver's base
                // configuration.
                if (amostras.Count < 10)
                {
                    Variaveis.MostrarLog("Poucas amostras de RTK FIX coletadas. Tente aumentar o tempo ou verificar sinais.");
                    CorrecaoAbsoluta = false;
                    FixLiberado = false;
                    return CorrecaoAbsoluta;
                }

                // Mediana + filtro MAD e média das sobreviventes
                var (lat, lon, h, nAmostras) = FiltrarEAgrupar(amostras, madK);

                // The port arguments name receiver ports inside the command text, not the host
                // serial port being written.
                await AplicarBaseFixAsync(portaUsb, portaSaida, baseId, lat, lon, h);

                Variaveis.MostrarLog($"[BASE/FIX] Coordenadas aplicadas (n={nAmostras}):");
                Variaveis.MostrarLog($" lat = {lat:0.000000000}, lon = {lon:0.000000000}, h = {h:0.000}");

                CorrecaoAbsoluta = true;
                FixLiberado = false;
                return CorrecaoAbsoluta;
            }
            finally
            {
                // Runs on every exit from the try, including exceptions from the receiver setup or
                // the NTRIP start, so NTRIP is stopped, the end time stamped and the in-progress
                // flag cleared.
                if (stopNtrip != null) await stopNtrip.Invoke();
                fimProcesso = DateTime.UtcNow;
                CorrecaoEmAndamento = false;
            }
        }

        // ---------- 1) Deixa o receptor em "modo rover parado" para termos GGA em tempo-real ----------
        private async Task ConfigurarComoRoverParadoAsync(string portaUsb, string portaEntrada)
        {
            Variaveis.MostrarLog("Configurando base como modo rover parado...");

            string freq = $"1.0";
            var cmds = new[]
            {
                // taxas altas nas CDC nativas do UM980
                $"config {portaUsb} 115200\r\n",
                $"config {portaEntrada} 115200\r\n",

                // limpa o que não queremos
                "unlog com1\r\n",
                "unlog com2\r\n",
                "unlog com3\r\n",

                // modo rover
                "mode rover uav\r\n",

                // somente na USB: NMEA do próprio UM980 e GPTHS (timeTag)
                $"gngga {portaUsb} {freq}\r\n",
                $"gpths {portaUsb} {freq}\r\n",

                // salva parâmetros da config
                "saveconfig\r\n",
            };

            // One second before the first command and 250 ms between commands give the receiver
            // time to handle each line.
            await Task.Delay(1000);
            foreach (var c in cmds)
            {
                var b = Encoding.ASCII.GetBytes(c);
                _Porta.Write(b, 0, b.Length);
                await Task.Delay(250);
            }
        }

        // ---------- 2) Espera RTK FIX e grava janela de N segundos de amostras GGA ----------
        private async Task<List<GgaFix>> EsperarFixEAmostrarAsync()
        {
            Variaveis.MostrarLog("Inciando coleta de dados...");

            amostras_pos = new(1000);
            inicioProcesso = DateTime.UtcNow;
            inicioFix = null; // marca quando a primeira leitura rtkFixa é encontrada
            // The loop ends when the whole window expires or, earlier, when Progresso reaches 100
            // after enough continuous fixed time.
            while (ProgressoGeral < 100)
            {
                // On timeout this returns a zeroed GgaFix rather than null, so that reading still
                // goes through the quality test below.
                var gga = await LerProximoGgaAsync(timeoutMs: 5000);
                if (gga == null) continue;

                // espera os segundos configurados com rtkFixa
                if (!FixLiberado || !new List<TiposCorrecaoGPS>() { TiposCorrecaoGPS.RTKFIXADO }.Contains(gga.FixQuality))
                {
                    // Any reading that is not RTK fixed, or any reading before FixLiberado is set,
                    // restarts the stable-time clock. Progresso therefore reaches 100 only after
                    // segundosFixEstavel seconds of uninterrupted fixed readings, while samples
                    // collected before the break stay in the list.
                    inicioFix = null;
                    continue; // ignora leituras operação padrão
                }

                if (inicioFix == null)
                {
                    Variaveis.MostrarLog("RTK Fixo definido! Iniciando coleta de dados com precisão...");
                    inicioFix = DateTime.UtcNow;
                }

                amostras_pos.Add(gga);
                Variaveis.MostrarLog("Nova coordenada registrada!");

                // se passou o tempo configurado de rtkFixa
                if (Progresso >= 100)
                {
                    break;
                }
            }

            return amostras_pos;
        }

        /// <summary>
        /// Returns the next reading whose heartbeat differs from the last one consumed, or a zeroed
        /// sample after timeoutMs with no change; it polls every 75 ms instead of blocking.
        /// </summary>
        private async Task<GgaFix?> LerProximoGgaAsync(int timeoutMs = 5000, CancellationToken ct = default)
        {
            // Captura o valor atual e espera mudar (garante uma leitura realmente nova)
            var sw = Stopwatch.StartNew();
            int startHb = Volatile.Read(ref _lastReadHeartbeat);

            while (!ct.IsCancellationRequested)
            {
                int currentHb = gpsService.UltimaLeitura.Heartbeat; // leitura não bloqueante
                if (currentHb != startHb)
                    break;

                if (sw.ElapsedMilliseconds >= timeoutMs)
                    return new GgaFix(DateTime.UtcNow, 0, 0, 0, 0);

                // Espera leve (evita busy-wait)
                await Task.Delay(75, ct).ConfigureAwait(false);
            }
            ct.ThrowIfCancellationRequested();

            // Loop de leitura otimista: lê campos e verifica se o heartbeat mudou durante a leitura.
            // Se mudou, repete (lê novamente) até um ciclo estável.
            while (true)
            {
                // The heartbeat is read before and after the fields are copied. If the two values
                // differ, an update landed mid-copy and the fields may mix two readings, so the
                // copy is repeated.
                var snap = gpsService.UltimaLeitura;
                int hbBefore = snap.Heartbeat;

                // ToUniversalTime treats a DateTime of Unspecified kind as local time; converting
                // keeps the sample comparable with the UtcNow stamps.
                DateTime tsUtc = snap.DataHora.ToUniversalTime();
                double lat = snap.Latitude;
                double lon = snap.Longitude;
                double altElips = snap.AltitudeElipsoidal;
                TiposCorrecaoGPS fixQual = snap.QualidadeFix;

                int hbAfter = snap.Heartbeat;

                if (hbBefore == hbAfter)
                {
                    // ciclo estável -> atualiza o marcador de "lido"
                    Volatile.Write(ref _lastReadHeartbeat, hbAfter);

                    return new GgaFix(tsUtc, lat, lon, altElips, fixQual);
                }

                // mudou durante a leitura: tenta novamente o ciclo estável
                await Task.Yield();
            }
        }

        // ---------- 3) Robustez: mediana + filtro MAD + média do conjunto "bom" ----------
        private (double latMean, double lonMean, double hMean, int nUsadas) FiltrarEAgrupar(
            List<GgaFix> amostras, double madK = 3.5)
        {
            Variaveis.MostrarLog("Filtrando dados aferidos...");

            // Each axis is sorted on its own because Mediana expects sorted input, so the three
            // medians need not come from one sample.
            var lat = amostras.Select(a => a.LatDeg).OrderBy(x => x).ToArray();
            var lon = amostras.Select(a => a.LonDeg).OrderBy(x => x).ToArray();
            var h = amostras.Select(a => a.AltElipsoidalM).OrderBy(x => x).ToArray();

            double medLat = Mediana(lat), medLon = Mediana(lon), medH = Mediana(h);

            // MAD (Mediana do desvio absoluto)
            var latDev = amostras.Select(a => Math.Abs(a.LatDeg - medLat)).OrderBy(x => x).ToArray();
            var lonDev = amostras.Select(a => Math.Abs(a.LonDeg - medLon)).OrderBy(x => x).ToArray();
            var hDev = amostras.Select(a => Math.Abs(a.AltElipsoidalM - medH)).OrderBy(x => x).ToArray();

            // The added 1e-12 keeps the divisions below finite when half or more of the samples
            // share a value, which makes the MAD zero.
            double madLat = Mediana(latDev) + 1e-12;
            double madLon = Mediana(lonDev) + 1e-12;
            double madHgt = Mediana(hDev) + 1e-12;

            // A sample survives only if all three axes pass. E.g. heights 10.00, 10.01, 10.02,
            // 10.50 give median 10.015, sorted deviations 0.005, 0.005, 0.015, 0.485 and MAD 0.01.
            // With madK 3.5, 10.50 scores 48.5 and is dropped, while 10.00 scores 1.5 and stays.
            var bons = amostras.Where(a =>
                Math.Abs(a.LatDeg - medLat) / madLat <= madK &&
                Math.Abs(a.LonDeg - medLon) / madLon <= madK &&
                Math.Abs(a.AltElipsoidalM - medH) / madHgt <= madK
            ).ToList();

            // The result is the plain mean of the survivors, not their median, together with how
            // many were used.
            double latMean = bons.Average(a => a.LatDeg);
            double lonMean = bons.Average(a => a.LonDeg);
            double hMean = bons.Average(a => a.AltElipsoidalM);

            return (latMean, lonMean, hMean, bons.Count);
        }

        // Em muitos receptors, o comando aceita "mode base <ID> [lat lon alt]" em tempo-real.
        // Caso prefiram salvar: "saveconfig".
        public async Task AplicarBaseFixAsync(
            string portaUsb,
            string portaSaida,
            string baseId,
            double latDeg,
            double lonDeg,
            double hEllipsM)
        {
            // Public, so it can also be called on its own with known coordinates. It stops outputs
            // on com1 to com3, sets base mode with the coordinates, enables RTCM on portaSaida,
            // requests GGA on portaUsb again and saves.
            Variaveis.MostrarLog("Aplicando dados de correção...");

            // Invariant culture forces a dot decimal separator whatever the PC's regional settings
            // are.
            var ci = CultureInfo.InvariantCulture;

            var pre = new[]
            {
                "unlog com1\r\n",
                "unlog com2\r\n",
                "unlog com3\r\n",
            };

            foreach (var c in pre)
            {
                _Porta.Write(Encoding.ASCII.GetBytes(c), 0, c.Length);
                await Task.Delay(150);
            }

            // Nine decimals of a degree is roughly 0.1 mm on the ground; the height is in meters
            // to the millimeter.
            string latStr = latDeg.ToString("0.000000000", ci);
            string lonStr = lonDeg.ToString("0.000000000", ci);
            string hStr = hEllipsM.ToString("0.000", ci);

            // Forçar "base" com o nosso FIX
            var fix = Encoding.ASCII.GetBytes($"mode base {baseId} {latStr} {lonStr} {hStr}\r\n");
            _Porta.Write(fix, 0, fix.Length);
            await Task.Delay(250);

            // Agora que temos uma "base FIXA":
            var rtcmCmds = new[]
            {
                $"RTCM1006 {portaSaida} 10\r\n",
                $"RTCM1033 {portaSaida} 30\r\n",
                $"RTCM1074 {portaSaida} 1\r\n",
                $"RTCM1124 {portaSaida} 1\r\n",
                $"RTCM1094 {portaSaida} 1\r\n",
                $"RTCM1084 {portaSaida} 1\r\n",
            };
            // Requests RTCM 1006 (station position) at 10 and 1033 (receiver and antenna
            // descriptors) at 30, plus MSM4 observations for GPS 1074, BeiDou 1124, Galileo 1094
            // and GLONASS 1084 at 1, all on portaSaida.
            foreach (var c in rtcmCmds)
            {
                var b = Encoding.ASCII.GetBytes(c);
                _Porta.Write(b, 0, b.Length);
                await Task.Delay(200);
            }

            // Por fim, GGA na USB (para a UI):
            string nmea = $"gngga {portaUsb} 1\r\n";
            // GGA is requested again on portaUsb because the unlog commands above clear outputs on
            // com1 to com3.
            _Porta.Write(Encoding.ASCII.GetBytes(nmea), 0, nmea.Length);
            await Task.Delay(150);

            string save = "saveconfig\r\n";
            // saveconfig stores the base mode and outputs in the receiver's configuration.
            _Porta.Write(Encoding.ASCII.GetBytes(save), 0, save.Length);
        }

        /// <summary>
        /// Expects an already sorted array. It returns the middle element for odd length, the mean
        /// of the two middle elements for even length (4 values average indices 1 and 2), and NaN
        /// when empty.
        /// </summary>
        internal static double Mediana(double[] arr)
        {
            int n = arr.Length;
            if (n == 0) return double.NaN;
            return n % 2 == 1 ? arr[n / 2] : 0.5 * (arr[n / 2 - 1] + arr[n / 2]);
        }
    }
}
