/*
 * Shows details of an available update and runs its download and install. Update_Click, or
 * BeginUpdate, enlarges the window, starts a 30 ms render-priority timer and awaits
 * UpdateService.DownloadAsync. Progress reports reach OnProgress, which sets a target percentage,
 * the step indicator, the status text and the speed and ETA, while the timer eases the drawn bar
 * toward that target. After the download the code waits briefly for the bar to nearly fill,
 * applies the update and shuts the application down. On failure it logs details to the temp folder
 * and re-enables the buttons for another attempt.
 */
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using DutyIsland.Services;
using Brush = System.Windows.Media.Brush;
using Brushes = System.Windows.Media.Brushes;

namespace DutyIsland.Views;

public partial class UpdateWindow : Window
{
    private readonly UpdateInfo _info;
    private readonly ConfigService _config;
    private readonly Stopwatch _sw = new();
    /// <summary>
    /// Blocks a second run while one is in progress. It is cleared only on failure.
    /// </summary>
    private bool _busy;

    // 平滑进度动画：目标进度值 + 显示进度值 + 定时器
    private readonly DispatcherTimer _progressTimer;
    /// <summary>
    /// Progress reports write _targetPercent. _displayPercent is what the bar shows, and it lags
    /// behind the target.
    /// </summary>
    private double _targetPercent;
    private double _displayPercent;
    /// <summary>
    /// The last speed sample: bytes read and stopwatch seconds at that moment, used to derive
    /// _speedBytesPerSec.
    /// </summary>
    private long _lastBytes;
    private double _lastBytesAt;
    private double _speedBytesPerSec;

    public UpdateWindow(UpdateInfo info, ConfigService config)
    {
        InitializeComponent();
        _info = info;
        _config = config;

        CurrentVerText.Text = $"当前 v{UpdateService.CurrentVersion}";
        VersionText.Text = $"新版本 v{info.Latest} 已发布";
        TitleText.Text = string.IsNullOrWhiteSpace(info.Title) ? "建议更新到最新版本以获得改进" : info.Title;
        ChangelogBox.Text = string.IsNullOrWhiteSpace(info.Changelog)
            ? "本次更新暂无详细说明。"
            : info.Changelog;
        // Size is in bytes; for example, 5,242,880 shows as 5.0 MB.
        MetaText.Text = $"发布于 {info.PublishedAt}   ·   {info.Size / 1024.0 / 1024:F1} MB"
                        + (info.Force ? "   ·   强制更新" : "");

        // A forced update hides the later button, so there is no way to postpone it from this
        // window.
        if (info.Force)
            LaterBtn.Visibility = Visibility.Collapsed;

        _progressTimer = new DispatcherTimer(DispatcherPriority.Render)
        {
            Interval = TimeSpan.FromMilliseconds(30)
        };
        _progressTimer.Tick += ProgressTimer_Tick;
        // Stops the timer so it no longer touches the controls after the window has closed.
        Closed += (_, _) => _progressTimer.Stop();
    }

    private void ProgressTimer_Tick(object sender, EventArgs e)
    {
        // 指数平滑：每帧逼近目标值 12%
        var diff = _targetPercent - _displayPercent;
        if (Math.Abs(diff) < 0.15)
            _displayPercent = _targetPercent;
        else
            _displayPercent += diff * 0.12;

        // The percentage is clamped to 0..100 for drawing. A 404 px panel gives a 400 px track, so
        // 25% draws 100 px.
        var display = Math.Min(100, Math.Max(0, _displayPercent));
        var newWidth = ActualProgressWidth * display / 100;
        ProgressFill.Width = newWidth;
        PercentText.Text = $"{display:0}%";

        // The timer stops on its own only after the bar has reached a target of 100.
        if (_displayPercent >= _targetPercent && _targetPercent >= 100)
            _progressTimer.Stop();
    }

