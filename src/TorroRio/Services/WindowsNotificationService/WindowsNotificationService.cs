using System.Windows;
using Microsoft.Windows.AppNotifications;
using Microsoft.Windows.AppNotifications.Builder;

namespace TorroRio.Services.WindowsNotification
{
    // Notificações do Windows (toast). Fora do MSIX elas não são registradas e nada é mostrado.
    public class WindowsNotificationService : IWindowsNotificationService
    {
        public void Info(string title, string message, string launch = null, string dedupKey = null)
        {
            try
            {
                var builder = new AppNotificationBuilder().AddText(title).AddText(message);
                if (launch != null) builder.AddArgument("launch", launch);

                var notificacao = builder.BuildNotification();
                // A mesma chave substitui a notificação anterior.
                if (dedupKey != null) notificacao.Tag = dedupKey;

                AppNotificationManager.Default.Show(notificacao);
            }
            catch (Exception)
            {
                // Notificações não registradas (fora do MSIX).
            }
        }

        public async Task ClearNotifications()
        {
            try
            {
                await AppNotificationManager.Default.RemoveAllAsync();
            }
            catch (Exception)
            {
                // Notificações não registradas (fora do MSIX).
            }
        }

        public void ProcessActivation(AppNotificationActivatedEventArgs e)
        {
            var janela = Application.Current?.MainWindow;
            if (janela == null) return;

            if (janela.WindowState == WindowState.Minimized)
                janela.WindowState = WindowState.Normal;
            janela.Show();
            janela.Activate();
        }
    }
}
