/*
 * Sends outgoing chat messages over the shared HttpClient and turns each HTTP outcome into a
 * SendMessageResult. SendMessageAsync picks a route from the message type. SendText or SendImage
 * then builds an anonymous JSON payload with a digits-only recipient. SendAndParseAsync posts that
 * payload and classifies the reply as OK, ERROR, TIMEOUT or EXCEPTION, so transport failures
 * inside it come back as results instead of being thrown.
 */
using TorroRio.Models;
using Newtonsoft.Json;
using System.Net.Http.Json;
using System.Text;

namespace TorroRio.Services.ApiWppConnect.Endpoints;

/// <summary>
/// Also the shape SendAndParseAsync tries to read from the server's reply body, so a matching body
/// fills these fields directly.
/// </summary>
public class SendMessageResult
{
    public SendMessageStatus status { get; set; }
    public SendMessageResponseDto? response { get; set; }
    public string? error { get; set; }
    public int httpStatus { get; set; }
    public string? raw { get; set; }
}

public class SendMessageResponseDto
{
    public string? type { get; set; }
    public string? chatId { get; set; }
}

public class SendMessageEndpoints
{
    private readonly HttpClient _http;

    public SendMessageEndpoints(HttpClient http)
    {
        _http = http;
    }

    public async Task<SendMessageResult> SendMessageAsync(MensagemDto msg, CancellationToken ct = default)
    {
        try
        {
            // Image and file types both go to the send-image route, and any other enum value falls
            // back to plain text.
            switch (msg.TipoMensagem)
            {
                case TipoMensagemEnum.text:
                    return await SendText(msg, ct);
                case TipoMensagemEnum.image:
                case TipoMensagemEnum.file:
                    return await SendImage(msg, ct);
                default:
                    return await SendText(msg, ct);
            }
        }
        catch (Exception) {
            throw;
        }
    }

    private async Task<SendMessageResult> SendText(MensagemDto msg, CancellationToken ct = default)
    {
        var payload = new
        {
            to = NormalizeNumber(msg.Numero),
            message = msg.Mensagem,
            isGroup = false
        };

        using var req = new HttpRequestMessage(HttpMethod.Post, "api/mySession/send-message")
        {
            Content = AsJson(payload)
        };

        return await SendAndParseAsync(req, ct).ConfigureAwait(false);
    }

    private async Task<SendMessageResult> SendImage(MensagemDto msg, CancellationToken ct = default)
    {
        var payload = new
        {
            to = NormalizeNumber(msg.Numero),
            base64 = msg.Base64,
            caption = msg.Mensagem,
            filename = msg.NomeArquivo ?? "file",
            isGroup = false
        };

        using var req = new HttpRequestMessage(HttpMethod.Post, "api/mySession/send-image")
        {
            Content = AsJson(payload)
        };

        return await SendAndParseAsync(req, ct).ConfigureAwait(false);
    }

    private static StringContent AsJson(object payload)
        => new(JsonConvert.SerializeObject(payload), Encoding.UTF8, "application/json");

    /// <summary>
    /// Keeps only digit characters, so "+1 (234) 567-8" becomes "12345678"; no country code is
    /// added.
    /// </summary>
    private static string NormalizeNumber(string numero)
        => new(numero.Where(char.IsDigit).ToArray());

    private async Task<SendMessageResult> SendAndParseAsync(HttpRequestMessage req, CancellationToken ct)
    {
        try {
            // ResponseHeadersRead lets the call return once the headers arrive, and the body is
            // then read whole into raw.
            using var res = await _http.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false);
            var raw = await res.Content.ReadAsStringAsync(ct).ConfigureAwait(false);

            SendMessageResult? parsed = null;
            // A body that is not JSON, or does not fit this type, leaves parsed null instead of
            // failing the send.
            try { parsed = JsonConvert.DeserializeObject<SendMessageResult>(raw); } catch { }

            if (res.IsSuccessStatusCode)
            {
                // A parsed body is returned as it is, so its status, httpStatus and raw come from
                // the JSON and not from this response; only an empty or unparseable body gets the
                // built OK result with the real status code.
                return parsed ?? new SendMessageResult
                {
                    status = SendMessageStatus.OK,
                    response = null,
                    httpStatus = (int)res.StatusCode,
                    raw = raw
                };
            }

            // For example, a 500 reply gives error "HTTP 500 Internal Server Error", keeps the
            // body in raw and carries over any parsed response.
            return new SendMessageResult
            {
                status = SendMessageStatus.ERROR,
                error = $"HTTP {(int)res.StatusCode} {res.ReasonPhrase}",
                httpStatus = (int)res.StatusCode,
                raw = raw,
                response = parsed?.response
            };
        }
        catch (TaskCanceledException tex) when (!ct.IsCancellationRequested)
        {
            // Reached only when the caller's token was not cancelled, which is how an HttpClient
            // timeout shows up, and it is reported as 408.
            return new SendMessageResult
            {
                status = SendMessageStatus.TIMEOUT,
                error = tex.Message,
                httpStatus = 408
            };
        }
        catch (Exception ex)
        {
            // Also catches a cancellation the caller asked for, because the filter above rejects
            // that case, so it reports EXCEPTION with httpStatus 0.
            return new SendMessageResult
            {
                status = SendMessageStatus.EXCEPTION,
                error = ex.Message,
                httpStatus = 0
            };
        }
    }
}
