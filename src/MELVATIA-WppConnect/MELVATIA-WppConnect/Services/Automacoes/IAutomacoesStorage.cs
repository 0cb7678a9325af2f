/*
 * Reads and writes the whole AutomacoesDto as one unit, and both calls can be cancelled.
 */
using TorroRio.Models;

namespace TorroRio.Services.Automacoes;

public interface IAutomacoesStorage
{
    Task<AutomacoesDto> LoadAsync(CancellationToken ct = default);
    Task SaveAsync(AutomacoesDto automacoes, CancellationToken ct = default);
}
