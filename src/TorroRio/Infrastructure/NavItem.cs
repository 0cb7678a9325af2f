using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.Input;

namespace TorroRio.Infrastructure;

// Item da barra lateral: título, ícone, filhos e o comando que executa a ação.
public class NavItem
{
    public string Title { get; }
    public string Icon { get; }
    public ObservableCollection<NavItem> Children { get; } = new();
    public IRelayCommand Command { get; }

    public NavItem(string title, string icon, Action action)
    {
        Title = title;
        Icon = icon;
        Command = new RelayCommand(action);
    }
}
