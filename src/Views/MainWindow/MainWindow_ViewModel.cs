/*
 * Backs the main window of a desktop tool that bridges a local WhatsApp sidecar and a webhook
 * server. InitializeAsync loads two JSON config files from the common application data folder and
 * only then enables Start. StartAsync checks client access and updates, launches a node
 * bootstrapper child process, enables and restarts the webhook server, and starts health monitors.
 * Webhook events read from the sink are dispatched to ActionsWebhook on the UI thread, which
 * queues outgoing messages, shows QR codes and tracks connection state. A single worker drains an
 * unbounded channel one message per second, moving failures to a persisted "unsent" list that is
 * replayed on reconnect.
 */
using System.Text.Json;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using TorroRio.Helpers;
using TorroRio.Infrastructure;
using TorroRio.Models;
using TorroRio.Services.ApiWppConnect;
using TorroRio.Services.Automacoes;
using TorroRio.Services.MensagensNaoEnviadas;
using TorroRio.Services.Webhook;
using TorroRio.Services.Webhook.Models;
using TorroRio.Services.WindowService;
using TorroRio.Services.WindowsNotification;
using TorroRio.Views.Automacoes;
using TorroRio.Views.Configuracoes;
using TorroRio.Views.ConfiguracoesWppConnect;
using TorroRio.Views.MensagensNaoEnviadas;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Serilog;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Encodings.Web;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Data;
using System.Windows.Threading;

namespace TorroRio.Views.MainWindow
{
    public partial class MainWindow_ViewModel : ObservableObject
    {
        /// <summary>
        /// Cancels the loop that reads webhook events from the sink; created in StartAsync and
        /// cancelled, disposed and cleared in StopAsync.
        /// </summary>
        private CancellationTokenSource _cts;
        /// <summary>
        /// Token source for the node /health polling loop; StartNodeHealthMonitor cancels any
        /// previous one before replacing it.
        /// </summary>
        private CancellationTokenSource _healthCts;
        /// <summary>
        /// Token source for the once-a-minute WhatsApp connection check started by
        /// StartWhatsappHealthMonitor.
        /// </summary>
        private CancellationTokenSource _whatsHealthCts;

        private readonly IMensagensNaoEnviadasStorage _mensagensNaoEnviadasStorage;
        private readonly IAutomacoesStorage _automacoesStorage;
        private readonly WebhookConfigService _cfgSvc;
        private readonly IWebhookServerController _controller;
        private readonly IWebhookSink _sink;
        private readonly ChildProcessSupervisor _procSupervisor;
        private readonly IWindowService _windowService;
        private readonly IWindowsNotificationService _notificationService;

        /// <summary>
        /// Bootstrapper process handed back by the supervisor; its stdout and stderr lines are
        /// forwarded into the log, and the supervisor stops it in StopAsync.
        /// </summary>
        private Process _nodeProc;
        private ApiWppConnectService _apiWppConnect;
        /// <summary>
        /// Token loaded from or generated into token-wppserver.json by CheckExistTokenWppServer;
        /// StartSession passes its token to the API client.
        /// </summary>
        private TokenWppServerDto _tokenWppServer;
        private ConfigWppConnectDto _configWppConnect;
        private ConfigDto _configApp;
        /// <summary>
        /// Set when WhatsAppConnected turns true; incoming messages timestamped before it are not
        /// passed to the greeting responder, and while it is null none are.
        /// </summary>
        private DateTime? _wppConnectedTime;

        /// <summary>
        /// Length of the countdown shown after each QR code; also the default for StartQrCountdown.
        /// </summary>
        private const int QrTimeoutSeconds = 50;
        private DispatcherTimer _qrTimer;

        /// <summary>
        /// Bound log list, capped by AppendLog at a little over 500 entries.
        /// </summary>
        public ObservableCollection<WebhookLogEntry> Logs { get; } = new();
        /// <summary>
        /// Default collection view over Logs, filtered by ApplyFilter and refreshed whenever
        /// FilterText or EventFilter changes.
        /// </summary>
        public ICollectionView LogsView { get; }

        public IAsyncRelayCommand StartCommand { get; }
        public IRelayCommand StopCommand { get; }
        public IRelayCommand ExcluirCacheCommand { get; }
        public IRelayCommand LimparLogsCommand { get; }

        /// <summary>
        /// Today's unsent messages; RegistrarComoNaoEnviada adds to it,
        /// CarregarMensagensNaoEnviadas reloads it, and its count is shown in the sidebar title.
        /// </summary>
        public ObservableCollection<MensagemDto> MensagensNaoEnviadas => _mensagensNaoEnviadas;
        private readonly ObservableCollection<MensagemDto> _mensagensNaoEnviadas = new();
        /// <summary>
        /// The toolkit generates the public properties; IsRunning and ConfigLoaded feed the command
        /// CanExecute lambdas, so the code calls NotifyCanExecuteChanged after changing them.
        /// </summary>
        [ObservableProperty] private bool isRunning;
        [ObservableProperty] private bool autoScroll = true;
        [ObservableProperty] private bool configLoaded;
        [ObservableProperty] private string filterText;
        [ObservableProperty] private string eventFilter;
        [ObservableProperty] private string statusText = "Parado";
        [ObservableProperty] private bool sidecarHealthy;
        [ObservableProperty] private bool whatsAppConnected;
        [ObservableProperty] private int qrSecondsLeft;
        [ObservableProperty] private bool isQrCountdownRunning;
        #region MENSAGENS
        /// <summary>
        /// One reader (the send worker) and several writers (webhook handler, greeting responder,
        /// reconnect replay). Synchronous continuations are off so a writer never runs the worker's
        /// continuation inline on its own thread.
        /// </summary>
        private static Channel<MensagemDto> CreateChannel()
        {
            return Channel.CreateUnbounded<MensagemDto>(new UnboundedChannelOptions
            {
                SingleReader = true,
                SingleWriter = false,
                AllowSynchronousContinuations = false   
            });
        }

        /// <summary>
        /// Can be swapped for a fresh channel by EnsureEnvioInfra, EnfileirarMensagemAsync and
        /// StopEnvioWorkerAsync; those swaps happen under _filaSync.
        /// </summary>
        private Channel<MensagemDto> _filaEnvio = CreateChannel();
        private readonly object _filaSync = new();

        /// <summary>
        /// Incremented after each successful enqueue and decremented when the worker consumes an
        /// item, always through Interlocked because writers and the worker run on different
        /// threads.
        /// </summary>
        private long _pendentes; // contador de itens "na fila"
        private CancellationTokenSource _envioCts;
        private Task _envioTask;
        /// <summary>
        /// UTC ticks of the last item the worker took from the channel, written with
        /// Interlocked.Exchange.
        /// </summary>
        private long _lastDequeueTicks = DateTime.UtcNow.Ticks;

        /// <summary>
        /// Pause after every dequeued message, sent or not, so at most one message per second goes
        /// out.
        /// </summary>
        private readonly TimeSpan _intervaloEntreEnvios = TimeSpan.FromSeconds(1);

