// Stand-in for the maker's update service, which can't be had here. The newest version and its installer
// come from two settings (environment variables): MELVATIA_ULTIMA_VERSAO and MELVATIA_INSTALADOR.
// No newest version set: no update.
using System;
using System.Diagnostics;
using System.Reflection;
using System.Threading.Tasks;

namespace TorroRio.Infrastructure;

public static class Atualizador
{
    public static Task<bool> VerificaAtuazacaoAsync()
    {
        var atual = Assembly.GetEntryAssembly()?.GetName().Version ?? new Version(0, 0);
        var ultima = Environment.GetEnvironmentVariable("MELVATIA_ULTIMA_VERSAO");

        return Task.FromResult(Version.TryParse(ultima, out var nova) && nova > atual);
    }

    public static void ExecutarAtualizacao()
    {
        var instalador = Environment.GetEnvironmentVariable("MELVATIA_INSTALADOR");
        if (!string.IsNullOrWhiteSpace(instalador))
            Process.Start(new ProcessStartInfo(instalador) { UseShellExecute = true });
    }
}
