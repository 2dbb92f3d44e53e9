/*
 * Shows a click-through strip at the top centre of the screen, with its content bound to an
 * IslandViewModel built from the injected services. After loading, the window centres itself. When
 * animations are enabled, it also slides and fades in while its chips pop in one after another.
 * The click-through style set in OnSourceInitialized blocks mouse events, so a 100 ms timer
 * compares the cursor with the window bounds instead, and fades the island to 0.3 opacity while
 * the cursor is over it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using DutyIsland.ViewModels;
using DutyIsland.Services;

namespace DutyIsland.Views;

public partial class IslandWindow : Window
{
    /// <summary>
    /// Owned by this window and bound as its DataContext; OnConfigChanged asks it to refresh.
    /// </summary>
    private readonly IslandViewModel _vm;
    private readonly ConfigService _config;
    private readonly DispatcherTimer _hoverTimer;
    /// <summary>
    /// Read only in Window_Loaded, so a change after the window has loaded alters no animation.
    /// </summary>
    private bool _animationsEnabled;

    /// <summary>
    /// Hover fading needs polling because the window is click-through and never receives mouse
    /// events. The cursor is checked every 100 ms for as long as the window lives, except during
    /// the entrance fade.
    /// </summary>
    public IslandWindow(ConfigService config, DutyService duty, WeatherService weather)
    {
        InitializeComponent();

        _config = config;
        _vm = new IslandViewModel(config, duty, weather);
        DataContext = _vm;
        _animationsEnabled = config.Config.AnimationsEnabled;

        // The handler calls the view model's Refresh on every configuration change.
        _config.ConfigChanged += OnConfigChanged;

        _hoverTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(100) };
        _hoverTimer.Tick += HoverTimer_Tick;
        _hoverTimer.Start();
    }

    private void OnConfigChanged()
    {
        _animationsEnabled = _config.Config.AnimationsEnabled;
        _vm.Refresh();
    }

    private void Window_Loaded(object sender, RoutedEventArgs e)
    {
        // Positioning waits for Loaded because it needs ActualWidth, which is only known after
        // layout.
        PositionAtTopCenter();

        // Reposition when size changes
        SizeChanged += (_, _) => PositionAtTopCenter();

        if (_animationsEnabled)
        {
            PlayEntranceAnimation();
            PlayChipEntrance();
        }
    }

    private void PlayEntranceAnimation()
    {
        // The island starts 70 units above its place, fully transparent and at 85% size, and all
        // four animations run together for 700 ms; BackEase with amplitude 0.4 lets the scale
        // overshoot slightly past 1 before settling.
        var slideUp = new DoubleAnimation(-70, 0, TimeSpan.FromMilliseconds(700))
        {
            EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut }
        };
        var fadeIn = new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(700))
        {
            EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut }
        };
        var scaleX = new DoubleAnimation(0.85, 1, TimeSpan.FromMilliseconds(700))
        {
            EasingFunction = new BackEase { EasingMode = EasingMode.EaseOut, Amplitude = 0.4 }
        };
        var scaleY = new DoubleAnimation(0.85, 1, TimeSpan.FromMilliseconds(700))
        {
            EasingFunction = new BackEase { EasingMode = EasingMode.EaseOut, Amplitude = 0.4 }
        };

        // Hover fading waits for the entrance fade, which it would otherwise cut short.
        _hoverTimer.Stop();
        fadeIn.Completed += (_, _) => _hoverTimer.Start();

        IslandTranslate.BeginAnimation(TranslateTransform.YProperty, slideUp);
        IslandBorder.BeginAnimation(OpacityProperty, fadeIn);
        IslandScale.BeginAnimation(ScaleTransform.ScaleXProperty, scaleX);
        IslandScale.BeginAnimation(ScaleTransform.ScaleYProperty, scaleY);
    }

    private void PlayChipEntrance()
    {
        // Find all Border children with rounded corners (chips)
        var chips = FindVisualChildren<Border>(IslandBorder)
            .Where(b => b.CornerRadius.TopLeft == 16) // chip corner radius
            .ToList();

        // Chips follow the depth-first order of FindVisualChildren, and each starts 80 ms after
        // the previous one: chip 0 at 200 ms, chip 1 at 280 ms, chip 2 at 360 ms.
        for (int i = 0; i < chips.Count; i++)
        {
            Border chip = chips[i];
            ScaleTransform? transform = chip.RenderTransform as ScaleTransform;
            // A chip without a ScaleTransform, including one that carries another kind of
            // transform, gets a new ScaleTransform in its place.
            if (transform == null)
            {
                transform = new ScaleTransform();
                chip.RenderTransform = transform;
            }
            chip.RenderTransformOrigin = new Point(0.5, 0.5);

            var opacity = new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(450))
            {
                BeginTime = TimeSpan.FromMilliseconds(200 + i * 80),
                EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut }
            };
            var scaleX = new DoubleAnimation(0.7, 1, TimeSpan.FromMilliseconds(450))
            {
                BeginTime = TimeSpan.FromMilliseconds(200 + i * 80),
                EasingFunction = new BackEase { EasingMode = EasingMode.EaseOut, Amplitude = 0.5 }
            };
            var scaleY = new DoubleAnimation(0.7, 1, TimeSpan.FromMilliseconds(450))
            {
                BeginTime = TimeSpan.FromMilliseconds(200 + i * 80),
                EasingFunction = new BackEase { EasingMode = EasingMode.EaseOut, Amplitude = 0.5 }
            };

            chip.BeginAnimation(OpacityProperty, opacity);
            transform.BeginAnimation(ScaleTransform.ScaleXProperty, scaleX);
            transform.BeginAnimation(ScaleTransform.ScaleYProperty, scaleY);
        }
    }

    private void PositionAtTopCenter()
    {
        var workArea = SystemParameters.WorkArea;
        // Centres the window horizontally on the primary screen width, so a 400-wide window on a
        // 1920 screen gets Left 760; Top sits 8 units below the top of the work area.
        Left = (SystemParameters.PrimaryScreenWidth - ActualWidth) / 2;
        Top = workArea.Top + 8;
    }

    // ── Mouse hover ──
    private void HoverTimer_Tick(object? sender, EventArgs e)
    {
        // The cursor comes in physical pixels; Left and Top are device-independent units.
        System.Drawing.Point cursor = System.Windows.Forms.Cursor.Position;
        DpiScale dpi = VisualTreeHelper.GetDpi(this);
        // At 150% scaling DpiScaleX is 1.5, so a cursor at physical X 1500 maps to 1000.
        var mouse = new Point(cursor.X / dpi.DpiScaleX, cursor.Y / dpi.DpiScaleY);
        int left = (int)Left;
        int top = (int)Top;
        int right = left + (int)ActualWidth;
        int bottom = top + (int)ActualHeight;

        bool isOver = mouse.X >= left && mouse.X <= right && mouse.Y >= top && mouse.Y <= bottom;
        double target = isOver ? 0.3 : 1.0;

        // The 0.02 tolerance keeps a fresh animation from starting on every tick once opacity
        // already sits at its target.
        if (Math.Abs(IslandBorder.Opacity - target) > 0.02)
        {
            // Only a target is given, so the fade starts from the current opacity, even midway
            // through an earlier fade or at the held end value of the entrance fade.
            var anim = new DoubleAnimation(target, TimeSpan.FromMilliseconds(200))
            {
                EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut }
            };
            IslandBorder.BeginAnimation(OpacityProperty, anim);
        }
    }

    // ── Click-through (WS_EX_TRANSPARENT) ──
    [DllImport("user32.dll")]
    private static extern int GetWindowLong(IntPtr hwnd, int index);

    [DllImport("user32.dll")]
    private static extern int SetWindowLong(IntPtr hwnd, int index, int newStyle);

    /// <summary>
    /// GWL_EXSTYLE selects the extended style word, and 32 is the WS_EX_TRANSPARENT bit.
    /// </summary>
    private const int GWL_EXSTYLE = -20;
    private const int WS_EX_TRANSPARENT = 32;

    protected override void OnSourceInitialized(EventArgs e)
    {
        base.OnSourceInitialized(e);

        // Make window click-through (WS_EX_TRANSPARENT)
        IntPtr hwnd = new WindowInteropHelper(this).Handle;
        // The existing extended style is read and OR-ed with the transparent flag, so the other
        // extended styles are kept.
        int exStyle = GetWindowLong(hwnd, GWL_EXSTYLE);
        SetWindowLong(hwnd, GWL_EXSTYLE, exStyle | WS_EX_TRANSPARENT);
    }

    // ── Helper ──
    private static IEnumerable<T> FindVisualChildren<T>(DependencyObject parent) where T : DependencyObject
    {
        // Walks the visual tree lazily and depth-first, yielding a match before its descendants; a
        // match is still searched further, so nested matches are all returned.
        var count = VisualTreeHelper.GetChildrenCount(parent);
        for (int i = 0; i < count; i++)
        {
            var child = VisualTreeHelper.GetChild(parent, i);
            if (child is T typed)
                yield return typed;

            foreach (var descendant in FindVisualChildren<T>(child))
                yield return descendant;
        }
    }
}
