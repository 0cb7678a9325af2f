/*
 * Gets a window from the DI container and shows it, modeless or modal. It makes the main window
 * the owner when one exists and is a different window.
 */
using System.Windows;
using Microsoft.Extensions.DependencyInjection;

namespace TorroRio.Services.WindowService
{
    // Resolve a janela no contêiner de DI e a abre sobre a janela principal.
    public class WindowService : IWindowService
    {
        private readonly IServiceProvider _services;

        public WindowService(IServiceProvider services)
        {
            _services = services;
        }

        public void Show<TWindow>() where TWindow : Window => Criar<TWindow>().Show();

        public bool? ShowDialog<TWindow>() where TWindow : Window => Criar<TWindow>().ShowDialog();

        private TWindow Criar<TWindow>() where TWindow : Window
        {
            // Throws if the window type isn't registered. Whether each call gets a new window
            // depends on that registration.
            var janela = _services.GetRequiredService<TWindow>();
            var principal = Application.Current?.MainWindow;
            // WPF rejects a window as its own owner, so the main window resolved here is left
            // without an owner.
            if (principal != null && !ReferenceEquals(principal, janela))
                janela.Owner = principal;
            return janela;
        }
    }
}
