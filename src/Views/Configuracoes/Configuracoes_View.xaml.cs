/*
 * Code-behind for the AppConfig.json dialog: it builds the XAML and binds the injected view model.
 */
using System.Windows;

namespace TorroRio.Views.Configuracoes;

public partial class Configuracoes_View : Window
{
    public Configuracoes_View(Configuracoes_ViewModel vm)
    {
        InitializeComponent();
        DataContext = vm;
    }
}
