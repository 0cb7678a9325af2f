/*
 * Shapes of wpp-server JSON. The lower-case property names match its keys as written, so no name
 * mapping is needed. OnAckDto carries the delivery ack level for a sent message.
 */
namespace TorroRio.Models;

// Respostas e eventos do wpp-server (ver generate-token, onmessage e onack).
public class TokenWppServerDto
{
    public string? status { get; set; }
    public string? session { get; set; }
    /// <summary>
    /// Defaults to an empty string rather than null, so code that reads the token never meets null
    /// when the reply omits it.
    /// </summary>
    public string token { get; set; } = "";
    public string? full { get; set; }
}

public class OnMessageDto
{
    public string from { get; set; } = "";
    public string? body { get; set; }
    public string? type { get; set; }
    public string? notifyName { get; set; }
    public long timestamp { get; set; }
    public bool isGroupMsg { get; set; }
}

public class OnAckDto
{
    public int ack { get; set; }
    public string? to { get; set; }
    public string? type { get; set; }
    public string? body { get; set; }
    public string? caption { get; set; }
}
