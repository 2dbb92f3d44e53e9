/*
 * Keeps one copy of the app running and connects the tray icon, timers and windows to a shared set
 * of services. On startup the process claims a named mutex; if another process already holds it,
 * this launch tries to raise that process's window and then shuts down. Otherwise it loads the
 * config, builds the duty and weather services, and shows the island window. It then starts a
 * 30-second reminder check and a 30-minute weather refresh. The --settings, --reminder and
 * --update switches act once at launch and suppress both the welcome window and the delayed
 * automatic update check.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using DutyIsland.Services;
using DutyIsland.Views;
using Drawing = System.Drawing;
using Forms = System.Windows.Forms;

namespace DutyIsland;

public partial class App : Application
{
    /// <summary>
    /// Static fields hold the shared services and windows so the static methods called from the
    /// tray menu can reach them; they stay null until OnStartup fills them, and most methods return
    /// early while they are null.
    /// </summary>
    private static ConfigService? _configService;
    private static DutyService? _dutyService;
    private static WeatherService? _weatherService;
    private static IslandWindow? _islandWindow;
    private static Forms.NotifyIcon? _trayIcon;
    private static SettingsWindow? _settingsWindow;
    private static DispatcherTimer? _reminderTimer;
    private static DispatcherTimer? _weatherTimer;
    /// <summary>
    /// Stays true while CheckForUpdatesAsync is awaiting a result, so an overlapping call returns
    /// at once instead of opening a second update window.
    /// </summary>
    private static bool _updateChecking;
    private static Mutex? _instanceMutex;
    private const string MutexName = "DutyIsland_SingleInstance";
    /// <summary>
    /// The Win32 ShowWindow command that restores a minimized window before it is brought to the
    /// foreground.
    /// </summary>
    private const int SwRestore = 9;
    private static DetailWindow? _detailWindow;
    /// <summary>
    /// Holds the yyyy-MM-dd date of the last timed reminder, so the timer shows at most one
    /// reminder per day; it starts empty and matches no date.
    /// </summary>
    private static string _lastReminderDate = string.Empty;
    /// <summary>
    /// These lock objects guard the check-then-create steps for the settings and detail window
    /// fields.
    /// </summary>
    private static readonly object SettingsLock = new object();
    private static readonly object DetailLock = new object();

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        // The mutex is created already owned; createdNew is false when another process already
        // made one with this name.
        _instanceMutex = new Mutex(true, MutexName, out var createdNew);
        if (!createdNew)
        {
            // This process does not own the existing mutex, so its handle is dropped before the
            // app exits.
            _instanceMutex.Dispose();
            _instanceMutex = null;
            BringExistingInstanceToFront();
            Shutdown();
            return;
        }

        // The config must be loaded before DutyService, the windows or any check below read
        // Config.
        _configService = new ConfigService();
        _configService.Load();
        _dutyService = new DutyService(_configService);
        _weatherService = new WeatherService();
        _weatherService.LoadCache();
        _islandWindow = new IslandWindow(_configService, _dutyService, _weatherService);
        _islandWindow.Show();

        // Any launch switch counts as a command, and a command suppresses both the welcome window
        // and the automatic update check.
        bool hasCommand = e.Args.Contains("--settings") || e.Args.Contains("--reminder") || e.Args.Contains("--update");
        if (!_configService.Config.SetupCompleted && !hasCommand) ShowWelcome();

        SetupTray();
        SetupReminder();
        SetupWeather();

        if (e.Args.Contains("--settings")) OpenSettings();
        if (e.Args.Contains("--reminder")) ShowReminder();
        // These calls are started without waiting; the update check runs in the background.
        if (e.Args.Contains("--update")) _ = ForceUpdateAsync();
        if (_configService.Config.SetupCompleted && !hasCommand) _ = AutoCheckUpdateAsync();
    }

    /// <summary>
    /// Runs for the --update switch. If the check fails (null) or finds nothing newer, the whole
    /// app shuts down. Otherwise it opens the update window and starts the update at once, without
    /// looking at the skipped version.
    /// </summary>
    private static async Task ForceUpdateAsync()
    {
        if (_configService == null) return;
        var info = await UpdateService.CheckAsync();
        if (info == null || !info.HasUpdate)
        {
            Current.Shutdown();
            return;
        }
        await Current.Dispatcher.InvokeAsync(() =>
        {
            var window = new UpdateWindow(info, _configService);
            window.Show();
            window.Activate();
            window.BeginUpdate();
        });
    }

    private void SetupTray()
    {
        // The tray icon is drawn at runtime by CreateTrayIcon rather than loaded from a file.
        _trayIcon = new Forms.NotifyIcon { Icon = CreateTrayIcon(), Text = "班级值日 · DutyIsland", Visible = true };
        var menu = new Forms.ContextMenuStrip();
        menu.Items.Add(new Forms.ToolStripMenuItem("今日值日", null, (_, _) => OpenDetail()));
        menu.Items.Add(new Forms.ToolStripMenuItem("显示/隐藏灵动岛", null, (_, _) => ToggleIsland()));
        menu.Items.Add(new Forms.ToolStripMenuItem("立即提醒", null, (_, _) => ShowReminder()));
        menu.Items.Add(new Forms.ToolStripMenuItem("检查更新", null, (_, _) => _ = CheckForUpdatesAsync(true)));
        menu.Items.Add(new Forms.ToolStripMenuItem("设置...", null, (_, _) => OpenSettings()));
        menu.Items.Add(new Forms.ToolStripSeparator());
        menu.Items.Add(new Forms.ToolStripMenuItem("退出", null, (_, _) => ExitApp()));
        _trayIcon.ContextMenuStrip = menu;
        _trayIcon.DoubleClick += (_, _) => OpenDetail();
    }

    private void SetupWeather()
    {
        // The weather is refreshed once right away and then on every 30-minute tick. The returned
        // tasks are not awaited.
        _ = RefreshWeather();
        _weatherTimer = new DispatcherTimer { Interval = TimeSpan.FromMinutes(30) };
        _weatherTimer.Tick += (_, _) => _ = RefreshWeather();
        _weatherTimer.Start();
    }

    private static async Task RefreshWeather()
    {
        if (_configService == null || _weatherService == null) return;
        var cfg = _configService.Config;
        // With auto-locate on, a null city is passed together with the flag, so the weather
        // service chooses the location.
        string? city = cfg.WeatherAutoLocate ? null : cfg.WeatherCity;
        await _weatherService.RefreshAsync(city, cfg.WeatherAutoLocate);
    }

    private void SetupReminder()
    {
        // Each 30-second tick is compared with a 2-minute window, so at least one tick falls
        // inside it. For example, with ReminderTime "07:30", a tick at 07:31:10 gives a diff of
        // about 1.17 minutes and fires. A tick at 07:32:00 gives exactly 2 and does not. If the
        // app starts at 07:35, that day's reminder is missed.
        _reminderTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(30) };
        _reminderTimer.Tick += (_, _) =>
        {
            var cfg = _configService?.Config;
            if (cfg == null || !cfg.ReminderEnabled) return;
            var now = DateTime.Now;
            var today = now.ToString("yyyy-MM-dd");
            if (_lastReminderDate == today) return;
            // If ReminderTime cannot be parsed, timed reminders never fire, and no error is shown.
            if (TimeSpan.TryParse(cfg.ReminderTime, out var time))
            {
                var diff = now.TimeOfDay - time;
                if (diff.TotalMinutes >= 0 && diff.TotalMinutes < 2)
                {
                    _lastReminderDate = today;
                    ShowReminder();
                }
            }
        };
        _reminderTimer.Start();
    }

    /// <summary>
    /// This is used both by the timer and by the tray and --reminder paths. It does not check
    /// ReminderEnabled or the daily date, so a manual call always shows a reminder.
    /// </summary>
    public static void ShowReminder()
    {
        if (_configService == null || _dutyService == null) return;
        var cfg = _configService.Config;
        var duty = _dutyService.GetDuty(DateTime.Today);
        // Each task is shown as its icon, a space, and its name.
        var tasks = cfg.Tasks.Select(t => t.Icon + " " + t.Name).ToList();
        new ReminderWindow(duty, tasks, cfg.ReminderDuration).Show();
    }

    /// <summary>
    /// Keeps at most one detail window. The Closed handler clears the field, so the next call
    /// builds a new window whose constructor reads the current day's duty. While the window is
    /// open, it is reused as is.
    /// </summary>
    public static void OpenDetail()
    {
        lock (DetailLock)
        {
            if (_detailWindow == null)
            {
                if (_configService == null || _dutyService == null) return;
                _detailWindow = new DetailWindow(_configService, _dutyService);
                _detailWindow.Closed += (_, _) => _detailWindow = null;
            }
        }
        // A hidden window is shown again, and Activate brings the window to the front in either
        // case.
        if (!_detailWindow.IsVisible) _detailWindow.Show();
        _detailWindow.Activate();
    }

    public static void ToggleIsland()
    {
        if (_islandWindow == null) return;
        if (_islandWindow.IsVisible)
        {
            _islandWindow.Hide();
            return;
        }
        _islandWindow.Show();
    }

    private static async Task AutoCheckUpdateAsync()
    {
        // The automatic check waits 8 seconds after startup before it contacts the update service.
        await Task.Delay(TimeSpan.FromSeconds(8));
        await CheckForUpdatesAsync(false);
    }

    /// <summary>
    /// The manual flag decides whether failure or "already up to date" is reported in a message
    /// box, and whether a skipped version can still be offered.
    /// </summary>
    public static async Task CheckForUpdatesAsync(bool manual = false)
    {
        if (_updateChecking || _configService == null) return;
        _updateChecking = true;
        try
        {
            var info = await UpdateService.CheckAsync();
            if (info == null)
            {
                if (manual) MessageBox.Show("暂时无法连接更新服务器，请稍后再试。", "检查更新", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            if (!info.HasUpdate)
            {
                if (manual) MessageBox.Show($"当前已是最新版本 v{UpdateService.CurrentVersion}。", "检查更新", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            // An automatic check stays silent when the latest version equals the one stored as
            // skipped, unless the update is marked Force.
            if (!manual && !info.Force && info.Latest == _configService.Config.SkippedUpdateVersion) return;
            await Current.Dispatcher.InvokeAsync(() =>
            {
                var window = new UpdateWindow(info, _configService);
                window.Show();
                window.Activate();
            });
        }
        finally
        {
            // The flag is reset in finally, so an exception from the check does not block later
            // checks.
            _updateChecking = false;
        }
    }

    public static void ShowWelcome()
    {
        if (_configService == null) return;
        var window = new WelcomeWindow(_configService) { Topmost = true };
        window.Show();
        window.Activate();
    }

    /// <summary>
    /// Uses the same single-window pattern as OpenDetail. The weather service is passed to the
    /// settings window alongside the config.
    /// </summary>
    public static void OpenSettings()
    {
        lock (SettingsLock)
        {
            if (_settingsWindow == null)
            {
                if (_configService == null) return;
                _settingsWindow = new SettingsWindow(_configService, _weatherService);
                _settingsWindow.Closed += (_, _) => _settingsWindow = null;
            }
        }
        if (!_settingsWindow.IsVisible) _settingsWindow.Show();
        _settingsWindow.Activate();
    }

    public static void ExitApp()
    {
        // The tray icon is disposed before shutdown, and OnExit disposes it again.
        _trayIcon?.Dispose();
        Current.Shutdown();
    }

    /// <summary>
    /// Looks for other processes named DutyIsland, skipping this one, and restores and focuses each
    /// one that has a main window handle. Any exception is swallowed, so this launch still shuts
    /// down.
    /// </summary>
    private static void BringExistingInstanceToFront()
    {
        try
        {
            foreach (var process in Process.GetProcessesByName("DutyIsland"))
            {
                if (process.Id == Environment.ProcessId) continue;
                nint handle = process.MainWindowHandle;
                if (handle != IntPtr.Zero)
                {
                    NativeMethods.ShowWindow(handle, SwRestore);
                    NativeMethods.SetForegroundWindow(handle);
                }
            }
        }
        catch
        {
        }
    }

    protected override void OnExit(ExitEventArgs e)
    {
        _trayIcon?.Dispose();
        // Releasing the mutex handle on exit lets a later launch create the mutex again and become
        // the running instance.
        _instanceMutex?.Dispose();
        _instanceMutex = null;
        base.OnExit(e);
    }

    /// <summary>
    /// Draws a 32×32 icon: a blue square inset 2 pixels on a transparent background, with a
    /// three-point white check mark. The result is converted to an icon handle.
    /// </summary>
    private static Drawing.Icon CreateTrayIcon()
    {
        using var bitmap = new Drawing.Bitmap(32, 32);
        using var g = Drawing.Graphics.FromImage(bitmap);
        g.Clear(Drawing.Color.Transparent);
        g.SmoothingMode = Drawing.Drawing2D.SmoothingMode.AntiAlias;
        using var brush = new Drawing.SolidBrush(Drawing.Color.FromArgb(91, 141, 239));
        g.FillRectangle(brush, 2, 2, 28, 28);
        using var pen = new Drawing.Pen(Drawing.Color.White, 3f);
        g.DrawLines(pen, new[] { new Drawing.Point(9, 17), new Drawing.Point(14, 22), new Drawing.Point(23, 11) });
        return Drawing.Icon.FromHandle(bitmap.GetHicon());
    }
}
