/*
 * Owns the one HttpClient used to reach the local server, plus the Auth and Messages wrappers
 * built on it. Reinitialize and Reset swap or dispose that client under a lock, and Reinitialize
 * rebuilds both wrappers around the new client. SetPort carries the current bearer token across
 * the swap, while SetToken edits the live client's headers in place.
 */
using System.Net.Http;
using TorroRio.Services.ApiWppConnect.Endpoints;

namespace TorroRio.Services.ApiWppConnect
{
    public class ApiWppConnectService : IDisposable
    {
        private HttpClient? _http;
        public AuthEndpoints Auth { get; private set; } = null!;
        public SendMessageEndpoints Messages { get; private set; } = null!;

        private readonly object _lock = new();

        public ApiWppConnectService()
        {
            // Starts on port 3000 with no token until Reinitialize or SetPort is called.
            _http = CreateClient(port: 3000, token: null);
            Auth = new AuthEndpoints(_http!);
            Messages = new SendMessageEndpoints(_http!);
        }

        public void Reinitialize(int port, string? token = null)
        {
            lock (_lock)
            {
                _http?.Dispose();
                _http = CreateClient(port, token);

                Auth = new AuthEndpoints(_http!);
                Messages = new SendMessageEndpoints(_http!);
            }
        }

        public void SetPort(int port)
        {
            // Parameter is the part after "Bearer", so the token survives the rebuild. After Reset
            // it is null, and the new client gets no token.
            var current = _http?.DefaultRequestHeaders.Authorization?.Parameter;
            Reinitialize(port, current);
        }

        public void SetToken(string token)
        {
            // Throws after Reset, because _http stays null until Reinitialize or SetPort runs.
            var http = _http ?? throw new InvalidOperationException("Client não inicializado");
            if (http.DefaultRequestHeaders.Contains("Authorization"))
                http.DefaultRequestHeaders.Remove("Authorization");

            http.DefaultRequestHeaders.Add("Authorization", $"Bearer {token}");
        }

        public void Reset()
        {
            lock (_lock)
            {
                _http?.Dispose();
                _http = null;
            }
        }

        public void Dispose() => Reset();

        private static HttpClient CreateClient(int port, string? token)
        {
            // Targets loopback on the given port. The 20-second timeout is what
            // SendMessageEndpoints reports as TIMEOUT.
            var http = new HttpClient
            {
                BaseAddress = new Uri($"http://127.0.0.1:{port}/"),
                Timeout = TimeSpan.FromSeconds(20),
                DefaultRequestHeaders = { { "Accept", "application/json" } }
            };

            if (!string.IsNullOrWhiteSpace(token))
                http.DefaultRequestHeaders.Add("Authorization", $"Bearer {token}");

            return http;
        }
    }
}
