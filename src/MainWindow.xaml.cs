/*
 * Code-behind for the main window. It binds to the view model and drives it with a one-second tick
 * and a 30-second automatic IP check. It also keeps a tray icon whose right-to-left menu restores
 * the window, toggles the connection, opens plans or exits. Closing is intercepted: the first
 * close is cancelled, ShutdownCleanupAsync is awaited, then _forceExit is set and the application
 * shut down. That shutdown closes the window again, and this time the timers and tray icon are
 * torn down. Minimizing hides the window to the tray.
 */
using System.Drawing;
using System.IO;
using System.Windows;
using System.Windows.Forms;
using AlbeZo.Windows.ViewModels;

namespace AlbeZo.Windows;

public partial class MainWindow : Window
{
    private readonly MainViewModel _viewModel;
    private readonly System.Windows.Threading.DispatcherTimer _secondTimer;
    private readonly System.Windows.Threading.DispatcherTimer _autoIpTimer;
    private readonly System.Windows.Forms.NotifyIcon _trayIcon;
    private System.Drawing.Icon? _loadedTrayIcon;
    /// <summary>
    /// Set only after cleanup has completed. It decides whether Closing cancels and cleans up, or
    /// lets the close proceed and disposes.
    /// </summary>
    private bool _forceExit = false;

    public MainWindow(MainViewModel viewModel)
    {
        _viewModel = viewModel;
        // DataContext is assigned before InitializeComponent, so XAML bindings resolve against the
        // view model from the start.
        DataContext = _viewModel;
        InitializeComponent();

        _secondTimer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        _secondTimer.Tick += (_, _) => _viewModel.TickSecond();

        _autoIpTimer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(30) };
        // DispatcherTimer does not wait for the previous async check, so a new tick fires every 30
        // seconds regardless.
        _autoIpTimer.Tick += async (_, _) => await _viewModel.RunAutoIpCheckAsync();

        _trayIcon = CreateTrayIcon();

        Loaded += MainWindow_Loaded;
        Closing += MainWindow_Closing;
    }

    private NotifyIcon CreateTrayIcon()
    {
        try
        {
            // If the resource is missing or unreadable, _loadedTrayIcon stays null and the tray
            // falls back to SystemIcons.Shield.
            var iconStream = System.Windows.Application.GetResourceStream(new Uri("pack://application:,,,/PingRah;component/Assets/Images/app.ico", UriKind.Absolute));
            if (iconStream is not null)
            {
                using var ms = new MemoryStream();
                iconStream.Stream.CopyTo(ms);
                // Rewound after copying so the Icon constructor reads the stream from its start.
                ms.Position = 0;
                _loadedTrayIcon = new System.Drawing.Icon(ms);
            }
        }
        catch
        {
            // fallback later
        }

        var menu = new System.Windows.Forms.ContextMenuStrip();
        menu.RightToLeft = System.Windows.Forms.RightToLeft.Yes;
        menu.Items.Add("نمایش پنجره پینگ‌راه", null, (_, _) => RestoreFromTray());
        // Runs the command through the window's dispatcher.
        menu.Items.Add("اتصال / قطع اتصال", null, (_, _) => Dispatcher.Invoke(() => _viewModel.ToggleConnectCommand.Execute(null)));
        menu.Items.Add("خرید / تمدید در سایت", null, (_, _) => _viewModel.OpenPlansCommand.Execute(null));
        menu.Items.Add(new System.Windows.Forms.ToolStripSeparator());
        menu.Items.Add("خروج و بازگردانی DNS", null, async (_, _) => await ExitAndRestoreAsync());

        var icon = new System.Windows.Forms.NotifyIcon
        {
            Text = "پینگ‌راه | PingRah Smart DNS",
            Icon = _loadedTrayIcon ?? System.Drawing.SystemIcons.Shield,
            Visible = true,
            ContextMenuStrip = menu
        };

        icon.DoubleClick += (_, _) => RestoreFromTray();
        return icon;
    }

    private async void MainWindow_Loaded(object sender, RoutedEventArgs e)
    {
        // Timers start before InitializeAsync is awaited, so ticks can arrive while initialization
        // is still running.
        _secondTimer.Start();
        _autoIpTimer.Start();
        await _viewModel.InitializeAsync();
    }

    private async void MainWindow_Closing(object? sender, System.ComponentModel.CancelEventArgs e)
    {
        if (!_forceExit)
        {
            // Cancel must be set before the await, because the handler returns to WPF at its first
            // await.
            e.Cancel = true;
            await ExitAndRestoreAsync();
            return;
        }

        // Reached only on the close triggered by Application.Shutdown after _forceExit is true.
        _secondTimer.Stop();
        _autoIpTimer.Stop();
        _trayIcon.Visible = false;
        _trayIcon.Dispose();
        _loadedTrayIcon?.Dispose();
    }

    private async Task ExitAndRestoreAsync()
    {
        if (_forceExit)
        {
            return;
        }

        await _viewModel.ShutdownCleanupAsync();
        _forceExit = true;
        // Shutdown closes this window again, which runs MainWindow_Closing's disposal path.
        System.Windows.Application.Current.Shutdown();
    }

    private void RestoreFromTray()
    {
        Show();
        WindowState = WindowState.Normal;
        Activate();
    }

    private void Header_MouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        if (e.LeftButton == System.Windows.Input.MouseButtonState.Pressed)
        {
            DragMove();
        }
    }

    private async void CloseButton_Click(object sender, RoutedEventArgs e)
    {
        await ExitAndRestoreAsync();
    }

    private void MinimizeButton_Click(object sender, RoutedEventArgs e)
    {
        // Hide removes the window from view; the tray double-click or the first menu item brings
        // it back. The balloon appears for 2000 ms only while connected.
        Hide();
        if (_viewModel.IsConnected)
        {
            _trayIcon.ShowBalloonTip(2000, "پینگ‌راه | PingRah", "سپر پینگ‌راه در پس‌زمینه فعال است.", System.Windows.Forms.ToolTipIcon.Info);
        }
    }

    private void SubscriptionCard_MouseLeftButtonUp(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        _viewModel.OpenPlansCommand.Execute(null);
    }

    private void Toast_MouseLeftButtonUp(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        _viewModel.DismissToastCommand.Execute(null);
    }
    internal void DisposeTrayForTest()
    {
        _secondTimer.Stop();
        _autoIpTimer.Stop();
        _trayIcon.Visible = false;
        _trayIcon.Dispose();
        _loadedTrayIcon?.Dispose();
    }
    /// <summary>
    /// Each department handler stores a fixed department string on the view model.
    /// </summary>
    private void DeptTech_Checked(object sender, RoutedEventArgs e)
    {
        if (_viewModel != null) _viewModel.TicketDepartment = "technical";
    }

    private void DeptBilling_Checked(object sender, RoutedEventArgs e)
    {
        if (_viewModel != null) _viewModel.TicketDepartment = "billing";
    }

    private void DeptConsole_Checked(object sender, RoutedEventArgs e)
    {
        if (_viewModel != null) _viewModel.TicketDepartment = "console";
    }
}
