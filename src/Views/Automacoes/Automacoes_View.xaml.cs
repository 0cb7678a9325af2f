/*
 * Binds the greeting editor to its view model, and loads the saved data once the window has loaded
 * rather than in the constructor.
 */
using System.Windows;

namespace TorroRio.Views.Automacoes;

public partial class Automacoes_View : Window
{
    public Automacoes_View(Automacoes_ViewModel vm)
    {
        InitializeComponent();
        DataContext = vm;
        Loaded += async (_, _) => await vm.CarregarAsync();
    }
}
