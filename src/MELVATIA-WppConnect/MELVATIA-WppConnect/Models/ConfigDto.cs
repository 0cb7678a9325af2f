/*
 * Local listener settings whose defaults, port 31001 and path /webhook, line up with WebhookDto's
 * default URL.
 */
namespace TorroRio.Models;

public class ConfigDto
{
    public string CodigoCliente { get; set; } = "";
    public bool Enabled { get; set; } = true;
    public int Port { get; set; } = 31001;
    public bool ListenOnAnyHost { get; set; } = false;
    public string BasePath { get; set; } = "/webhook";
    public bool LogPayloads { get; set; } = true;
    public int? MaxBodySizeMB { get; set; } = 10;
}
