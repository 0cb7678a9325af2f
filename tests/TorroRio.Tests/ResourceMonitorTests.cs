/*
 * Checks that ResourceMonitorService logs a warning when memory use passes MaxMemoryMB. The
 * service runs for about 400 ms with a 50 ms interval and logs into an in-memory logger: once with
 * a ceiling of 0 MB, which any running process passes, and once with a ceiling far above real use.
 */
using Microsoft.Extensions.Logging;
using TorroRio.Services.Monitoring;

namespace TorroRio.Tests;

public class ResourceMonitorTests
{
    private sealed class LoggerDeTeste : ILogger<ResourceMonitorService>
    {
        public readonly List<(LogLevel Nivel, string Texto)> Linhas = new();
        public IDisposable? BeginScope<TState>(TState state) where TState : notnull => null;
        public bool IsEnabled(LogLevel logLevel) => true;
        public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception? exception, Func<TState, Exception?, string> formatter)
        {
            // Lines is locked because the service can log from another thread while the test
            // copies the list.
            lock (Linhas) Linhas.Add((logLevel, formatter(state, exception)));
        }
    }

    private static async Task<List<(LogLevel Nivel, string Texto)>> Monitorar(long tetoMB)
    {
        var logger = new LoggerDeTeste();
        var servico = new ResourceMonitorService(new ResourceMonitorOptions { Interval = TimeSpan.FromMilliseconds(50), MaxMemoryMB = tetoMB }, logger);
        await servico.StartAsync(default);
        await Task.Delay(400);
        await servico.StopAsync(default);
        lock (logger.Linhas) return logger.Linhas.ToList();
    }

    [Fact]
    public async Task AvisaQuandoAMemoriaPassaDoTeto()
    {
        var acima = await Monitorar(tetoMB: 0);
        var abaixo = await Monitorar(tetoMB: 1_000_000);

        Assert.Contains(acima, l => l.Nivel == LogLevel.Warning && l.Texto.Contains("teto 0 MB"));
        // The high ceiling must still produce log lines, so the missing warning cannot just mean
        // that the monitor never ran.
        Assert.NotEmpty(abaixo);
        Assert.DoesNotContain(abaixo, l => l.Nivel == LogLevel.Warning);
    }
}
