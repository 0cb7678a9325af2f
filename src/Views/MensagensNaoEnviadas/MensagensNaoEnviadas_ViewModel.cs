/*
 * Shows today's unsent messages. Loading reads storage, drops duplicate Ids and entries from other
 * days, writes the filtered list back and sets the count text; removal asks for confirmation,
 * saves the shorter list and reloads.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using TorroRio.Infrastructure;
using TorroRio.Models;
using TorroRio.Services.Automacoes;
using TorroRio.Services.MensagensNaoEnviadas;
using TorroRio.Views.MainWindow;

namespace TorroRio.Views.MensagensNaoEnviadas;

public partial class MensagensNaoEnviadas_ViewModel : ObservableObject
{
    public ObservableCollection<MensagemDto> Lista { get; } = new();

    private readonly IMensagensNaoEnviadasStorage _mensagensNaoEnviadasStorage;

    /// <summary>
    /// Shows "-" until the first load sets the real count.
    /// </summary>
    [ObservableProperty] private string qtdMesagens = "-";

    public MensagensNaoEnviadas_ViewModel(IMensagensNaoEnviadasStorage mensagensNaoEnviadasStorage)
    {
        _mensagensNaoEnviadasStorage = mensagensNaoEnviadasStorage;
    }

    /// <summary>
    /// Clears first so a reload does not append. Example: stored A, A with the same Id, and B from
    /// yesterday give a list holding the first A and count "1". With no message left, storage is
    /// not rewritten.
    /// </summary>
    public async Task CarregarMensagensNaoEnviadas()
    {
        Lista.Clear();

        foreach (var msg in await _mensagensNaoEnviadasStorage.LoadAsync())
        {
            if (!Lista.Any(m => m.Id == msg.Id) && msg.DataHora.Date == DateTime.Now.Date)
            {
                Lista.Add(msg);
            }
        }

        if (Lista.Count > 0)
        {
            await _mensagensNaoEnviadasStorage.SaveAsync(Lista.ToList());
        }

        QtdMesagens = Lista.Count.ToString();
    }

    /// <summary>
    /// The toolkit generates RemoveCommand from this method; the bound item arrives as the command
    /// parameter.
    /// </summary>
    [RelayCommand]
    private async Task RemoveAsync(MensagemDto item)
    {
        try
        {
            if (System.Windows.MessageBox.Show("Deseja realmente remover essa mensagem da lista?",
                    "Atenção", System.Windows.MessageBoxButton.YesNo, System.Windows.MessageBoxImage.Question) ==
                System.Windows.MessageBoxResult.Yes)
            {
                Lista.Remove(item);
                await _mensagensNaoEnviadasStorage.SaveAsync(Lista.ToList());
                // The reload re-applies the today and duplicate filters and refreshes the count;
                // any storage error is shown to the user instead of propagating.
                await CarregarMensagensNaoEnviadas();
            }
        }
        catch (Exception)
        {
            System.Windows.MessageBox.Show("Erro ao remover mensagem. Tente novamente mais tarde",
                "Atenção", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
        }
    }
}
