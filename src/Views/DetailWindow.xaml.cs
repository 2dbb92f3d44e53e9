/*
 * Shows a snapshot of today's duty, built once in the constructor. It fills a date heading in
 * Chinese format, one card per student on duty, one card per configured task with an assigned
 * student, and tomorrow's names or rest text. When animations are enabled, Window_Loaded fades and
 * slides the cards in one after another, and the task cards start transparent for that. The
 * content is not refreshed while the window stays open. InverseBoolConverter negates a bool for
 * bindings.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Data;
using DutyIsland.Models;
using DutyIsland.Services;

namespace DutyIsland.Views;

public partial class DetailWindow : Window
{
    private readonly DutyService _duty;
    private readonly ConfigService _config;

    public DetailWindow(ConfigService config, DutyService duty)
    {
        InitializeComponent();
        _config = config;
        _duty = duty;

        var today = DateTime.Today;
        DateText.Text = today.ToString("yyyy年M月d日 dddd", new CultureInfo("zh-CN"));

        var todayDuty = _duty.GetDuty(today);
        var cfg = _config.Config;

        // 学生卡片
        foreach (var s in todayDuty.Students)
        {
            var card = new Border
            {
                Background = new SolidColorBrush(Color.FromRgb(44,44,46)),
                CornerRadius = new CornerRadius(12), Padding = new Thickness(14,8,14,8), Margin = new Thickness(0,0,8,8)
            };
            card.Child = new TextBlock { Text = s.Name, FontSize = 13, Foreground = new SolidColorBrush(Colors.White) };
            StudentPanel.Children.Add(card);
        }

        // 任务卡片
        for (int i = 0; i < cfg.Tasks.Count; i++)
        {
            var t = cfg.Tasks[i];
            // Tasks are assigned to students in turn by index. With 3 students and 5 tasks, tasks
            // 0–4 go to students 0, 1, 2, 0, 1. With no students, every task shows "—".
            var who = todayDuty.Students.Count > 0 ? todayDuty.Students[i % todayDuty.Students.Count].Name : "—";
            var card = new Border { Background = new SolidColorBrush(Color.FromRgb(44,44,46)), CornerRadius = new CornerRadius(14), Padding = new Thickness(16,12,16,12), Margin = new Thickness(0,0,0,8) };
            // Hidden only when Window_Loaded will fade it in.
            card.Opacity = cfg.AnimationsEnabled ? 0 : 1;
            var grid = new Grid();
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(40) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(90) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            var emoji = new TextBlock { Text = t.Icon, FontSize = 20, VerticalAlignment = VerticalAlignment.Center };
            Grid.SetColumn(emoji, 0); grid.Children.Add(emoji);
            var lbl = new TextBlock { Text = t.Name, FontSize = 13, Foreground = new SolidColorBrush(Color.FromRgb(161,161,166)), VerticalAlignment = VerticalAlignment.Center };
            Grid.SetColumn(lbl, 1); grid.Children.Add(lbl);
            var val = new TextBlock { Text = who, FontSize = 14, Foreground = new SolidColorBrush(Colors.White), FontWeight = FontWeights.SemiBold, VerticalAlignment = VerticalAlignment.Center };
            Grid.SetColumn(val, 2); grid.Children.Add(val);
            card.Child = grid;
            TaskPanel.Children.Add(card);
        }

        // 明日预览
        var tomorrow = _duty.GetDuty(today.AddDays(1));
        // Tomorrow's names are listed only when there are students and the day is not a rest day;
        // otherwise the rest text is shown.
        TomorrowText.Text = tomorrow.Students.Count > 0 && !tomorrow.IsRestDay ? string.Join("、", tomorrow.Students.Select(s => s.Name)) : "明日休息";
    }

    /// <summary>
    /// Start times are spaced 60 ms apart in order: students, then tasks, then the tomorrow card.
    /// For example, 2 students and 3 tasks start at 0 and 60, then 120, 180 and 240, and the
    /// tomorrow card at 300.
    /// </summary>
    private void Window_Loaded(object sender, RoutedEventArgs e)
    {
        if (!_config.Config.AnimationsEnabled) return;
        int index = 0;
        foreach (var child in StudentPanel.Children) AnimateCard(child as UIElement, index++ * 60);
        foreach (var child in TaskPanel.Children) AnimateCard(child as UIElement, index++ * 60);
        AnimateCard(TomorrowCard, index * 60);
    }

    /// <summary>
    /// Fades the element from 0 to 1 and slides it up from 15 to 0 pixels over 400 ms with
    /// ease-out, after delayMs. A null element is skipped.
    /// </summary>
    private void AnimateCard(UIElement? element, int delayMs)
    {
        if (element is null) return;
        var opacityAnim = new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(400))
        {
            BeginTime = TimeSpan.FromMilliseconds(delayMs),
            EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut }
        };
        var moveAnim = new DoubleAnimation(15, 0, TimeSpan.FromMilliseconds(400))
        {
            BeginTime = TimeSpan.FromMilliseconds(delayMs),
            EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut }
        };
        // Opacity is set to 0 first, so the element stays hidden during the BeginTime delay before
        // the fade starts.
        element.Opacity = 0;
        element.BeginAnimation(OpacityProperty, opacityAnim);
        var tt = new TranslateTransform();
        // A new TranslateTransform replaces any existing RenderTransform on the element.
        element.RenderTransform = tt;
        tt.BeginAnimation(TranslateTransform.YProperty, moveAnim);
    }
}

public class InverseBoolConverter : IValueConverter
{
    /// <summary>
    /// Negates a bool. A value that is not a bool gives true from Convert and false from
    /// ConvertBack.
    /// </summary>
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture) => value is bool b ? !b : true;
    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) => value is bool b ? !b : false;
}