    /// <summary>
    /// At least 120 px, even before layout has measured the panel.
    /// </summary>
    private double ActualProgressWidth => Math.Max(120, ProgressPanel.ActualWidth - 4);

    // 供外部直接开始更新
    public void BeginUpdate() => Update_Click(this, new RoutedEventArgs());

    private async void Update_Click(object sender, RoutedEventArgs e)
    {
        if (_busy) return;
        _busy = true;
        UpdateBtn.IsEnabled = false;
        LaterBtn.IsEnabled = false;
        ProgressPanel.Visibility = Visibility.Visible;
        // The window gains the 144 px progress row on the first attempt. Moving up 72 px, half of
        // that, keeps it roughly centred; a retry keeps its place.
        if (ProgressRow.Height.Value != 144) Top -= 72;
        ProgressRow.Height = new GridLength(144);
        Height = 644;  // 进度面板增大，窗口相应加高

        StatusText.Foreground = Brushes.DeepSkyBlue;
        StatusText.Text = "正在准备更新…";
        // Resets the bar, the percentages and the speed sample, so a retry starts from zero rather
        // than from the previous attempt's values.
        _displayPercent = 0;
        _targetPercent = 0;
        ProgressFill.Width = 0;
        PercentText.Text = "0%";
        _sw.Restart();
        _lastBytes = 0;
        _lastBytesAt = 0;
        _speedBytesPerSec = 0;
        _progressTimer.Start();

        try
        {
            // A Progress<T> created here captures the UI context, so OnProgress runs on the UI
            // thread and may touch controls.
            var progress = new Progress<UpdateProgress>(OnProgress);
            var dir = await UpdateService.DownloadAsync(_info, progress);
            _targetPercent = 100;
            // 等动画跑到 99.5% 后再切换界面
            var waitSw = Stopwatch.StartNew();
            // Waits at most 3 s for the easing to catch up, so the bar visibly fills before the
            // status changes.
            while (_displayPercent < 99.5 && waitSw.ElapsedMilliseconds < 3000)
                await Task.Delay(30);

            StatusText.Foreground = Brushes.LightGreen;
            StatusText.Text = "下载完成，即将自动重启完成更新…";
            UpdateService.Apply(dir);
            Application.Current.Shutdown();
        }
        catch (Exception ex)
        {
            // Logging is best effort. Any exception from writing the log is swallowed, so the
            // failure message below still shows.
            try
            {
                File.WriteAllText(Path.Combine(Path.GetTempPath(), "DutyIslandUpdate", "update-error.log"),
                    $"URL={_info.DownloadUrl}\r\nSIZE={_info.Size}\r\nSHA={_info.Sha256}\r\n{ex}");
            }
            catch { }
            _progressTimer.Stop();
            StatusText.Foreground = Brushes.OrangeRed;
            StatusText.Text = "更新失败：" + ex.Message;
            // Re-enabling both buttons and clearing _busy allows a retry. The progress panel stays
            // visible, and because the row is already 144 px the window does not move again.
            UpdateBtn.IsEnabled = true;
            LaterBtn.IsEnabled = true;
            _busy = false;
        }
    }

