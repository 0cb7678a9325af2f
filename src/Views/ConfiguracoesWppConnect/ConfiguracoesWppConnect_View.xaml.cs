/*
 * Code-behind for the config.json dialog: it builds the XAML and binds the injected view model.
 */
using System.Windows;

namespace TorroRio.Views.ConfiguracoesWppConnect;

public partial class ConfiguracoesWppConnect_View : Window
{
    public ConfiguracoesWppConnect_View(ConfiguracoesWppConnect_ViewModel vm)
    {
        InitializeComponent();
        DataContext = vm;
    }
}