        /// <summary>
        /// Created in InitializeAsync with the log callback and an enqueue callback, so its replies
        /// go through the same send queue as webhook messages.
        /// </summary>
        private SaudacaoResponder _saudacaoResponder;
        #endregion
        #region SIDEBAR
        /// <summary>
        /// Points at the sidebar item currently in Menu; UpdateMensagensNaoEnviadasMenuTitle
        /// replaces both the item and this reference.
        /// </summary>
        private NavItem _menuMensagensNaoEnviadas;
        public ObservableCollection<NavItem> Menu { get; } = new();
        #endregion
        #region WebhookReceiver      
        /// <summary>
        /// Stores the injected services, wires the log view filter and commands, builds the
        /// sidebar, and subscribes to the unsent list so its count shows in the menu title. The
        /// handler queues the title update on the dispatcher, so it runs after the change that
        /// raised it rather than inside the collection's notification.
        /// </summary>
        public MainWindow_ViewModel(
            IWindowService windowService,
            WebhookConfigService cfgSvc,
            IWebhookServerController controller,
            IWebhookSink sink,
            ChildProcessSupervisor procSupervisor,
            ApiWppConnectService apiWppConnect,
            IMensagensNaoEnviadasStorage mensagensNaoEnviadasStorage,
            IWindowsNotificationService windowsNotificationService,
            IAutomacoesStorage automacoesStorage
        )
        {
            _cfgSvc = cfgSvc;
            _controller = controller;
            _sink = sink;
            _windowService = windowService;
            _apiWppConnect = apiWppConnect;
            _procSupervisor = procSupervisor;

            _mensagensNaoEnviadasStorage = mensagensNaoEnviadasStorage;

            _automacoesStorage = automacoesStorage;

            _notificationService = windowsNotificationService;

            // GetDefaultView returns the shared view that bound controls use, so the filter set
            // here applies to what the UI shows.
            LogsView = CollectionViewSource.GetDefaultView(Logs);
            LogsView.Filter = o => ApplyFilter(o as WebhookLogEntry);

            // COMANDOS
            StartCommand = new AsyncRelayCommand(StartAsync, () => !IsRunning && ConfigLoaded);
            // Start and Stop are mutually exclusive through IsRunning; ExcluirCache is only
            // allowed while stopped with config loaded.
            StopCommand = new AsyncRelayCommand(StopAsync, () => IsRunning);
            ExcluirCacheCommand = new RelayCommand(ExcluirCache, () => !IsRunning && ConfigLoaded);
            LimparLogsCommand = new RelayCommand(() => Logs.Clear());

            // Must run before the CollectionChanged subscription and the initial title update,
            // which both need _menuMensagensNaoEnviadas to exist.
            BuildMenu();

            // Notificar a sidebar quando lista mudar
            _mensagensNaoEnviadas.CollectionChanged += (_, __) =>
                Application.Current.Dispatcher.InvokeAsync(UpdateMensagensNaoEnviadasMenuTitle);

            // título inicial
            UpdateMensagensNaoEnviadasMenuTitle();

        }
        #endregion
        #region Inicializar ViewModel
        /// <summary>
        /// Reads config.json and then AppConfig.json. When either is missing it opens the matching
        /// settings dialog and returns; that dialog calls InitializeAsync again when it closes with
        /// true, so the sequence repeats until both files exist. ConfigLoaded turns true only after
        /// both load, which is what enables Start and cache clearing.
        /// </summary>
        public async Task InitializeAsync()
        {
            try
            {              

                AppendLog(new WebhookLogEntry("Sistema", "info", "Buscando configurações"));

                string AppDataDir = Path.Combine(
                        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                        "BelriRia Informática", "MELVATIA-WppConnect"
                    );

                string jsonPath = Path.Combine(AppDataDir, "config.json");

                // A missing file is not an error: it leads to the setup dialog instead of the
                // catch block.
                if (!File.Exists(jsonPath))
                {
                    AppendLog(new WebhookLogEntry("Sistema", "info", "Configurações não encontradas!"));
                    AbrirConfigWppConnect();
                    return;
                }

                using (var fs = File.OpenRead(jsonPath))
                using (var sr = new StreamReader(fs, Encoding.UTF8))
                {
                    var json = await sr.ReadToEndAsync();
                    _configWppConnect = JsonConvert.DeserializeObject<ConfigWppConnectDto>(json);
                    AppendLog(new WebhookLogEntry("Sistema", "info", "Configurações wpp-server encontradas"));
                }

                // A file whose JSON is the literal null deserializes to null; throwing here routes
                // that case to the catch, which logs it and leaves ConfigLoaded false.
                if (_configWppConnect == null)
                {
                    throw new FileNotFoundException("Configurações inválidas ou corrompidas!");
                } 

                string jsonPathApp = Path.Combine(AppDataDir, "AppConfig.json");

                if (!File.Exists(jsonPathApp))
                {
                    AppendLog(new WebhookLogEntry("Sistema", "info", "Configurações do software não encontradas!"));
                    AbrirConfiguracoes();
                    return;
                }

                using (var fs = File.OpenRead(jsonPathApp))
                using (var sr = new StreamReader(fs, Encoding.UTF8))
                {
                    var json = await sr.ReadToEndAsync();
                    _configApp = JsonConvert.DeserializeObject<ConfigDto>(json);
                    AppendLog(new WebhookLogEntry("Sistema", "info", "Configurações do software encontradas"));
                }

                if (_configApp == null)
                {
                    throw new FileNotFoundException("Configurações do software inválidas ou corrompidas!");
                }

                // Clears notifications left by an earlier run before new connect or disconnect
                // notices can appear.
                await _notificationService.ClearNotifications();

                _saudacaoResponder = new SaudacaoResponder(_automacoesStorage, AppendLog, async (msg) => {
                    await EnfileirarMensagemAsync(msg);
                });

                // Set only after both configs and the responder exist; the two notifications
                // re-evaluate the commands that depend on it.
                ConfigLoaded = true;
                StartCommand.NotifyCanExecuteChanged();
                ExcluirCacheCommand.NotifyCanExecuteChanged();
            }
            catch (Exception ex)
            {
                AppendLog(new WebhookLogEntry("Sistema", "error", "Erro ao iniciar serviços: " + ex.Message));
                Log.Error(ex, "Erro ao iniciar serviços: {Message}", ex.Message);
            }
        }
        /// <summary>
        /// Rebuilds the unsent list from storage, keeping one entry per Id and only entries whose
        /// DataHora falls on today's local date. When anything remains, the filtered list is
        /// written back, dropping older days from storage. Example: stored Id 1 yesterday, Id 2
        /// today twice gives a list with one Id 2. When nothing remains, nothing is written.
        /// </summary>
        private async Task CarregarMensagensNaoEnviadas()
        {
            _mensagensNaoEnviadas.Clear();

            var salvas = await _mensagensNaoEnviadasStorage.LoadAsync();
            foreach (var msg in salvas)
            {
                if (!_mensagensNaoEnviadas.Any(m => m.Id == msg.Id))
                {
                    var dataRelevante = msg.DataHora.Date;

                    if (dataRelevante == DateTime.Now.Date)
                    {
                        _mensagensNaoEnviadas.Add(msg);
                    }
                }
            }

            if (_mensagensNaoEnviadas.Count > 0)
            {
                await _mensagensNaoEnviadasStorage.SaveAsync(_mensagensNaoEnviadas.ToList());

                AppendLog(new WebhookLogEntry("Sistema", "info", $"Foram carregadas {_mensagensNaoEnviadas.Count} mensagens não enviadas."));
            }
            
        }
        #endregion
        #region Iniciar o monitoramento
        /// <summary>
        /// Both filters must pass. FilterText matches the message, event or level,
        /// case-insensitively; EventFilter matches when the event contains it. Example: FilterText
        /// "erro" and EventFilter "Envio" keep an entry ("Envio", "error", …) because "error"
        /// contains "erro".
        /// </summary>
        private bool ApplyFilter(WebhookLogEntry e)
        {
            if (e == null) return false;

            var innerOk =
                string.IsNullOrWhiteSpace(FilterText) ||
                ((e.Message?.Contains(FilterText, StringComparison.OrdinalIgnoreCase) ?? false) ||
                e.Event.Contains(FilterText, StringComparison.OrdinalIgnoreCase) ||
                e.Level.Contains(FilterText, StringComparison.OrdinalIgnoreCase));

            var evOk = string.IsNullOrWhiteSpace(EventFilter) || e.Event.Equals(EventFilter, StringComparison.OrdinalIgnoreCase) || e.Event.Contains(EventFilter, StringComparison.OrdinalIgnoreCase);

            return innerOk && evOk;
        }
        #endregion
        #region Comandos
        /// <summary>
        /// The attribute generates AbrirConfiguracoesCommand. A dialog result of true re-runs
        /// InitializeAsync without awaiting it, so the new settings reload.
        /// </summary>
        [RelayCommand]
        public void AbrirConfiguracoes()
        {
            if (_windowService.ShowDialog<Configuracoes_View>() == true)
                _ = InitializeAsync();          
        }

