/*
 * Turns off parallel test runs for the whole assembly, because ArquivosReais works on the
 * machine's real files under the common application data folder, and two tests on the same file
 * would see each other's writes. Each instance keeps the original bytes of its paths while the
 * test runs and writes them back on Dispose.
 */
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace TorroRio.Tests;

// Guarda os arquivos reais que o programa usa, apaga-os para o teste e os devolve no fim.
public sealed class ArquivosReais : IDisposable
{
    public static readonly string PastaAutomacoes = Pasta("Exemplo Sistemas");
    public static readonly string PastaConfig = Pasta("BelriRia Informática");

    private readonly Dictionary<string, byte[]?> _originais = new();

    public ArquivosReais(params string[] caminhos)
    {
        foreach (var caminho in caminhos)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(caminho)!);
            // A path that did not exist is stored as null, so Dispose only deletes whatever the
            // test created and writes nothing back.
            _originais[caminho] = File.Exists(caminho) ? File.ReadAllBytes(caminho) : null;
            File.Delete(caminho);
        }
    }

    public void Dispose()
    {
        foreach (var (caminho, conteudo) in _originais)
        {
            File.Delete(caminho);
            if (conteudo != null) File.WriteAllBytes(caminho, conteudo);
        }
    }

    private static string Pasta(string empresa) => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), empresa, "MELVATIA-WppConnect");
}