    private void OnProgress(UpdateProgress p)
    {
        // Every report moves the target, whatever its stage. The timer does the animating.
        _targetPercent = p.Percent;

        switch (p.Stage)
        {
            case UpdateStage.Preparing:
                SetStep(0);
                StepLabel.Text = "准备更新…";
                StatusText.Foreground = Brushes.DeepSkyBlue;
                StatusText.Text = "正在连接更新服务器…";
                break;

            case UpdateStage.Downloading:
                SetStep(1);
                StepLabel.Text = "下载更新包 (1/4)";
                StatusText.Foreground = Brushes.DeepSkyBlue;
                StatusText.Text = "正在下载更新包…";
                {
                    var elapsed = _sw.Elapsed.TotalSeconds;
                    // 速度采样：累积 0.2 秒后计算一次（避免瞬时抖动）
                    if (elapsed > _lastBytesAt + 0.2 && p.BytesRead > _lastBytes)
                    {
                        _speedBytesPerSec = (p.BytesRead - _lastBytes) / (elapsed - _lastBytesAt);
                        _lastBytes = p.BytesRead;
                        _lastBytesAt = elapsed;
                    }
                    SpeedText.Text = _speedBytesPerSec > 0 ? FormatSpeed(_speedBytesPerSec) : "";

                    // ETA is remaining bytes divided by speed, shown as minutes:seconds. It stays
                    // blank until a speed exists, or when nothing remains.
                    var remaining = p.TotalBytes - p.BytesRead;
                    if (_speedBytesPerSec > 0 && remaining > 0)
                        EtaText.Text = $"剩余 {TimeSpan.FromSeconds(remaining / _speedBytesPerSec):mm\\:ss}";
                    else
                        EtaText.Text = "";
                }
                break;

            case UpdateStage.Verifying:
                SetStep(2);
                StepLabel.Text = "校验完整性 (2/4)";
                StatusText.Foreground = Brushes.DeepSkyBlue;
                StatusText.Text = "正在校验更新包完整性…";
                SpeedText.Text = "";
                EtaText.Text = "";
                break;

            case UpdateStage.Extracting:
                SetStep(3);
                StepLabel.Text = "解压文件 (3/4)";
                StatusText.Foreground = Brushes.DeepSkyBlue;
                StatusText.Text = "正在解压更新文件…";
                break;

            case UpdateStage.Installing:
                SetStep(4);
                StepLabel.Text = "安装更新 (4/4)";
                StatusText.Foreground = Brushes.LightGreen;
                StatusText.Text = "校验通过，正在安装更新…";
                break;

            case UpdateStage.Done:
                SetStep(4);
                StepLabel.Text = "更新完成";
                break;
        }
    }

    // 更新步骤指示器：activeIndex 从 0 开始，5 个步骤对应 0~4
    private void SetStep(int activeIndex)
    {
        // Steps before activeIndex and the active step share the filled colour, and the rest take
        // the idle colour. Done reuses index 4, so all five end up filled.
        Border[] steps = { Step1, Step2, Step3, Step4, Step5 };
        for (var i = 0; i < steps.Length; i++)
        {
            var isDone = i < activeIndex;
            var isActive = i == activeIndex;
            steps[i].Background = (isDone || isActive)
                ? (Brush)new BrushConverter().ConvertFromString("#5B8DEF")!
                : (Brush)new BrushConverter().ConvertFromString("#3A3A3C")!;
            steps[i].BorderThickness = new Thickness(0);

            // 改变文字颜色
            if (steps[i].Child is TextBlock tb)
                tb.Foreground = Brushes.White;
        }

        // 移动进度填充条宽度
        var panelWidth = Math.Max(120, ProgressPanel.ActualWidth - 22);
        StepLineFill.Width = panelWidth * activeIndex / 4.0;
    }

    /// <summary>
    /// Example: 1,572,864 gives 1.5 MB/s, 2048 gives 2 KB/s, and 500 gives 500 B/s.
    /// </summary>
    private static string FormatSpeed(double bytesPerSec)
    {
        if (bytesPerSec >= 1024 * 1024) return $"{bytesPerSec / 1024.0 / 1024:F1} MB/s";
        if (bytesPerSec >= 1024) return $"{bytesPerSec / 1024.0:F0} KB/s";
        return $"{bytesPerSec:F0} B/s";
    }

    private void Later_Click(object sender, RoutedEventArgs e)
    {
        // The version is remembered only for updates that are not forced. For a forced update the
        // button is hidden anyway.
        if (!_info.Force)
        {
            _config.Config.SkippedUpdateVersion = _info.Latest;
            _config.Save();
        }
        Close();
    }
}
