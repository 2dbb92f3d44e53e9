/*
 * Runs a four-step first-run wizard. The constructor seeds the class name and weather controls
 * from config, and ShowStep swaps in and fades one step panel. Next copies the current step's
 * inputs into the config object before advancing. Only finishing marks setup as completed and
 * saves the config; skipping just closes the window.
 */
using System.Windows;
using System.Windows.Media.Animation;
using System.Windows.Controls;
using DutyIsland.Services;

namespace DutyIsland.Views;

public partial class WelcomeWindow : Window
{
    private readonly ConfigService _config;
    /// <summary>
    /// The current step, counted from 1, ranging from 1 to TotalSteps.
    /// </summary>
    private int _step = 1;
    private const int TotalSteps = 4;

    public WelcomeWindow(ConfigService config)
    {
        InitializeComponent();
        _config = config;
        ClassNameBox.Text = _config.Config.ClassName;
        AutoLocateCheck.IsChecked = _config.Config.WeatherAutoLocate;
        CityBox.Text = _config.Config.WeatherCity;
        CityBox.IsEnabled = !_config.Config.WeatherAutoLocate;
        // Keeps the city box editable only while auto-locate is off.
        AutoLocateCheck.Checked += (_, _) => CityBox.IsEnabled = false;
        AutoLocateCheck.Unchecked += (_, _) => CityBox.IsEnabled = true;
        ShowStep(1);
    }

    private void ShowStep(int step)
    {
        _step = step;
        Step1.Visibility = step == 1 ? Visibility.Visible : Visibility.Collapsed;
        Step2.Visibility = step == 2 ? Visibility.Visible : Visibility.Collapsed;
        Step3.Visibility = step == 3 ? Visibility.Visible : Visibility.Collapsed;
        Step4.Visibility = step == 4 ? Visibility.Visible : Visibility.Collapsed;

        StepIndicator.Text = $"第 {step} 步 / 共 {TotalSteps} 步";
        // Back is hidden on the first step and Skip on the last, where Next reads as finish.
        BackBtn.Visibility = step > 1 ? Visibility.Visible : Visibility.Collapsed;
        SkipBtn.Visibility = step == TotalSteps ? Visibility.Collapsed : Visibility.Visible;
        NextBtn.Content = step == TotalSteps ? "完成" : "下一步";

        // Any value above 3 falls through to Step4.
        var current = step switch
        {
            1 => Step1,
            2 => Step2,
            3 => Step3,
            _ => Step4
        };
        var fade = new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(250))
            { EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut } };
        current.BeginAnimation(OpacityProperty, fade);
    }

    private void Next_Click(object sender, RoutedEventArgs e)
    {
        // Inputs are captured when leaving their step, so values are written on Next but not on
        // Back. A blank class name keeps the existing one.
        if (_step == 2)
        {
            var name = ClassNameBox.Text.Trim();
            if (!string.IsNullOrWhiteSpace(name))
                _config.Config.ClassName = name;
        }
        else if (_step == 3)
        {
            _config.Config.WeatherAutoLocate = AutoLocateCheck.IsChecked == true;
            _config.Config.WeatherCity = CityBox.Text.Trim();
        }

        // On the last step, Next finishes instead of advancing.
        if (_step < TotalSteps)
            ShowStep(_step + 1);
        else
            Finish();
    }

    private void Back_Click(object sender, RoutedEventArgs e)
    {
        if (_step > 1)
            ShowStep(_step - 1);
    }

    private void Skip_Click(object sender, RoutedEventArgs e)
    {
        // Closes without calling Save, so this window does not persist anything already copied
        // into Config in memory.
        Close();
    }

    private void Finish()
    {
        // SetupCompleted is set only here, just before the config is saved.
        _config.Config.SetupCompleted = true;
        _config.Save();
        Close();
    }
}
