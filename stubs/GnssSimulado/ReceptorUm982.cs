/*
 * Stand-in for a UM982 GNSS receiver, a device that is not here. socat (Debian package) makes a
 * pseudo-terminal pair: the program opens PortaPrograma and this class is the receiver on the other
 * end. Each command line is kept in Comandos and answered with "$command,<line>,response: OK";
 * "gngga <port> <s>" and "gpths <port> <s>" start GGA and THS output every <s> seconds from the
 * values in the public fields, the first after AtrasoSaidaMs, and "unlog <port>" stops that port's
 * output. Enviar sends any other sentence. RTCM frames written to it (corrections) are kept in
 * Correcoes, and EnviarRtcm sends a frame built around a payload.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Globalization;
using System.IO.Ports;
using System.Text;

namespace GnssSimulado;

public sealed class ReceptorUm982 : IDisposable
{
    public double Latitude = -23.79445076, Longitude = -46.63828528, Altitude = 731.336, SeparacaoGeoide = -21.165, Heading = 77.52;
    public int Qualidade = 4, Satelites = 25;
    /// <summary>Delay before the first sentence of a log that a command starts, like a receiver waiting for its next epoch.</summary>
    public int AtrasoSaidaMs = 0;
    public ConcurrentQueue<string> Comandos { get; } = new();
    public ConcurrentQueue<byte[]> Correcoes { get; } = new();
    public string PortaPrograma { get; }

    private readonly Process _socat;
    private readonly SerialPort _porta;
    private readonly List<byte> _entrada = [];
    private readonly Dictionary<string, (string Porta, Timer Timer)> _saidas = [];

    public ReceptorUm982(string pasta)
    {
        PortaPrograma = Path.Combine(pasta, "gnss");
        string receptor = Path.Combine(pasta, "receptor");
        _socat = Process.Start("socat", $"pty,raw,echo=0,link={PortaPrograma} pty,raw,echo=0,link={receptor}")!;
        while (!File.Exists(PortaPrograma) || !File.Exists(receptor)) Thread.Sleep(20);
        _porta = new SerialPort(receptor, 115200);
        _porta.DataReceived += (_, _) => Receber();
        _porta.Open();
    }

    public void EnviarGga()
    {
        var ci = CultureInfo.InvariantCulture;
        string Dmm(double graus, string formato) => (Math.Floor(Math.Abs(graus)).ToString(formato, ci)
            + ((Math.Abs(graus) - Math.Floor(Math.Abs(graus))) * 60).ToString("00.00000000", ci));
        Enviar(string.Format(ci, "GNGGA,{0:HHmmss.ff},{1},{2},{3},{4},{5},{6},0.8,{7:0.000},M,{8:0.000},M,,",
            DateTime.UtcNow, Dmm(Latitude, "00"), Latitude < 0 ? "S" : "N", Dmm(Longitude, "000"), Longitude < 0 ? "W" : "E",
            Qualidade, Satelites, Altitude, SeparacaoGeoide));
    }

    public void EnviarThs() => Enviar(string.Format(CultureInfo.InvariantCulture, "GNTHS,{0:0.00},A", Heading));

    public void EnviarRtcm(byte[] payload)
    {
        var quadro = QuadroRtcm(payload);
        lock (_porta) _porta.Write(quadro, 0, quadro.Length);
    }

    /// <summary>
    /// RTCM 3 frame: 0xD3, six zero bits and the 10-bit payload length, the payload, then the
    /// CRC-24Q of everything before it.
    /// </summary>
    public static byte[] QuadroRtcm(byte[] payload)
    {
        var quadro = new byte[payload.Length + 6];
        quadro[0] = 0xD3;
        quadro[1] = (byte)((payload.Length >> 8) & 0x03);
        quadro[2] = (byte)payload.Length;
        payload.CopyTo(quadro, 3);
        uint crc = 0;
        for (int i = 0; i < quadro.Length - 3; i++)
        {
            crc ^= (uint)quadro[i] << 16;
            for (int bit = 0; bit < 8; bit++)
                crc = (crc & 0x800000) != 0 ? (crc << 1) ^ 0x1864CFB : crc << 1;
        }
        quadro[^3] = (byte)(crc >> 16);
        quadro[^2] = (byte)(crc >> 8);
        quadro[^1] = (byte)crc;
        return quadro;
    }

    /// <summary>Writes "$body*checksum", the checksum being the XOR of the body's characters.</summary>
    public void Enviar(string corpo)
    {
        byte soma = 0;
        foreach (char c in corpo) soma ^= (byte)c;
        lock (_porta) _porta.Write($"${corpo}*{soma:X2}\r\n");
    }

    private void Receber()
    {
        var buf = new byte[_porta.BytesToRead];
        int lidos = _porta.Read(buf, 0, buf.Length);
        lock (_entrada)
            for (int i = 0; i < lidos; i++)
            {
                // Outside a frame or a line, 0xD3 starts an RTCM frame and line ends are skipped.
                if (_entrada.Count == 0 && (buf[i] == '\r' || buf[i] == '\n')) continue;
                _entrada.Add(buf[i]);
                if (_entrada[0] == 0xD3)
                {
                    if (_entrada.Count >= 3 && _entrada.Count == 6 + (((_entrada[1] & 0x03) << 8) | _entrada[2]))
                    {
                        Correcoes.Enqueue([.. _entrada]);
                        _entrada.Clear();
                    }
                }
                else if (buf[i] == '\n')
                {
                    Comando(Encoding.ASCII.GetString([.. _entrada]).Trim());
                    _entrada.Clear();
                }
            }
    }

    private void Comando(string linha)
    {
        Comandos.Enqueue(linha);
        var partes = linha.ToLowerInvariant().Split(' ', StringSplitOptions.RemoveEmptyEntries);
        lock (_saidas)
        {
            if (partes is ["gngga" or "gpths", var porta, var periodo]
                && double.TryParse(periodo, NumberStyles.Float, CultureInfo.InvariantCulture, out double segundos) && segundos > 0)
            {
                Action enviar = partes[0] == "gngga" ? EnviarGga : EnviarThs;
                if (_saidas.Remove(partes[0], out var anterior)) anterior.Timer.Dispose();
                _saidas[partes[0]] = (porta, new Timer(_ => enviar(), null, TimeSpan.FromMilliseconds(AtrasoSaidaMs), TimeSpan.FromSeconds(segundos)));
            }
            else if (partes is ["unlog", var parada])
            {
                foreach (var (log, saida) in _saidas.Where(s => s.Value.Porta == parada).ToList())
                {
                    saida.Timer.Dispose();
                    _saidas.Remove(log);
                }
            }
        }
        Enviar($"command,{linha},response: OK");
    }

    public void Dispose()
    {
        lock (_saidas)
            foreach (var saida in _saidas.Values) saida.Timer.Dispose();
        _porta.Close();
        _socat.Kill();
    }
}
