/*
 * Integration tests that run WppServer.dll with dotnet from the test output folder. Each test
 * starts a webhook server and points the sidecar config's webhook url at it, gives the config a
 * free port, and starts the server as a tracked child process. It then waits for /health and
 * points ApiWppConnectService at that port. Events the server posts back, such as qrcode,
 * status-find and onack, are read from the WebhookStream. Dispose stops the child without waiting,
 * then the webhook server, then restores both config files.
 */
using System.Diagnostics;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using TorroRio.Infrastructure;
using TorroRio.Models;
using TorroRio.Services.ApiWppConnect;
using TorroRio.Services.NodeSidecarConfig;
using TorroRio.Services.Webhook;
using TorroRio.Services.Webhook.Models;

namespace TorroRio.Tests;

// O wpp-server de stubs/ iniciado pelo ChildProcessSupervisor, como StartAsync inicia o node-bootstrapper.
public class WppServerTests : IDisposable
{
    private readonly ArquivosReais _arquivos = new(
        Path.Combine(ArquivosReais.PastaConfig, "AppConfig.json"), NodeSidecarConfigService.FilePath);
    private readonly ChildProcessSupervisor _supervisor = new();
    private readonly ApiWppConnectService _api = new();
    private readonly WebhookStream _sink = new();
    private WebhookServerHostedService? _webhook;

    public void Dispose()
    {
        _supervisor.StopAllAsync(TimeSpan.Zero).Wait();
        _webhook?.StopAsync(default).Wait();
        _api.Dispose();
        _arquivos.Dispose();
    }

    private async Task<ConfigWppConnectDto> IniciarAsync()
    {
        var portaWebhook = WebhookTests.PortaLivre();
        _webhook = await WebhookTests.IniciarAsync(_sink, new ConfigDto { Port = portaWebhook });

        var cfgSvc = new NodeSidecarConfigService();
        var config = cfgSvc.Load();
        config.port = WebhookTests.PortaLivre();
        config.webhook.url = $"http://127.0.0.1:{portaWebhook}/webhook";
        cfgSvc.Save(config);

        var processo = _supervisor.StartTracked(new ProcessStartInfo("dotnet", $"WppServer.dll --port {config.port}")
        {
            WorkingDirectory = AppContext.BaseDirectory,
            UseShellExecute = false,
            RedirectStandardOutput = true,
            RedirectStandardError = true
        });
        // StartTracked leaves reading to the caller, and output and error are redirected, so both
        // are read here in the background to keep the child from blocking on a full pipe.
        processo.BeginOutputReadLine();
        processo.BeginErrorReadLine();

        // Health is polled until the server answers or Aguardar gives up, so the API is only set
        // up once the server is listening.
        Assert.True(await Aguardar(() => NodeSidecar.HealthAsync("127.0.0.1", config.port, "/health")));
        _api.Reinitialize(config.port, null);
        return config;
    }

    /// <summary>
    /// Up to 75 tries 200 ms apart, about 15 seconds in all, before returning false.
    /// </summary>
    private static async Task<bool> Aguardar(Func<Task<bool>> condicao)
    {
        for (var i = 0; i < 75; i++)
        {
            if (await condicao()) return true;
            await Task.Delay(200);
        }
        return false;
    }

    /// <summary>
    /// Skips entries until one has the wanted event name, and any skipped entry is gone for later
    /// calls. The 15-second token makes ReadAsync throw instead of waiting forever if the event
    /// never comes.
    /// </summary>
    private async Task<string> Proximo(string evento)
    {
        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(15));
        WebhookLogEntry entrada;
        do entrada = await _sink.Reader.ReadAsync(cts.Token);
        while (entrada.Event != evento);
        return entrada.Message!;
    }

    private static MensagemDto Mensagem(TipoMensagemEnum tipo) => new()
    {
        Numero = "(11) 91234-5678", Mensagem = "olá", TipoMensagem = tipo, Base64 = "iVBORw0KGgo=", NomeArquivo = "a.png"
    };

    [Fact]
    public async Task SessaoIniciadaConectaEEnviaTextoEImagem()
    {
        var config = await IniciarAsync();

        // A token made from the config's secretKey is set before the session starts. The server
        // then posts a QR code and a notLogged status through the webhook, and the connection
        // check is polled until it turns true.
        _api.SetToken((await _api.Auth.GenerateTokenAsync(config.secretKey))!.token);
        await _api.Auth.StartSessionAsync();

        var qrcode = (string)JObject.Parse(await Proximo("qrcode"))["qrcode"]!;
        Assert.NotEmpty(WebhookLogEntry.FromBase64Image("QrCode", "info", qrcode, 640).ImageBytes!);
        Assert.Equal("notLogged", (string?)JObject.Parse(await Proximo("status-find"))["status"]);
        Assert.True(await Aguardar(_api.Auth.CheckConnectionAsync));

        var texto = await _api.Messages.SendMessageAsync(Mensagem(TipoMensagemEnum.text));
        var imagem = await _api.Messages.SendMessageAsync(Mensagem(TipoMensagemEnum.image));

        Assert.Equal((SendMessageStatus.OK, SendMessageStatus.OK), (texto.status, imagem.status));
        // The two acks are read in order of arrival, text first. The text ack must show ack 1,
        // type chat and the body, and the image ack type image with the text as its caption.
        var ackTexto = JsonConvert.DeserializeObject<OnAckDto>(await Proximo("onack"))!;
        var ackImagem = JsonConvert.DeserializeObject<OnAckDto>(await Proximo("onack"))!;
        Assert.Equal((1, "11912345678@c.us", "chat", "olá"), (ackTexto.ack, ackTexto.to, ackTexto.type, ackTexto.body));
        Assert.Equal(("image", "olá"), (ackImagem.type, ackImagem.caption));

        // After StopAllAsync with one second of grace, the health check must fail, which shows the
        // tracked process is gone.
        await _supervisor.StopAllAsync(TimeSpan.FromSeconds(1));
        Assert.False(await NodeSidecar.HealthAsync("127.0.0.1", config.port, "/health"));
    }

    [Fact]
    public async Task ChaveErradaLancaComAMensagemDoServidorESemTokenOEnvioVoltaErro()
    {
        await IniciarAsync();

        // With a wrong key, GenerateTokenAsync throws with the server's own message. With no token
        // set, SendMessageAsync returns ERROR with HTTP 401 instead of throwing.
        var erro = await Assert.ThrowsAsync<HttpRequestException>(() => _api.Auth.GenerateTokenAsync("chave-errada"));
        var envio = await _api.Messages.SendMessageAsync(Mensagem(TipoMensagemEnum.text));

        Assert.Equal("The SECRET_KEY is incorrect", erro.Message);
        Assert.Equal((SendMessageStatus.ERROR, 401), (envio.status, envio.httpStatus));
    }

    [Fact]
    public async Task SemServidorEnvioVoltaExcecaoEConexaoFalsa()
    {
        // Nothing listens on this free port, so sending returns EXCEPTION and CheckConnectionAsync
        // returns false, neither one throwing.
        _api.Reinitialize(WebhookTests.PortaLivre());

        var envio = await _api.Messages.SendMessageAsync(Mensagem(TipoMensagemEnum.text));

        Assert.Equal(SendMessageStatus.EXCEPTION, envio.status);
        Assert.False(await _api.Auth.CheckConnectionAsync());
    }
}
