/*
 * Drives the launcher window: it fetches the remote manifest, keeps the game client patched, links
 * a web account, runs pre-launch security checks, and starts and watches game clients, exposing
 * all of it as bindable labels and commands. Long operations (startup, check, repair, play) go
 * through RunMaintenanceAsync, which allows only one at a time and gates the buttons through
 * _maintenanceRunning. The last fetched manifest is cached in _manifest and the account lives in
 * Settings, and most labels are recomputed from these two. Background loops refresh the account
 * and manifest every 30 seconds, and a live monitor watches launched clients, with UI changes
 * marshaled through the WPF dispatcher.
 */
using System.Collections.ObjectModel;
using System.Text;
using System.Diagnostics;
using System.Linq;
using System.IO;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using AssetDescriptors;
using SoldaLio.Launcher;
using SoldaLio.Launcher.Models;
using SoldaLio.Launcher.Services;

namespace SoldaLio.Launcher.ViewModels;

/// <summary>
/// Most members run on the UI thread; the two refresh loops and the live monitor run on the thread
/// pool and go back through Application.Current.Dispatcher before setting bound properties.
/// </summary>
public sealed class MainWindowViewModel : ObservableObject
{
    private readonly ManifestService _manifestService;
    private readonly PatchService _patchService;
    private readonly IntegrityService _integrityService;
    private readonly VersionService _versionService;
    private readonly SettingsService _settingsService;
    private readonly SessionService _sessionService;
    private readonly LauncherAuthService _launcherAuthService;
    private readonly ReportService _reportService;
    private readonly SecurityService _securityService;
    private readonly StatusService _statusService;
    private readonly ProcessScanService _processScanService;
    private readonly DeviceIdService _deviceIdService;
    private readonly SelfUpdateService _selfUpdateService;
    private readonly LaunchService _launchService;
    private readonly LauncherLogger _logger;
    /// <summary>
    /// Last manifest applied by ApplyManifest; it is null until the first fetch succeeds, and its
    /// readers (links, labels, diagnostics) each have a fallback for that case.
    /// </summary>
    private LauncherManifest? _manifest;
    private double _progress;
    private int _selectedTabIndex;
    /// <summary>
    /// Cancels the live process monitor; it is replaced on each StartLiveProcessMonitor and nulled
    /// by StopLiveProcessMonitor.
    /// </summary>
    private CancellationTokenSource? _liveMonitorCts;
    /// <summary>
    /// Cancels the 30-second account refresh loop; StartAccountRefreshLoop sets it, and
    /// CanCloseLauncher cancels, disposes and nulls it.
    /// </summary>
    private CancellationTokenSource? _accountRefreshCts;
    /// <summary>
    /// Cancels the 30-second manifest refresh loop, with the same lifecycle as the account loop
    /// source above.
    /// </summary>
    private CancellationTokenSource? _manifestRefreshCts;
    /// <summary>
    /// Raised while a launch is being prepared or its clients are monitored; PlayAsync raises it
    /// first and lowers it on exit unless the monitor started, after which only the monitor's exit
    /// paths lower it.
    /// </summary>
    private volatile bool _launchCloseGuard;
    /// <summary>
    /// True while RunMaintenanceAsync runs an operation; it feeds the CanExecute of Check, Repair,
    /// Play and Save, lets progress callbacks take effect, and makes the manifest refresh loop skip
    /// its turn.
    /// </summary>
    private bool _maintenanceRunning;
    private bool _isProgressIndeterminate;
    /// <summary>
    /// Guards TryUpdateLauncherAsync against a second concurrent self-update and keeps
    /// RefreshManifestIfIdleAsync from replacing the manifest during one.
    /// </summary>
    private bool _selfUpdateInProgress;
    private string _statusMessage = "Listo para jugar.";
    private string _progressLabel = "Listo";
    private string _logText = "";
    private string _clientUpdateStatusLabel = "Cliente actualizado";
    private string _playButtonLabel = "PLAY";
    private string _localVersionLabel = "Version local: --";
    private string _remoteVersionLabel = "Ultima version: --";
    private string _onlinePlayersLabel = "Jugadores conectados: --";
    private string _accountLabel = "Cuenta: no vinculada";
    private string _clientLimitLabel = "Clientes permitidos: 2";
    private string _loginButtonLabel = "Login web";
    private string _accountStatusLabel = "No vinculada";
    private string _characterNameLabel = "Personaje: --";
    private string _characterLevelLabel = "Nivel: --";
    private string _characterClassLabel = "Clase: --";
    private string _characterGoldLabel = "Oro: --";
    private string _characterCpsLabel = "CPs: --";
    private string _characterPlayTimeLabel = "Horas jugadas: --";
    /// <summary>
    /// Time of the last authorized answer seen by RefreshLinkedAccountAsync; MinValue means none
    /// yet, which makes the presence window in GetDiscordActivity fail.
    /// </summary>
    private DateTimeOffset _presenceAccountConfirmedAt = DateTimeOffset.MinValue;
    /// <summary>
    /// Text shown on the primary button while an operation runs; RunMaintenanceAsync sets it, and
    /// CheckAsync can switch it mid-operation.
    /// </summary>
    private string _maintenanceButtonLabel = "CARGANDO...";

    /// <summary>
    /// Builds the rich presence state. The account counts as confirmed only with a non-expired
    /// token and an authorized refresh less than 75 seconds ago; with the 30-second refresh loop,
    /// one confirmation outlasts roughly two failed refreshes before the presence drops the
    /// account. GetValidAccountAuthToken can also clear an expired account as a side effect of this
    /// call.
    /// </summary>
    public DiscordActivity GetDiscordActivity()
    {
        var accountConfirmed = !string.IsNullOrWhiteSpace(GetValidAccountAuthToken())
            && DateTimeOffset.UtcNow - _presenceAccountConfirmedAt < TimeSpan.FromSeconds(75);
        return DiscordPresenceService.CreateActivity(
            _launchService.CountRunningClients() > 0,
            accountConfirmed,
            Settings.CharacterOnline,
            Settings.CharacterName,
            Settings.CharacterClass,
            Settings.CharacterLevel);
    }

    /// <summary>
    /// ApplyManifest clears and refills this same collection, so bindings keep one instance for the
    /// whole session.
    /// </summary>
    public ObservableCollection<NewsItem> News { get; } = new();

