/*
 * Mirrors the external server's settings as a typed object tree. The root marks every section as
 * required, so object initializers must supply each one, while the nested classes carry defaults
 * for their own fields.
 */
namespace TorroRio.Models;

public class ConfigWppConnectDto
{
    public required string secretKey { get; set; } 
    public required string host { get; set; } 
    public required int port { get; set; } 
    public required string deviceName { get; set; } 
    public required string poweredBy { get; set; } 
    public required bool startAllSession { get; set; } 
    public required string tokenStoreType { get; set; } 
    public required int maxListeners { get; set; } 
    public required string customUserDataDir { get; set; } 
    public required WebhookDto webhook { get; set; } 
    public required WebsocketDto websocket { get; set; } 
    public required ChatwootDto chatwoot { get; set; } 
    public required ArchiveDto archive { get; set; } 
    public required LogDto log { get; set; } 
    public required CreateoptionsDto createOptions { get; set; } 
    public required MapperDto mapper { get; set; } 
    public required DbDto db { get; set; } 
    public required Aws_S3Dto aws_s3 { get; set; } 
}

/// <summary>
/// Webhook options. Most switches default to true; uploadS3, allUnreadOnStart and onSelfMessage
/// stay false.
/// </summary>
public class WebhookDto
{
    /// <summary>
    /// The default uses the same port and base path as ConfigDto's listener defaults, so the two
    /// line up.
    /// </summary>
    public string url { get; set; } = "http://127.0.0.1:31001/webhook";
    public bool autoDownload { get; set; } = true;
    public bool uploadS3 { get; set; }
    public bool readMessage { get; set; } = true;
    public bool allUnreadOnStart { get; set; }
    public bool listenAcks { get; set; } = true;
    public bool onPresenceChanged { get; set; } = true;
    public bool onParticipantsChanged { get; set; } = true;
    public bool onReactionMessage { get; set; } = true;
    public bool onPollResponse { get; set; } = true;
    public bool onRevokedMessage { get; set; } = true;
    public bool onLabelUpdated { get; set; } = true;
    public bool onSelfMessage { get; set; }
    public List<string> ignore { get; set; } = ["status@broadcast"];
}

/// <summary>
/// Both websocket flags default to false, unlike the webhook's autoDownload.
/// </summary>
public class WebsocketDto
{
    public bool autoDownload { get; set; }
    public bool uploadS3 { get; set; }
}

public class ChatwootDto
{
    public bool sendQrCode { get; set; } = true;
    public bool sendStatus { get; set; } = true;
}

public class ArchiveDto
{
    public bool enable { get; set; }
    public int waitTime { get; set; } = 10;
    public int daysToArchive { get; set; } = 45;
}

/// <summary>
/// Log level plus a list of log outputs, which defaults to two entries.
/// </summary>
public class LogDto
{
    public string level { get; set; } = "silly";
    public List<string> logger { get; set; } = ["console", "file"];
}

/// <summary>
/// Extra browser arguments, empty by default.
/// </summary>
public class CreateoptionsDto
{
    public List<string> browserArgs { get; set; } = [];
}

public class MapperDto
{
    public bool enable { get; set; }
    public string prefix { get; set; } = "tagone-";
}

/// <summary>
/// Database connection settings. The port defaults are the standard MongoDB and Redis ports, and
/// the empty strings leave the other connection fields blank.
/// </summary>
public class DbDto
{
    public string mongodbDatabase { get; set; } = "tokens";
    public string mongodbCollection { get; set; } = "";
    public string mongodbUser { get; set; } = "";
    public string mongodbPassword { get; set; } = "";
    public string mongodbHost { get; set; } = "";
    public bool mongoIsRemote { get; set; } = true;
    public string mongoURLRemote { get; set; } = "";
    public int mongodbPort { get; set; } = 27017;
    public string redisHost { get; set; } = "localhost";
    public int redisPort { get; set; } = 6379;
    public string redisPassword { get; set; } = "";
    public int redisDb { get; set; }
    public string redisPrefix { get; set; } = "docker";
}

/// <summary>
/// Object storage settings. Only region has a default; the nullable fields stay null unless they
/// are set.
/// </summary>
public class Aws_S3Dto
{
    public string region { get; set; } = "sa-east-1";
    public string? access_key_id { get; set; }
    public string? secret_key { get; set; }
    public string? defaultBucketName { get; set; }
    public string? endpoint { get; set; }
    public bool? forcePathStyle { get; set; }
}
