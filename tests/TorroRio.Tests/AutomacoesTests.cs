/*
 * Tests the greeting automation. Each case saves a SaudacaoDto through JsonAutomacoesStorage into
 * the real automations file, builds a SaudacaoResponder over that storage, feeds it incoming
 * messages and checks what it queued. Other cases check the storage's default, its save and load
 * round trip, and how it handles a corrupt file. ArquivosReais clears both the automations file
 * and the greeting state file first, so every test starts with no greeting history.
 */
using TorroRio.Models;
using TorroRio.Services.Automacoes;

namespace TorroRio.Tests;

public class AutomacoesTests : IDisposable
{
    private static readonly string ArquivoAutomacoes = Path.Combine(ArquivosReais.PastaAutomacoes, "automacoes.json");

    private readonly ArquivosReais _arquivos = new(
        ArquivoAutomacoes, Path.Combine(ArquivosReais.PastaAutomacoes, "saudacao-state.json"));

    public void Dispose() => _arquivos.Dispose();

    /// <summary>
    /// The greeting is active on today's weekday from hour 0 to horaFinal, and its text has spaces
    /// around it so the tests can see it trimmed when sent. The fora da janela case sets horaFinal
    /// to the current hour and expects no greeting, so the window must not include its final hour.
    /// </summary>
    private static SaudacaoDto Saudacao(bool ativo = true, string? imagem = null, int horaFinal = 24) => new()
    {
        ativo = ativo,
        mensagem = " Olá! ",
        imagem = imagem,
        horasEntreMensagem = 8,
        dias = [new() { diaSemana = (int)DateTime.Now.DayOfWeek, horarios = [new() { hora_inicio = 0, hora_final = horaFinal }] }]
    };

    private static OnMessageDto Recebida(string body = "bom dia", bool grupo = false)
        => new() { from = "5511912345678@c.us", body = body, type = "chat", isGroupMsg = grupo };

    private static async Task<List<MensagemDto>> Responder(SaudacaoDto saudacao, params OnMessageDto[] recebidas)
    {
        var storage = new JsonAutomacoesStorage();
        await storage.SaveAsync(new AutomacoesDto { saudacao = saudacao });

        var enfileiradas = new List<MensagemDto>();
        // The first delegate does nothing. The second collects each message the responder would
        // queue, so the result is exactly what was queued, in order.
        var responder = new SaudacaoResponder(storage, _ => { }, m => { enfileiradas.Add(m); return Task.CompletedTask; });
        foreach (var recebida in recebidas)
            await responder.TryHandleIncomingAsync(recebida);
        return enfileiradas;
    }

    [Fact]
    public async Task SaudacaoAtivaNaJanelaEnfileiraUmTextoParaORemetente()
    {
        var enviada = Assert.Single(await Responder(Saudacao(), Recebida()));

        Assert.Equal(TipoMensagemEnum.text, enviada.TipoMensagem);
        Assert.Equal("5511912345678", enviada.Numero);
        Assert.Equal("Olá!", enviada.Mensagem);
    }

    [Fact]
    public async Task SaudacaoComImagemEnfileiraImagemComLegenda()
    {
        var enviada = Assert.Single(await Responder(Saudacao(imagem: "iVBORw0KGgo="), Recebida()));

        Assert.Equal(TipoMensagemEnum.image, enviada.TipoMensagem);
        Assert.Equal("iVBORw0KGgo=", enviada.Base64);
        Assert.Equal("Olá!", enviada.Mensagem);
    }

    [Fact]
    public async Task SegundaMensagemDoMesmoNumeroDentroDoIntervaloNaoSaudaDeNovo()
    {
        // Both messages come from the same number within the 8 hours of horasEntreMensagem, so
        // only the first one is greeted.
        Assert.Single(await Responder(Saudacao(), Recebida(), Recebida("tem alguém?")));
    }

    [Theory]
    [InlineData("grupo")]
    [InlineData("comando")]
    [InlineData("inativa")]
    [InlineData("fora da janela")]
    public async Task CasosQueNaoSaudam(string caso)
    {
        // Each case changes one thing: inactive turns ativo off, outside the window sets
        // hora_final to the current hour, command uses a body that starts with a slash, and group
        // marks the message as a group message. Any one of them alone must stop the greeting.
        var saudacao = Saudacao(ativo: caso != "inativa", horaFinal: caso == "fora da janela" ? DateTime.Now.Hour : 24);
        var recebida = Recebida(body: caso == "comando" ? "/status" : "oi", grupo: caso == "grupo");

        Assert.Empty(await Responder(saudacao, recebida));
    }

    [Fact]
    public async Task SemArquivoDevolveOPadraoInativo()
    {
        // ArquivosReais deleted the file, so LoadAsync must return a default greeting that is
        // inactive and has six day entries.
        var cfg = await new JsonAutomacoesStorage().LoadAsync();

        Assert.False(cfg.saudacao!.ativo);
        Assert.Equal(6, cfg.saudacao.dias.Count);
    }

    [Fact]
    public async Task ConfiguracaoSalvaVoltaIgual()
    {
        var storage = new JsonAutomacoesStorage();
        await storage.SaveAsync(new AutomacoesDto { saudacao = Saudacao(imagem: "abc") });

        var lida = (await storage.LoadAsync()).saudacao!;

        Assert.True(lida.ativo);
        Assert.Equal("abc", lida.imagem);
        // The stored message keeps its spaces. Trimming happens only when the responder builds the
        // outgoing text, as the first test shows.
        Assert.Equal(" Olá! ", lida.mensagem);
        Assert.Equal(24, lida.dias.Single().horarios.Single().hora_final);
    }

    [Fact]
    public async Task ArquivoCorrompidoDevolveOPadraoEGuardaCopia()
    {
        // The copies that already exist are listed first, so only the copy made by this load is
        // counted, then deleted to leave the folder as it was.
        var antes = Directory.GetFiles(ArquivosReais.PastaAutomacoes, "automacoes_corrompido_*.json");
        File.WriteAllText(ArquivoAutomacoes, "{ isto não é json");

        var cfg = await new JsonAutomacoesStorage().LoadAsync();

        var copias = Directory.GetFiles(ArquivosReais.PastaAutomacoes, "automacoes_corrompido_*.json").Except(antes).ToList();
        var copia = copias.Select(File.ReadAllText).ToList();
        copias.ForEach(File.Delete);
        Assert.False(cfg.saudacao!.ativo);
        Assert.Equal("{ isto não é json", Assert.Single(copia));
    }
}
