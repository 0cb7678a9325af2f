using System.Threading.Channels;
using TorroRio.Services.Webhook.Models;

namespace TorroRio.Services.Webhook;

public interface IWebhookSink
{
    ChannelReader<WebhookLogEntry> Reader { get; }
    ValueTask WriteAsync(WebhookLogEntry entry, CancellationToken ct = default);
}

// Fila sem limite dos eventos recebidos no webhook; a janela principal lê de Reader.
public sealed class WebhookStream : IWebhookSink
{
    private readonly Channel<WebhookLogEntry> _channel = Channel.CreateUnbounded<WebhookLogEntry>();

    public ChannelReader<WebhookLogEntry> Reader => _channel.Reader;

    public ValueTask WriteAsync(WebhookLogEntry entry, CancellationToken ct = default)
        => _channel.Writer.WriteAsync(entry, ct);
}
