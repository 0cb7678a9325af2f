using System.Windows;

namespace TorroRio;

// Sem StartupUri: Program.Main cria o host e mostra a janela principal.
public partial class App : Application
{
}
