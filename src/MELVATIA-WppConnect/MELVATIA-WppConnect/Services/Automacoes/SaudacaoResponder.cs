/*
 * Sends an automatic greeting to people who write in private chats, at most once per configured
 * interval per number and only inside the hour windows set for each weekday.
 * TryHandleIncomingAsync filters the incoming webhook message and reads settings through a
 * five-second cache over IAutomacoesStorage. It then checks the window and the throttle and hands
 * a text or image MensagemDto to the injected enqueue delegate. The last greeting time for each
 * number lives in a concurrent map. That map is written to a JSON state file after each greeting
 * and reloaded at construction, minus entries older than 30 days.
 */
using System.Collections.Concurrent;
using TorroRio.Helpers;
using TorroRio.Models;
using TorroRio.Services.Webhook.Models;
using Newtonsoft.Json;

namespace TorroRio.Services.Automacoes;

public sealed class SaudacaoResponder
{
    private readonly IAutomacoesStorage _automacoesStorage;
    private readonly Action<WebhookLogEntry> _log;
    private readonly Func<MensagemDto, Task> _enqueue;

    /// <summary>
    /// Cached settings and their load time; GetCfgAsync reuses them for 5 seconds, so a burst of
    /// messages does not read the file again each time.
    /// </summary>
    private AutomacoesDto? _cacheCfg;
    private DateTime _cacheLoadedAt;
    private readonly TimeSpan _cfgTtl = TimeSpan.FromSeconds(5);

    /// <summary>
    /// Maps a digits-only number to the local time of the last greeting queued for it.
    /// </summary>
    private readonly ConcurrentDictionary<string, DateTime> _lastGreet = new();
    private readonly string _statePath;

    public SaudacaoResponder(
        IAutomacoesStorage automacoesStorage,
        Action<WebhookLogEntry> log,
        Func<MensagemDto, Task> enqueue)
    {
        _automacoesStorage = automacoesStorage;
        _log = log;
        _enqueue = enqueue;

        var folder = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            "Exemplo Sistemas",
            "MELVATIA-WppConnect"
        );
        Directory.CreateDirectory(folder);
        _statePath = Path.Combine(folder, "saudacao-state.json");

