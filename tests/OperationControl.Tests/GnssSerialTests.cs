/*
 * Each test gets a new ReceptorUm982 in a fresh temporary folder and a new GpsService. Private
 * GpsService steps are invoked by reflection through Chamar, and Conectar must succeed before any
 * step that reads from the receiver. Tests change process-wide state (APIService.HasInternet, the
 * NTRIP environment variables, thread culture) that later tests inherit. The mqtt collection runs
 * them one at a time beside the BaseMqtt fixture.
 */
using System.Globalization;
using System.IO.Ports;
using System.Reflection;
using AgroBase.Models.Enums;
using AgroBase.Services;
using AgroMonitor;
using GnssSimulado;
using OperationControl.Services;
using Xunit;

namespace OperationControl.Tests;

/// <summary>
/// GpsService on the UM982 stand-in (stubs/GnssSimulado). Port scanning lists only real serial
/// devices, so the port check that ScanAndConnectAsync runs is called on the pty directly.
/// </summary>
[Collection("mqtt")]
public sealed class GnssSerialTests(BaseMqtt base_) : IDisposable
{
    private readonly ReceptorUm982 receptor = new(Directory.CreateTempSubdirectory().FullName);
    private readonly GpsService gps = new();

    /// <summary>
    /// A wrong method name makes GetMethod return null and the call throw; the arguments must match
    /// the method's parameters in number and type.
    /// </summary>
    private Task Chamar(string metodo, params object[] argumentos)
        => (Task)typeof(GpsService).GetMethod(metodo, BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(gps, argumentos)!;

    private async Task Conectar()
        => Assert.True(await (Task<bool>)Chamar("TryConnectOnPortAsync", receptor.PortaPrograma, 1500, CancellationToken.None));

    /// <summary>
    /// The service closes its side before the receiver kills socat and removes the pty links.
    /// </summary>
    public void Dispose()
    {
        gps.Disconnect();
        receptor.Dispose();
    }

    [Fact]
    public async Task NmeaDoReceptorPreencheLeituraERtcmSaiCruNoMqtt()
    {
        // Sentences keep their decimal point whatever the station's culture is.
        var cultura = CultureInfo.DefaultThreadCurrentCulture;
        CultureInfo.DefaultThreadCurrentCulture = new CultureInfo("en-US");
        try
        {
            await Conectar();
            receptor.EnviarThs();
            // Quality 4 from the receiver's GGA must read as RTK_Fixed, and the heading comes from
            // the THS just sent.
            await Espera.Ate(() => gps.UltimaLeitura.QualidadeFix == TiposCorrecaoGPS.RTK_Fixed && gps.UltimaLeitura.OrientacaoReal != 0);
        }
        finally
        {
            CultureInfo.DefaultThreadCurrentCulture = cultura;
        }
        Assert.Equal(-23.79445076, gps.UltimaLeitura.Latitude, 6);
        Assert.Equal(-46.63828528, gps.UltimaLeitura.Longitude, 6);
        // Ellipsoidal altitude is the GGA altitude plus the geoid separation: 731.336 + (-21.165)
        // = 710.171.
        Assert.Equal(710.171, gps.UltimaLeitura.AltitudeElipsoidal, 3);
        Assert.Equal(25, gps.UltimaLeitura.NumeroSatelites);
        Assert.Equal(77.52, gps.UltimaLeitura.OrientacaoReal, 2);

        await using var rtcm = await Escuta.Abrir(VariaveisMonitoramento.TopicoMqttRTCM);
        byte[] payload = [0x3E, 0xD0, 0x11, 0x22, 0x33];
        receptor.EnviarRtcm(payload);
        // The 5-byte payload makes an 11-byte frame, which the topic must carry unchanged.
        Assert.Equal(ReceptorUm982.QuadroRtcm(payload), await rtcm.ProximosBytes());
    }

    [Fact]
    public async Task FixacaoDaBaseDescartaAmostraDiscrepanteEAplicaAMediaDasOutras()
    {
        await Conectar();
        APIService.HasInternet = true;
        var baseFix = new BaseFixService(gps.PortaGps!, gps) { FixLiberado = true };
        var fixacao = baseFix.FixarBaseViaNtripAsync(segsFixEstavel: 3, maxJanelaSegs: 60);
        double lat0 = receptor.Latitude, alt0 = receptor.Altitude;
        for (int i = 0; !fixacao.IsCompleted; i++)
        {
            // Sample 3 lies about 110 m and 5 m off; the others spread over centimetres.
            receptor.Latitude = lat0 + (i == 3 ? 1e-3 : 1e-7 * (i % 5 - 2));
            // Apart from i = 3, offsets cycle through -2 to 2 steps of 1e-7 degrees of latitude
            // and 0.01 m of altitude: i = 0 gives -2e-7 degrees and -0.02 m.
            receptor.Altitude = alt0 + (i == 3 ? 5 : 0.01 * (i % 5 - 2));
            receptor.EnviarGga();
            int amostras = baseFix.amostras_pos.Count;
            // Waits for the service to parse this exact GGA, so the next sample belongs to it.
            await Espera.Ate(() => Math.Abs(gps.UltimaLeitura.Latitude - receptor.Latitude) < 1e-9
                && Math.Abs(gps.UltimaLeitura.Altitude - receptor.Altitude) < 1e-4);
            // Under WPF the screen refresh after each GGA advances the heartbeat that the sampler waits for.
            gps.UltimaLeitura.Heartbeat++;
            await Espera.Ate(() => baseFix.amostras_pos.Count > amostras || fixacao.IsCompleted);
        }

        Assert.True(await fixacao);
        // The outlier stays among the recorded samples. The rest form the mean the command must
        // carry: latitude and longitude to 9 decimals and ellipsoidal altitude to 3.
        Assert.Single(baseFix.amostras_pos, a => a.LatDeg > lat0 + 1e-4);
        var boas = baseFix.amostras_pos.Where(a => a.LatDeg < lat0 + 1e-4).ToList();
        var ci = CultureInfo.InvariantCulture;
        Assert.Contains($"mode base 957 {boas.Average(a => a.LatDeg).ToString("0.000000000", ci)} "
            + $"{boas.Average(a => a.LonDeg).ToString("0.000000000", ci)} {boas.Average(a => a.AltElipsoidalM).ToString("0.000", ci)}",
            receptor.Comandos);
    }

    [Fact]
    public async Task ReceptorQueMandaOutraSentencaAntesDoGgaEhAceito()
    {
        // Delays the first GGA by 600 ms so an RMC can reach the connection check first, which
        // must still accept the port.
        receptor.AtrasoSaidaMs = 600;
        var conexao = Conectar();
        // Waits until the program has asked for GGA every second on com3, before any GGA can have
        // come.
        await Espera.Ate(() => receptor.Comandos.Contains("gngga com3 1"));
        receptor.Enviar("GNRMC,120000.00,A,2347.66704560,S,04638.29711680,W,0.02,77.5,241226,,,R");
        await conexao;
    }

    [Fact]
    public async Task FalhaNaConfiguracaoDoReceptorParaONtripELiberaNovaFixacao()
    {
        APIService.HasInternet = true;
        bool ntripParado = false;
        var baseFix = new BaseFixService(new SerialPort(receptor.PortaPrograma), gps);
        // The fix must fail, yet stopNtrip must have run and CorrecaoEmAndamento must be false
        // again, so a new fix can start.
        await Assert.ThrowsAsync<InvalidOperationException>(() => baseFix.FixarBaseViaNtripAsync(
            stopNtrip: () => { ntripParado = true; return Task.CompletedTask; }));
        Assert.True(ntripParado);
        Assert.False(baseFix.CorrecaoEmAndamento);
    }

    [Fact]
    public async Task SemInternetAConfiguracaoFixaABaseNoProprioReceptor()
    {
        await Conectar();
        APIService.HasInternet = false;
        await gps.ConfigurarModulo();
        // Commands queue in arrival order, so once saveconfig is there the earlier ones checked
        // below are there too.
        await Espera.Ate(() => receptor.Comandos.Contains("saveconfig"));
        Assert.Contains("mode base 957 time 60 0", receptor.Comandos);
        Assert.Contains("RTCM1074 com3 1", receptor.Comandos);
    }

    [Fact]
    public async Task CorrecaoNtripVaiDoCasterAoReceptorAteSerParada()
    {
        // Port 0 lets the system pick a free port; the environment variables stay set for the rest
        // of the run.
        using var caster = new CasterNtrip();
        Environment.SetEnvironmentVariable("NTRIP_HOST", "localhost");
        Environment.SetEnvironmentVariable("NTRIP_PORTA", caster.Porta.ToString());
        await Conectar();
        APIService.HasInternet = true;
        await Chamar("IniciarCorrecaoNtrip");
        var quadro = ReceptorUm982.QuadroRtcm(caster.Payload);
        await Espera.Ate(() => receptor.Correcoes.Any(c => c.SequenceEqual(quadro)));

        await Chamar("PararCorrecaoNtrip");
        // The 300 ms lets frames in flight land; the count must then hold for 500 ms, five caster
        // intervals.
        await Task.Delay(300);
        int recebidas = receptor.Correcoes.Count;
        await Task.Delay(500);
        Assert.Equal(recebidas, receptor.Correcoes.Count);
    }
}
