/*
 * Checks what the program publishes to rovers over the broker. BaseMqtt starts the program's MQTT
 * link once and is shared by every class in the mqtt collection, and RegistrarRover adds a rover's
 * topics. Each test points VariaveisControleOperacao.SelectedRoverId at a rover, calls a send
 * method and reads the result through an Escuta on the same broker. Topics registered by one test
 * stay registered for later ones, so each test uses its own ids.
 */
using AgroBase.Models;
using AgroBase.Models.Enums;
using AgroBase.Models.Operacoes;
using AgroMonitor;
using Newtonsoft.Json;
using OperationControl.Models;
using Xunit;

namespace OperationControl.Tests;

/// <summary>
/// Starts the program's MQTT link once, as AppShell does, and waits until every base topic is
/// registered (IniciarMQTT creates GpsService last).
/// </summary>
public class BaseMqtt
{
    public BaseMqtt()
    {
        Variaveis.IniciarMQTT();
        // If GpsService is still null after 10 s, the constructor returns anyway; the wait polls
        // every 20 ms.
        var fim = DateTime.UtcNow.AddSeconds(10);
        while (Variaveis.GpsService == null && DateTime.UtcNow < fim) Thread.Sleep(20);
    }

    /// <summary>
    /// Registers a rover's heartbeat and command topics the way AdicionarNovoRoverNaRede does.
    /// </summary>
    public async Task RegistrarRover(string id)
    {
        // The rover id replaces <id> in each template, so R1's commands land on rover/R1/comandos,
        // the topic the tests listen to.
        await Variaveis.MqttService.AdicionarNovoTopico(VariaveisEquipamento.TopicoMqttHeartbeat.Replace("<id>", id), false, 2, null);
        await Variaveis.MqttService.AdicionarNovoTopico(VariaveisEquipamento.TopicoMqttComandos.Replace("<id>", id), false, 2, null);
    }
}

/// <summary>
/// All classes in this collection share one BaseMqtt, and with parallelization disabled no other
/// collection runs at the same time.
/// </summary>
[CollectionDefinition("mqtt", DisableParallelization = true)]
public class MqttCollection : ICollectionFixture<BaseMqtt> { }

[Collection("mqtt")]
public class RoverMqttTests(BaseMqtt base_)
{
    private static T Ler<T>(string json) => JsonConvert.DeserializeObject<T>(json)!;

    [Fact]
    public async Task ComandosChegamComoJsonNoTopicoDoRoverSelecionado()
    {
        await base_.RegistrarRover("R1");
        await using var escuta = await Escuta.Abrir("rover/R1/comandos");
        VariaveisControleOperacao.SelectedRoverId = "R1";

        VariaveisControleOperacao.EnviarComandoParada(emergencia: true);
        // Each send publishes one JSON command that reads back as OperacaoComandoBaseModel.
        var parada = Ler<OperacaoComandoBaseModel>(await escuta.Proxima());
        Assert.True(parada.Emergencia);
        Assert.False(parada.Pausa);

        // The simulator flag wins over iniciar.
        VariaveisControleOperacao.EnviarComandoIniciarOperacao(true, true);
        var iniciar = Ler<OperacaoComandoBaseModel>(await escuta.Proxima());
        Assert.Equal(T_Code.controleOperacao, iniciar.Dispositivo);
        Assert.Equal(BotoesJoystick.modoSimulador, iniciar.Tecla);

        VariaveisControleOperacao.EnviarComandoLeverArm(12.6);
        // The 12.6 lateral lever arm arrives as 13.
        Assert.Equal(13, Ler<OperacaoComandoBaseModel>(await escuta.Proxima()).LeverArmLateral);

        VariaveisControleOperacao.EnviarComandoAtuador("B01", true);
        var atuador = Ler<OperacaoComandoBaseModel>(await escuta.Proxima());
        // The component id and its value travel in _comp_id and _comp_value.
        Assert.Equal(("B01", true), (atuador._comp_id, (bool)atuador._comp_value!));
    }

