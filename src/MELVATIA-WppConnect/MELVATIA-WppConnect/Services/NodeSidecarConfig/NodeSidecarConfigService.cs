/*
 * Reads and writes config.json for the Node wpp-server. It sits in the same folder as
 * AppConfig.json. When the file is missing or holds null, Load returns an in-memory default that
 * is not saved.
 */
using Newtonsoft.Json;
using TorroRio.Models;
using TorroRio.Services.Webhook;

namespace TorroRio.Services.NodeSidecarConfig;

// config.json do wpp-server, na mesma pasta que AppConfig.json; lido pelo programa e pelo wpp-server.
public class NodeSidecarConfigService
{
    /// <summary>
    /// Built from WebhookConfigService.AppDataDir, so both config files always share one folder.
    /// </summary>
    public static readonly string FilePath = Path.Combine(WebhookConfigService.AppDataDir, "config.json");

    public ConfigWppConnectDto Load()
    {
        // The default is not written here. It reaches disk only when someone calls Save.
        if (!File.Exists(FilePath))
            return CreateDefault();

        // A file holding null falls back to defaults. Text that isn't valid JSON throws from
        // JsonConvert.
        return JsonConvert.DeserializeObject<ConfigWppConnectDto>(File.ReadAllText(FilePath)) ?? CreateDefault();
    }

    public void Save(ConfigWppConnectDto config)
    {
        // Creates the folder first, so the first save on a new machine does not fail.
        Directory.CreateDirectory(WebhookConfigService.AppDataDir);
        File.WriteAllText(FilePath, JsonConvert.SerializeObject(config, Formatting.Indented));
    }

    /// <summary>
    /// Each call makes a new random 32-hex-digit secretKey. So until Save runs, two Loads give
    /// different keys, and the key used for generate-token must be the one saved.
    /// </summary>
    private static ConfigWppConnectDto CreateDefault() => new()
    {
        secretKey = Guid.NewGuid().ToString("N"),
        host = "http://localhost",
        port = 21465,
        deviceName = "MELVATIA-WppConnect",
        poweredBy = "WPPConnect-Server",
        startAllSession = true,
        tokenStoreType = "file",
        maxListeners = 15,
        customUserDataDir = "./userDataDir/",
        webhook = new(),
        websocket = new(),
        chatwoot = new(),
        archive = new(),
        log = new(),
        createOptions = new(),
        mapper = new(),
        db = new(),
        aws_s3 = new()
    };
}
