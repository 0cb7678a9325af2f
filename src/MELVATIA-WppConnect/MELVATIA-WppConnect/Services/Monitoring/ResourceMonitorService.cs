/*
 * A hosted background loop that wakes every Interval, reads this process's working set and its CPU
 * share, and logs them. It logs a warning above MaxMemoryMB and a debug line otherwise. Stopping
 * the host cancels the delay, and the loop exits quietly.
 */
using System.Diagnostics;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace TorroRio.Services.Monitoring;

public class ResourceMonitorOptions
{
    public TimeSpan Interval { get; set; } = TimeSpan.FromMinutes(1);
    public long MaxMemoryMB { get; set; } = 1024;
}

// Amostra a memória e a CPU deste processo a cada intervalo e avisa quando a memória passa do teto.
public sealed class ResourceMonitorService : BackgroundService
{
    private readonly ResourceMonitorOptions _options;
    private readonly ILogger<ResourceMonitorService> _logger;

    public ResourceMonitorService(ResourceMonitorOptions options, ILogger<ResourceMonitorService> logger)
    {
        _options = options;
        _logger = logger;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // The process handle lives for the whole loop, so each sample is compared against the
        // previous one.
        using var processo = Process.GetCurrentProcess();
        // Baseline CPU time; without it the first sample would count all CPU used since the
        // process started.
        var cpuAnterior = processo.TotalProcessorTime;
        var relogio = Stopwatch.StartNew();

        try
        {
            while (!stoppingToken.IsCancellationRequested)
            {
                // Cancellation throws here, and the catch below ends the loop.
                await Task.Delay(_options.Interval, stoppingToken);

                // Refresh is needed because Process caches its counters; without it every sample
                // would repeat the first values.
                processo.Refresh();
                // Integer division truncates to whole MB: 1,610,612,736 bytes gives 1536.
                var memoriaMB = processo.WorkingSet64 / (1024 * 1024);
                // CPU time used as a share of all cores over the wall time: 2,000 ms of CPU in
                // 60,000 ms on 4 cores gives 2000 / 240000 × 100 ≈ 0.83%.
                var cpu = (processo.TotalProcessorTime - cpuAnterior).TotalMilliseconds
                          / (relogio.Elapsed.TotalMilliseconds * Environment.ProcessorCount) * 100;
                cpuAnterior = processo.TotalProcessorTime;
                relogio.Restart();

                // The check is strict, so exactly MaxMemoryMB still logs at debug level.
                if (memoriaMB > _options.MaxMemoryMB)
                    _logger.LogWarning("Memória acima do teto: {MemoriaMB} MB (teto {TetoMB} MB), CPU {Cpu:F1}%", memoriaMB, _options.MaxMemoryMB, cpu);
                else
                    _logger.LogDebug("Memória {MemoriaMB} MB, CPU {Cpu:F1}%", memoriaMB, cpu);
            }
        }
        catch (OperationCanceledException)
        {
        }
    }
}
