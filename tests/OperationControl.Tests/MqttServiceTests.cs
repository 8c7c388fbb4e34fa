/*
 * Tests MqttService on the local broker: a subscribed topic reaches its handler until it is
 * unsubscribed, and a dropped link is followed by reconnecting and subscribing again.
 */
using AgroBase.Services;
using MQTTnet;
using Xunit;

namespace OperationControl.Tests;

[Collection("mqtt")]
public class MqttServiceTests
{
    [Fact]
    public async Task TopicoInscritoEntregaMensagensAoHandlerAteCancelar()
    {
        var servico = new MqttService("localhost", 1883, "teste-servico", true, _ => { });
        var recebidas = new List<string>();
        await servico.AdicionarNovoTopico("teste/dispositivos", true, 1, m => { lock (recebidas) recebidas.Add(m.Mensagem); return Task.CompletedTask; });
        await using var publicador = await Escuta.Abrir("teste/nada");

        // Publishing inside the condition repeats R9 on every poll until one arrives, since the
        // service's subscription may not be active yet; extra copies can follow, so only the first
        // is checked.
        await Espera.Ate(async () => { await publicador.Publicar("teste/dispositivos", "R9"); return recebidas.Count > 0; });
        Assert.Equal("R9", recebidas[0]);

        // Single fails unless this service holds exactly one topic.
        await servico.UnsubscribeAsync(servico.Topicos.Single());
        lock (recebidas) recebidas.Clear();
        await publicador.Publicar("teste/dispositivos", "R10");
        // Absence cannot be polled for, so a fixed 500 ms wait gives R10 time to arrive if it were
        // delivered.
        await Task.Delay(500);
        Assert.Empty(recebidas);
    }

    [Fact]
    public async Task ReconectaEAssinaDeNovoQuandoOLinkCai()
    {
        var servico = new MqttService("localhost", 1883, "teste-reconexao", true, _ => { });
        var recebidas = new List<string>();
        await servico.AdicionarNovoTopico("teste/reconexao", true, 1, m => { lock (recebidas) recebidas.Add(m.Mensagem); return Task.CompletedTask; });
        await using var publicador = await Escuta.Abrir("teste/nada");
        await Espera.Ate(async () => { await publicador.Publicar("teste/reconexao", "antes"); return recebidas.Count > 0; });

        // A client with the same id takes the session over, so the broker drops the service.
        var intruso = new MqttClientFactory().CreateMqttClient();
        await intruso.ConnectAsync(new MqttClientOptionsBuilder().WithTcpServer("localhost", 1883).WithClientId("teste-reconexao").Build());
        await intruso.DisconnectAsync();
        // Clearing first means only a message sent after the takeover counts, and it must arrive
        // within the 5 s default.
        lock (recebidas) recebidas.Clear();

        await Espera.Ate(async () => { await publicador.Publicar("teste/reconexao", "depois"); return recebidas.Contains("depois"); });
    }
}
