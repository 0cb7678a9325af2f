/*
 * Exercises WebhookServerHostedService over real HTTP on a free loopback port. IniciarAsync saves
 * a ConfigDto through WebhookConfigService into the real AppConfig.json, builds the server with an
 * EventDispatcher over the given sink and starts it with RestartAsync. The tests then post JSON to
 * /webhook and read what reached the WebhookStream. WppServerTests reuses PortaLivre and
 * IniciarAsync. Dispose stops the server before ArquivosReais restores the config file.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using Microsoft.Extensions.Logging.Abstractions;
using TorroRio.Models;
using TorroRio.Services.Webhook;

namespace TorroRio.Tests;

public class WebhookTests : IDisposable
{
    private readonly ArquivosReais _arquivos = new(Path.Combine(ArquivosReais.PastaConfig, "AppConfig.json"));
    private readonly HttpClient _http = new();
    private readonly int _porta = PortaLivre();
    private readonly WebhookStream _sink = new();
    private WebhookServerHostedService? _servidor;

    public void Dispose()
    {
        _servidor?.StopAsync(default).Wait();
        _http.Dispose();
        _arquivos.Dispose();
    }

    public static int PortaLivre()
    {
        // Binding to port 0 lets the system pick a free port, which is read and then released for
        // the server to use.
        var l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        var porta = ((IPEndPoint)l.LocalEndpoint).Port;
        l.Stop();
        return porta;
    }

    // Como o Program junta: WebhookConfigService + EventDispatcher sobre o sink + o servidor.
    public static async Task<WebhookServerHostedService> IniciarAsync(IWebhookSink sink, ConfigDto config)
    {
        var cfgSvc = new WebhookConfigService();
        // The config is saved before RestartAsync, because the server takes its settings from the
        // config service when it restarts, as DesativadoNadaEscuta relies on.
        cfgSvc.Save(config);
        var servidor = new WebhookServerHostedService(cfgSvc, new EventDispatcher(sink), NullLogger<WebhookServerHostedService>.Instance);
        await servidor.RestartAsync();
        return servidor;
    }

    private async Task<HttpStatusCode> Post(string corpo)
    {
        var resposta = await _http.PostAsync($"http://127.0.0.1:{_porta}/webhook", new StringContent(corpo, Encoding.UTF8, "application/json"));
        return resposta.StatusCode;
    }

    [Fact]
    public async Task EventosPostadosChegamAoSinkComOCorpoBruto()
    {
        _servidor = await IniciarAsync(_sink, new ConfigDto { Port = _porta });
        var onmessage = """{"event":"onmessage","from":"5511912345678@c.us","body":"oi","type":"chat"}""";
        var enviar = """{"event":"enviar-mensagem","data":{"Numero":"11912345678","Mensagem":"olá"}}""";

        Assert.Equal(HttpStatusCode.OK, await Post(onmessage));
        Assert.Equal(HttpStatusCode.OK, await Post(enviar));

        var primeiro = await _sink.Reader.ReadAsync();
        var segundo = await _sink.Reader.ReadAsync();
        // Each event reaches the sink with its name taken from the event field and the exact
        // posted body as Message. The onmessage event is logged at info level.
        Assert.Equal(("onmessage", "info", onmessage), (primeiro.Event, primeiro.Level, primeiro.Message));
        Assert.Equal(("enviar-mensagem", enviar), (segundo.Event, segundo.Message));
    }

    [Fact]
    public async Task DesativadoNadaEscuta()
    {
        _servidor = await IniciarAsync(_sink, new ConfigDto { Port = _porta });
        Assert.Equal(HttpStatusCode.OK, await Post("""{"event":"onmessage"}"""));

        // A new WebhookConfigService writes the same file, and after RestartAsync applies Enabled
        // = false the port refuses connections, so the post throws instead of returning a status.
        new WebhookConfigService().Save(new ConfigDto { Port = _porta, Enabled = false });
        await _servidor.RestartAsync();

        await Assert.ThrowsAsync<HttpRequestException>(() => Post("""{"event":"onmessage"}"""));
    }

    [Fact]
    public async Task CorpoAcimaDoLimiteOuQueNaoEJsonERecusado()
    {
        _servidor = await IniciarAsync(_sink, new ConfigDto { Port = _porta, MaxBodySizeMB = 1 });
        // 1024 * 1024 letters plus the JSON around them is just over the 1 MB limit, so the server
        // answers 413. Text that is not JSON and JSON without an event field both get 400, and
        // none of the three reaches the sink.
        var grande = $$"""{"event":"onmessage","body":"{{new string('a', 1024 * 1024)}}"}""";

        Assert.Equal(HttpStatusCode.RequestEntityTooLarge, await Post(grande));
        Assert.Equal(HttpStatusCode.BadRequest, await Post("isto não é json"));
        Assert.Equal(HttpStatusCode.BadRequest, await Post("""{"sem":"evento"}"""));
        Assert.False(_sink.Reader.TryRead(out _));
    }
}
