/*
 * Window listing unsent messages; its view model reloads them from storage each time it loads.
 */
using System.Windows;
using TorroRio.Views.Configuracoes;

namespace TorroRio.Views.MensagensNaoEnviadas;

public partial class MensagensNaoEnviadas_View : Window
{
    public MensagensNaoEnviadas_View(MensagensNaoEnviadas_ViewModel vm)
    {
        InitializeComponent();
        DataContext = vm;
        Loaded += async (_, _) => await vm.CarregarMensagensNaoEnviadas();
    }
}