    public MainWindowViewModel(
        ManifestService manifestService,
        PatchService patchService,
        IntegrityService integrityService,
        VersionService versionService,
        SettingsService settingsService,
        SessionService sessionService,
        LauncherAuthService launcherAuthService,
        ReportService reportService,
        SecurityService securityService,
        StatusService statusService,
        ProcessScanService processScanService,
        DeviceIdService deviceIdService,
        SelfUpdateService selfUpdateService,
        LaunchService launchService,
        LauncherLogger logger)
    {
        _manifestService = manifestService;
        // Status shown while the manifest service waits before retrying; the delay is rounded up
        // to whole seconds, so 2.3 seconds reads as 3.
        _manifestService.Waiting = new Progress<TimeSpan>(delay =>
            StatusMessage = $"La web está ocupada. Reintentando el manifest en {Math.Ceiling(delay.TotalSeconds)} segundos...");
        _patchService = patchService;
        _integrityService = integrityService;
        _versionService = versionService;
        _settingsService = settingsService;
        _sessionService = sessionService;
        _launcherAuthService = launcherAuthService;
        _reportService = reportService;
        _securityService = securityService;
        _statusService = statusService;
        _processScanService = processScanService;
        _deviceIdService = deviceIdService;
        _selfUpdateService = selfUpdateService;
        _launchService = launchService;
        _logger = logger;
        // Connects the patch and self-update services to this view model. Progress<T> posts each
        // report to the synchronization context captured when it is created, so these handlers run
        // there and not on the service's thread.
        _patchService.IntegrityIssuesFoundAsync = ReportIntegrityIssuesAsync;
        _patchService.Activity = new Progress<string>(ShowOperationActivity);
        _selfUpdateService.Activity = new Progress<string>(ShowOperationActivity);
        _selfUpdateService.DownloadProgress = new Progress<double>(ShowOperationProgress);

        // Settings is loaded once, and the same instance is edited by bindings and saved later, so
        // its change notifications drive the previews and the resolution list.
        Settings = _settingsService.Load();
        Settings.PropertyChanged += OnSettingsPropertyChanged;
        ResolutionOptions = new ObservableCollection<string>();
        // This must run after Settings is loaded, because the option list and the fallback
        // resolution depend on Settings.Fullscreen.
        RefreshResolutionOptions();
        LanguageOptions = ["es", "en", "pt"];
        CursorStyleOptions = ["Classic", "Raven"];
        ShadowStyleOptions = ["Original", "Raven"];
        // Produces "Original" and then Count-1 to Count-9, ten entries; BuildNumberedPreview later
        // parses the number back out of these names.
        CountEffectOptions = ["Original", .. Enumerable.Range(1, 9).Select(index => $"Count-{index}")];
        CursorChangerOptions = ["Original", .. Enumerable.Range(1, 10).Select(index => $"Cursor-{index}")];
        // Shadow-0 to Shadow-37; Shadow-0 has its own preview image in ShadowPresetPreview.
        ShadowPresetOptions = Enumerable.Range(0, 38).Select(index => $"Shadow-{index}").ToList();
        // The maintenance commands share one CanExecute on _maintenanceRunning, so check, repair,
        // play and initialization exclude each other.
        CheckCommand = new AsyncCommand(() => RunMaintenanceAsync(CheckAsync, "VERIFICANDO..."), () => !_maintenanceRunning);
        RepairCommand = new AsyncCommand(() => RunMaintenanceAsync(RepairAsync, "REPARANDO..."), () => !_maintenanceRunning);
        // The button label is chosen each time the command executes, not when it is built, so it
        // reflects whether an update is pending at that moment.
        PlayCommand = new AsyncCommand(
            () => RunMaintenanceAsync(
                PlayAsync,
                IsClientUpdateAvailable() ? "ACTUALIZANDO..." : "INICIANDO..."),
            () => !_maintenanceRunning);
        // Login and logout are not wrapped in RunMaintenanceAsync and have no CanExecute on the
        // maintenance flag, so they stay available during maintenance.
        LoginWebCommand = new AsyncCommand(LoginWebAsync);
        LogoutWebCommand = new RelayCommand(LogoutWeb);
        SaveSettingsCommand = new RelayCommand(SaveSettings, () => !_maintenanceRunning);
        // Link commands fall back to built-in addresses while no manifest is loaded; website,
        // store and ranking links pass through NormalizePublicUrl, but the Discord and support
        // links do not.
        OpenWebsiteCommand = new RelayCommand(() => OpenUrl(NormalizePublicUrl(_manifest?.Links.Website ?? "https://portal.example")));
        OpenDiscordCommand = new RelayCommand(() => OpenUrl(_manifest?.Links.Discord ?? "https://discord.gg/EXAMPLE"));
        OpenStoreCommand = new RelayCommand(() => OpenUrl(NormalizePublicUrl(_manifest?.Links.Store ?? "https://portal.example/store.php")));
        OpenRankingCommand = new RelayCommand(() => OpenUrl(NormalizePublicUrl(_manifest?.Links.Ranking ?? "https://portal.example/ranking.php")));
        OpenSupportCommand = new RelayCommand(() => OpenUrl(_manifest?.Links.Support ?? "https://discord.gg/EXAMPLE"));
        OpenNewsCommand = new RelayCommand(OpenNews);
        ShowNewsCommand = new RelayCommand(() => SelectedTabIndex = 0);
        ShowSettingsCommand = new RelayCommand(() => SelectedTabIndex = 1);
        ShowLogsCommand = new RelayCommand(() => SelectedTabIndex = 2);
        OpenLogsCommand = new RelayCommand(OpenLogs);
        RefreshLogsCommand = new RelayCommand(RefreshLogs);
        ClearDiagnosticsCommand = new RelayCommand(ClearDiagnostics);
        CopyDiagnosticsCommand = new RelayCommand(CopyDiagnostics);
        ExportDiagnosticsCommand = new RelayCommand(ExportDiagnostics);
        // Shutdown happens only after CanCloseLauncher has stopped the monitor, closed owned
        // clients and cancelled the refresh loops.
        CloseCommand = new RelayCommand(() =>
        {
            if (CanCloseLauncher())
            {
                Application.Current.Shutdown();
            }
        });
        // Dispatcher.Invoke runs the update on the UI thread and blocks the raising thread until
        // it finishes, so the event may be raised from any thread; each change reloads the whole
        // display log.
        _logger.LogChanged += _ => Application.Current.Dispatcher.Invoke(() => LogText = _logger.ReadDisplayLog());

        // Labels are filled from saved settings first, so the window shows the stored account
        // before any network call returns.
        RefreshAccountLabels();
        RefreshLocalVersionLabels();
        // Initialization runs as a maintenance operation, so the buttons stay disabled until it
        // ends; the task is discarded, and InitializeAsync catches its own exceptions.
        _ = RunMaintenanceAsync(InitializeAsync);
    }

    public LauncherSettings Settings { get; }
    public ObservableCollection<string> ResolutionOptions { get; }
    public IReadOnlyList<string> LanguageOptions { get; }
    public IReadOnlyList<string> CursorStyleOptions { get; }
    public IReadOnlyList<string> ShadowStyleOptions { get; }
    public IReadOnlyList<string> CountEffectOptions { get; }
    public IReadOnlyList<string> CursorChangerOptions { get; }
    public IReadOnlyList<string> ShadowPresetOptions { get; }
    /// <summary>
    /// The preview properties are computed, so OnSettingsPropertyChanged raises their notifications
    /// when the underlying setting changes.
    /// </summary>
    public string CountEffectPreview => BuildNumberedPreview(Settings.CountEffectStyle, "Count", "Count");
    public string MainCursorPreview => BuildNumberedPreview(Settings.MainCursorStyle, "Cursor", "MainCursor");
    public string PkCursorPreview => BuildNumberedPreview(Settings.PkCursorStyle, "Cursor", "PKCursor");
    /// <summary>
    /// Shadow-0 maps to a dedicated asset; any other preset uses the numbered Nostalgiae image, so
    /// Shadow-5 becomes Nostalgiae-5.png.
    /// </summary>
    public string ShadowPresetPreview =>
        Settings.ShadowPreset.Equals("Shadow-0", StringComparison.OrdinalIgnoreCase)
            ? BuildPreviewUri("orignalShadow")
            : BuildNumberedPreview(Settings.ShadowPreset, "Shadow", "Nostalgiae");
    public AsyncCommand CheckCommand { get; }
    public AsyncCommand RepairCommand { get; }
    public AsyncCommand PlayCommand { get; }
    public AsyncCommand LoginWebCommand { get; }
    public RelayCommand LogoutWebCommand { get; }
    public RelayCommand SaveSettingsCommand { get; }
    public RelayCommand OpenWebsiteCommand { get; }
    public RelayCommand OpenDiscordCommand { get; }
    public RelayCommand OpenStoreCommand { get; }
    public RelayCommand OpenRankingCommand { get; }
    public RelayCommand OpenSupportCommand { get; }
    public RelayCommand OpenNewsCommand { get; }
    public RelayCommand ShowNewsCommand { get; }
    public RelayCommand ShowSettingsCommand { get; }
    public RelayCommand ShowLogsCommand { get; }
    public RelayCommand OpenLogsCommand { get; }
    public RelayCommand RefreshLogsCommand { get; }
    public RelayCommand ClearDiagnosticsCommand { get; }
    public RelayCommand CopyDiagnosticsCommand { get; }
    public RelayCommand ExportDiagnosticsCommand { get; }
    public RelayCommand CloseCommand { get; }

    public string StatusMessage { get => _statusMessage; set => SetProperty(ref _statusMessage, value); }
    public double Progress { get => _progress; set => SetProperty(ref _progress, value); }
    public bool IsProgressIndeterminate { get => _isProgressIndeterminate; set => SetProperty(ref _isProgressIndeterminate, value); }
    /// <summary>
    /// It has no backing field, so both RefreshMaintenanceCommands and the PlayButtonLabel setter
    /// raise its notification by hand.
    /// </summary>
    public string PrimaryButtonLabel => _maintenanceRunning ? _maintenanceButtonLabel : PlayButtonLabel;
    public string ProgressLabel { get => _progressLabel; set => SetProperty(ref _progressLabel, value); }
    public string LogText { get => _logText; set => SetProperty(ref _logText, value); }
    public string ClientUpdateStatusLabel { get => _clientUpdateStatusLabel; set => SetProperty(ref _clientUpdateStatusLabel, value); }
    public string PlayButtonLabel { get => _playButtonLabel; set { if (SetProperty(ref _playButtonLabel, value)) OnPropertyChanged(nameof(PrimaryButtonLabel)); } }
    public string LocalVersionLabel { get => _localVersionLabel; set => SetProperty(ref _localVersionLabel, value); }
    public string RemoteVersionLabel { get => _remoteVersionLabel; set => SetProperty(ref _remoteVersionLabel, value); }
    public string OnlinePlayersLabel { get => _onlinePlayersLabel; set => SetProperty(ref _onlinePlayersLabel, value); }
    public string AccountLabel { get => _accountLabel; set => SetProperty(ref _accountLabel, value); }
    public string ClientLimitLabel { get => _clientLimitLabel; set => SetProperty(ref _clientLimitLabel, value); }
    public string LoginButtonLabel { get => _loginButtonLabel; set => SetProperty(ref _loginButtonLabel, value); }
    public string AccountStatusLabel { get => _accountStatusLabel; set => SetProperty(ref _accountStatusLabel, value); }
    public string CharacterNameLabel { get => _characterNameLabel; set => SetProperty(ref _characterNameLabel, value); }
    public string CharacterLevelLabel { get => _characterLevelLabel; set => SetProperty(ref _characterLevelLabel, value); }
    public string CharacterClassLabel { get => _characterClassLabel; set => SetProperty(ref _characterClassLabel, value); }
    public string CharacterGoldLabel { get => _characterGoldLabel; set => SetProperty(ref _characterGoldLabel, value); }
    public string CharacterCpsLabel { get => _characterCpsLabel; set => SetProperty(ref _characterCpsLabel, value); }
    public string CharacterPlayTimeLabel { get => _characterPlayTimeLabel; set => SetProperty(ref _characterPlayTimeLabel, value); }
    public int SelectedTabIndex { get => _selectedTabIndex; set => SetProperty(ref _selectedTabIndex, value); }

    /// <summary>
    /// Runs one long operation at a time. A call made while another runs returns at once without
    /// running its action, which matters for the constructor, since it calls this directly rather
    /// than through a command's CanExecute. The finally block re-enables the buttons and clears
    /// indeterminate progress even if the action throws.
    /// </summary>
    private async Task RunMaintenanceAsync(Func<Task> action, string buttonLabel = "CARGANDO...")
    {
        if (_maintenanceRunning)
        {
            return;
        }

        _maintenanceRunning = true;
        _maintenanceButtonLabel = buttonLabel;
        // This comes after the flag and label are set, so the buttons read the new state when they
        // requery.
        RefreshMaintenanceCommands();
        try
        {
            await action();
        }
        finally
        {
            _maintenanceRunning = false;
            IsProgressIndeterminate = false;
            RefreshMaintenanceCommands();
        }
    }

