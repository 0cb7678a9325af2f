/*
 * Runs a second, small Kestrel app inside the host to receive webhook POSTs. Each start or restart
 * stops the running app, reads AppConfig.json again, and builds a new app only if Enabled is set.
 * Handlers read the body and pass it to IEventDispatcher. One semaphore serializes start, stop and
 * restart, so two apps never race for the port.
 */
using System.Net;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace TorroRio.Services.Webhook;

public interface IWebhookServerController
{
    Task RestartAsync();
}

// Servidor Kestrel do webhook: enquanto ConfigDto.Enabled, aceita POST em BasePath e entrega o corpo ao IEventDispatcher.
public sealed class WebhookServerHostedService : IHostedService, IWebhookServerController
{
    private readonly WebhookConfigService _cfgSvc;
    private readonly IEventDispatcher _dispatcher;
    private readonly ILogger<WebhookServerHostedService> _logger;
    /// <summary>
    /// Guards _app. Every start, stop or restart runs one at a time.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    /// <summary>
    /// Null whenever no app is listening: before start, after stop, or while the webhook is
    /// disabled.
    /// </summary>
    private WebApplication? _app;

    public WebhookServerHostedService(WebhookConfigService cfgSvc, IEventDispatcher dispatcher, ILogger<WebhookServerHostedService> logger)
    {
        _cfgSvc = cfgSvc;
        _dispatcher = dispatcher;
        _logger = logger;
    }

    /// <summary>
    /// Host start is simply a restart from nothing. The host's token is not passed on.
    /// </summary>
    public Task StartAsync(CancellationToken cancellationToken) => RestartAsync();

    public async Task StopAsync(CancellationToken cancellationToken)
    {
        await _gate.WaitAsync(cancellationToken);
        // Only the stop path takes the host's token; it applies to the wait for the gate.
        try { await PararAsync(); }
        finally { _gate.Release(); }
    }

    public async Task RestartAsync()
    {
        await _gate.WaitAsync();
        try
        {
            // The old app is stopped first, which frees the port before the new one binds to it.
            await PararAsync();

            // Config is read fresh on each restart, so saved edits take effect only after
            // RestartAsync.
            var cfg = _cfgSvc.Get();
            if (!cfg.Enabled)
            {
                _logger.LogInformation("Webhook desativado.");
                // Returns with _app null, and the finally still releases the gate.
                return;
            }

            var builder = WebApplication.CreateSlimBuilder();
            // Silences the inner app's own logging; this service logs through its own logger.
            builder.Logging.ClearProviders();
            builder.WebHost.ConfigureKestrel(k =>
            {
                if (cfg.ListenOnAnyHost) k.ListenAnyIP(cfg.Port);
                else k.Listen(IPAddress.Loopback, cfg.Port);

                // With no value, Kestrel keeps its default limit. 10 gives 10,485,760 bytes, and
                // the long math avoids int overflow for large values.
                if (cfg.MaxBodySizeMB is int mb) k.Limits.MaxRequestBodySize = mb * 1024L * 1024L;
            });

            var app = builder.Build();
            // cfg is captured here, so LogPayloads and the path stay as read until the next
            // restart.
            app.MapPost(cfg.BasePath, async (HttpRequest request) =>
            {
                string body;
                try
                {
                    using var reader = new StreamReader(request.Body);
                    body = await reader.ReadToEndAsync();
                }
                catch (BadHttpRequestException ex)
                {
                    // Kestrel throws this when, for example, the body is over the size limit, and
                    // its status code is returned as it is.
                    return Results.StatusCode(ex.StatusCode);
                }

                if (cfg.LogPayloads)
                    _logger.LogInformation("Webhook recebido: {Body}", body);

                // 200 when the dispatcher accepted the body, 400 otherwise.
                return await _dispatcher.DispatchAsync(body) ? Results.Ok() : Results.BadRequest();
            });

            // If binding fails, for example because the port is in use, this throws, _app stays
            // null, and the gate is still released.
            await app.StartAsync();
            // Set only after a successful start, so PararAsync never stops an app that did not
            // start.
            _app = app;
            _logger.LogInformation("Webhook ouvindo na porta {Port}{Path}", cfg.Port, cfg.BasePath);
        }
        finally
        {
            _gate.Release();
        }
    }

    private async Task PararAsync()
    {
        if (_app is null) return;

        await _app.StopAsync();
        await _app.DisposeAsync();
        // Cleared last, so a second stop returns at once.
        _app = null;
    }
}
