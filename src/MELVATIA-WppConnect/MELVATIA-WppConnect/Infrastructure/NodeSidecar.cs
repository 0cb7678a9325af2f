namespace TorroRio.Infrastructure;

public static class NodeSidecar
{
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(3) };

    // true quando o wpp-server responde com sucesso; false para qualquer outra coisa.
    public static async Task<bool> HealthAsync(string host, int port, string path)
    {
        try
        {
            using var resposta = await Http.GetAsync($"http://{host}:{port}{path}");
            return resposta.IsSuccessStatusCode;
        }
        catch (Exception)
        {
            return false;
        }
    }
}