    /// <summary>
    /// Requeries every command whose CanExecute reads _maintenanceRunning and refreshes the primary
    /// button text.
    /// </summary>
    private void RefreshMaintenanceCommands()
    {
        OnPropertyChanged(nameof(PrimaryButtonLabel));
        CheckCommand.RaiseCanExecuteChanged();
        RepairCommand.RaiseCanExecuteChanged();
        PlayCommand.RaiseCanExecuteChanged();
        SaveSettingsCommand.RaiseCanExecuteChanged();
    }

    /// <summary>
    /// Resets the progress bar to an indeterminate 0 at the start of each operation; a later
    /// determinate report from ShowOperationProgress switches it back to a filled bar.
    /// </summary>
    private void BeginOperation(string label, string message)
    {
        Progress = 0;
        ProgressLabel = label;
        StatusMessage = message;
        IsProgressIndeterminate = true;
    }

    /// <summary>
    /// Activity reports that arrive after an operation has ended are dropped, so they cannot
    /// overwrite the idle status.
    /// </summary>
    private void ShowOperationActivity(string message)
    {
        if (!_maintenanceRunning)
        {
            return;
        }

        StatusMessage = message;
        IsProgressIndeterminate = true;
    }

    /// <summary>
    /// Any determinate value ends the indeterminate state; like activity reports, values are
    /// ignored outside maintenance.
    /// </summary>
    private void ShowOperationProgress(double value)
    {
        if (!_maintenanceRunning)
        {
            return;
        }

        IsProgressIndeterminate = false;
        Progress = value;
    }

    /// <summary>
    /// A blocked-maintenance exception is treated as an expected wait rather than an error: it is
    /// logged as info and never reported to the server.
    /// </summary>
    private void ShowMaintenanceBlocked(MaintenanceBlockedException ex)
    {
        StatusMessage = ex.Message;
        ProgressLabel = "En espera";
        _logger.Info(ex.Message);
    }

    /// <summary>
    /// Startup sequence: fetch the manifest, try a launcher self-update, then load server status
    /// and the linked account and start both refresh loops. The refresh loops are started only
    /// here, so if startup throws they stay off for the rest of the session.
    /// </summary>
    private async Task InitializeAsync()
    {
        try
        {
            BeginOperation("Cargando", "Consultando las actualizaciones del launcher...");
            var manifest = await LoadManifestAsync(CancellationToken.None);
            // Runs before anything else uses the manifest; once a self-update starts, the app is
            // shutting down, so the rest is skipped.
            var selfUpdateStarted = await TryUpdateLauncherAsync(manifest);
            if (selfUpdateStarted)
            {
                return;
            }

            await LoadStatusAsync(CancellationToken.None);
            await RefreshLinkedAccountAsync(showStatus: false, CancellationToken.None);
            StartAccountRefreshLoop();
            StartManifestRefreshLoop();
            Progress = 100;
            // Compares the local version with the manifest just fetched; for example, local 41 and
            // latest 42 reads "Actualizacion disponible: 41 -> 42.".
            if (IsClientUpdateAvailable(manifest: manifest))
            {
                ProgressLabel = "Update";
                StatusMessage = $"Actualizacion disponible: {_versionService.GetLocalVersion()} -> {manifest.LatestVersion}.";
            }
            else
            {
                ProgressLabel = "Listo";
                StatusMessage = "Listo para jugar.";
            }
        }
        catch (MaintenanceBlockedException ex)
        {
            ShowMaintenanceBlocked(ex);
        }
        catch (Exception ex)
        {
            // Only HTTP exception messages are shown as they are; anything else gets a generic
            // message, and the detail goes to the log.
            StatusMessage = ex is LauncherHttpException
                ? ex.Message
                : "No se pudo cargar el manifest. Consultá Diagnóstico para ver el detalle.";
            _logger.Error(ex.Message);
        }
    }

    /// <summary>
    /// Returns true when the caller must stop, either because this call started a launcher update
    /// and requested shutdown or because another call is already updating. Returns false when the
    /// service declines to update. Exceptions from the service propagate to the caller's catch.
    /// </summary>
    private async Task<bool> TryUpdateLauncherAsync(LauncherManifest manifest)
    {
        if (_selfUpdateInProgress)
        {
            return true;
        }

        _selfUpdateInProgress = true;

        try
        {
            var updateStarted = await _selfUpdateService.TryStartUpdateAsync(manifest, CancellationToken.None);
            if (!updateStarted)
            {
                return false;
            }

            ProgressLabel = "Actualizando";
            StatusMessage = "Actualizando Play.exe. El launcher se reiniciara automaticamente.";
            // A short pause lets the message render before Shutdown ends the app.
            await Task.Delay(500);
            Application.Current.Shutdown();
            return true;
        }
        finally
        {
            _selfUpdateInProgress = false;
        }
    }

    /// <summary>
    /// Check command entry point: it passes no prepared manifest, so CheckAsync fetches its own and
    /// may self-update.
    /// </summary>
    private Task CheckAsync() => CheckAsync(preparedManifest: null);

    /// <summary>
    /// Updates or verifies the client against a manifest. PlayAsync passes the manifest it has
    /// already fetched and checked for a self-update, so in that case both the fetch and the
    /// self-update step are skipped.
    /// </summary>
    private async Task CheckAsync(LauncherManifest? preparedManifest)
    {
        try
        {
            BeginOperation("Verificando", "Consultando la actualización del juego...");
            var manifest = preparedManifest ?? await LoadManifestAsync(CancellationToken.None);
            var launcherSelfUpdateStarts = preparedManifest is null && await TryUpdateLauncherAsync(manifest);
            if (launcherSelfUpdateStarts)
            {
                return;
            }

            var localVersionBefore = _versionService.GetLocalVersion();
            // A full package update is forced only when the local version is behind, e.g. local 41
            // against latest 42; otherwise the patch service only verifies and repairs files.
            var forcePackage = localVersionBefore < manifest.LatestVersion;
            if (forcePackage)
            {
                ClientUpdateStatusLabel = "Actualizacion disponible";
                PlayButtonLabel = "ACTUALIZAR";
                ProgressLabel = "Actualizando";
                StatusMessage = $"Preparando actualización {localVersionBefore} -> {manifest.LatestVersion}.";
                // Switches the running button text mid-operation; the notification is raised by
                // hand because this field has no property setter.
                _maintenanceButtonLabel = "ACTUALIZANDO...";
                OnPropertyChanged(nameof(PrimaryButtonLabel));
            }
            var result = await _patchService.UpdateOrRepairAsync(
                manifest,
                forcePackage,
                new Progress<double>(ShowOperationProgress),
                CancellationToken.None);
            RefreshLocalVersionLabels();
            var localVersionAfter = _versionService.GetLocalVersion();
            // Progress reaches 100 only on a clean result; with issues, the bar stays where the
            // last progress report left it.
            if (result.IsClean)
            {
                Progress = 100;
            }
            // The "updated from X to Y" message needs all three conditions: a clean result, a
            // forced package, and a local version that actually reached the latest, e.g. 41 to 42.
            // A package run that leaves version 41 falls to the generic branch.
            if (result.IsClean && forcePackage && localVersionAfter >= manifest.LatestVersion)
            {
                ClientUpdateStatusLabel = $"Actualizado a {localVersionAfter}";
                StatusMessage = $"Cliente actualizado de {localVersionBefore} a {localVersionAfter}.";
                ProgressLabel = "Actualizado";
            }
            else
            {
                StatusMessage = result.IsClean ? "Cliente actualizado." : "Hay archivos pendientes.";
                ProgressLabel = result.IsClean ? "Listo" : $"{result.Issues.Count} pendiente(s)";
            }
        }
        catch (MaintenanceBlockedException ex)
        {
            ShowMaintenanceBlocked(ex);
        }
        catch (Exception ex)
        {
            // The failure is reported to the server before the status changes; PatchFileException
            // and HTTP messages are shown verbatim.
            await ReportAsync("patch_failure", "error", ex.Message);
            StatusMessage = ex is LauncherHttpException or PatchFileException
                ? ex.Message
                : "No se pudo verificar. Consultá Diagnóstico para ver el detalle.";
            ProgressLabel = "Error";
            _logger.Error(ex.Message);
        }
    }

    /// <summary>
    /// Works like CheckAsync but always forces the full package, so files are replaced even when
    /// the version is current.
    /// </summary>
    private async Task RepairAsync()
    {
        try
        {
            BeginOperation("Reparando", "Consultando los archivos para reparar el juego...");
            var manifest = await LoadManifestAsync(CancellationToken.None);
            if (await TryUpdateLauncherAsync(manifest))
            {
                return;
            }

            var result = await _patchService.UpdateOrRepairAsync(
                manifest,
                forcePackage: true,
                new Progress<double>(ShowOperationProgress),
                CancellationToken.None);
            RefreshLocalVersionLabels();
            if (result.IsClean)
            {
                Progress = 100;
            }
            StatusMessage = result.IsClean ? "Reparacion completa." : "Quedan archivos pendientes.";
            ProgressLabel = result.IsClean ? "Listo" : $"{result.Issues.Count} pendiente(s)";
        }
        catch (MaintenanceBlockedException ex)
        {
            ShowMaintenanceBlocked(ex);
        }
        catch (Exception ex)
        {
            await ReportAsync("repair_failure", "error", ex.Message);
            StatusMessage = ex is PatchFileException or LauncherHttpException
                ? ex.Message
                : "No se pudo reparar. Consultá Diagnóstico para ver el detalle.";
            ProgressLabel = "Error";
            _logger.Error(ex.Message);
        }
    }

