// Stand-in for node-bootstrapper and the WPPConnect server (wpp-server) it starts, which can't be had here.
// Started like the bootstrapper (--port N), it reads config.json where NodeSidecarConfigService writes it
// (or --config PATH), serves the REST calls MELVATIA-WppConnect makes on 127.0.0.1 and posts the server's
// events to webhook.url. It never reaches WhatsApp: the QR code counts as scanned a few seconds after start-session.
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;

string? Arg(string nome)
{
    var i = Array.IndexOf(args, nome);
    return i >= 0 && i + 1 < args.Length ? args[i + 1] : null;
}

var configPath = Arg("--config") ?? Path.Combine(
    Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
    "BelriRia Informática", "MELVATIA-WppConnect", "config.json");
var config = JsonNode.Parse(File.ReadAllText(configPath))!;
var secretKey = (string)config["secretKey"]!;
var webhookUrl = (string?)config["webhook"]?["url"];
var port = int.Parse(Arg("--port") ?? config["port"]!.ToString());

var builder = WebApplication.CreateSlimBuilder();
builder.Logging.ClearProviders();
builder.WebHost.ConfigureKestrel(k => k.Listen(IPAddress.Loopback, port));
var app = builder.Build();
var webhook = new HttpClient();
// There is one flag for all sessions. Once any start-session completes, every session reports
// Connected and can send, while the real server keeps a separate client for each session.
var conectado = false;

// Token: "salt.assinatura", a assinatura com a secretKey; qualquer token emitido para a sessão vale.
string Assinar(string session, string salt) => Convert.ToHexString(
    HMACSHA256.HashData(Encoding.UTF8.GetBytes(secretKey), Encoding.UTF8.GetBytes(session + ":" + salt)));

bool Autorizado(HttpRequest request, string session)
{
    var auth = request.Headers.Authorization.ToString();
    var partes = auth.StartsWith("Bearer ") ? auth[7..].Split('.') : [];
    return partes.Length == 2 && partes[1] == Assinar(session, partes[0]);
}

async Task Postar(object evento)
{
    if (string.IsNullOrEmpty(webhookUrl)) return;
    try { await webhook.PostAsJsonAsync(webhookUrl, evento); }
    catch (Exception ex) { Console.WriteLine("webhook: " + ex.Message); }
}

app.Use(async (ctx, next) =>
{
    Console.WriteLine($"{DateTime.Now:HH:mm:ss} {ctx.Request.Method} {ctx.Request.Path}");
    var session = ctx.Request.RouteValues["session"] as string;
    if (ctx.Request.Path.StartsWithSegments("/api") && !ctx.Request.Path.Value!.EndsWith("/generate-token")
        && !Autorizado(ctx.Request, session ?? ""))
    {
        ctx.Response.StatusCode = 401;
        await ctx.Response.WriteAsJsonAsync(new { response = false, message = "Unauthorized" });
        return;
    }
    await next();
});

app.MapGet("/health", () => Results.Ok(new { status = "ok" }));

app.MapPost("/api/{session}/{key}/generate-token", (string session, string key) =>
{
    if (key != secretKey)
        return Results.BadRequest(new { response = false, message = "The SECRET_KEY is incorrect" });

    var salt = Convert.ToHexString(RandomNumberGenerator.GetBytes(8));
    var token = salt + "." + Assinar(session, salt);
    return Results.Created((string?)null, new { status = "success", session, token, full = session + ":" + token });
});

app.MapPost("/api/{session}/start-session", (string session) =>
{
    _ = Task.Run(async () =>
    {
        // Um PNG 8x8 (xadrez) no lugar do QR code.
        const string png = "iVBORw0KGgoAAAANSUhEUgAAAAgAAAAICAAAAADhZOFXAAAAE0lEQVR4nGP4zwCBDAz/0SBJIgB8BB/hqRvM5AAAAABJRU5ErkJggg==";
        await Postar(new { @event = "qrcode", qrcode = "data:image/png;base64," + png, urlcode = "2@stand-in", session });
        await Postar(new { @event = "status-find", status = "notLogged", session });
        await Task.Delay(TimeSpan.FromSeconds(3));
        foreach (var status in new[] { "qrReadSuccess", "isLogged", "inChat" })
            await Postar(new { @event = "status-find", status, session });
        conectado = true;
    });
    return Results.Ok(new { status = "qrcode", session });
});

app.MapGet("/api/{session}/check-connection-session", () =>
    Results.Ok(new { status = conectado, message = conectado ? "Connected" : "Disconnected" }));

async Task<IResult> Enviar(string session, JsonObject corpo, string tipo)
{
    if (!conectado)
        return Results.NotFound(new { status = "Disconnected", message = "A sessão do WhatsApp não está ativa." });

    var chatId = corpo["to"] + "@c.us";
    await Postar(new
    {
        @event = "onack", ack = 1, to = chatId, type = tipo, session,
        body = (string?)corpo["message"], caption = (string?)corpo["caption"]
    });
    return Results.Created((string?)null, new { status = "OK", response = new { type = tipo, chatId } });
}

app.MapPost("/api/{session}/send-message", (string session, JsonObject corpo) => Enviar(session, corpo, "chat"));
app.MapPost("/api/{session}/send-image", (string session, JsonObject corpo) => Enviar(session, corpo, "image"));

Console.WriteLine($"wpp-server (stand-in) ouvindo em http://127.0.0.1:{port}/, webhook: {webhookUrl}");
app.Run();
