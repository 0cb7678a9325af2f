/*
 * Sets up a shared log folder, configures error-only JSON file logging, and builds a generic host
 * whose container supplies the services, background workers and WPF windows. Main then runs the
 * WPF application with the main window taken from that container. Order matters: the static logger
 * exists before the host is built so the host can use it, and the host is started before the UI so
 * hosted services are running when the window appears. Shutdown gives child processes a short
 * grace period, global handlers log unhandled exceptions, and the final flush writes out log
 * events still queued.
 */
using System;
using System.IO;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Threading.Tasks;
using TorroRio.Infrastructure;
using TorroRio.Models;
using TorroRio.Services.ApiWppConnect;
using TorroRio.Services.Automacoes;
using TorroRio.Services.MensagensNaoEnviadas;
using TorroRio.Services.Monitoring;
using TorroRio.Services.NodeSidecarConfig;
using TorroRio.Services.Webhook;
using TorroRio.Services.WindowService;
using TorroRio.Services.WindowsNotification;
using TorroRio.Views.Automacoes;
using TorroRio.Views.Configuracoes;
using TorroRio.Views.ConfiguracoesWppConnect;
using TorroRio.Views.MainWindow;
using TorroRio.Views.MensagensNaoEnviadas;
using Serilog;
using Serilog.Events;
using Serilog.Formatting.Compact;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Windows.AppNotifications;
using Serilog.Extensions.Logging;

namespace TorroRio;

public static class Program
{
    [STAThread]
    public static void Main(string[] args)
    {
        // Checked once up front because registering for app notifications later needs package
        // identity, which only packaged runs have.
        bool isMsix = IsRunningAsMsix();

        // region Preparar pastas (fora do Program Files — compartilhadas entre usuários)
        string logsDir = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            "Contoso Software", "MELVATIA-WppConnect", "logs");
        // CreateDirectory does nothing when the folder already exists, so every launch reuses the
        // same shared folder.
        Directory.CreateDirectory(logsDir);

        // Garantir que BuiltinUsers tenha acesso de escrita na pasta de logs.
        try
        {
            var dirInfo = new DirectoryInfo(logsDir);
            var acl = dirInfo.GetAccessControl();
            var buSid = new SecurityIdentifier(WellKnownSidType.BuiltinUsersSid, null);
            // Allow rule for the built-in Users group with Modify and Synchronize, inherited by
            // subfolders and files so log files created later are writable by any local user.
            var rule = new FileSystemAccessRule(
                buSid,
                FileSystemRights.Modify | FileSystemRights.Synchronize,
                InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit,
                PropagationFlags.None,
                AccessControlType.Allow);

            // Explicit and inherited rules are both read, so a grant that comes from a parent
            // folder also counts; a match skips the write, so rules do not pile up across
            // launches.
            bool jaExiste = false;
            foreach (FileSystemAccessRule existing in acl.GetAccessRules(true, true, typeof(SecurityIdentifier)))
            {
                // A rule matches when it is an Allow for the Users SID that carries any of the
                // bits making up Modify.
                if (existing.IdentityReference == buSid &&
                    existing.AccessControlType == AccessControlType.Allow &&
                    (existing.FileSystemRights & FileSystemRights.Modify) != 0)
                {
                    jaExiste = true;
                    break;
                }
            }

            if (!jaExiste)
            {
                // AddAccessRule changes only the in-memory ACL; SetAccessControl writes it back,
                // and needs rights that a normal user may lack, which the catch below absorbs.
                acl.AddAccessRule(rule);
                dirInfo.SetAccessControl(acl);
            }
        }
        catch
        {
            // Melhor esforço — não bloquear a inicialização se a ACL não puder ser aplicada
        }

        // UseSerilog with no arguments picks up this static logger, so it must exist before the
        // host is built. Only Error and above reach the file; Microsoft sources are cut to Warning
        // first.
        Log.Logger = new LoggerConfiguration()
            .MinimumLevel.Information()
            .MinimumLevel.Override("Microsoft", LogEventLevel.Warning)
            .Enrich.FromLogContext()
            .WriteTo.Async(a =>
            {
                // Rolls daily and also at 50 × 1024 × 1024 = 52,428,800 bytes, keeping 30 files;
                // shared lets several processes write the same file, and the async wrapper queues
                // events until CloseAndFlush.
                a.File(
                    formatter: new CompactJsonFormatter(),
                    path: Path.Combine(logsDir, "errors-.json"),
                    restrictedToMinimumLevel: LogEventLevel.Error,
                    retainedFileCountLimit: 30,
                    fileSizeLimitBytes: 50 * 1024 * 1024,
                    rollingInterval: RollingInterval.Day,
                    rollOnFileSizeLimit: true,
                    shared: true,
                    encoding: System.Text.Encoding.UTF8);
            })
            .CreateLogger();

