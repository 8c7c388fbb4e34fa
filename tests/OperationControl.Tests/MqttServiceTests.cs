using AgroBase.Services;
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

        await EsperarAte(async () => { await publicador.Publicar("teste/dispositivos", "R9"); return recebidas.Count > 0; });
        Assert.Equal("R9", recebidas[0]);

        await servico.UnsubscribeAsync(servico.Topicos.Single());
        lock (recebidas) recebidas.Clear();
        await publicador.Publicar("teste/dispositivos", "R10");
        await Task.Delay(500);
        Assert.Empty(recebidas);
    }

    private static async Task EsperarAte(Func<Task<bool>> condicao)
    {
        for (var i = 0; i < 50; i++)
        {
            if (await condicao()) return;
            await Task.Delay(100);
        }
        throw new TimeoutException();
    }
}