        /// <summary>
        /// Same pattern as AbrirConfiguracoes, for the sidecar settings dialog.
        /// </summary>
        [RelayCommand]
        public void AbrirConfigWppConnect()
        {
            if (_windowService.ShowDialog<ConfiguracoesWppConnect_View>() == true)
                _ = InitializeAsync();           
        }

        #endregion
        #region START STOP
        /// <summary>
        /// Order matters: access check, update check, API client reset, bootstrapper launch,
        /// webhook enable and restart, health monitors, event reader loop, unsent list load, send
        /// worker. An access refusal or a pending update returns before any service starts. Any
        /// exception is logged, and IsRunning stays false unless it was already set.
        /// </summary>
        private async Task StartAsync()
        {
            try
            {
                if (_configWppConnect == null)
                {
                    AppendLog(new WebhookLogEntry("Sistema", "error", "Configurações inválidas ou corrompidas!"));
                    return;
                }

                AppendLog(new WebhookLogEntry("Sistema", "info", "Verificando dados do Cliente na BelriRia"));
                // A null result or a blocked client stops start-up here.
                var cliente = await BelriRia.VerificaCliente(_configApp.CodigoCliente);
                if (cliente == null || cliente.bloqueado)
                {
                    AppendLog(new WebhookLogEntry("Sistema", "error", "Acesso negado! Entre em contato com um dos suportes da BelriRia"));
                    return;
                }
                else
                {
                    AppendLog(new WebhookLogEntry("Sistema", "info", cliente.fantasia + "\r\nAcesso liberado!"));
                }

                AppendLog(new WebhookLogEntry("Sistema", "info", "Verificando atualizações do software"));

                // When an update exists, the updater runs and the method returns without starting
                // the sidecar or the webhook.
                bool possuiNovaVersao = await Atualizador.VerificaAtuazacaoAsync();

                if (possuiNovaVersao)
                {
                    AppendLog(new WebhookLogEntry("Sistema", "info", "Nova versão encontrada. Iniciando atualização"));

                    Atualizador.ExecutarAtualizacao();

                    return;
                }
                else
                {
                    AppendLog(new WebhookLogEntry("Sistema", "info", "Versão mais recente instalada"));
                }

                // Points the API client at the configured port with no token; the token is set
                // later by StartSession once the sidecar answers /health.
                _apiWppConnect.Reinitialize(_configWppConnect.port, null);

                string exePath = Path.Combine(AppContext.BaseDirectory, "node-bootstrapper", "node-bootstrapper.exe");

                ProcessStartInfo psi;

                // The bootstrapper is only launched from next to the application binaries; when it
                // is absent the exception below is caught and logged.
                if (File.Exists(exePath))
                {
                    psi = new ProcessStartInfo
                    {
                        FileName = exePath,
                        Arguments = $"--port {_configWppConnect.port}",
                        WorkingDirectory = Path.GetDirectoryName(exePath), // pasta do bootstrapper
                        CreateNoWindow = true,
                        UseShellExecute = false,
                        RedirectStandardOutput = true,
                        RedirectStandardError = true
                    };
                }
                else
                {
                    throw new FileNotFoundException("Bootstrapper não encontrado: " + exePath);
                }              

                // Launching through the supervisor lets StopAsync stop it with StopAllAsync.
                // Output events arrive on thread-pool threads, and AppendLog marshals them to the
                // UI thread.
                _nodeProc = _procSupervisor.StartTracked(psi);

                _nodeProc.OutputDataReceived += (_, e) =>
                {
                    if (string.IsNullOrWhiteSpace(e.Data)) return;

                    AppendLog(new WebhookLogEntry("NodeJS", "info", e.Data));
                };

                _nodeProc.ErrorDataReceived += (_, e) =>
                {
                    if (string.IsNullOrWhiteSpace(e.Data)) return;
                    AppendLog(new WebhookLogEntry("NodeJS", "error", e.Data));
                    Serilog.Log.Error("[NODE] {Line}", e.Data);
                };

                // Asynchronous reads only begin here, after the handlers are attached, and need
                // the redirection set in the start info.
                _nodeProc.BeginOutputReadLine();
                _nodeProc.BeginErrorReadLine();

                AppendLog(new WebhookLogEntry("Sistema", "info", "Ativando Webhook - Kestrel"));

                // The webhook server reads Enabled from the saved config, so it is turned on and
                // saved before the restart picks it up.
                var cfg = _cfgSvc.Get();
                if (!cfg.Enabled)
                {
                    cfg.Enabled = true;
                    _cfgSvc.Save(cfg);
                }
                await _controller.RestartAsync();

                AppendLog(new WebhookLogEntry("Sistema", "info", "Inicio do monitoramento do NodeJS"));
                StartNodeHealthMonitor(_configWppConnect.port);
                StartWhatsappHealthMonitor();

                // Each sink event is passed to ActionsWebhook on the dispatcher. Awaiting
                // InvokeAsync yields the handler's Task without awaiting it, so the loop moves on
                // once the handler reaches its first await. Cancellation via _cts ends the loop,
                // and the empty catch absorbs the resulting exception.
                _cts = new CancellationTokenSource();
                _ = Task.Run(async () =>
                {
                    try
                    {                       

                        await foreach (var e in _sink.Reader.ReadAllAsync(_cts.Token))
                        {                          

                            await Application.Current.Dispatcher.InvokeAsync(() => ActionsWebhook(e));
                        }
                    }
                    catch { /* canceled */ }
                }, _cts.Token);

                // Set before the unsent list loads, so the node monitor's status text and session
                // start can begin while the load runs.
                IsRunning = true;
                StatusText = "Ouvindo webhook…";

                await CarregarMensagensNaoEnviadas();

                StartCommand.NotifyCanExecuteChanged();
                StopCommand.NotifyCanExecuteChanged();
                ExcluirCacheCommand.NotifyCanExecuteChanged();


                // Started last, after the unsent list is loaded; messages queued earlier by
                // EnsureEnvioInfra are already handled by a running worker.
                StartEnvioWorker();
            }
            catch (Exception ex)
            {
                AppendLog(new WebhookLogEntry("Sistema", "error", "Erro ao iniciar serviços: " + ex.Message));
                Log.Error(ex, "Erro ao iniciar serviços: {Message}", ex.Message);
            }
        }

