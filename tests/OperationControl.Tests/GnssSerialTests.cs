using System.Diagnostics;
using System.IO.Ports;
using System.Reflection;
using System.Text;
using AgroBase.Models.Enums;
using AgroMonitor;
using OperationControl.Services;
using Xunit;

namespace OperationControl.Tests;

/// <summary>
/// A fake UM982 on a pty pair made by socat: the receiver side streams NMEA, and GpsService
/// connects to the other side through its own port check. Port scanning lists only real serial
/// devices, so the check is called on the pty directly.
/// </summary>
[Collection("mqtt")]
public class GnssSerialTests(BaseMqtt base_)
{
    [Fact]
    public async Task ReceptorNmeaPreencheLeituraERtcmSaiCruNoMqtt()
    {
        var pasta = Directory.CreateTempSubdirectory().FullName;
        string programa = Path.Combine(pasta, "gnss"), receptor = Path.Combine(pasta, "receptor");
        using var socat = Process.Start("socat", $"pty,raw,echo=0,link={programa} pty,raw,echo=0,link={receptor}");
        try
        {
            while (!File.Exists(programa) || !File.Exists(receptor)) await Task.Delay(20);
            using var porta = new SerialPort(receptor, 115200);
            porta.Open();
            const string gga = "$GNGGA,125239.00,2347.66704552,S,04638.29711708,W,4,25,0.8,731.336,M,-21.165,M,0.5,0149*7C\r\n";
            using var fim = new CancellationTokenSource();
            var transmissao = Task.Run(async () =>
            {
                while (!fim.IsCancellationRequested) { porta.Write(gga); await Task.Delay(100); }
            });

            var gps = new GpsService();
            var conectar = typeof(GpsService).GetMethod("TryConnectOnPortAsync", BindingFlags.NonPublic | BindingFlags.Instance)!;
            Assert.True(await (Task<bool>)conectar.Invoke(gps, [programa, 1500, CancellationToken.None])!);

            for (var i = 0; i < 50 && gps.UltimaLeitura.QualidadeFix != TiposCorrecaoGPS.RTK_Fixed; i++) await Task.Delay(100);
            Assert.Equal(-23.79445076, gps.UltimaLeitura.Latitude, 6);
            Assert.Equal(-46.63828528, gps.UltimaLeitura.Longitude, 6);
            Assert.Equal(710.171, gps.UltimaLeitura.AltitudeElipsoidal, 3);
            Assert.Equal(25, gps.UltimaLeitura.NumeroSatelites);

            fim.Cancel();
            await transmissao;
            await using var rtcm = await Escuta.Abrir(VariaveisMonitoramento.TopicoMqttRTCM);
            var quadro = new byte[] { 0xD3, 0x00, 0x02, 0x3E, 0xD0, 0x11, 0x22, 0x33 };
            porta.Write(quadro, 0, quadro.Length);
            Assert.Equal(quadro, await rtcm.ProximosBytes());
            gps.Disconnect();
        }
        finally
        {
            socat?.Kill();
        }
    }
}
