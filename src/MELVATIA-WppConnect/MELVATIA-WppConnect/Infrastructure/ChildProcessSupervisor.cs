using System.Diagnostics;

namespace TorroRio.Infrastructure;

// Guarda os processos filhos (o node-bootstrapper) para encerrá-los no Stop e ao fechar o programa.
public sealed class ChildProcessSupervisor
{
    private readonly List<Process> _processos = new();

    // Inicia e acompanha o processo; quem chama começa a ler a saída.
    public Process StartTracked(ProcessStartInfo psi)
    {
        var processo = Process.Start(psi) ?? throw new InvalidOperationException("Processo não iniciado: " + psi.FileName);
        lock (_processos) _processos.Add(processo);
        return processo;
    }

    // Encerra cada processo ainda vivo: espera até o tempo dado e então mata a árvore dele.
    public async Task StopAllAsync(TimeSpan espera)
    {
        Process[] processos;
        lock (_processos)
        {
            processos = _processos.ToArray();
            _processos.Clear();
        }

        foreach (var processo in processos)
        {
            using (processo)
            {
                if (processo.HasExited) continue;

                processo.CloseMainWindow();
                using var cts = new CancellationTokenSource(espera);
                try
                {
                    await processo.WaitForExitAsync(cts.Token);
                }
                catch (OperationCanceledException)
                {
                    processo.Kill(entireProcessTree: true);
                    await processo.WaitForExitAsync();
                }
            }
        }
    }

    public async Task TryGracefulShutdownAsync(TimeSpan espera)
    {
        try
        {
            await StopAllAsync(espera);
        }
        catch (Exception)
        {
            // Melhor esforço ao fechar o programa.
        }
    }
}