        /// <summary>
        /// Stops the send worker first, keeping queued items for the next start. Then it disables
        /// and restarts the webhook server, cancels the reader and both monitors, stops child
        /// processes with a 2-second grace period, waits another 10 seconds, and resets state and
        /// commands. Setting WhatsAppConnected to false raises the disconnect notification when it
        /// was true.
        /// </summary>
        private async Task StopAsync()
        {
            AppendLog(new WebhookLogEntry("Sistema", "info", "Parando serviços"));

            await StopEnvioWorkerAsync();

            var cfg = _cfgSvc.Get();
            if (cfg.Enabled) { cfg.Enabled = false; _cfgSvc.Save(cfg); }
            await _controller.RestartAsync();

            _cts?.Cancel();
            _cts?.Dispose();
            _cts = null;

            _healthCts?.Cancel();
            _healthCts?.Dispose();
            _healthCts = null;

            _whatsHealthCts?.Cancel();
            _whatsHealthCts?.Dispose();
            _whatsHealthCts = null;

            await _procSupervisor.StopAllAsync(TimeSpan.FromSeconds(2));
            await Task.Delay(TimeSpan.FromSeconds(10));

            IsRunning = false;
            SidecarHealthy = false;
            StatusText = "Parado";
            _apiWppConnect.Reset();

            AppendLog(new WebhookLogEntry("Sistema", "info", "Todos os serviços foram parados"));
           
            WhatsAppConnected = false;
            StartCommand.NotifyCanExecuteChanged();
            StopCommand.NotifyCanExecuteChanged();
            ExcluirCacheCommand.NotifyCanExecuteChanged();
        }

        /// <summary>
        /// Polls once a minute. While the node sidecar is unhealthy it marks WhatsApp disconnected
        /// without calling the API; otherwise it asks the API and publishes the result on the
        /// dispatcher. Cancellation ends the loop through Task.Delay throwing.
        /// </summary>
        private void StartWhatsappHealthMonitor()
        {
            _whatsHealthCts?.Cancel();
            _whatsHealthCts = new CancellationTokenSource();
            var ct = _whatsHealthCts.Token;

            _ = Task.Run(async () =>
            {
                while(!ct.IsCancellationRequested)
                {
                    if (!SidecarHealthy)
                    {                     
                        await Application.Current.Dispatcher.InvokeAsync(() =>
                            WhatsAppConnected = false
                        );

                        await Task.Delay(TimeSpan.FromMinutes(1), ct);
                        continue;
                    }
                    else
                    {
                        bool ok = await _apiWppConnect.Auth.CheckConnectionAsync();
                        await Application.Current.Dispatcher.InvokeAsync(() =>
                            WhatsAppConnected = ok
                        );

                        await Task.Delay(TimeSpan.FromMinutes(1), ct);
                        continue;
                    }   

                   
                }
            }, ct);
        }

        private void StartNodeHealthMonitor(int nodePort)
        {
            _healthCts?.Cancel();
            _healthCts = new CancellationTokenSource();
            var ct = _healthCts.Token;
            bool firstOk = true;
            _ = Task.Run(async () =>
            {
                while (!ct.IsCancellationRequested)
                {
                    bool ok = await NodeSidecar.HealthAsync("127.0.0.1", nodePort, "/health");
                   
                    await Application.Current.Dispatcher.InvokeAsync(() =>
                    {
                        SidecarHealthy = ok;
                        if (IsRunning)
                        {
                            StatusText = ok ? $"Ouvindo webhook… NodeJs OK ({nodePort})": $"Ouvindo webhook… NodeJs OFF ({nodePort})";

                            if (ok && firstOk)
                            {
                                firstOk = false;
                                CheckExistTokenWppServer();
                            }
                        }
                    });

                    await Task.Delay(1500, ct);
                }
            }, ct);
        }
        #endregion

        /// <summary>
        /// Clears session data so the next start begins from scratch. It deletes the configured
        /// user data folder, the saved token file (a new token is generated on next start), and the
        /// log, tokens and userDataDir folders under node-sidecar. Each deletion stands alone: an
        /// exception skips only that entry's log line, and the final success message is logged in
        /// every case.
        /// </summary>
        private void ExcluirCache()
        {
            if (_configWppConnect == null) return;
            // ===== sua pasta original (customUserDataDir no projeto C#) =====
            var cacheOriginalPath = _configWppConnect.customUserDataDir; 

            if (Directory.Exists(cacheOriginalPath))
            {
                try
                {
                    Directory.Delete(cacheOriginalPath, recursive: true);
                    AppendLog(new WebhookLogEntry("cache.clear", "info", "Pasta de cache excluída: " + cacheOriginalPath));
                }
                catch (Exception)
                {
                    
                }
            }

            var tokenPath = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                    "BelriRia Informática", "MELVATIA-WppConnect",
                    "token-wppserver.json"
                );

            if (File.Exists(tokenPath))
            {
                try
                {
                    File.Delete(tokenPath);
                    AppendLog(new WebhookLogEntry("cache.clear", "info", "Arquivo token-wppserver.json excluído: " + tokenPath));
                }
                catch (Exception)
                {
                    
                }
            }

            // ===== pasta do wpp-server =====
            var serverDir = Path.Combine(AppContext.BaseDirectory, "node-sidecar");
            var wpplogPath = Path.Combine(serverDir, "log");
            var wppTokensPath = Path.Combine(serverDir, "tokens");
            var wppUserDataDirPath = Path.Combine(serverDir, "userDataDir");

