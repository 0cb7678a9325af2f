/*
 * Takes each raw webhook body, accepts it only if it is a JSON object with a non-blank "event"
 * string, and queues it unchanged on the IWebhookSink for the UI. The bool tells the HTTP handler
 * whether to answer 200 or 400.
 */
using Newtonsoft.Json.Linq;
using TorroRio.Services.Webhook.Models;

namespace TorroRio.Services.Webhook;

public interface IEventDispatcher
{
    // false quando o corpo não é um objeto JSON com o campo "event".
    Task<bool> DispatchAsync(string rawBody, CancellationToken ct = default);
}

public sealed class EventDispatcher : IEventDispatcher
{
    private readonly IWebhookSink _sink;

    public EventDispatcher(IWebhookSink sink)
    {
        _sink = sink;
    }

    public async Task<bool> DispatchAsync(string rawBody, CancellationToken ct = default)
    {
        string? evento;
        try
        {
            // Parse throws for arrays, primitives and bad JSON. Those cases, and a body with no
            // "event", all end in false.
            evento = JObject.Parse(rawBody).Value<string>("event");
        }
        catch (Exception)
        {
            return false;
        }

        // An event of "" or spaces is treated like a missing one.
        if (string.IsNullOrWhiteSpace(evento))
            return false;

        // The whole raw body becomes Message, with level "info".
        await _sink.WriteAsync(new WebhookLogEntry(evento, "info", rawBody), ct);
        return true;
    }
}
