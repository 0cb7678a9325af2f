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