            if (Directory.Exists(wpplogPath))
            {
                try
                {
                    Directory.Delete(wpplogPath, recursive: true);
                    AppendLog(new WebhookLogEntry("cache.clear", "info", "Pasta de WPP-Log excluída: " + wpplogPath));
                }
                catch (Exception)
                {
                  
                }
            }

            if (Directory.Exists(wppTokensPath))
            {
                try
                {
                    Directory.Delete(wppTokensPath, recursive: true);
                    AppendLog(new WebhookLogEntry("cache.clear", "info", "Pasta de WPP-Tokens excluída: " + wppTokensPath));
                }
                catch (Exception)
                {
                   
                }
            }

            if (Directory.Exists(wppUserDataDirPath))
            {
                try
                {
                    Directory.Delete(wppUserDataDirPath, recursive: true);
                    AppendLog(new WebhookLogEntry("cache.clear", "info", "Pasta de WPP-UserDataDir excluída: " + wppUserDataDirPath));
                }
                catch (Exception)
                {
                   
                }
            }

            AppendLog(new WebhookLogEntry("cache.clear", "info", "Cache excluído com sucesso."));

        }

        #region Atualizar a cada evento de log
        /// <summary>
        /// Safe to call from any thread: off the UI thread it re-enters through a synchronous
        /// Invoke. Above 500 entries it drops the oldest 10%, truncated, before adding. Example:
        /// 501 entries lose 50, leaving 451, then 452 after the add.
        /// </summary>
        public void AppendLog(WebhookLogEntry entry)
        {
            if (!Application.Current.Dispatcher.CheckAccess())
            {
                Application.Current.Dispatcher.Invoke(() => AppendLog(entry));
                return;
            }

            if (Logs.Count > 500)
            {
                int itensParaRemover = (int)(Logs.Count * 0.1);
                for (int i = 0; i < itensParaRemover; i++)
                {
                    Logs.RemoveAt(0);
                }
            }

            Logs.Add(entry);
        }
        #endregion

        #region WebhookReceiver events
        /// <summary>
        /// Runs on the UI thread and routes each webhook event by name. Sidecar events update
        /// connection state or write readable log lines. Send requests are validated and queued.
        /// Listed noise events are dropped, and unknown events are logged as received.
        /// </summary>
        private async Task ActionsWebhook(WebhookLogEntry entry)
        {
            switch (entry.Event)
            {
                // Send request: extract a MensagemDto, trim number and text, and queue it only if
                // the number passes the Brazilian phone check; otherwise log a warning. Exceptions
                // are logged, not rethrown.
                case "enviar-mensagem":
                    try
                    {

                        if (!TryExtractMensagemDto(entry.Message, out var dto) || dto == null)
                        {
                            AppendLog(new WebhookLogEntry("Envio", "warn", "Payload inválido: esperado { event, data: MensagemDto }."));
                            break;
                        }

                        // normalize
                        dto.Numero = dto.Numero?.Trim() ?? string.Empty;
                        dto.Mensagem = dto.Mensagem?.Trim() ?? string.Empty;

                        if (PhoneValidator.IsValidBrazilPhone(dto.Numero, true))
                        {
                            await EnfileirarMensagemAsync(dto);

                            AppendLog(new WebhookLogEntry("Envio", "info", $"Mensagem enfileirada: {dto.Id} para {PhoneFormatHelper.FormatBrazilPhone(dto.Numero)}"));
                        }
                        else
                        {
                            AppendLog(new WebhookLogEntry("Envio", "warn", $"Número de telefone inválido: {dto.Numero}"));
                        }
                        dto = null;
                    }
                    catch (Exception ex)
                    {
                        AppendLog(new WebhookLogEntry("Envio", "error", "Falha ao enfileirar mensagem: " + ex.Message));
                        Log.Error(ex, "Falha ao enfileirar mensagem: {Message}", ex.Message);
                    }
                    break;
                //===========================================================================================
                case "qrcode":
                    if (!string.IsNullOrWhiteSpace(entry.Message))
                    {
                        var json = JObject.Parse(entry.Message);

                        var qrCode = (string)json["qrcode"];

                        if (string.IsNullOrWhiteSpace(qrCode))
                        {
                            AppendLog(new WebhookLogEntry("QrCode", "warn", "Payload de QRCode sem 'qrcode'."));
                            break;
                        }

                        var log = await Task.Run(() => WebhookLogEntry.FromBase64Image(
                            source: "QrCode",
                            eventName: "info",
                            b64OrDataUrl: qrCode,
                            maxWidth: 640));

                        AppendLog(log);

                        StartQrCountdown(QrTimeoutSeconds);
                    }
                    else
                    {
                        AppendLog(entry);
                    }
                    break;
                //===========================================================================================
                case "closesession":
                    if (string.IsNullOrWhiteSpace(entry.Message))
                    {
                        AppendLog(entry);
                        break;
                    }
                    WhatsAppConnected = false;
                    break;
                case "logoutsession":
                    if (string.IsNullOrWhiteSpace(entry.Message))
                    {
                        AppendLog(entry);
                        break;
                    }
                    WhatsAppConnected = false;
                    break;
                // Maps the sidecar's status string to a log line and connection state. A QR read
                // error clears the logs and stops everything; unknown statuses are logged as
                // received.
                case "status-find":
                    //===========================================================================================
                    if (string.IsNullOrWhiteSpace(entry.Message))
                    {
                        AppendLog(entry);
                        break;
                    }
                    var jsonStatus = JObject.Parse(entry.Message);
                    var status = (string)jsonStatus["status"];

                    if (string.Equals(status, "notLogged", StringComparison.OrdinalIgnoreCase))
                    {
                        AppendLog(new WebhookLogEntry("Wpp-Server", "warn", "Não conectado"));
                        WhatsAppConnected = false;
                    }
                    else if (string.Equals(status, "isLogged", StringComparison.OrdinalIgnoreCase))
                    {
                        AppendLog(new WebhookLogEntry("Wpp-Server", "info", "Server logado"));
                        WhatsAppConnected = true;
                    }
                    else if (string.Equals(status, "qrReadError", StringComparison.OrdinalIgnoreCase))
                    {
                        LimparLogsCommand.Execute(null);
                        AppendLog(new WebhookLogEntry("QrCode", "error", "Erro na leitura do QrCode."));

                        await StopAsync();
                    }
                    else if (string.Equals(status, "qrReadSuccess", StringComparison.OrdinalIgnoreCase))
                    {
                        AppendLog(new WebhookLogEntry("Wpp-Server", "info", "Leitura do QrCode realizada com sucesso"));
                    }
                    else if (string.Equals(status, "inChat", StringComparison.OrdinalIgnoreCase))
                    {
                        AppendLog(new WebhookLogEntry("Wpp-Server", "info", "Monitorando conversas."));
                        WhatsAppConnected = true;
                    }
                    else if (string.Equals(status, "autocloseCalled", StringComparison.OrdinalIgnoreCase)
                        || string.Equals(status, "desconnectedMobile", StringComparison.OrdinalIgnoreCase))
                    {
                        WhatsAppConnected = false;
                    }
                    else
                    {
                        AppendLog(entry);
                    }                  
                    break;
                case "onack":
                    //===========================================================================================                    
                    if (string.IsNullOrWhiteSpace(entry.Message))
                    {
                        AppendLog(entry);
                        break;
                    }
                    var ack = JsonConvert.DeserializeObject<OnAckDto>(entry.Message);
                    if (ack == null || ack.ack != 1)
                    {
                        break;
                    }
                    var numero = (ack?.to ?? "-@-").Split('@');
                    if (ack.type == "image")
                    {
                        AppendLog(new WebhookLogEntry("Wpp-Serve", "info", "Imagem enviada para "+ $"{PhoneFormatHelper.FormatBrazilPhone(numero[0])}\r\nMensagem: "+ ack.caption));
                    }
                    else if (ack.type == "document")
                    {
                        AppendLog(new WebhookLogEntry("Wpp-Serve", "info", "Arquivo enviado para " + $"{PhoneFormatHelper.FormatBrazilPhone(numero[0])}\r\nMensagem: " + ack.caption));
                    }
                    else
                    {
                        AppendLog(new WebhookLogEntry("Wpp-Serve", "info", $"Mensagem enviada para {PhoneFormatHelper.FormatBrazilPhone(numero[0])}\r\n{ack.body}"));
                    }
                    break;
                // Text and voice messages are logged. Then, only for messages whose Unix-seconds
                // timestamp converted to local time is later than the connection time, the
                // greeting responder decides whether to reply. With no connection time recorded,
                // the lifted comparison is false and no reply is tried.
                case "onmessage":
                    //===========================================================================================
                    if (string.IsNullOrWhiteSpace(entry.Message))
                    {
                        AppendLog(entry);
                        break;
                    }
                    var msg = JsonConvert.DeserializeObject<OnMessageDto>(entry.Message);

                    if (msg?.type == "chat")
                    {
                        AppendLog(new WebhookLogEntry("Wpp-Serve", "info", $"Mensagem recebida de {msg?.notifyName}\r\n{msg?.body}"));
                    }
                    else if (msg?.type == "ptt")
                    {
                        AppendLog(new WebhookLogEntry("Wpp-Serve", "info", $"Mensagem de audio recebida de {msg?.notifyName}"));
                    }

                    if (msg == null)
                    {
                        break;
                    }

                    var dateTime = DateTimeOffset.FromUnixTimeSeconds(msg.timestamp);
                    var dt = dateTime.LocalDateTime;

                    if (_saudacaoResponder != null && msg != null && _wppConnectedTime < dt)
                    {
                        await _saudacaoResponder.TryHandleIncomingAsync(msg);
                    }
                   
                    break;
                // These events are ignored, neither logged nor acted on.
                case "incomingcall":
                case "onpresencechanged":
                case "onreactionmessage":
                case "onrevokedmessage":
                    break;
                // Events not handled above are shown in the log exactly as received.
                default:
                    AppendLog(entry);
                    break;
            }
        }
        #endregion

