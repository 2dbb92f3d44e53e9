/*
 * Shows a reminder card at the bottom right listing the day's students and tasks, then closes it
 * after a given number of seconds or when the close button is clicked. Window_Loaded plays the
 * entrance, starts a countdown bar that fills over the full duration, and starts a 100 ms tick
 * counter. CloseWithAnimation fades the card out before closing the window.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using DutyIsland.Models;

namespace DutyIsland.Views;

public partial class ReminderWindow : Window
{
    private readonly DispatcherTimer _countdownTimer;
    private readonly int _duration; // seconds
    /// <summary>
    /// Counts 100 ms timer ticks, not seconds.
    /// </summary>
    private int _elapsed;

    public ReminderWindow(DailyDuty duty, List<string> tasks, int duration)
    {
        InitializeComponent();
        _duration = duration;

        // Names
        NamesText.Text = duty.Students.Count > 0
            ? string.Join(" · ", duty.Students.Select(s => s.Name))
            : "今日暂无安排";

        // Tasks
        TaskList.ItemsSource = tasks;

        // Position at bottom-right
        var workArea = SystemParameters.WorkArea;
        // Uses Width and Height, so both need fixed values, since the constructor runs before
        // layout has produced an actual size.
        Left = workArea.Right - Width - 24;
        Top = workArea.Bottom - Height - 24;

        _countdownTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(100) };
        _countdownTimer.Tick += CountdownTimer_Tick;
    }

    private void Window_Loaded(object sender, RoutedEventArgs e)
    {
        // Slide up animation
        var slideUp = new DoubleAnimation(80, 0, TimeSpan.FromMilliseconds(650))
        {
            EasingFunction = new BackEase { EasingMode = EasingMode.EaseOut, Amplitude = 0.5 }
        };
        var scaleX = new DoubleAnimation(0.85, 1, TimeSpan.FromMilliseconds(550))
        {
            EasingFunction = new BackEase { EasingMode = EasingMode.EaseOut, Amplitude = 0.4 }
        };
        var scaleY = new DoubleAnimation(0.85, 1, TimeSpan.FromMilliseconds(550))
        {
            EasingFunction = new BackEase { EasingMode = EasingMode.EaseOut, Amplitude = 0.4 }
        };
        var fadeIn = new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(400));

        CardTranslate.BeginAnimation(TranslateTransform.YProperty, slideUp);
        CardScale.BeginAnimation(ScaleTransform.ScaleXProperty, scaleX);
        CardScale.BeginAnimation(ScaleTransform.ScaleYProperty, scaleY);
        Card.BeginAnimation(OpacityProperty, fadeIn);

        // Countdown bar
        var barWidth = new DoubleAnimation(0, Width - 60, TimeSpan.FromSeconds(_duration))
        {
            EasingFunction = new CubicEase { EasingMode = EasingMode.EaseInOut }
        };
        TimeBar.BeginAnimation(WidthProperty, barWidth);

        _countdownTimer.Start();
    }

    private void CountdownTimer_Tick(object? sender, EventArgs e)
    {
        _elapsed++;
        // Ten ticks make a second, so a duration of 5 closes on tick 50, and a duration of 0 or
        // less closes on the first tick.
        if (_elapsed >= _duration * 10) // 100ms per tick
        {
            CloseWithAnimation();
        }
    }

    private void Close_Click(object sender, RoutedEventArgs e)
    {
        CloseWithAnimation();
    }

    private void CloseWithAnimation()
    {
        // Stopping the timer first keeps later ticks from starting another close while the fade
        // runs.
        _countdownTimer.Stop();

        var fadeOut = new DoubleAnimation(1, 0, TimeSpan.FromMilliseconds(300));
        var slideDown = new DoubleAnimation(0, 40, TimeSpan.FromMilliseconds(300));

        // The window closes only when the 300 ms fade ends, so the card disappears before the
        // window does.
        fadeOut.Completed += (_, _) => Close();

        Card.BeginAnimation(OpacityProperty, fadeOut);
        CardTranslate.BeginAnimation(TranslateTransform.YProperty, slideDown);
    }
}
