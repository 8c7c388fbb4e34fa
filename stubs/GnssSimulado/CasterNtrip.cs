/*
 * Stand-in for an NTRIP caster, a server that is not here: it listens on a TCP port of this
 * machine, answers a "GET /<mountpoint>" with "ICY 200 OK" and then sends an RTCM frame built
 * around Payload every IntervaloMs until the client leaves. A request without a mountpoint gets
 * "HTTP/1.0 404 Not Found".
 */
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace GnssSimulado;

public sealed class CasterNtrip : IDisposable
{
    public byte[] Payload = [0x3E, 0xD0, 0x11, 0x22, 0x33];
    public int IntervaloMs = 100;
    private readonly TcpListener _escuta;

    public CasterNtrip(int porta = 0)
    {
        _escuta = new TcpListener(IPAddress.Loopback, porta);
        _escuta.Start();
        _ = Task.Run(async () =>
        {
            while (true) _ = Atender(await _escuta.AcceptTcpClientAsync());
        });
    }

    public int Porta => ((IPEndPoint)_escuta.LocalEndpoint).Port;

    private async Task Atender(TcpClient cliente)
    {
        using (cliente)
        {
            var stream = cliente.GetStream();
            var reader = new StreamReader(stream, Encoding.ASCII);
            string pedido = await reader.ReadLineAsync() ?? "";
            while (!string.IsNullOrEmpty(await reader.ReadLineAsync())) { }

            bool aceito = pedido.StartsWith("GET /") && pedido.Split(' ')[1].Length > 1;
            await stream.WriteAsync(Encoding.ASCII.GetBytes(aceito ? "ICY 200 OK\r\n" : "HTTP/1.0 404 Not Found\r\n\r\n"));
            try
            {
                while (aceito)
                {
                    await Task.Delay(IntervaloMs);
                    await stream.WriteAsync(ReceptorUm982.QuadroRtcm(Payload));
                }
            }
            catch (IOException) { }
        }
    }

    public void Dispose() => _escuta.Stop();
}
