/*
 * One line for the webhook log view, timestamped when it is created. It can instead carry image
 * bytes decoded from base64 or from a data URL, with a width limit for display.
 */
namespace TorroRio.Services.Webhook.Models;

public record WebhookLogEntry(string Event, string Level, string? Message)
{
    /// <summary>
    /// Local time at construction, not the time the event happened.
    /// </summary>
    public DateTime Timestamp { get; init; } = DateTime.Now;

    // Bytes da imagem (a tela liga Image.Source a byte[]) e a largura máxima para exibi-la.
    public byte[]? ImageBytes { get; init; }
    public int ImageMaxWidth { get; init; }

    /// <summary>
    /// "data:image/png;base64,AAAA" is cut after the first comma to "AAAA". A plain base64 string
    /// is decoded as it is. Invalid base64 throws a FormatException.
    /// </summary>
    public static WebhookLogEntry FromBase64Image(string source, string eventName, string b64OrDataUrl, int maxWidth)
    {
        var virgula = b64OrDataUrl.IndexOf(',');
        var base64 = b64OrDataUrl.StartsWith("data:", StringComparison.OrdinalIgnoreCase) && virgula >= 0
            ? b64OrDataUrl[(virgula + 1)..]
            : b64OrDataUrl;

        // source fills Event and eventName fills Level, and Message stays null.
        return new WebhookLogEntry(source, eventName, null)
        {
            ImageBytes = Convert.FromBase64String(base64.Trim()),
            ImageMaxWidth = maxWidth
        };
    }
}
