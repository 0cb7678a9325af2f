/*
 * Persists the greeting settings as indented JSON in a folder under the machine-wide application
 * data directory. One static semaphore, shared by every instance, serializes loads and saves. A
 * missing file yields built-in defaults. An unreadable file is copied aside and is also replaced
 * by defaults in memory. Saves write a temp file first and then swap it into place.
 */
using TorroRio.Models;
using Newtonsoft.Json;

namespace TorroRio.Services.Automacoes;

public sealed class JsonAutomacoesStorage : IAutomacoesStorage
{
    /// <summary>
    /// Static, so separate instances in one process still take turns on the same file.
    /// </summary>
    private static readonly SemaphoreSlim Gate = new(1, 1);

    private readonly string _folder;
    private readonly string _filePath;

    private readonly JsonSerializerSettings _json = new()
    {
        NullValueHandling = NullValueHandling.Ignore,
        Formatting = Formatting.Indented
    };

    public JsonAutomacoesStorage()
    {
        _folder = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            "Exemplo Sistemas",
            "MELVATIA-WppConnect"
        );

        _filePath = Path.Combine(_folder, "automacoes.json");
        Directory.CreateDirectory(_folder);
    }

    public async Task<AutomacoesDto> LoadAsync(CancellationToken ct = default)
    {
        // A missing file returns defaults without writing them, and nothing is stored until
        // SaveAsync runs.
        if (!File.Exists(_filePath))
            return CreateDefault();

        // The wait sits outside the try, so a cancelled wait throws without reaching finally and
        // never releases a slot it did not take.
        await Gate.WaitAsync(ct);
        try
        {
            await using var fs = new FileStream(_filePath, FileMode.Open, FileAccess.Read, FileShare.Read);
            using var sr = new StreamReader(fs, System.Text.Encoding.UTF8);
            var txt = await sr.ReadToEndAsync();

            // A file holding the JSON literal null gives an empty AutomacoesDto whose saudacao is
            // null.
            return JsonConvert.DeserializeObject<AutomacoesDto>(txt!) ?? new AutomacoesDto();
        }
        catch
        {
            // Every read or parse failure ends here. The copy is named with a UTC timestamp to the
            // second and uses overwrite false, so a second failure within the same second skips
            // the backup.
            var backup = Path.Combine(_folder, $"automacoes_corrompido_{DateTime.UtcNow:yyyyMMdd_HHmmss}.json");
            try { File.Copy(_filePath, backup, overwrite: false); } catch { }
            return CreateDefault();
        }
        finally
        {
            Gate.Release();
        }
    }

    public async Task SaveAsync(AutomacoesDto automacoes, CancellationToken ct = default)
    {
        var tmp = _filePath + ".tmp";
        // Serialized before the gate is taken, which keeps the locked section short; null fields
        // such as imagem are left out.
        var json = JsonConvert.SerializeObject(automacoes, _json);

        await Gate.WaitAsync(ct);
        try
        {
            // Written as UTF-8 without a byte order mark.
            await File.WriteAllTextAsync(tmp, json, new System.Text.UTF8Encoding(false), ct);

            // File.Replace swaps the temp file over the existing one, and Move is used when there
            // is nothing to replace.
            if (File.Exists(_filePath))
                File.Replace(tmp, _filePath, null);
            else
                File.Move(tmp, _filePath);
        }
        finally
        {
            // Removes a temp file left behind by a failed write or swap; after a successful save
            // it has already been moved away.
            if (File.Exists(tmp))
            {
                try { File.Delete(tmp); } catch { }
            }
            Gate.Release();
        }
    }

    /// <summary>
    /// Greeting off, 8-hour gap, Monday to Friday 8 to 18 and Saturday 9 to 13. Sunday (0) has no
    /// entry, so IsWithinWindow rejects it.
    /// </summary>
    private static AutomacoesDto CreateDefault()
    {
        return new AutomacoesDto
        {
            saudacao = new SaudacaoDto
            {
                ativo = false,
                horasEntreMensagem = 8,
                mensagem = "Olá! Obrigado por entrar em contato. Em instantes retornaremos. 😉",
                imagem = null,
                dias =
                [
                    new() { diaSemana = 1, horarios = [ new() { hora_inicio = 8, hora_final = 18 } ] },
                    new() { diaSemana = 2, horarios = [ new() { hora_inicio = 8, hora_final = 18 } ] },
                    new() { diaSemana = 3, horarios = [ new() { hora_inicio = 8, hora_final = 18 } ] },
                    new() { diaSemana = 4, horarios = [ new() { hora_inicio = 8, hora_final = 18 } ] },
                    new() { diaSemana = 5, horarios = [ new() { hora_inicio = 8, hora_final = 18 } ] },
                    new() { diaSemana = 6, horarios = [ new() { hora_inicio = 9, hora_final = 13 } ] },
                ]
            },
        };
    }
}
