/*
 * Reads and writes AppConfig.json as a ConfigDto. A missing file or null content gives a fresh
 * ConfigDto that is not saved.
 */
using Newtonsoft.Json;
using TorroRio.Models;

namespace TorroRio.Services.Webhook;

// AppConfig.json: a configuração do programa e do webhook, a mesma que InitializeAsync lê.
public class WebhookConfigService
{
    /// <summary>
    /// This folder is shared with config.json through NodeSidecarConfigService.
    /// </summary>
    public static readonly string AppDataDir = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
        "BelriRia Informática", "MELVATIA-WppConnect");

    private static readonly string FilePath = Path.Combine(AppDataDir, "AppConfig.json");

    public ConfigDto Get()
    {
        // Without a file, the ConfigDto defaults are used, and they are written only by Save.
        if (!File.Exists(FilePath))
            return new ConfigDto();

        return JsonConvert.DeserializeObject<ConfigDto>(File.ReadAllText(FilePath)) ?? new ConfigDto();
    }

    public void Save(ConfigDto config)
    {
        Directory.CreateDirectory(AppDataDir);
        // Writes straight over the file, so a failure part-way leaves a partial file.
        File.WriteAllText(FilePath, JsonConvert.SerializeObject(config, Formatting.Indented));
    }
}