    /// <summary>
    /// Device-bound web login. It asks the auth service for a request, opens its URL in the
    /// browser, and polls every 2 seconds until the request is authorized, expired or revoked, or
    /// until time runs out. The wait is at least 60 seconds: ExpiresIn 30 still polls for 60
    /// seconds (about 30 checks), while ExpiresIn 300 polls for 300 seconds.
    /// </summary>
    private async Task LoginWebAsync()
    {
        try
        {
            ProgressLabel = "Login web";
            StatusMessage = "Abriendo login web.";
            // The same hardware hash is sent at start and on every poll, tying the request to this
            // device.
            var hwidHash = _deviceIdService.GetHwidHash();
            var start = await _launcherAuthService.StartAsync(hwidHash, CancellationToken.None);
            OpenUrl(start.AuthUrl);
            StatusMessage = "Autoriza el launcher en la web.";

            var timeoutAt = DateTimeOffset.UtcNow.AddSeconds(Math.Max(60, start.ExpiresIn));
            while (DateTimeOffset.UtcNow < timeoutAt)
            {
                await Task.Delay(TimeSpan.FromSeconds(2));
                var status = await _launcherAuthService.CheckStatusAsync(start.RequestToken, hwidHash, CancellationToken.None);
                if (string.Equals(status.Status, "authorized", StringComparison.OrdinalIgnoreCase))
                {
                    // When the authorization carries no separate auth token, the request token
                    // itself is stored as the account token.
                    ApplyAccountStatus(status, string.IsNullOrWhiteSpace(status.AuthToken) ? start.RequestToken : status.AuthToken);
                    Settings.AccountAuthExpiresAt = status.ExpiresAt ?? "";
                    _settingsService.SaveState(Settings);
                    RefreshAccountLabels();
                    // This extra refresh stamps _presenceAccountConfirmedAt and loads the latest
                    // account data.
                    await RefreshLinkedAccountAsync(showStatus: false, CancellationToken.None);
                    StatusMessage = "Cuenta vinculada: " + Settings.AccountUsername + ".";
                    ProgressLabel = "Vinculada";
                    _logger.Info($"Launcher account linked: {Settings.AccountUsername}, maxClients={Settings.AccountMaxClients}");
                    return;
                }

                if (string.Equals(status.Status, "expired", StringComparison.OrdinalIgnoreCase))
                {
                    // Only this pending request ended, so an account that is still linked stays.
                    // LogoutWeb also sets a generic status message, so the specific message must
                    // be set after it.
                    if (string.IsNullOrWhiteSpace(GetValidAccountAuthToken()))
                        LogoutWeb();
                    StatusMessage = "La autorizacion expiro.";
                    ProgressLabel = "Expirado";
                    return;
                }

                // Handled like expiry: only a login that has no valid stored token is cleared, and
                // the specific message is again set after LogoutWeb.
                if (string.Equals(status.Status, "revoked", StringComparison.OrdinalIgnoreCase))
                {
                    if (string.IsNullOrWhiteSpace(GetValidAccountAuthToken()))
                        LogoutWeb();
                    StatusMessage = "La autorizacion fue revocada.";
                    ProgressLabel = "Revocado";
                    return;
                }
            }

            // Reached when the deadline passes with only pending answers; the current account
            // state is left as it was.
            StatusMessage = "El login web expiro.";
            ProgressLabel = "Expirado";
        }
        catch (Exception ex)
        {
            // Web login failures are reported as warnings after the status is set, whereas check
            // and repair report first.
            StatusMessage = ex is LauncherHttpException ? ex.Message : "No se pudo vincular la cuenta. Consultá Diagnóstico para ver el detalle.";
            ProgressLabel = "Error";
            _logger.Error(ex.Message);
            await ReportAsync("launcher_web_login_failed", "warning", ex.Message);
        }
    }

    /// <summary>
    /// Clears every account and character field, persists them with SaveState, and resets the
    /// presence timestamp, so GetDiscordActivity stops showing the account at once.
    /// </summary>
    private void LogoutWeb()
    {
        _presenceAccountConfirmedAt = DateTimeOffset.MinValue;
        Settings.AccountAuthToken = "";
        Settings.AccountUsername = "";
        Settings.AccountVipActive = false;
        Settings.AccountVipLevel = 0;
        Settings.AccountMaxClients = 0;
        Settings.AccountAuthExpiresAt = "";
        ClearCharacterSettings();
        _settingsService.SaveState(Settings);
        RefreshAccountLabels();
        StatusMessage = "Cuenta desvinculada.";
    }

    /// <summary>
    /// Revalidates the stored token with the auth service. An authorized answer refreshes the
    /// account data and the presence timestamp; expired, revoked or not_found unlinks the account;
    /// any other status changes nothing. Network and service errors are only logged, so a temporary
    /// outage never unlinks the account.
    /// </summary>
    private async Task RefreshLinkedAccountAsync(bool showStatus, CancellationToken cancellationToken)
    {
        var authToken = GetValidAccountAuthToken();
        if (string.IsNullOrWhiteSpace(authToken))
        {
            RefreshAccountLabels();
            return;
        }

        try
        {
            var status = await _launcherAuthService.CheckStatusAsync(authToken, _deviceIdService.GetHwidHash(), cancellationToken);
            if (string.Equals(status.Status, "authorized", StringComparison.OrdinalIgnoreCase))
            {
                ApplyAccountStatus(status);
                _presenceAccountConfirmedAt = DateTimeOffset.UtcNow;
                // A null expiry from the server keeps the stored one rather than erasing it.
                Settings.AccountAuthExpiresAt = status.ExpiresAt ?? Settings.AccountAuthExpiresAt;
                _settingsService.SaveState(Settings);
                RefreshAccountLabels();
                if (showStatus)
                {
                    StatusMessage = "Cuenta actualizada: " + Settings.AccountUsername + ".";
                }
            }
            else if (string.Equals(status.Status, "expired", StringComparison.OrdinalIgnoreCase)
                     || string.Equals(status.Status, "revoked", StringComparison.OrdinalIgnoreCase)
                     || string.Equals(status.Status, "not_found", StringComparison.OrdinalIgnoreCase))
            {
                LogoutWeb();
                StatusMessage = "La autorizacion de cuenta expiro.";
            }
        }
        catch (Exception ex)
        {
            _logger.Warn("Could not refresh launcher account: " + ex.Message);
        }
    }

    /// <summary>
    /// Restarts the account refresh loop: it cancels any earlier loop, then every 30 seconds runs
    /// RefreshLinkedAccountAsync on the UI thread at background priority. The double await first
    /// takes the inner Task from the dispatcher operation and then waits for that refresh to
    /// finish, so refreshes never overlap. Cancellation ends the loop through the loop condition or
    /// the exception from Task.Delay.
    /// </summary>
    private void StartAccountRefreshLoop()
    {
        _accountRefreshCts?.Cancel();
        _accountRefreshCts?.Dispose();
        _accountRefreshCts = new CancellationTokenSource();
        var token = _accountRefreshCts.Token;
        _ = Task.Run(async () =>
        {
            while (!token.IsCancellationRequested)
            {
                await Task.Delay(TimeSpan.FromSeconds(30), token);
                await await Application.Current.Dispatcher.InvokeAsync(
                    () => RefreshLinkedAccountAsync(showStatus: false, token),
                    System.Windows.Threading.DispatcherPriority.Background);
            }
        }, token);
    }

    /// <summary>
    /// Uses the same pattern as the account loop, but errors are caught on each pass, so one failed
    /// fetch does not end the loop; only cancellation breaks out.
    /// </summary>
    private void StartManifestRefreshLoop()
    {
        _manifestRefreshCts?.Cancel();
        _manifestRefreshCts?.Dispose();
        _manifestRefreshCts = new CancellationTokenSource();
        var token = _manifestRefreshCts.Token;
        _ = Task.Run(async () =>
        {
            while (!token.IsCancellationRequested)
            {
                try
                {
                    await Task.Delay(TimeSpan.FromSeconds(30), token);
                    await await Application.Current.Dispatcher.InvokeAsync(
                        () => RefreshManifestIfIdleAsync(token),
                        System.Windows.Threading.DispatcherPriority.Background);
                }
                catch (OperationCanceledException)
                {
                    break;
                }
                catch (Exception ex)
                {
                    _logger.Warn("Manifest refresh failed: " + ex.Message);
                }
            }
        }, token);
    }

    /// <summary>
    /// Background manifest refresh that gives way to any user operation. The idle check is repeated
    /// after the fetch because a check, repair or play may have started while the fetch was
    /// awaited.
    /// </summary>
    private async Task RefreshManifestIfIdleAsync(CancellationToken cancellationToken)
    {
        if (_maintenanceRunning || _selfUpdateInProgress)
        {
            return;
        }

        var manifest = await _manifestService.FetchManifestAsync(cancellationToken);
        if (_maintenanceRunning || _selfUpdateInProgress)
        {
            return;
        }

        var previousVersion = _manifest?.LatestVersion ?? 0;
        ApplyManifest(manifest);
        var localVersion = _versionService.GetLocalVersion();
        // The update message appears only when the latest version changes, so a pending update is
        // announced once rather than every 30 seconds. For example, with previous 42, fetched 43
        // and local 41, it announces; the next pass with 43 again stays silent. Without an earlier
        // manifest, previous is 0.
        if (manifest.LatestVersion > localVersion && manifest.LatestVersion != previousVersion)
        {
            ProgressLabel = "Update";
            StatusMessage = $"Actualizacion disponible: {localVersion} -> {manifest.LatestVersion}.";
        }
    }

