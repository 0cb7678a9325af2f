/*
 * Data for one outgoing WhatsApp message: the number, the text, optional Base64 content with a
 * file name, and the type. Each new instance gets a fresh GUID Id and the local creation time.
 */
namespace TorroRio.Models;

public class MensagemDto
{
    public string Id { get; set; } = Guid.NewGuid().ToString();
    public string Numero { get; set; } = "";
    public string Mensagem { get; set; } = "";
    public string? Base64 { get; set; }
    public string? NomeArquivo { get; set; }
    public TipoMensagemEnum TipoMensagem { get; set; }
    public DateTime DataHora { get; set; } = DateTime.Now;
}

public enum TipoMensagemEnum
{
    text,
    image,
    file
}

public enum SendMessageStatus
{
    OK = 0,
    ERROR,
    TIMEOUT,
    EXCEPTION
}