        TryLoadState();
    }

    private void TryLoadState()
    {
        try
        {
            if (!File.Exists(_statePath)) return;

            var json = File.ReadAllText(_statePath);
            var map = JsonConvert.DeserializeObject<Dictionary<string, DateTime>>(json);
            if (map is null) return;

            foreach (var kv in map)
                _lastGreet[kv.Key] = kv.Value;

            // Entries older than 30 days, by local time, are dropped; ConcurrentDictionary allows
            // removal while it is being enumerated.
            var limite = DateTime.Now.AddDays(-30);
            foreach (var kv in _lastGreet)
                if (kv.Value < limite) _lastGreet.TryRemove(kv.Key, out _);
        }
        catch
        {
        }
    }

    private void TrySaveState()
    {
        try
        {
            var dict = _lastGreet.ToDictionary(kv => kv.Key, kv => kv.Value);
            var json = JsonConvert.SerializeObject(dict, Formatting.Indented);
            // Rewrites the whole map on each greeting. Any failure is swallowed, so a write error
            // does not stop replies.
            File.WriteAllText(_statePath, json);
        }
        catch
        {
        }
    }

    private async Task<AutomacoesDto> GetCfgAsync()
    {
        if (_cacheCfg != null && (DateTime.Now - _cacheLoadedAt) < _cfgTtl)
            return _cacheCfg;

        _cacheCfg = await _automacoesStorage.LoadAsync();
        // A stored file without saudacao gets an inactive placeholder, so later code can read
        // cfg.saudacao without checking for null.
        _cacheCfg.saudacao ??= new SaudacaoDto { ativo = false, mensagem = "" };
        _cacheLoadedAt = DateTime.Now;
        return _cacheCfg;
    }

    public async Task TryHandleIncomingAsync(OnMessageDto msg)
    {
        if (msg.isGroupMsg) return;

        var numero = ExtractNumber(msg.from);
        if (string.IsNullOrWhiteSpace(numero)) return;

        var body = msg.body?.Trim();
        if (string.IsNullOrEmpty(body)) return;

        // Text that starts with a slash is ignored and never greeted.
        if (body.StartsWith("/")) return;

        var cfg = await GetCfgAsync();
        var s = cfg.saudacao;

        if (s.ativo is false)
            return;

        // Local time drives both the weekday window and the throttle.
        var now = DateTime.Now;
        if (!IsWithinWindow(now, s))
        {
            _log(new WebhookLogEntry("Saudação", "debug", $"Fora da janela: {PhoneFormatHelper.FormatBrazilPhone(numero)} ({now:ddd HH\\:mm})"));
            return;
        }

        // Example: with horasEntreMensagem at 8 and a last greeting at 09:00, a message at 16:30
        // is only 7.5 hours later and is throttled; at 17:00 it passes.
        if (!CanGreet(numero, now, s.horasEntreMensagem))
        {
            _log(new WebhookLogEntry("Saudação", "debug", $"Throttle: {PhoneFormatHelper.FormatBrazilPhone(numero)} (aguardando intervalo)"));
            return;
        }

        var textoDisplay = (s.mensagem ?? "").Trim();
        if (string.IsNullOrWhiteSpace(textoDisplay))
        {
            _log(new WebhookLogEntry("Saudação", "warn", $"Config de saudação ativa porém sem mensagem."));
            return;
        }

        MensagemDto envio;
        // imagem holds base64 content. It is passed as Base64 with the greeting text as its
        // caption and goes to the image sender.
        if (!string.IsNullOrWhiteSpace(s.imagem))
        {
            envio = new MensagemDto
            {
                TipoMensagem = TipoMensagemEnum.image,
                Numero = numero,
                Mensagem = textoDisplay,
                Base64 = s.imagem
            };
        }
        else
        {
            envio = new MensagemDto
            {
                TipoMensagem = TipoMensagemEnum.text,
                Numero = numero,
                Mensagem = textoDisplay
            };
        }

        // The timestamp and the state file are updated only after enqueue returns. If the delegate
        // throws, nothing is recorded and the next message tries again.
        await _enqueue(envio);

        _lastGreet[numero] = now;
        TrySaveState();

        _log(new WebhookLogEntry("Saudação", "info", $"Saudação enfileirada para {PhoneFormatHelper.FormatBrazilPhone(numero)}."));
    }

    private static string ExtractNumber(string from)
    {
        if (string.IsNullOrWhiteSpace(from)) return string.Empty;

        var at = from.IndexOf('@');
        // Cuts at the first '@' when it is past index 0, then strips non-digits, so "123-45@x"
        // gives "12345". A leading '@' keeps the whole string.
        var numberPeace = at > 0 ? from[..at] : from;

        return System.Text.RegularExpressions.Regex.Replace(numberPeace, @"\D+", "");
    }

    private static bool IsWithinWindow(DateTime now, SaudacaoDto s)
    {
        // With no day list at all the window is always open; once any day is listed, the days not
        // listed are closed.
        if (s.dias is null || s.dias.Count == 0) return true;

        // DayOfWeek numbers Sunday as 0 through Saturday as 6, matching diaSemana.
        var dow = (int)now.DayOfWeek;

        // Only the first entry for a weekday is used, so any duplicates are ignored.
        var cfgDia = s.dias.FirstOrDefault(d => d.diaSemana == dow);
        if (cfgDia is null || cfgDia.horarios is null || cfgDia.horarios.Count == 0)
            return false;

        var hh = now.Hour;

        foreach (var h in cfgDia.horarios)
        {
            // Example: for 9..13, 12:59 matches and 13:00 does not.
            if (h.hora_inicio <= hh && hh < h.hora_final)
                return true;
        }

        return false;
    }

    private bool CanGreet(string numero, DateTime now, int? horasEntre)
    {
        // Null or negative hours become zero, which lets every message through. A number that has
        // never been greeted is always allowed.
        var janela = TimeSpan.FromHours(Math.Max(0, horasEntre ?? 0));
        if (!_lastGreet.TryGetValue(numero, out var last)) return true;
        return (now - last) >= janela;
    }
}
