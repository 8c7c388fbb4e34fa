/*
 * Escuta is a broker client that queues every payload of one topic filter for tests to dequeue.
 * Espera is the polling wait that both it and the tests use to bound each wait.
 */
using System.Collections.Concurrent;
using MQTTnet;

namespace OperationControl.Tests;

/// <summary>
/// A second client on the local broker (mosquitto on localhost:1883) that records what arrives
/// on one topic.
/// </summary>
public sealed class Escuta : IAsyncDisposable
{
    private readonly IMqttClient _cliente = new MqttClientFactory().CreateMqttClient();
    public ConcurrentQueue<byte[]> Recebidas { get; } = new();

    public static async Task<Escuta> Abrir(string topico)
    {
        var escuta = new Escuta();
        // The handler is attached before connecting, and Abrir returns only after the subscription
        // completes, so messages published after it returns reach the queue.
        escuta._cliente.ApplicationMessageReceivedAsync += e =>
        {
            escuta.Recebidas.Enqueue(System.Buffers.BuffersExtensions.ToArray(e.ApplicationMessage.Payload));
            return Task.CompletedTask;
        };
        await escuta._cliente.ConnectAsync(new MqttClientOptionsBuilder().WithTcpServer("localhost", 1883).Build());
        await escuta._cliente.SubscribeAsync(topico);
        return escuta;
    }

    public Task Publicar(string topico, string mensagem) => _cliente.PublishStringAsync(topico, mensagem);

    public async Task<string> Proxima(int timeoutMs = 5000)
        => System.Text.Encoding.UTF8.GetString(await ProximosBytes(timeoutMs));

    /// <summary>
    /// Takes one message in arrival order; once timeoutMs runs out, Espera throws TimeoutException
    /// instead, so null is not returned.
    /// </summary>
    public async Task<byte[]> ProximosBytes(int timeoutMs = 5000)
    {
        byte[]? dados = null;
        await Espera.Ate(() => Recebidas.TryDequeue(out dados), timeoutMs);
        return dados!;
    }

    public async ValueTask DisposeAsync()
    {
        await _cliente.DisconnectAsync();
        _cliente.Dispose();
    }
}

/// <summary>Polls a condition every 20 ms until it holds, or throws after timeoutMs.</summary>
public static class Espera
{
    public static async Task Ate(Func<Task<bool>> condicao, int timeoutMs = 5000)
    {
        var fim = DateTime.UtcNow.AddMilliseconds(timeoutMs);
        // The condition is checked before the deadline, so it runs at least once even with a zero
        // timeout; with 5000 ms and 20 ms pauses that is at most about 250 checks, plus their own
        // time.
        while (!await condicao())
        {
            if (DateTime.UtcNow >= fim) throw new TimeoutException("a condição não chegou a tempo");
            await Task.Delay(20);
        }
    }

    public static Task Ate(Func<bool> condicao, int timeoutMs = 5000) => Ate(() => Task.FromResult(condicao()), timeoutMs);
}
