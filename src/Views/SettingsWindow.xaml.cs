/*
 * Hosts the settings screen. A view model built from the config and optional weather services is
 * the data context, and each nav handler makes one of seven page panels visible and animates it
 * in. Saving goes through the view model's command and then briefly shows a tip. The weather
 * button calls the weather service directly, using the city or the auto-locate choice held in the
 * view model.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using DutyIsland.Services;
using DutyIsland.ViewModels;

namespace DutyIsland.Views;

// ====== 设置窗口 ======
public partial class SettingsWindow : Window
{
    private readonly SettingsViewModel _vm;
    private readonly WeatherService _weather;
    /// <summary>
    /// Tracks the visible page so ShowPage can ignore repeat clicks. It starts as PageBasic, so a
    /// first click on that page does nothing.
    /// </summary>
    private StackPanel _currentPage;

    /// <summary>
    /// weather may be null. The view model receives it as it is, and RefreshWeather_Click then
    /// returns without doing anything.
    /// </summary>
    public SettingsWindow(ConfigService config, WeatherService weather = null)
    {
        InitializeComponent();
        _weather = weather;
        _vm = new SettingsViewModel(config, weather);
        DataContext = _vm;
        _currentPage = PageBasic;
    }

    // 转场动画：220ms 淡入 + 轻微上下移位，切换主区域时更像界面内导航
    private void ShowPage(StackPanel target)
    {
        // Re-selecting the current page returns before the animations restart, so the page is not
        // faded back in from transparent.
        if (ReferenceEquals(_currentPage, target)) return;
        _currentPage = target;

        // Exactly one of the seven panels is left visible. The others are collapsed, so they take
        // no layout space.
        PageBasic.Visibility      = target == PageBasic      ? Visibility.Visible : Visibility.Collapsed;
        PageStudents.Visibility   = target == PageStudents   ? Visibility.Visible : Visibility.Collapsed;
        PageTasks.Visibility      = target == PageTasks      ? Visibility.Visible : Visibility.Collapsed;
        PageRotation.Visibility   = target == PageRotation   ? Visibility.Visible : Visibility.Collapsed;
        PageComponents.Visibility = target == PageComponents ? Visibility.Visible : Visibility.Collapsed;
        PageReminder.Visibility   = target == PageReminder   ? Visibility.Visible : Visibility.Collapsed;
        PageAppearance.Visibility = target == PageAppearance ? Visibility.Visible : Visibility.Collapsed;

        var fade = new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(220))
            {
                EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut }
            };
        var moveUp = new ThicknessAnimation(
            new Thickness(0, 10, 0, 0),
            new Thickness(0, 0, 0, 0),
            TimeSpan.FromMilliseconds(220))
        {
            EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut }
        };
        // Only the target is animated. It starts transparent and 10 px lower, then ends opaque
        // with a zero margin.
        target.BeginAnimation(OpacityProperty, fade);
        target.BeginAnimation(FrameworkElement.MarginProperty, moveUp);
    }

    private void Nav_Basic(object sender, RoutedEventArgs e) => ShowPage(PageBasic);
    private void Nav_Students(object sender, RoutedEventArgs e) => ShowPage(PageStudents);
    private void Nav_Tasks(object sender, RoutedEventArgs e) => ShowPage(PageTasks);
    private void Nav_Rotation(object sender, RoutedEventArgs e) => ShowPage(PageRotation);
    private void Nav_Components(object sender, RoutedEventArgs e) => ShowPage(PageComponents);
    private void Nav_ReminderPage(object sender, RoutedEventArgs e) => ShowPage(PageReminder);
    private void Nav_Appearance(object sender, RoutedEventArgs e) => ShowPage(PageAppearance);

    private void Save_Click(object sender, RoutedEventArgs e)
    {
        // The view model's save runs before any feedback is shown.
        _vm.SaveCommand.Execute(null);

        // 保存反馈：显示短暂的“已保存”提示（轻量、无弹窗）
        SaveTip.Visibility = Visibility.Visible;
        SaveTip.Opacity = 1;
        var hide = new DoubleAnimation(1, 0, TimeSpan.FromMilliseconds(500))
        {
            BeginTime = TimeSpan.FromMilliseconds(900)
        };
        // The fade leaves the tip transparent. Collapsing it when the fade completes also removes
        // it from layout.
        hide.Completed += (_, _) => SaveTip.Visibility = Visibility.Collapsed;
        SaveTip.BeginAnimation(OpacityProperty, hide);
    }

    // 手动刷新天气按钮：允许即时强刷
    private async void RefreshWeather_Click(object sender, RoutedEventArgs e)
    {
        if (_weather == null) return;
        WeatherRefreshIcon.Text = "⟳";
        // With auto-locate on, the city is passed as null and only the auto-locate flag steers the
        // lookup. The glyph is swapped for the duration of the await.
        await _weather.RefreshAsync(_vm.WeatherAutoLocate ? null : _vm.WeatherCity, _vm.WeatherAutoLocate);
        WeatherRefreshIcon.Text = "↻";
    }
}