    /// <summary>
    /// Launch pipeline in a fixed order: manifest and self-update, client update, process
    /// blacklist, device check, file integrity, account link, client limit, session, then launch
    /// and monitoring. Each failed gate sets a status, usually reports an event, and returns
    /// without launching. When the client is outdated, the method only updates through CheckAsync
    /// and returns, so a second Play is needed to start the game.
    /// </summary>
    private async Task PlayAsync()
    {
        var monitorStarted = false;
        // Raised before the first await and lowered in finally unless the live monitor has taken
        // charge of the flag.
        _launchCloseGuard = true;
        try
        {
            BeginOperation(IsClientUpdateAvailable() ? "Actualizando" : "Preparando", "Consultando las actualizaciones antes de continuar...");
            var manifest = await LoadManifestAsync(CancellationToken.None);

            if (await TryUpdateLauncherAsync(manifest))
            {
                return;
            }

            var localVersion = _versionService.GetLocalVersion();
            var hwidHash = _deviceIdService.GetHwidHash();

            if (localVersion < manifest.LatestVersion)
            {
                await CheckAsync(manifest);
                return;
            }

            // Remote rules are merged into this manifest before the scan, and the live monitor
            // later scans with the same manifest object, so both see the merged list.
            await LoadRemoteProcessRulesAsync(manifest);

            ProgressLabel = "Scanning processes...";
            var scanResult = _processScanService.Scan(manifest.Security);
            if (!scanResult.IsClean)
            {
                var processText = ProcessScanService.BuildDetectionText(scanResult);
                var userMessage = ProcessScanService.BuildUserMessage(scanResult);
                await ReportAsync("blocked_process_blacklist", "warning", processText);
                StatusMessage = "Launch blocked by process blacklist: " + processText;
                ProgressLabel = "Blocked";
                MessageBox.Show(userMessage, "Proceso bloqueado", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            ProgressLabel = "Checking device security...";

            // The device check sends the local version along with the hardware hash; a refusal
            // shows the server's message, reason and expiry through BuildDeviceBlockMessage.
            var securityCheck = await _securityService.CheckDeviceAsync(hwidHash, localVersion, CancellationToken.None);
            if (!securityCheck.Allowed)
            {
                var blockedMessage = BuildDeviceBlockMessage(securityCheck);
                await ReportAsync("blocked_hwid_launcher", "warning", blockedMessage);
                // The status bar holds one line, so the multi-line message is flattened there
                // while the dialog keeps the line breaks.
                StatusMessage = blockedMessage.ReplaceLineEndings(" ");
                ProgressLabel = "Blocked";
                MessageBox.Show(blockedMessage, "Acceso bloqueado", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            if (localVersion < manifest.MinimumVersion)
            {
                StatusMessage = "Client version is too old. Updating first.";
            }

            // Integrity check right before launch; any remaining issue blocks play, and up to four
            // "path:status" pairs are reported.
            var result = await _patchService.UpdateOrRepairAsync(
                manifest,
                forcePackage: localVersion < manifest.LatestVersion,
                new Progress<double>(ShowOperationProgress),
                CancellationToken.None);
            RefreshLocalVersionLabels();

            if (!result.IsClean)
            {
                var summary = string.Join(", ", result.Issues.Take(4).Select(issue => $"{issue.File.Path}:{issue.Status}"));
                await ReportAsync("blocked_integrity", "warning", summary);
                StatusMessage = "Launch blocked by file integrity.";
                ProgressLabel = "Repair required";
                return;
            }

            // Read after the earlier checks, because GetValidAccountAuthToken may clear a token
            // that expired in the meantime.
            var authToken = GetValidAccountAuthToken();
            if (string.IsNullOrWhiteSpace(authToken))
            {
                StatusMessage = "Vinculá tu cuenta web antes de jugar.";
                ProgressLabel = "Login requerido";
                MessageBox.Show("Para iniciar el juego tenés que vincular tu cuenta con el botón Login web.", "Cuenta requerida", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            // The first limit check uses the stored account limit, or the manifest limit while
            // unlinked; for example, 2 running clients with a limit of 2 blocks the launch.
            var runningClientsBeforeLaunch = _launchService.CountRunningClients();
            var maxClientsBeforeLaunch = GetEffectiveMaxClients(manifest);
            if (runningClientsBeforeLaunch >= maxClientsBeforeLaunch)
            {
                await ReportAsync("blocked_max_clients", "warning", $"Running={runningClientsBeforeLaunch}, Max={maxClientsBeforeLaunch}");
                StatusMessage = $"Client limit reached ({runningClientsBeforeLaunch}/{maxClientsBeforeLaunch}).";
                return;
            }

            SessionResponse? launchSession = null;
            try
            {
                // The session can return a newer client limit. When it does, the account is
                // updated and the limit is checked again against a new count, since clients may
                // have started while the request was pending.
                var session = await _sessionService.CreateSessionAsync(_versionService.GetLocalVersion(), manifest.LatestVersion, hwidHash, true, authToken, CancellationToken.None, manifest);
                launchSession = session;
                if (session.MaxClients > 0)
                {
                    Settings.AccountMaxClients = session.MaxClients;
                    if (!string.IsNullOrWhiteSpace(session.AccountUsername))
                    {
                        Settings.AccountUsername = session.AccountUsername;
                    }
                    RefreshAccountLabels();
                    var runningClientsAfterSession = _launchService.CountRunningClients();
                    if (runningClientsAfterSession >= session.MaxClients)
                    {
                        await ReportAsync("blocked_max_clients_refreshed", "warning", $"Running={runningClientsAfterSession}, Max={session.MaxClients}");
                        StatusMessage = $"Client limit reached ({runningClientsAfterSession}/{session.MaxClients}).";
                        ProgressLabel = "Limit reached";
                        // The session is released before returning, since no launch will use it.
                        session.Dispose();
                        return;
                    }
                }
            }
            catch (Exception sessionEx)
            {
                // Any session failure blocks the launch, and unlike most gates it also shows a
                // dialog.
                launchSession?.Dispose();
                _logger.Warn("Session service unavailable, launch blocked: " + sessionEx.Message);
                await ReportAsync("session_unavailable_blocked", "warning", sessionEx.Message);
                StatusMessage = sessionEx is LauncherHttpException
                    ? sessionEx.Message
                    : "No se pudo crear la sesión del launcher.";
                ProgressLabel = "Session failed";
                MessageBox.Show(
                    sessionEx is LauncherHttpException ? sessionEx.Message : "No se pudo crear la sesión segura del launcher. Volvé a intentarlo.",
                    "Sesión no disponible",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
                return;
            }

            // From here the session belongs to this scope; LaunchWithWarmupRetryAsync also
            // disposes the sessions it uses.
            using var ownedSession = launchSession!;
            // Settings are written before the client starts so it reads the current choices; with
            // clients already running, only SaveState is used.
            SaveSettingsForLaunch();
            await LaunchWithWarmupRetryAsync(manifest, ownedSession, localVersion, hwidHash, authToken);
            // The monitor starts only after a successful launch; setting monitorStarted stops
            // finally from lowering the close guard the monitor now manages.
            StartLiveProcessMonitor(manifest);
            monitorStarted = true;
            StatusMessage = "Juego iniciado.";
            ProgressLabel = "Running";
        }
        catch (MaintenanceBlockedException ex)
        {
            ShowMaintenanceBlocked(ex);
        }
        catch (Exception ex)
        {
            await ReportAsync("launch_failure", "error", ex.Message);
            StatusMessage = ex is LauncherHttpException or PatchFileException
                ? ex.Message
                : "No se pudo iniciar el juego. Consultá Diagnóstico para ver el detalle.";
            ProgressLabel = "Failed";
            _logger.Error(ex.Message);
        }
        finally
        {
            // Every exit that did not hand off to the monitor lowers the guard, including blocked
            // gates and exceptions.
            if (!monitorStarted)
            {
                _launchCloseGuard = false;
            }
        }
    }

    /// <summary>
    /// Starts the game and waits for a new client to stay up, retrying once. Client ids running
    /// before the launch form the baseline, so only processes from these attempts count as new and
    /// only those are killed on failure. Each attempt uses one session: it is disposed right after
    /// Launch has taken its token, and a fresh one is created for the retry. After the second
    /// failure the method throws, and PlayAsync reports that as launch_failure.
    /// </summary>
    private async Task LaunchWithWarmupRetryAsync(LauncherManifest manifest, SessionResponse initialSession, int localVersion, string hwidHash, string authToken)
    {
        var launchSession = initialSession;
        var baselineClientIds = _launchService.GetRunningClientProcessIds();

        try
        {
            for (var attempt = 1; attempt <= 2; attempt++)
            {
                using var loader = _launchService.Launch(manifest, launchSession.Token, launchSession.AssetContext);
                launchSession.Dispose();

                ProgressLabel = attempt == 1 ? "Starting game..." : "Retrying game start...";
                // The 12- and 4-second arguments are passed to the launch service unchanged; a
                // true result ends the method successfully.
                if (await _launchService.WaitForNewStableClientAsync(
                    baselineClientIds,
                    TimeSpan.FromSeconds(12),
                    TimeSpan.FromSeconds(4),
                    CancellationToken.None))
                {
                    if (attempt > 1)
                    {
                        _logger.Info("Game start recovered after automatic retry.");
                    }
                    return;
                }

                _logger.Warn($"Game client was not stable after launch attempt {attempt}.");
                // Cleanup kills this attempt's loader and any client not in the baseline, leaving
                // clients that were already running alone.
                _launchService.TerminateFailedLaunch(loader);
                _launchService.TerminateRunningClientsExcept(baselineClientIds, $"unstable launch attempt {attempt}");
                if (attempt < 2)
                {
                    // Pauses before the retry, then creates a new session, since the previous one
                    // is already disposed.
                    await Task.Delay(TimeSpan.FromSeconds(1.5));
                    launchSession = await _sessionService.CreateSessionAsync(localVersion, manifest.LatestVersion, hwidHash, true, authToken, CancellationToken.None, manifest);
                    _logger.Info("Created fresh launcher session for automatic launch retry.");
                }
            }

            throw new InvalidOperationException("Game did not stay open after automatic launch retry.");
        }
        finally
        {
            // Releases whichever session was created last, including the retry session, whether
            // the second attempt succeeded or not.
            launchSession.Dispose();
        }
    }

    /// <summary>
    /// Every user operation fetches a fresh manifest through here, so links, news and labels follow
    /// the latest fetch.
    /// </summary>
    private async Task<LauncherManifest> LoadManifestAsync(CancellationToken cancellationToken)
    {
        var manifest = await _manifestService.FetchManifestAsync(cancellationToken);
        ApplyManifest(manifest);
        return manifest;
    }

    /// <summary>
    /// The manifest is stored before the labels are refreshed, because both label methods read
    /// _manifest, e.g. for the update flag and the unlinked client limit.
    /// </summary>
    private void ApplyManifest(LauncherManifest manifest)
    {
        _manifest = manifest;
        News.Clear();
        foreach (var item in _manifest.News)
        {
            News.Add(item);
        }

        RefreshLocalVersionLabels();
        RefreshAccountLabels();
    }

    /// <summary>
    /// A null status shows "--" instead of a count; exceptions propagate to InitializeAsync.
    /// </summary>
    private async Task LoadStatusAsync(CancellationToken cancellationToken)
    {
        var status = await _statusService.FetchAsync(cancellationToken);
        OnlinePlayersLabel = status is null ? "Jugadores conectados: --" : $"Jugadores conectados: {status.OnlinePlayers}";
    }

    /// <summary>
    /// Appends remote blacklist entries to the manifest in place; an empty answer leaves it
    /// unchanged.
    /// </summary>
    private async Task LoadRemoteProcessRulesAsync(LauncherManifest manifest)
    {
        var rules = await _securityService.FetchProcessRulesAsync(CancellationToken.None);
        if (rules.Count == 0)
        {
            return;
        }

        manifest.Security.ProcessBlacklist.AddRange(rules);
    }

    /// <summary>
    /// Recomputes the version, update and Play/Update labels; it is called after each patch so they
    /// show the new local version.
    /// </summary>
    private void RefreshLocalVersionLabels()
    {
        var localVersion = _versionService.GetLocalVersion();
        LocalVersionLabel = $"Version local: {localVersion}";
        RemoteVersionLabel = _manifest is null ? "Ultima version: --" : $"Ultima version: {_manifest.LatestVersion}";
        var hasClientUpdate = IsClientUpdateAvailable(localVersion);
        ClientUpdateStatusLabel = hasClientUpdate ? "Actualizacion disponible" : "Cliente actualizado";
        PlayButtonLabel = hasClientUpdate ? "ACTUALIZAR" : "PLAY";
    }

    /// <summary>
    /// With no manifest, no update is known, so it returns false. Local 41 against latest 42
    /// returns true, and 42 against 42 returns false. The optional arguments let callers skip
    /// re-reading the version or use a manifest not yet stored.
    /// </summary>
    private bool IsClientUpdateAvailable(int? localVersion = null, LauncherManifest? manifest = null)
    {
        manifest ??= _manifest;
        return manifest is not null && (localVersion ?? _versionService.GetLocalVersion()) < manifest.LatestVersion;
    }

    /// <summary>
    /// Copies the account and character from an auth answer into Settings. The token is replaced
    /// only when a non-blank one is passed, so routine refreshes keep the stored token. The client
    /// limit is at least 1, so 0 from the server becomes 1.
    /// </summary>
    private void ApplyAccountStatus(LauncherAuthStatusResponse status, string? authToken = null)
    {
        if (!string.IsNullOrWhiteSpace(authToken))
        {
            Settings.AccountAuthToken = authToken;
        }
        Settings.AccountUsername = status.Account.Username;
        Settings.AccountVipActive = status.Account.VipActive;
        Settings.AccountVipLevel = status.Account.VipLevel;
        Settings.AccountMaxClients = Math.Max(1, status.Account.MaxClients);
        var character = status.Account.Character;
        if (character is not null)
        {
            Settings.CharacterName = character.Name;
            Settings.CharacterLevel = character.Level;
            Settings.CharacterClass = character.ClassName;
            Settings.CharacterGold = character.Gold;
            Settings.CharacterCps = character.Cps;
            Settings.CharacterPk = character.Pk;
            Settings.CharacterMap = character.Map;
            Settings.CharacterOnline = character.Online;
            Settings.CharacterPlayMinutes = character.PlayMinutes;
        }
        else
        {
            ClearCharacterSettings();
        }
    }

    /// <summary>
    /// Resets every character field to empty, zero or false, and sets play minutes back to null
    /// (unknown).
    /// </summary>
    private void ClearCharacterSettings()
    {
        Settings.CharacterName = "";
        Settings.CharacterLevel = 0;
        Settings.CharacterClass = "";
        Settings.CharacterGold = 0;
        Settings.CharacterCps = 0;
        Settings.CharacterPk = 0;
        Settings.CharacterMap = "";
        Settings.CharacterOnline = false;
        Settings.CharacterPlayMinutes = null;
    }

    /// <summary>
    /// An account counts as linked only with both a valid token and a username. Otherwise every
    /// account and character label returns to its placeholder, and the client limit falls back to
    /// the manifest's value, or 2 without a manifest, never below 1.
    /// </summary>
    private void RefreshAccountLabels()
    {
        var authToken = GetValidAccountAuthToken();
        if (string.IsNullOrWhiteSpace(authToken) || string.IsNullOrWhiteSpace(Settings.AccountUsername))
        {
            AccountLabel = "Cuenta: no vinculada";
            ClientLimitLabel = $"Clientes permitidos: {Math.Max(1, _manifest?.MaxClients ?? 2)}";
            LoginButtonLabel = "Login web";
            AccountStatusLabel = "No vinculada";
            CharacterNameLabel = "Personaje: --";
            CharacterLevelLabel = "Nivel: --";
            CharacterClassLabel = "Clase: --";
            CharacterGoldLabel = "Oro: --";
            CharacterCpsLabel = "CPs: --";
            CharacterPlayTimeLabel = "Horas jugadas: --";
        }
        else
        {
            AccountLabel = Settings.AccountVipActive
                ? $"Cuenta: {Settings.AccountUsername} | VIP {Settings.AccountVipLevel}"
                : $"Cuenta: {Settings.AccountUsername}";
            ClientLimitLabel = $"Clientes permitidos: {Math.Max(1, Settings.AccountMaxClients)}";
            LoginButtonLabel = "Cambiar";
            AccountStatusLabel = Settings.AccountVipActive ? $"VIP {Settings.AccountVipLevel} activo" : "Cuenta vinculada";
            var hasCharacter = !string.IsNullOrWhiteSpace(Settings.CharacterName);
            CharacterNameLabel = hasCharacter ? "Personaje: " + Settings.CharacterName : "Personaje: pendiente";
            // Level and class show "--" when unknown, even for a named character; gold and CPs use
            // the current culture's grouped format, e.g. 1234567 as 1,234,567 in English.
            CharacterLevelLabel = hasCharacter && Settings.CharacterLevel > 0 ? $"Nivel: {Settings.CharacterLevel}" : "Nivel: --";
            CharacterClassLabel = hasCharacter && !string.IsNullOrWhiteSpace(Settings.CharacterClass) ? "Clase: " + Settings.CharacterClass : "Clase: --";
            CharacterGoldLabel = hasCharacter ? $"Oro: {Settings.CharacterGold:N0}" : "Oro: --";
            CharacterCpsLabel = hasCharacter ? $"CPs: {Settings.CharacterCps:N0}" : "CPs: --";
            // Minutes become hours with one decimal: 125 minutes is 2.083 hours, shown as 2.1.
            // Null minutes read "no disponible".
            CharacterPlayTimeLabel = hasCharacter && Settings.CharacterPlayMinutes is int minutes
                ? $"Horas jugadas: {Math.Round(minutes / 60.0, 1):N1}"
                : "Horas jugadas: no disponible";
        }
    }

    /// <summary>
    /// The account limit applies only while the account is linked with a positive limit; otherwise
    /// the manifest limit is used, at least 1, so a manifest value of 0 gives 1.
    /// </summary>
    private int GetEffectiveMaxClients(LauncherManifest manifest)
    {
        if (string.IsNullOrWhiteSpace(GetValidAccountAuthToken()) || Settings.AccountMaxClients <= 0)
        {
            return Math.Max(1, manifest.MaxClients);
        }

        return Settings.AccountMaxClients;
    }

    /// <summary>
    /// Returns the stored token, or an empty string when there is none or its expiry has passed. An
    /// expired token also wipes the account and character data and saves the state, so any caller
    /// can trigger this reset. An expiry that fails to parse leaves the token valid. Unlike
    /// LogoutWeb, it neither refreshes labels nor resets the presence timestamp.
    /// </summary>
    private string GetValidAccountAuthToken()
    {
        if (string.IsNullOrWhiteSpace(Settings.AccountAuthToken))
        {
            return "";
        }

        if (AccountExpiry.TryParseUtc(Settings.AccountAuthExpiresAt, out var expiresAt) && expiresAt.ToUniversalTime() <= DateTimeOffset.UtcNow)
        {
            Settings.AccountAuthToken = "";
            Settings.AccountAuthExpiresAt = "";
            Settings.AccountUsername = "";
            Settings.AccountVipActive = false;
            Settings.AccountVipLevel = 0;
            Settings.AccountMaxClients = 0;
            ClearCharacterSettings();
            _settingsService.SaveState(Settings);
            return "";
        }

        return Settings.AccountAuthToken;
    }

    /// <summary>
    /// Full save of user settings. It is refused during maintenance and while any game client runs;
    /// only I/O and permission errors are caught here, and other exceptions propagate to the
    /// command.
    /// </summary>
    private void SaveSettings()
    {
        if (_maintenanceRunning)
        {
            return;
        }

        if (_launchService.CountRunningClients() > 0)
        {
            StatusMessage = "Cerrá todos los juegos antes de guardar los ajustes.";
            return;
        }

        try
        {
            _settingsService.Save(Settings);
            _logger.Info("Settings saved.");
            StatusMessage = "Ajustes guardados.";
        }
        catch (MaintenanceBlockedException ex)
        {
            ShowMaintenanceBlocked(ex);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            StatusMessage = "No se pudieron guardar los ajustes. Comprobá los permisos de la carpeta.";
            _logger.Error(ex.Message);
        }
    }

    /// <summary>
    /// Launch-time save: SaveState when clients are already running, keeping the SaveSettings rule
    /// against a full save with clients open, and a full Save otherwise.
    /// </summary>
    private void SaveSettingsForLaunch()
    {
        if (_launchService.CountRunningClients() > 0)
        {
            _settingsService.SaveState(Settings);
            return;
        }

        _settingsService.Save(Settings);
    }

    /// <summary>
    /// Routes settings changes to the views that depend on them: fullscreen rebuilds the resolution
    /// list, and the style settings raise their computed preview properties.
    /// </summary>
    private void OnSettingsPropertyChanged(object? sender, PropertyChangedEventArgs args)
    {
        if (args.PropertyName == nameof(LauncherSettings.Fullscreen))
        {
            RefreshResolutionOptions();
            return;
        }

        if (args.PropertyName == nameof(LauncherSettings.CountEffectStyle))
        {
            OnPropertyChanged(nameof(CountEffectPreview));
            return;
        }

        if (args.PropertyName == nameof(LauncherSettings.MainCursorStyle))
        {
            OnPropertyChanged(nameof(MainCursorPreview));
            return;
        }

        if (args.PropertyName == nameof(LauncherSettings.PkCursorStyle))
        {
            OnPropertyChanged(nameof(PkCursorPreview));
            return;
        }

        if (args.PropertyName == nameof(LauncherSettings.ShadowPreset))
        {
            OnPropertyChanged(nameof(ShadowPresetPreview));
        }
    }

    /// <summary>
    /// Fullscreen lists the detected resolutions, while windowed offers only 800x600 and 1024x768.
    /// If the saved resolution is not in the list, fullscreen switches to the current display size,
    /// e.g. 1920x1080, and windowed switches to 1024x768.
    /// </summary>
    private void RefreshResolutionOptions()
    {
        IReadOnlyList<string> options = Settings.Fullscreen
            ? DisplayHelper.DetectFullscreenResolutions()
            : new[] { "800x600", "1024x768" };

        ResolutionOptions.Clear();
        foreach (var option in options)
        {
            ResolutionOptions.Add(option);
        }

        if (!ResolutionOptions.Contains(Settings.Resolution))
        {
            var (width, height) = DisplayHelper.DetectCurrentDisplayResolution();
            Settings.Resolution = Settings.Fullscreen ? $"{width}x{height}" : "1024x768";
        }
    }

    /// <summary>
    /// Maps "Prefix-N" to an asset image; for example, ("Cursor-3", "Cursor", "MainCursor") gives
    /// MainCursor-3.png. A value without the prefix or with a non-numeric suffix, such as
    /// "Original", gives an empty string, meaning no preview.
    /// </summary>
    private static string BuildNumberedPreview(string? value, string optionPrefix, string assetPrefix)
    {
        var prefix = optionPrefix + "-";
        if (!value!.StartsWith(prefix, StringComparison.OrdinalIgnoreCase) || !int.TryParse(value[prefix.Length..], out var index))
        {
            return "";
        }

        return BuildPreviewUri($"{assetPrefix}-{index}");
    }

    /// <summary>
    /// Builds a WPF pack URI for an image embedded as an application resource.
    /// </summary>
    private static string BuildPreviewUri(string assetName)
    {
        return "pack://application:,,,/Assets/SettingsPreview/" + assetName + ".png";
    }

    /// <summary>
    /// UseShellExecute lets the shell open the logs folder in the file browser.
    /// </summary>
    private void OpenLogs()
    {
        Process.Start(new ProcessStartInfo
        {
            FileName = _logger.LogsDirectory,
            UseShellExecute = true
        });
    }

    private void RefreshLogs()
    {
        LogText = _logger.ReadDisplayLog();
        StatusMessage = "Diagnóstico actualizado.";
    }

    /// <summary>
    /// Empties the current log and the displayed text.
    /// </summary>
    private void ClearDiagnostics()
    {
        _logger.ClearCurrentLog();
        LogText = "";
        StatusMessage = "Diagnóstico borrado.";
    }

    private void CopyDiagnostics()
    {
        Clipboard.SetText(BuildDiagnosticsText());
        StatusMessage = "Diagnostics copied.";
        _logger.Info("Diagnostics copied to clipboard.");
    }

    /// <summary>
    /// Writes diagnostics to a new file in the logs folder, named with the local time formatted
    /// without colons (which Windows file names do not allow), then opens the folder.
    /// </summary>
    private void ExportDiagnostics()
    {
        var path = Path.Combine(_logger.LogsDirectory, $"diagnostics-{DateTime.Now:yyyy-MM-dd-HHmmss}.txt");
        File.WriteAllText(path, BuildDiagnosticsText());
        StatusMessage = "Diagnostics exported.";
        _logger.Info("Diagnostics exported to " + Path.GetFileName(path));
        Process.Start(new ProcessStartInfo
        {
            FileName = _logger.LogsDirectory,
            UseShellExecute = true
        });
    }

    /// <summary>
    /// Close hook: stops the live monitor, calls CloseOwnedClients, and cancels both refresh loops,
    /// then returns true, so closing is not refused. Both loop sources are nulled after disposal,
    /// so a second call skips them.
    /// </summary>
    public bool CanCloseLauncher()
    {
        StopLiveProcessMonitor();
        _launchService.CloseOwnedClients();
        _accountRefreshCts?.Cancel();
        _accountRefreshCts?.Dispose();
        _accountRefreshCts = null;
        _manifestRefreshCts?.Cancel();
        _manifestRefreshCts?.Dispose();
        _manifestRefreshCts = null;
        return true;
    }

    /// <summary>
    /// UseShellExecute lets the operating system open the URL with its default handler.
    /// </summary>
    private static void OpenUrl(string url)
    {
        Process.Start(new ProcessStartInfo
        {
            FileName = url,
            UseShellExecute = true
        });
    }

    /// <summary>
    /// The bound parameter is used as the link when it is a non-blank string; otherwise the
    /// manifest's website link or the built-in address is opened.
    /// </summary>
    private void OpenNews(object? parameter)
    {
        var url = parameter as string;
        if (string.IsNullOrWhiteSpace(url))
        {
            url = _manifest?.Links.Website ?? "https://portal.example";
        }

        OpenUrl(NormalizePublicUrl(url));
    }

    /// <summary>
    /// Rewrites the legacy host prefix to the current host, ignoring case; other URLs pass through
    /// unchanged.
    /// </summary>
    private static string NormalizePublicUrl(string url)
    {
        return url.Replace("https://legacy.portal.example/", "https://portal.example/", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Watches launched clients on the thread pool in two phases. First it polls every second, for
    /// up to 30 seconds, until a client appears, and otherwise gives up with "not detected". Then,
    /// every 3 seconds, it ends when no client remains, or rescans the blacklist and, on a hit,
    /// stops all running clients, reports, and warns. Each of these exits lowers the close guard on
    /// the UI thread.
    /// </summary>
    private void StartLiveProcessMonitor(LauncherManifest manifest)
    {
        // Cancels any earlier monitor before starting a new one.
        StopLiveProcessMonitor();
        _launchCloseGuard = true;
        _liveMonitorCts = new CancellationTokenSource();
        var token = _liveMonitorCts.Token;

        _ = Task.Run(async () =>
        {
            var launchDeadline = DateTimeOffset.UtcNow.AddSeconds(30);
            while (!token.IsCancellationRequested)
            {
                var hasRunningClient = _launchService.CountRunningClients() > 0;
                if (hasRunningClient)
                {
                    break;
                }

                if (DateTimeOffset.UtcNow >= launchDeadline)
                {
                    await Application.Current.Dispatcher.InvokeAsync(() =>
                    {
                        _launchCloseGuard = false;
                        ProgressLabel = "Ready";
                        StatusMessage = "Game was not detected after launch.";
                    });
                    return;
                }

                await Task.Delay(TimeSpan.FromSeconds(1), token);
            }

            while (!token.IsCancellationRequested)
            {
                // Checked before the scan, so a closed game ends the monitor without another scan.
                if (_launchService.CountRunningClients() <= 0)
                {
                    await Application.Current.Dispatcher.InvokeAsync(() =>
                    {
                        _launchCloseGuard = false;
                        ProgressLabel = "Ready";
                        StatusMessage = "Game closed.";
                    });
                    return;
                }

                var scan = _processScanService.Scan(manifest.Security);
                if (!scan.IsClean)
                {
                    var processText = ProcessScanService.BuildDetectionText(scan);
                    var userMessage = ProcessScanService.BuildUserMessage(scan);
                    // Every running client is stopped, not just the newest one, and the count goes
                    // into the report.
                    var terminatedClients = _launchService.TerminateRunningClients(processText);
                    await ReportAsync("blocked_process_live", "warning", $"{processText}; stoppedClients={terminatedClients}");
                    await Application.Current.Dispatcher.InvokeAsync(() =>
                    {
                        _launchCloseGuard = false;
                        ProgressLabel = "Blocked";
                        StatusMessage = "Game closed by process blacklist: " + processText;
                        MessageBox.Show(userMessage + "\n\nEl cliente fue cerrado por seguridad.", "Proceso bloqueado", MessageBoxButton.OK, MessageBoxImage.Warning);
                    });
                    return;
                }

                await Task.Delay(TimeSpan.FromSeconds(3), token);
            }
        }, token);
    }

    /// <summary>
    /// Cancels the monitor; its pending delay then throws, ending the background task without
    /// touching the close guard.
    /// </summary>
    private void StopLiveProcessMonitor()
    {
        _liveMonitorCts?.Cancel();
        _liveMonitorCts?.Dispose();
        _liveMonitorCts = null;
    }

    /// <summary>
    /// Builds the block text: the server message or a default, then an optional reason line and an
    /// optional expiry line. A message alone gives one line; a message plus a reason gives two.
    /// </summary>
    private static string BuildDeviceBlockMessage(SecurityCheckResponse deviceCheck)
    {
        var lines = new System.Text.StringBuilder();
        lines.Append(string.IsNullOrWhiteSpace(deviceCheck.Message) ? "Device blocked. Contact support." : deviceCheck.Message.Trim());
        if (!string.IsNullOrWhiteSpace(deviceCheck.Reason))
        {
            lines.AppendLine();
            lines.Append("Razon: ");
            lines.Append(deviceCheck.Reason.Trim());
        }

        if (!string.IsNullOrWhiteSpace(deviceCheck.ExpiresAt))
        {
            lines.AppendLine();
            lines.Append("Expira: ");
            lines.Append(FormatLauncherDate(deviceCheck.ExpiresAt));
        }

        return lines.ToString();
    }

    /// <summary>
    /// Shows a parseable date in local time as day/month/year hours:minutes; an unparseable value
    /// is shown as received.
    /// </summary>
    private static string FormatLauncherDate(string value)
    {
        return DateTimeOffset.TryParse(value, out var parsed)
            ? parsed.ToLocalTime().ToString("dd/MM/yyyy HH:mm")
            : value;
    }

    /// <summary>
    /// Builds and sends a server report with the account context and the launcher assembly version.
    /// Extra context is applied last, so its keys replace earlier ones. The returned task is the
    /// send itself, so callers that await it wait for delivery.
    /// </summary>
    private Task ReportAsync(string eventName, string severity, string message, Dictionary<string, string>? extraContext = null)
    {
        var context = new Dictionary<string, string>();
        AddAccountReportContext(context);
        context["launcherVersion"] = typeof(MainWindowViewModel).Assembly.GetName().Version?.ToString() ?? "unknown";
        if (extraContext is not null)
        {
            foreach (var item in extraContext)
            {
                context[item.Key] = item.Value;
            }
        }

        var report = new LauncherReport
        {
            Event = eventName,
            Severity = severity,
            LocalVersion = _versionService.GetLocalVersion(),
            HwidHash = _deviceIdService.GetHwidHash(),
            Message = message,
            Context = context
        };
        return _reportService.SendAsync(report, CancellationToken.None);
    }

    /// <summary>
    /// Adds account fields only when a username is stored, and character fields only when a
    /// character name is known; the client limit is clamped to be non-negative.
    /// </summary>
    private void AddAccountReportContext(Dictionary<string, string> context)
    {
        if (string.IsNullOrWhiteSpace(Settings.AccountUsername))
        {
            return;
        }

        context["accountUsername"] = Settings.AccountUsername;
        context["accountVipActive"] = Settings.AccountVipActive ? "yes" : "no";
        context["accountVipLevel"] = Settings.AccountVipLevel.ToString();
        context["accountMaxClients"] = Math.Max(0, Settings.AccountMaxClients).ToString();
        if (!string.IsNullOrWhiteSpace(Settings.CharacterName))
        {
            context["characterName"] = Settings.CharacterName;
            context["characterLevel"] = Settings.CharacterLevel.ToString();
            context["characterClass"] = Settings.CharacterClass;
            context["characterMap"] = Settings.CharacterMap;
            context["characterOnline"] = Settings.CharacterOnline ? "yes" : "no";
        }
    }

    /// <summary>
    /// Integrity callback from the patch service that summarizes up to six issues. When every issue
    /// is for version.dat, the event becomes an info-level update notice instead of a warning. All
    /// also returns true for an empty issue list, so that case is reported as the update notice
    /// too.
    /// </summary>
    private Task ReportIntegrityIssuesAsync(IntegrityResult result)
    {
        var summary = string.Join(", ", result.Issues.Take(6).Select(issue => $"{issue.File.Path}:{issue.Status}"));
        var onlyMissingVersionDat = result.Issues.All(issue => string.Equals(issue.File.Path, "version.dat", StringComparison.OrdinalIgnoreCase));
        var eventName = onlyMissingVersionDat ? "client_update_required" : "integrity_issue_detected";
        var severity = onlyMissingVersionDat ? "info" : "warning";
        return ReportAsync(eventName, severity, summary);
    }

    /// <summary>
    /// Plain-text diagnostics for copy and export; manifest fields read "unknown" while no manifest
    /// is loaded, and only the first 12 characters of the device hash are included.
    /// </summary>
    private string BuildDiagnosticsText()
    {
        var builder = new StringBuilder();
        builder.AppendLine("SoldaLio Launcher Diagnostics");
        builder.AppendLine($"Generated: {DateTime.Now:yyyy-MM-dd HH:mm:ss}");
        builder.AppendLine($"Launcher Version: {typeof(MainWindowViewModel).Assembly.GetName().Version?.ToString() ?? "unknown"}");
        builder.AppendLine($"Local Version: {_versionService.GetLocalVersion()}");
        builder.AppendLine($"Remote Version: {_manifest?.LatestVersion.ToString() ?? "unknown"}");
        builder.AppendLine($"Minimum Version: {_manifest?.MinimumVersion.ToString() ?? "unknown"}");
        builder.AppendLine($"Server: {_manifest?.ServerName ?? "unknown"}");
        builder.AppendLine($"Launch Executable: {_manifest?.LaunchExecutable ?? "unknown"}");
        builder.AppendLine($"Account: {(string.IsNullOrWhiteSpace(Settings.AccountUsername) ? "not linked" : Settings.AccountUsername)}");
        builder.AppendLine($"VIP Active: {Settings.AccountVipActive}");
        // Without a manifest, the account limit is shown with a minimum of 1.
        builder.AppendLine($"Max Clients: {(_manifest is null ? Math.Max(1, Settings.AccountMaxClients) : GetEffectiveMaxClients(_manifest))}");
        builder.AppendLine($"Running Clients: {_launchService.CountRunningClients()}");
        builder.AppendLine($"FPS: {Settings.Fps}");
        builder.AppendLine($"Resolution: {Settings.ScreenWidth}x{Settings.ScreenHeight}");
        builder.AppendLine($"Fullscreen: {Settings.Fullscreen}");
        builder.AppendLine($"Sound Enabled: {Settings.SoundEnabled}");
        builder.AppendLine($"Music Volume: {Settings.MusicVolume}");
        builder.AppendLine($"Effect Volume: {Settings.EffectVolume}");
        builder.AppendLine($"Shadows Enabled: {Settings.ShadowsEnabled}");
        builder.AppendLine($"Cursor Style: {Settings.CursorStyle}");
        builder.AppendLine($"Shadow Style: {Settings.ShadowStyle}");
        builder.AppendLine($"Count Effects: {Settings.CountEffectStyle}");
        builder.AppendLine($"Main Cursor: {Settings.MainCursorStyle}");
        builder.AppendLine($"PK Cursor: {Settings.PkCursorStyle}");
        builder.AppendLine($"Shadow Preset: {Settings.ShadowPreset}");
        builder.AppendLine($"Language: {Settings.Language}");
        builder.AppendLine($"Process Scan Enabled: {_manifest?.Security.ProcessScanEnabled.ToString() ?? "unknown"}");
        builder.AppendLine($"Process Blacklist Entries: {_manifest?.Security.ProcessBlacklist.Count.ToString() ?? "default"}");
        builder.AppendLine($"Device Id Hash Prefix: {_deviceIdService.GetHwidHash()[..12]}");
        builder.AppendLine();
        builder.AppendLine("Recent Log");
        builder.AppendLine(_logger.ReadDisplayLog());
        return builder.ToString();
    }
}
