/*
 * Wires up the WPF application. It installs a last-chance handler that logs an unhandled UI
 * exception, shows it and exits, and it allows only one running instance through a named mutex. It
 * then builds the services, passes them to a single MainViewModel and shows the main window. On
 * session end and on exit, the view model's ShutdownCleanupAsync is run to completion before the
 * process continues closing.
 */
using System.IO;
using System.Threading;
using System.Windows;
using AlbeZo.Windows.Services;
using AlbeZo.Windows.ViewModels;

namespace AlbeZo.Windows;

public partial class App : System.Windows.Application
{
    private MainViewModel? _viewModel;
    private Mutex? _singleInstanceMutex;

    protected override void OnStartup(StartupEventArgs e)
    {
        // Registered before the single-instance check, so a failure anywhere after this point is
        // logged and reported.
        DispatcherUnhandledException += (_, args) =>
        {
            LogUnhandledException(args.Exception);
            MessageBox.Show(
                $"خطای غیرمنتظره هنگام اجرای برنامه رخ داد:\n{args.Exception.Message}",
                "پینگ‌راه | PingRah",
                MessageBoxButton.OK,
                MessageBoxImage.Error,
                MessageBoxResult.OK,
                MessageBoxOptions.RtlReading | MessageBoxOptions.RightAlign);
            // Marking the exception handled stops WPF's default crash, and Shutdown(1) then ends
            // the app with exit code 1.
            args.Handled = true;
            Shutdown(1);
        };

        // The mutex is requested as initially owned. createdNew is false when another process
        // already holds this name. It is kept in a field so it lives as long as the app.
        _singleInstanceMutex = new Mutex(true, "PingRah.Windows.SingleInstance", out var createdNew);
        if (!createdNew)
        {
            MessageBox.Show(
                "برنامه پینگ‌راه هم‌اکنون در حال اجراست (آیکون کنار ساعت ویندوز را بررسی کنید).",
                "پینگ‌راه | PingRah",
                MessageBoxButton.OK,
                MessageBoxImage.Information,
                MessageBoxResult.OK,
                MessageBoxOptions.RtlReading | MessageBoxOptions.RightAlign);
            // Returns before _viewModel is set, so OnExit skips cleanup for a rejected second
            // instance.
            Shutdown();
            return;
        }

        base.OnStartup(e);

        var config = new AppConfig();
        var apiClient = new NitroApiClient(config);
        var sessionStore = new SessionStore();
        var dnsAdapterService = new WindowsDnsAdapterService();
        var pingService = new PingService(apiClient);

        _viewModel = new MainViewModel(apiClient, sessionStore, dnsAdapterService, pingService, config);

        var mainWindow = new MainWindow(_viewModel);
        MainWindow = mainWindow;
        mainWindow.Show();
    }

    protected override void OnSessionEnding(SessionEndingCancelEventArgs e)
    {
        if (_viewModel is not null)
        {
            // Blocks until cleanup finishes. OnExit makes the same call, so cleanup can run twice
            // in one shutdown.
            _viewModel.ShutdownCleanupAsync().GetAwaiter().GetResult();
        }
        base.OnSessionEnding(e);
    }

    protected override void OnExit(ExitEventArgs e)
    {
        if (_viewModel is not null)
        {
            _viewModel.ShutdownCleanupAsync().GetAwaiter().GetResult();
        }
        _singleInstanceMutex?.Dispose();
        base.OnExit(e);
    }

    /// <summary>
    /// Any failure while writing the log is swallowed, so the caller still shows its message box.
    /// </summary>
    private static void LogUnhandledException(Exception ex)
    {
        try
        {
            var dir = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "AlbeZo");
            Directory.CreateDirectory(dir);
            File.AppendAllText(
                Path.Combine(dir, "crash.log"),
                $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] {ex}{Environment.NewLine}{Environment.NewLine}");
        }
        catch
        {
            // ignore
        }
    }
}
