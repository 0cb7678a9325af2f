/*
 * Main window that shows its injected view model and starts its async setup once loaded.
 */
using System.Windows;

namespace TorroRio.Views.MainWindow;

public partial class MainWindow_View : Window
{
    public MainWindow_View(MainWindow_ViewModel vm)
    {
        InitializeComponent();
        DataContext = vm;
        Loaded += async (_, _) => await vm.InitializeAsync();
        // Keeps the newest log entry visible when auto-scroll is on.
        vm.Logs.CollectionChanged += (_, _) => { if (vm.AutoScroll && vm.Logs.Count > 0) LogsList.ScrollIntoView(vm.Logs[^1]); };
    }
}
