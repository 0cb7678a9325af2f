/*
 * Declares opening a window by its type, either modeless or as a modal dialog.
 */
using System.Windows;

namespace TorroRio.Services.WindowService
{
    public interface IWindowService
    {
        void Show<TWindow>() where TWindow : Window;
        bool? ShowDialog<TWindow>() where TWindow : Window;
    }
}