    [Fact]
    public async Task ParadaSemSinalizadoresEOutroRoverNaoEnviamNada()
    {
        await base_.RegistrarRover("R2");
        await using var escuta = await Escuta.Abrir("rover/R2/comandos");
        VariaveisControleOperacao.SelectedRoverId = "R2";
        // A stop with no flags set must publish nothing.
        VariaveisControleOperacao.EnviarComandoParada();

        // A rover with no command topic registered gets nothing either.
        VariaveisControleOperacao.SelectedRoverId = "R-desconhecido";
        VariaveisControleOperacao.EnviarComandoReferenciamento();

        VariaveisControleOperacao.SelectedRoverId = "R2";
        VariaveisControleOperacao.EnviarComandoReferenciamento();
        // Messages come in publish order, so a stop published above would be dequeued here
        // instead; after this one the queue must be empty.
        Assert.Equal(BotoesJoystick.Referenciamento, Ler<OperacaoComandoBaseModel>(await escuta.Proxima()).Tecla);
        Assert.Empty(escuta.Recebidas);
    }

    [Fact]
    public async Task ParametrosIniciamOperacaoSoComModoDefinido()
    {
        await base_.RegistrarRover("R3");
        await using var escuta = await Escuta.Abrir("rover/R3/comandos");
        VariaveisControleOperacao.SelectedRoverId = "R3";

        VariaveisControleOperacao.EnviarParametrosOperacao(new OperacaoParametrosModel { Modo = ModoOperacao.Automatico });
        // A parameter set with Modo starts the operation; without Modo it only reports changed
        // parameters.
        Assert.Equal(BotoesJoystick.IniciarComParametros, Ler<OperacaoComandoBaseModel>(await escuta.Proxima()).Tecla);

        VariaveisControleOperacao.EnviarParametrosOperacao(new OperacaoParametrosModel());
        Assert.Equal(BotoesJoystick.ParametrosAlterados, Ler<OperacaoComandoBaseModel>(await escuta.Proxima()).Tecla);
    }

    [Fact]
    public async Task HeartbeatZeroEmCadaTopicoDeHeartbeat()
    {
        await base_.RegistrarRover("H1");
        await base_.RegistrarRover("H2");
        await using var escuta = await Escuta.Abrir("rover/+/heartbeat");

        VariaveisControleOperacao.EnviarDadosHeartbeat();

        // The + wildcard takes the heartbeat of every registered rover; the first two messages,
        // whichever rovers they come from, must each be "0".
        var recebidas = new[] { await escuta.Proxima(), await escuta.Proxima() };
        Assert.All(recebidas, m => Assert.Equal("0", m));
    }

    [Fact]
    public async Task PosicaoEmJsonERtcmEmBytesCrus()
    {
        await using var posicao = await Escuta.Abrir(VariaveisMonitoramento.TopicoMqttPosicao);
        await using var rtcm = await Escuta.Abrir(VariaveisMonitoramento.TopicoMqttRTCM);

        VariaveisControleOperacao.EnviarDadosPosicao(new GPSModel { Latitude = -23.5, Longitude = -46.6, QualidadeFix = TiposCorrecaoGPS.RTK_Fixed });
        var gps = Ler<GPSModel>(await posicao.Proxima());
        Assert.Equal((-23.5, -46.6, TiposCorrecaoGPS.RTK_Fixed), (gps.Latitude, gps.Longitude, gps.QualidadeFix));

        // An 8-byte frame: 0xD3, length 2, the 2-byte payload and three more bytes. It must arrive
        // unchanged, not wrapped in JSON.
        var quadro = new byte[] { 0xD3, 0x00, 0x02, 0x3E, 0xD0, 0xFF, 0x00, 0x80 };
        VariaveisControleOperacao.EnviarDadosCorrecaoRTCM(quadro);
        Assert.Equal(quadro, await rtcm.ProximosBytes());
    }
}
