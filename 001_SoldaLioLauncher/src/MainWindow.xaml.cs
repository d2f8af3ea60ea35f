/*
 * Builds the main launcher window. The constructor passes one HttpClient and one logger into the
 * services it gives the view model, and uses first render to confirm the self-update startup. It
 * also blocks closing while the view model refuses it, and runs a Discord presence loop that reads
 * activity and logs through the dispatcher. A nested window shows the full status message, and
 * only one copy of it is open at a time.
 */
using System.IO;
using System.Net.Http;
using System.Windows;
using System.Windows.Input;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Threading;
using SoldaLio.Launcher.Services;
using SoldaLio.Launcher.ViewModels;

namespace SoldaLio.Launcher;

public partial class MainWindow : Window
{
    private Window? _statusDetailsWindow;

    public MainWindow()
    {
        InitializeComponent();
        // ContentRendered fires after the first frame is drawn, so the update startup is confirmed
        // only once the window has actually been shown. If confirmation fails, the launcher shuts
        // down.
        ContentRendered += (_, _) =>
        {
            try
            {
                ((App)Application.Current).ConfirmUpdateWindow();
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException)
            {
                MessageBox.Show("No se pudo confirmar el reinicio de Play. Se conserva su respaldo; volvé a abrir el launcher.", "SoldaLio");
                Application.Current.Shutdown();
            }
        };
        var paths = new LauncherPaths();
        var logger = new LauncherLogger(paths);
        // Redirects are not followed automatically, and each request times out after 90 seconds.
        // This one client is handed to every network service below.
        var http = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false })
        {
            Timeout = TimeSpan.FromSeconds(90)
        };
        var integrity = new IntegrityService(paths, logger);
        DataContext = new MainWindowViewModel(
            new ManifestService(http),
            new PatchService(http, paths, integrity, logger),
            integrity,
            new VersionService(paths),
            new SettingsService(paths),
            new SessionService(http, logger),
            new LauncherAuthService(http, logger),
            new ReportService(http, logger),
            new SecurityService(http, logger),
            new StatusService(http, logger),
            new ProcessScanService(logger),
            new DeviceIdService(),
            new SelfUpdateService(http, paths, logger),
            new LaunchService(paths, logger),
            logger);
        Closing += (_, args) =>
        {
            // Cancelling here keeps the window open whenever the view model reports that the
            // launcher must not close yet.
            if (DataContext is MainWindowViewModel viewModel && !viewModel.CanCloseLauncher())
            {
                args.Cancel = true;
            }
        };
        // Activity is read on the UI dispatcher at Background priority, because the view model
        // belongs to the UI thread. The read honours the cancellation token supplied by the
        // presence service.
        var presence = new DiscordPresenceService(
            async token => await Dispatcher.InvokeAsync(
                () => ((MainWindowViewModel)DataContext).GetDiscordActivity(),
                DispatcherPriority.Background,
                token),
            message =>
            {
                // Once dispatcher shutdown has begun, queued work would not run, so log messages
                // are dropped instead of being posted.
                if (!Dispatcher.HasShutdownStarted)
                {
                    _ = Dispatcher.BeginInvoke(() => logger.Info(message));
                }
            });
        presence.Start();
        // Stops the presence loop when the window closes. The handler is async void, so the window
        // does not wait for disposal to finish.
        Closed += async (_, _) => await presence.DisposeAsync();
    }

    private void Window_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (e.ButtonState == MouseButtonState.Pressed)
        {
            DragMove();
        }
    }

    private void Minimize_Click(object sender, RoutedEventArgs e)
    {
        WindowState = WindowState.Minimized;
    }

    private void ShowStatusDetails_Click(object sender, RoutedEventArgs e)
    {
        // Brings an already open details window forward instead of creating a second one.
        if (_statusDetailsWindow is not null)
        {
            _statusDetailsWindow.Activate();
            return;
        }

        if (DataContext is not MainWindowViewModel viewModel)
        {
            return;
        }

        _statusDetailsWindow = new StatusDetailsWindow(viewModel.StatusMessage)
        {
            Owner = this
        };
        // Clearing the field on close lets the next click create a fresh window.
        _statusDetailsWindow.Closed += (_, _) => _statusDetailsWindow = null;
        _statusDetailsWindow.Show();
    }

    public sealed class StatusDetailsWindow : Window
    {
        public StatusDetailsWindow(string message)
        {
            Title = "Detalle del estado — SoldaLio";
            // Width is the work area minus a 48-pixel margin, clamped to 240..640. A 1920-wide
            // work area gives 640, and a 500-wide one gives 452.
            Width = Math.Min(640, Math.Max(240, SystemParameters.WorkArea.Width - 48));
            Height = Math.Min(400, Math.Max(200, SystemParameters.WorkArea.Height - 48));
            // The minimums never exceed the chosen size. For example, a window 300 wide gets
            // MinWidth 300 rather than 320.
            MinWidth = Math.Min(320, Width);
            MinHeight = Math.Min(220, Height);
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            ShowInTaskbar = false;
            // Uses a resource reference, so the background follows the app brush if that resource
            // changes.
            SetResourceReference(BackgroundProperty, "AppBackgroundBrush");

            var grid = new Grid { Margin = new Thickness(16) };
            grid.RowDefinitions.Add(new RowDefinition());
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

            var text = new TextBox
            {
                Text = message ?? "",
                IsReadOnly = true,
                TextWrapping = TextWrapping.Wrap,
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
                FontSize = 14,
                Padding = new Thickness(10)
            };
            AutomationProperties.SetName(text, "Mensaje completo");
            grid.Children.Add(text);

            var closeButton = new Button
            {
                Content = "Cerrar",
                HorizontalAlignment = HorizontalAlignment.Right,
                MinWidth = 100,
                Margin = new Thickness(0, 12, 0, 0),
                IsCancel = true
            };
            closeButton.Click += (_, _) => Close();
            Grid.SetRow(closeButton, 1);
            grid.Children.Add(closeButton);

            Content = grid;
            // Escape is caught in the preview phase and marked handled, so the text box never
            // receives it and the window closes.
            PreviewKeyDown += (_, args) =>
            {
                if (args.Key == Key.Escape)
                {
                    args.Handled = true;
                    Close();
                }
            };
        }
    }
}
