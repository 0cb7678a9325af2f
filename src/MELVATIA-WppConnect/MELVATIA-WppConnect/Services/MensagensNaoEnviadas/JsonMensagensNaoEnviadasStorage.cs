/*
 * Keeps the list of unsent messages in one indented JSON file under CommonApplicationData, and
 * always reads and replaces the whole list. One static semaphore puts every read and write in the
 * process in a single line.
 */
using Newtonsoft.Json;
using TorroRio.Models;

namespace TorroRio.Services.MensagensNaoEnviadas;

public interface IMensagensNaoEnviadasStorage
{
    Task<List<MensagemDto>> LoadAsync();
    Task SaveAsync(List<MensagemDto> mensagens);
}

// mensagens-nao-enviadas.json, ao lado de automacoes.json, gravado como JsonAutomacoesStorage grava.
public sealed class JsonMensagensNaoEnviadasStorage : IMensagensNaoEnviadasStorage
{
    /// <summary>
    /// Static, so every instance shares the one gate and two saves can't interleave on the same
    /// file.
    /// </summary>
    private static readonly SemaphoreSlim Gate = new(1, 1);

    private readonly string _filePath;

    public JsonMensagensNaoEnviadasStorage()
    {
        var folder = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            "Exemplo Sistemas",
            "MELVATIA-WppConnect"
        );

        _filePath = Path.Combine(folder, "mensagens-nao-enviadas.json");
        Directory.CreateDirectory(folder);
    }

    public async Task<List<MensagemDto>> LoadAsync()
    {
        // A missing file gives an empty list without taking the gate.
        if (!File.Exists(_filePath))
            return [];

        await Gate.WaitAsync();
        try
        {
            var txt = await File.ReadAllTextAsync(_filePath);
            // A file holding the JSON literal null also yields an empty list.
            return JsonConvert.DeserializeObject<List<MensagemDto>>(txt) ?? [];
        }
        finally
        {
            Gate.Release();
        }
    }

    public async Task SaveAsync(List<MensagemDto> mensagens)
    {
        var tmp = _filePath + ".tmp";
        // Serialized before taking the gate, so the lock covers only the disk work.
        var json = JsonConvert.SerializeObject(mensagens, Formatting.Indented);

        await Gate.WaitAsync();
        try
        {
            // Writes to a side file first, without a BOM, so a reader never opens a half-written
            // list.
            await File.WriteAllTextAsync(tmp, json, new System.Text.UTF8Encoding(false));
            // The move replaces any existing file, which completes the swap from the side file.
            File.Move(tmp, _filePath, overwrite: true);
        }
        finally
        {
            Gate.Release();
        }
    }
}