        #region Checar autenticidade do token do wpp-server
        /// <summary>
        /// Called from the node monitor's first healthy tick. When token-wppserver.json is missing
        /// it generates a token from the configured secret key and saves it as indented JSON;
        /// otherwise it loads the saved one. Either way it then starts the session. Errors are
        /// logged, not rethrown.
        /// </summary>
        private async Task CheckExistTokenWppServer()
        {
            try
            {
                if (_configWppConnect == null) return;
                
                AppendLog(new WebhookLogEntry("Wpp-Server", "info", "Iniciando sessão"));
                var AppDataDir = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                    "BelriRia Informática", "MELVATIA-WppConnect"
                    );
                // Creating the folder first lets WriteAllText succeed even after ExcluirCache or
                // on a first run.
                Directory.CreateDirectory(AppDataDir);

                var filePath = Path.Combine(AppDataDir, "token-wppserver.json");

                if (!File.Exists(filePath))
                {
                    AppendLog(new WebhookLogEntry("Sistema", "info", "Gerando tokens de acesso"));
                    var tokenWppServer = await _apiWppConnect.Auth.GenerateTokenAsync(_configWppConnect.secretKey);

                    var json = JsonConvert.SerializeObject(tokenWppServer, Formatting.Indented);

                    File.WriteAllText(filePath, json);

                    _tokenWppServer = tokenWppServer;
                }

                else
                {
                    using (var fs = File.OpenRead(filePath))
                    using (var sr = new StreamReader(fs, Encoding.UTF8))
                    {
                        var json = await sr.ReadToEndAsync();
                        _tokenWppServer = JsonConvert.DeserializeObject<TokenWppServerDto>(json);
                    }

                   
                }

                await StartSession();
            }
            catch (Exception ex)
            {
                AppendLog(new WebhookLogEntry("Sistema", "error", "Erro ao checar token-wppserver: " + ex.Message));
                Log.Error(ex, "Erro ao checar token-wppserver: {Message}", ex.Message);
            }
        }

        #endregion

        #region START-SESSION          
        /// <summary>
        /// Hands the token to the API client before asking the sidecar to start the WhatsApp
        /// session. If the token file deserialized to null, reading its token throws and is logged
        /// here.
        /// </summary>
        private async Task StartSession()
        {
            try
            {               
                _apiWppConnect.SetToken(_tokenWppServer.token);

                await _apiWppConnect.Auth.StartSessionAsync();
            }
            catch (Exception ex)
            {
                AppendLog(new WebhookLogEntry("Sistema", "error", "Erro ao iniciar sessão: " + ex.Message));
                Log.Error(ex, "Erro ao iniciar sessão: {Message}", ex.Message);
            }
        }
        #endregion

        #region MENU
        #region DEFINIÇÃO DO MENU
        /// <summary>
        /// Builds the two sidebar items. The unsent item opens its dialog, then reloads the list
        /// from storage, since the dialog may have changed it, and refreshes the title.
        /// </summary>
        private void BuildMenu()
        {
            Menu.Clear();

            _menuMensagensNaoEnviadas = new NavItem("Mensagens não enviadas", "MessageAlertOutline", async () => {
                _windowService.ShowDialog<MensagensNaoEnviadas_View>();
                await CarregarMensagensNaoEnviadas();
                UpdateMensagensNaoEnviadasMenuTitle();
            });

            var automacoes = new NavItem("Automações", "Robot", () =>
                _windowService.ShowDialog<Automacoes_View>()
            );

            
            Menu.Add(_menuMensagensNaoEnviadas);
            Menu.Add(automacoes);

            UpdateMensagensNaoEnviadasMenuTitle();
        }
        /// <summary>
        /// Puts the current count in the title, e.g. 3 entries give "Mensagens não enviadas (3)",
        /// by replacing the item at the same index with a new NavItem. It copies the children and
        /// updates the field so later calls find the new item. It does nothing when the item is not
        /// in Menu.
        /// </summary>
        private void UpdateMensagensNaoEnviadasMenuTitle()
        {
            if (_menuMensagensNaoEnviadas == null) return;

            var baseTitle = "Mensagens não enviadas";
            var count = _mensagensNaoEnviadas.Count;

            // 👇 título com contador
            var newTitle = count > 0
                ? $"{baseTitle} ({count})"
                : baseTitle;

            var idx = Menu.IndexOf(_menuMensagensNaoEnviadas);
            if (idx < 0) return;

            // Recria o item com o novo título e children originais
            var novo = new NavItem(newTitle, "MessageAlertOutline", async () => {
                _windowService.ShowDialog<MensagensNaoEnviadas_View>();
                await CarregarMensagensNaoEnviadas();
                UpdateMensagensNaoEnviadasMenuTitle();
            });

            foreach (var child in _menuMensagensNaoEnviadas.Children)
                novo.Children.Add(child);

            Menu[idx] = novo;
            _menuMensagensNaoEnviadas = novo;
        }
        #endregion
        #endregion
        #region ENVIAR MENSAGEM
        /// <summary>
        /// Under _filaSync, starts the single consumer unless one is still running. The loop reads
        /// the channel captured at start, so later swaps of _filaEnvio do not affect it. Each
        /// message is sent only while both health flags are true; otherwise, or when sending fails,
        /// it goes to the unsent list. The loop ends by channel completion, cancellation or an
        /// exception, and each exit is logged.
        /// </summary>
        private void StartEnvioWorker()
        {
            lock (_filaSync)
            {
                // já existe worker vivo?
                if (_envioTask is { IsCompleted: false }) return;

                _envioCts?.Cancel();
                _envioCts?.Dispose();
                _envioCts = new CancellationTokenSource();

                var ct = _envioCts.Token;
                var channelLocal = _filaEnvio; // captura da instância atual

                _envioTask = Task.Run(async () =>
                {
                    await Application.Current.Dispatcher.InvokeAsync(() =>
                        AppendLog(new WebhookLogEntry("Envio", "trace", "Worker STARTED")));

                    try
                    {
                        await foreach (var msg in channelLocal.Reader.ReadAllAsync(ct))
                        {                            
                            // Recorded for every item taken, including those moved to the unsent
                            // list.
                            Interlocked.Exchange(ref _lastDequeueTicks, DateTime.UtcNow.Ticks);

                            // Checa estado de serviço/conexão antes de mandar
                            if (!SidecarHealthy || !WhatsAppConnected)
                            {
                                AppendLog(new WebhookLogEntry("Envio", "warn", $"WhatsApp OFF. Movendo '{msg.Id}' para 'não enviadas'."));
                                RegistrarComoNaoEnviada(msg);
                                // reduz contador, pois este item não será "processado" da fila
                                Interlocked.Decrement(ref _pendentes);
                                await Task.Delay(_intervaloEntreEnvios, ct);
                                continue;
                            }

                            var ok = await EnviarMensagemViaApi(msg);
                            if (!ok)
                            {
                                RegistrarComoNaoEnviada(msg);
                            }

                            // ✅ consumiu um item (ok ou fail-> não-enviadas)
                            Interlocked.Decrement(ref _pendentes);

                            await Task.Delay(_intervaloEntreEnvios, ct);
                        }

                        // Saiu porque o channel completou (dispose/close)
                        AppendLog(new WebhookLogEntry("Envio", "trace", "Worker STOPPED (writer completed)."));
                    }
                    catch (OperationCanceledException)
                    {
                        AppendLog(new WebhookLogEntry("Envio", "trace", "Worker CANCELLED."));
                    }
                    catch (Exception ex)
                    {
                        AppendLog(new WebhookLogEntry("Envio", "error", $"Worker crash: {ex.Message}"));
                        Log.Error(ex, "Worker fila de envio: {Message}", ex.Message);
                    }
                }, ct);
            }
        }
        /// <summary>
        /// Queues the work on the dispatcher without waiting. It adds the message unless its Id is
        /// already listed, saves the whole list, and logs. The add also refreshes the sidebar count
        /// through the CollectionChanged handler.
        /// </summary>
        private void RegistrarComoNaoEnviada(MensagemDto msg)
        {
           
            Application.Current.Dispatcher.InvokeAsync(async () =>
            {
               
                if (!_mensagensNaoEnviadas.Any(m => m.Id == msg.Id))
                    _mensagensNaoEnviadas.Add(msg);

                await _mensagensNaoEnviadasStorage.SaveAsync(_mensagensNaoEnviadas.ToList());

                AppendLog(new WebhookLogEntry("Envio", "warn", $"Registrada como NÃO enviada: {msg.Id} ({msg.Numero})"));

            });
        }

        /// <summary>
        /// Accepts a MensagemDto, a JSON string, a JToken or any other object (through
        /// JToken.FromObject). In each case it uses the "data" property when present and the whole
        /// token otherwise. Example: {"event":"enviar-mensagem","data":{…}} maps the inner object.
        /// Parse or conversion errors are logged and return false.
        /// </summary>
        private static bool TryExtractMensagemDto(object message, out MensagemDto dto)
        {
            dto = null;

            try
            {
                if (message == null) return false;

                if (message is MensagemDto typed)
                {
                    dto = typed;
                    return true;
                }

                if (message is string s && !string.IsNullOrWhiteSpace(s))
                {
                    var jt = JToken.Parse(s);
                    var payload = jt["data"] ?? jt.SelectToken("$.data");
                    dto = (payload ?? jt).ToObject<MensagemDto>();
                    return dto != null;
                }

                if (message is JToken jtoken)
                {
                    var payload = jtoken["data"] ?? jtoken.SelectToken("$.data");
                    dto = (payload ?? jtoken).ToObject<MensagemDto>();
                    return dto != null;
                }

                var converted = JToken.FromObject(message);
                var payloadConv = converted["data"] ?? converted.SelectToken("$.data");
                dto = (payloadConv ?? converted).ToObject<MensagemDto>();
                return dto != null;
            }
            catch (Exception ex)
            {
                Log.Error(ex, "TryExtractMensagemDto falhou: {Message}", ex.Message);
                return false;
            }
        }
        /// <summary>
        /// Called before every enqueue. It replaces a completed channel with a new one and starts a
        /// worker when none is running, all under _filaSync so a swap and a worker start cannot
        /// interleave with StopEnvioWorkerAsync.
        /// </summary>
        private void EnsureEnvioInfra()
        {
            lock (_filaSync)
            {
                // Se o channel antigo já foi concluído, cria um novo
                if (_filaEnvio.Reader.Completion.IsCompleted)
                {
                    _filaEnvio = CreateChannel();
                }

                // Garante que o worker esteja rodando (ele já abre/fecha internamente o sync)
                if (_envioTask is null || _envioTask.IsCompleted)
                {
                    StartEnvioWorker(); // AQUI pode chamar fora do lock também, mas como já estamos dentro,
                                        // o StartEnvioWorker recebe o lock (reentrância é permitida por 'lock' simples, mesmo thread).
                }
            }
        }
        /// <summary>
        /// On an unbounded channel TryWrite fails only when the writer is completed, so the
        /// fallback WriteAsync then throws ChannelClosedException. The catch recreates the channel
        /// and worker under the lock and writes again. The pending counter rises only after a write
        /// succeeds.
        /// </summary>
        private async Task EnfileirarMensagemAsync(MensagemDto dto)
        {
            EnsureEnvioInfra();

            // Tenta escrever sem bloquear a UI/threads de entrada
            if (!_filaEnvio.Writer.TryWrite(dto))
            {
                // Se por algum motivo estiver com problemas, use async e recrie o worker se necessário:
                try
                {
                    await _filaEnvio.Writer.WriteAsync(dto);
                }
                catch (ChannelClosedException)
                {
                    // o channel foi fechado entre EnsureEnvioInfra e aqui (race condition rara)
                    // Recria e religa o worker e tenta de novo:
                    lock (_filaSync)
                    {
                        if (_filaEnvio.Reader.Completion.IsCompleted)
                            _filaEnvio = CreateChannel();

                        if (_envioTask is null || _envioTask.IsCompleted)
                            StartEnvioWorker();
                    }

                    await _filaEnvio.Writer.WriteAsync(dto);
                }
            }
            // marca que têm um item na fila
            Interlocked.Increment(ref _pendentes);
        }
        /// <summary>
        /// Completes the writer and cancels the worker, waits for the worker, then disposes the
        /// token source and clears the task.
        /// </summary>
        private async Task StopEnvioWorkerAsync()
        {
            // 1) Fecha o canal (sem lançar se já estiver fechado)
            lock (_filaSync)
            {
                _filaEnvio.Writer.TryComplete();
                _envioCts?.Cancel(); // cancela o foreach caso esteja aguardando
            }

            // 2) Aguarda o Task, se existir
            try
            {
                if (_envioTask != null)
                    await _envioTask;
            }
            catch { /* ignora em qualquer parada */ }

            // 3) Descarta recursos
            lock (_filaSync)
            {
                _envioCts?.Dispose();
                _envioCts = null;
                _envioTask = null;

                // O canal fechado não é reutilizado: o que ficou na fila passa para um novo, enviado no próximo Start
                var novoCanal = CreateChannel();
                while (_filaEnvio.Reader.TryRead(out var pendente)) novoCanal.Writer.TryWrite(pendente);
                _filaEnvio = novoCanal;
            }
        }
        /// <summary>
        /// A non-OK status is turned into an exception so both failure kinds share one path: the
        /// error is logged on the UI thread and Serilog, and false tells the worker to register the
        /// message as unsent.
        /// </summary>
        private async Task<bool> EnviarMensagemViaApi(MensagemDto msg)
        {
            try
            {               
                var result = await _apiWppConnect.Messages.SendMessageAsync(msg);

                if(result.status != SendMessageStatus.OK)
                {
                    throw new Exception(result.error);
                }
                return true;
            }
            catch (Exception ex)
            {
                await Application.Current.Dispatcher.InvokeAsync(() =>
                    AppendLog(new WebhookLogEntry("Envio", "error", $"Falha ao enviar mensagem: \r\nId: {msg.Id} \r\nPara: {PhoneFormatHelper.FormatBrazilPhone(msg.Numero)} \r\nErro:{ex.Message}")));

                Log.Error(ex, "Falha ao enviar mensagem: {Message}", ex.Message);

                return false;
            }
        }
        #endregion
        #region QR CODE COUNTDOWN 
        /// <summary>
        /// Restarts the countdown shown next to a new QR code. The DispatcherTimer ticks on the UI
        /// thread, so the properties can be set directly. From 50 it reaches 0 on the 50th tick and
        /// stops on the 51st.
        /// </summary>
        private void StartQrCountdown(int seconds = QrTimeoutSeconds)
        {
            // Zera o anterior se já estiver rodando
            StopQrCountdown();

            QrSecondsLeft = seconds;
            IsQrCountdownRunning = true;

            _qrTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
            _qrTimer.Tick += OnQrTimerTick;
            _qrTimer.Start();
        }

        private void OnQrTimerTick(object? sender, EventArgs e)
        {
            if (QrSecondsLeft > 0)
            {
                QrSecondsLeft--;             
                return;
            }

            // Chegou em 0 → para o timer
            StopQrCountdown();
        }

        /// <summary>
        /// Unhooks the handler before dropping the timer so a stopped timer cannot tick again; a
        /// call with no timer does nothing.
        /// </summary>
        private void StopQrCountdown()
        {
            if (_qrTimer is null) return;
            _qrTimer.Stop();
            _qrTimer.Tick -= OnQrTimerTick;
            _qrTimer = null;
            IsQrCountdownRunning = false;
        }
        #endregion

        #region Ações da aplicação

        /// <summary>
        /// The view does not re-filter by itself when the filter text changes.
        /// </summary>
        partial void OnFilterTextChanged(string value)
        {  
            LogsView.Refresh();
        }

        partial void OnEventFilterChanged(string value) 
        {
            LogsView.Refresh();
        }

        /// <summary>
        /// Toolkit hook called with old and new values, and only on real changes. On connect it
        /// notifies, records the connection time, and after 10 seconds queues every unsent message,
        /// then clears the list and its storage. On disconnect it notifies and starts StopAsync.
        /// </summary>
        partial void OnWhatsAppConnectedChanged(bool oldValue, bool newValue)
        {
            if(newValue && !oldValue)
            { 
                _notificationService.Info(
                    title: "WhatsApp conectado",
                    message: "A conexão com o WhatsApp foi estabelecida com sucesso.",
                    launch: "wppconnect",
                    dedupKey: "status");
                AppendLog(new WebhookLogEntry("Sistema", "info", "WhatsApp conectado"));
                // Greeting replies are limited to messages newer than this moment.
                _wppConnectedTime = DateTime.Now;
                Application.Current.Dispatcher.InvokeAsync(async () =>
                {
                    await Task.Delay(TimeSpan.FromSeconds(10));
                    foreach (var msg in _mensagensNaoEnviadas)
                        await EnfileirarMensagemAsync(msg);

                    _mensagensNaoEnviadas.Clear();
                    await _mensagensNaoEnviadasStorage.SaveAsync(new List<MensagemDto>());
                    UpdateMensagensNaoEnviadasMenuTitle();
                });
            }
            else if(!newValue && oldValue)
            {
                _notificationService.Info(
                  title: "WhatsApp desconectado",
                  message: "A conexão com o WhatsApp foi perdida.",
                  launch: "wppconnect",
                  dedupKey: "status");
                AppendLog(new WebhookLogEntry("Sistema", "warn", "WhatsApp desconectado"));
                // Stopping here also clears IsRunning, so Start must be used again after a
                // disconnect.
                StopAsync();               
            }
        }
        #endregion
    }
}
