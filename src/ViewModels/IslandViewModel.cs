/*
 * Turns the config, today's duty and the current weather into the text and visibility flags for
 * the island's chips. The constructor subscribes to WeatherService.Updated, so each new weather
 * reading triggers Refresh. Config changes appear only when Refresh is called again. Every Refresh
 * reads today's date again, so the duty and date follow the clock.
 */
using System.ComponentModel;
using System.Globalization;
using DutyIsland.Services;

namespace DutyIsland.ViewModels;

/// <summary>
/// What the island's chips show. Refresh recomputes all of it.
/// </summary>
public class IslandViewModel : INotifyPropertyChanged
{
    /// <summary>
    /// Gives Chinese names for the days of the week, whatever the culture of the machine.
    /// </summary>
    private static readonly CultureInfo ZhCn = new("zh-CN");
    private readonly ConfigService _config;
    private readonly DutyService _duty;
    private readonly WeatherService _weather;

    public string ClassName { get; private set; } = "";
    public bool ShowClassName { get; private set; }
    public string DateText { get; private set; } = "";
    public bool ShowDate { get; private set; }
    public string DutyText { get; private set; } = "";
    public string WeatherText { get; private set; } = "";
    public bool ShowWeather { get; private set; }

    public event PropertyChangedEventHandler? PropertyChanged;

    public IslandViewModel(ConfigService config, DutyService duty, WeatherService weather)
    {
        _config = config;
        _duty = duty;
        _weather = weather;
        // Refresh runs on whichever thread raises Updated.
        _weather.Updated += Refresh;
        // The first fill, so the chips have text before any weather arrives.
        Refresh();
    }

    public void Refresh()
    {
        var cfg = _config.Config;
        var today = DateTime.Today;
        var duty = _duty.GetDuty(today);
        var weather = _weather.Current;

        ClassName = cfg.ClassName;
        // A blank name hides the chip even when ShowClassName is on.
        ShowClassName = cfg.ShowClassName && !string.IsNullOrWhiteSpace(cfg.ClassName);
        // The month and day have no leading zeros and are followed by the zh-CN short name of the
        // day.
        DateText = today.ToString("M月d日 ddd", ZhCn);
        ShowDate = cfg.ShowDate;
        // The rest-day check comes first, so a skipped weekend shows the rest text and never the
        // empty-roster text.
        DutyText = duty.IsRestDay ? "今日休息"
            : duty.Students.Count == 0 ? "今日暂无安排"
            : string.Join(" · ", duty.Students.Select(s => s.Name));
        // With no reading yet, the text is empty and the chip is hidden.
        WeatherText = weather == null ? "" : $"{weather.Place} {weather.Description} {weather.Temperature}°C";
        ShowWeather = cfg.ShowWeather && weather != null;

        // An empty name tells the bindings that every property changed.
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(string.Empty));
    }
}
