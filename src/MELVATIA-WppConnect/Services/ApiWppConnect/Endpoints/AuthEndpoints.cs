/*
 * Session and token calls to the local server's REST routes over the shared HttpClient. Token
 * generation and session start throw HttpRequestException on a non-success reply, while the
 * connection check swallows every failure and answers false.
 */
using TorroRio.Models;
using System.Net.Http.Json;

namespace TorroRio.Services.ApiWppConnect.Endpoints;

public class ErrorDto
{
    public bool response { get; set; }
    public required string message { get; set; }
}

public class CheckConnectionResponseDto
{
    public bool status { get; set; }
    public string? message { get; set; }
}

public class AuthEndpoints
{
    private readonly HttpClient _http;

    public AuthEndpoints(HttpClient http)
    {
        _http = http;
    }

    public async Task<TokenWppServerDto?> GenerateTokenAsync(string secretKey)
    {
        try
        {
            // The key goes into the URL path, and the POST sends no body.
            var response = await _http.PostAsync($"api/mySession/{secretKey}/generate-token", null);

            if (response.IsSuccessStatusCode)
            {
                return await response.Content.ReadFromJsonAsync<TokenWppServerDto?>();
            }
            else
            {
                // Failure bodies are expected in ErrorDto shape; a body that is not JSON makes
                // this read throw instead.
                var error = await response.Content.ReadFromJsonAsync<ErrorDto>();
                throw new HttpRequestException(error!.message);
            }
        }
        catch (Exception)
        {
            throw;
        }
    }

    public async Task StartSessionAsync()
    {
        try
        {
            var response = await _http.PostAsync("api/mySession/start-session", null);

            if (response.IsSuccessStatusCode)
            {
                return;
            }
            else
            {
                throw new HttpRequestException("Erro ao iniciar sessão");
            }
        }
        catch (Exception)
        {
            throw;
        }
    }

    public async Task<bool> CheckConnectionAsync()
    {
        try
        {
            var response = await _http.GetAsync("api/mySession/check-connection-session");

            if (response.IsSuccessStatusCode)
            {
                // A null body makes resp! throw, and the catch below turns that into false, just
                // like a network error.
                var resp = await response.Content.ReadFromJsonAsync<CheckConnectionResponseDto>();
                return resp!.status;
            }

            return false;
        }
        catch (Exception) {
            return false;
        }
    }
}
