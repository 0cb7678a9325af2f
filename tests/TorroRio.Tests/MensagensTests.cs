/*
 * Tests the store of unsent messages, the Brazilian phone validator and formatter, and how the
 * data of an enviar-mensagem request turns into a MensagemDto. The store works on the real
 * mensagens-nao-enviadas.json, which ArquivosReais removes before each test and restores
 * afterwards.
 */
using Newtonsoft.Json.Linq;
using TorroRio.Helpers;
using TorroRio.Models;
using TorroRio.Services.MensagensNaoEnviadas;

namespace TorroRio.Tests;

public class MensagensTests : IDisposable
{
    private static readonly string Arquivo = Path.Combine(ArquivosReais.PastaAutomacoes, "mensagens-nao-enviadas.json");
    private readonly ArquivosReais _arquivos = new(Arquivo);

    public void Dispose() => _arquivos.Dispose();

    [Fact]
    public async Task MensagensNaoEnviadasSalvasVoltamEmOrdemComOsCampos()
    {
        var storage = new JsonMensagensNaoEnviadasStorage();
        var texto = new MensagemDto { Numero = "11912345678", Mensagem = "um" };
        var imagem = new MensagemDto { Numero = "11987654321", Mensagem = "dois", TipoMensagem = TipoMensagemEnum.image, Base64 = "AAA=", NomeArquivo = "a.png" };

        await storage.SaveAsync([texto, imagem]);
        var lidas = await storage.LoadAsync();

        // Id and DataHora are never set here, so the assertions rely on MensagemDto giving each
        // new instance a distinct Id and a DataHora from today.
        Assert.Equal([texto.Id, imagem.Id], lidas.Select(m => m.Id));
        Assert.NotEqual(texto.Id, imagem.Id);
        Assert.Equal((texto.Numero, texto.Mensagem, texto.DataHora), (lidas[0].Numero, lidas[0].Mensagem, lidas[0].DataHora));
        Assert.Equal((TipoMensagemEnum.image, "AAA=", "a.png"), (lidas[1].TipoMensagem, lidas[1].Base64, lidas[1].NomeArquivo));
        Assert.Equal(DateTime.Today, lidas[1].DataHora.Date);
    }

    [Fact]
    public async Task ArquivoAusenteOuVazioDaListaVazia()
    {
        var storage = new JsonMensagensNaoEnviadasStorage();
        Assert.Empty(await storage.LoadAsync());

        // An empty file must load as an empty list, the same as a missing file.
        File.WriteAllText(Arquivo, "");
        Assert.Empty(await storage.LoadAsync());
    }

    /// <summary>
    /// Traced through IsValidBrazilPhone: 1133334444 is a landline rejected only because
    /// permitirFixo is false. 1193334444 and 1191234567 have ten digits, so they are read as
    /// landlines, and their third digit 9 is not 2 to 5. 11812345678 has eleven digits but its
    /// third digit is 8. 119123456789 has twelve digits without a leading 55, so no national number
    /// comes out. 20 is not in the DDD table. The letter a is outside the allowed characters.
    /// </summary>
    [Theory]
    [InlineData("11912345678", false, true)]
    [InlineData("5511912345678", false, true)]
    [InlineData("+55 (11) 91234-5678", false, true)]
    [InlineData("(11) 3333-4444", true, true)]
    [InlineData("551133334444", true, true)]
    [InlineData("1133334444", false, false)]
    [InlineData("1193334444", true, false)]
    [InlineData("11812345678", true, false)]
    [InlineData("1191234567", true, false)]
    [InlineData("119123456789", true, false)]
    [InlineData("20912345678", true, false)]
    [InlineData("11a912345678", true, false)]
    [InlineData("", true, false)]
    public void ValidaTelefoneBrasileiro(string numero, bool permitirFixo, bool valido)
    {
        Assert.Equal(valido, PhoneValidator.IsValidBrazilPhone(numero, permitirFixo));
    }

    /// <summary>
    /// FormatBrazilPhone reformats only input made of digits alone. (11) 91234-5678 has a valid
    /// national length but also other characters, so it comes back unchanged, and - has no digits
    /// at all. For 1133334444 the middle part is nacional[2..^4], which is 3333.
    /// </summary>
    [Theory]
    [InlineData("5511912345678", "+55 (11) 91234-5678")]
    [InlineData("1133334444", "+55 (11) 3333-4444")]
    [InlineData("(11) 91234-5678", "(11) 91234-5678")]
    [InlineData("-", "-")]
    public void FormataTelefone(string numero, string esperado)
    {
        Assert.Equal(esperado, PhoneFormatHelper.FormatBrazilPhone(numero));
    }

    [Theory]
    [InlineData("\"image\"")]
    [InlineData("1")]
    public void PedidoEnviarMensagemViraMensagemDto(string tipo)
    {
        // TipoMensagem is sent once as the enum name and once as a number. Only the object under
        // data is converted, and both forms must give TipoMensagemEnum.image.
        var corpo = $$"""{"event":"enviar-mensagem","data":{"Id":"x1","Numero":"11912345678","Mensagem":"oi","TipoMensagem":{{tipo}},"Base64":"AAA=","NomeArquivo":"a.png"} }""";

        var dto = JToken.Parse(corpo)["data"]!.ToObject<MensagemDto>()!;

        Assert.Equal(("x1", "11912345678", "oi", TipoMensagemEnum.image, "AAA="), (dto.Id, dto.Numero, dto.Mensagem, dto.TipoMensagem, dto.Base64));
    }
}
