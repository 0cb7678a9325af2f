// Stand-in for the maker's (BelriRia's) customer and licence service, which can't be had here.
// It always refuses: no client is found for any code, so Start stops at "Acesso negado".
using System.Threading.Tasks;

namespace TorroRio.Infrastructure;

public class ClienteBelriRia
{
    public bool bloqueado { get; set; }
    public string fantasia { get; set; }
}

public static class BelriRia
{
    public static Task<ClienteBelriRia> VerificaCliente(string codigoCliente)
        => Task.FromResult<ClienteBelriRia>(null);
}