        try
        {
            var builder = Host
                .CreateDefaultBuilder(args)
                .UseSerilog()
                .ConfigureServices((ctx, services) =>
                {
                    // The options are registered as one ready-made instance with default values,
                    // read by the resource monitor hosted service registered next.
                    services.AddSingleton<ResourceMonitorOptions>(
                        new ResourceMonitorOptions()
                    );

                    services.AddHostedService<ResourceMonitorService>();

                    services.AddSingleton<ConfigDto>();
                    services.AddSingleton<NodeSidecarConfigService>();
                    services.AddSingleton<ApiWppConnectService>();
                    services.AddSingleton<WebhookConfigService>();

                    services.AddSingleton<IWebhookSink, WebhookStream>();
                    services.AddSingleton<IWindowService, WindowService>();
                    services.AddSingleton<IMensagensNaoEnviadasStorage, JsonMensagensNaoEnviadasStorage>();
                    services.AddSingleton<IAutomacoesStorage, JsonAutomacoesStorage>();
                    services.AddSingleton<IWindowsNotificationService, WindowsNotificationService>();
                    services.AddSingleton<IEventDispatcher, EventDispatcher>();
                    // One concrete instance is registered, then both the hosted-service and
                    // controller interfaces resolve to it, so the UI controls the same server
                    // object the host starts; AddHostedService would create a second instance.
                    services.AddSingleton<WebhookServerHostedService>();
                    services.AddSingleton<Microsoft.Extensions.Hosting.IHostedService>(
                        sp => sp.GetRequiredService<WebhookServerHostedService>());
                    services.AddSingleton<IWebhookServerController>(
                        sp => sp.GetRequiredService<WebhookServerHostedService>());

                    // The main window and its view model live for the whole run, while the other
                    // windows are transient because a closed WPF window cannot be shown again, so
                    // each opening needs a new one.
                    services.AddSingleton<MainWindow_View>();
                    services.AddSingleton<MainWindow_ViewModel>();

                    services.AddTransient<ConfiguracoesWppConnect_View>();
                    services.AddTransient<ConfiguracoesWppConnect_ViewModel>();
                    services.AddTransient<Configuracoes_View>();
                    services.AddTransient<Configuracoes_ViewModel>();
                    services.AddTransient<MensagensNaoEnviadas_View>();
                    services.AddTransient<MensagensNaoEnviadas_ViewModel>();
                    services.AddTransient<Automacoes_View>();
                    services.AddTransient<Automacoes_ViewModel>();

                    services.AddSingleton<ChildProcessSupervisor>();
                });

            // The host is disposed when Main leaves this block, after the UI loop ends.
            using var host = builder.Build();

            // Synchronous start runs every hosted service's StartAsync before the window is
            // created.
            host.Start();

            if (isMsix)
            {
                try
                {
                    // Activations can arrive off the UI thread, so they are marshalled onto the
                    // WPF dispatcher before the notification service handles them.
                    AppNotificationManager.Default.NotificationInvoked += (s, e) =>
                        System.Windows.Application.Current.Dispatcher.Invoke(() =>
                        {
                            host.Services.GetRequiredService<IWindowsNotificationService>().ProcessActivation(e);
                        });
                    // The handler is attached before Register so no activation is missed;
                    // Unregister runs at process exit.
                    AppNotificationManager.Default.Register();
                    AppDomain.CurrentDomain.ProcessExit += (_, __) => AppNotificationManager.Default.Unregister();
                }
                catch (Exception)
                {
                    // Sem identidade de pacote (ex.: executado fora do MSIX / via "dotnet run").
                }
            }

            var lifetime = host.Services.GetRequiredService<IHostApplicationLifetime>();
            var supervisor = host.Services.GetRequiredService<ChildProcessSupervisor>();
            
            // Gives the child-process supervisor a 2-second timeout when the host begins stopping;
            // failures are logged rather than thrown into the shutdown path.
            lifetime.ApplicationStopping.Register(async () =>
            {
                try
                {
                    Log.Information("Encerrando processos filhos graciosamente...");

                    await supervisor.TryGracefulShutdownAsync(TimeSpan.FromSeconds(2));
                }
                catch (Exception ex)
                {
                    Log.Error(ex, "Erro no shutdown gracioso dos processos filhos.");
                }
            });

            // The App must exist before its instance event DispatcherUnhandledException can be
            // hooked below.
            var app = new App();

            AppDomain.CurrentDomain.UnhandledException += (_, e) =>
            {
                Log.Fatal(e.ExceptionObject as Exception, "Exceção não tratada (AppDomain)");
            };

            TaskScheduler.UnobservedTaskException += (_, e) =>
            {
                Log.Error(e.Exception, "Exceção de tarefa não observada");
                // Marking the exception observed keeps the runtime from escalating it.
                e.SetObserved();
            };

            // Handler para exceções não tratadas na UI thread
            app.DispatcherUnhandledException += (_, e) =>
            {
                Log.Error(e.Exception, "Exceção não tratada (UI thread)");

                System.Windows.MessageBox.Show(
                    "Um erro inesperado ocorreu. Por favor, entre em contato com o suporte para obter os logs de falha e realizar a correção.",
                    "Erro",
                    System.Windows.MessageBoxButton.OK,
                    System.Windows.MessageBoxImage.Error
                );

                // Marking it handled keeps the application running after the user sees the
                // message.
                e.Handled = true;
            };

            // App resources load before the main window is resolved, so the window's own XAML can
            // use them.
            app.InitializeComponent();

            var window = host.Services.GetRequiredService<MainWindow_View>();
            // Blocks until the UI shuts down; then the host is disposed and the finally block
            // runs.
            app.Run(window);
        }
        catch (Exception ex)
        {
            // Covers failures in building, starting or running the host and UI.
            Log.Fatal(ex, "O host foi encerrado inesperadamente");
        }
        finally
        {
            // Drains the async file sink so queued events are written before exit.
            Log.CloseAndFlush();
        }
    }

    /// <summary>
    /// Package.Current throws when the process has no package identity, which is turned into false.
    /// </summary>
    private static bool IsRunningAsMsix()
    {
        try
        {
            _ = Windows.ApplicationModel.Package.Current;
            return true;
        }
        catch
        {
            return false;
        }
    }
}
