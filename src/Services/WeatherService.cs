using System.IO;
using System.Net.Http;
using System.Text.Json;
using DutyIsland.Models;

namespace DutyIsland.Services;

public class WeatherService
{
    private const string DefaultBaseUrl = "https://wttr.in/";
    private static readonly HttpClient Http = new();
    private readonly string _cachePath;

    public WeatherInfo? Current { get; private set; }

    /// <summary>
    /// Raised after each successful refresh and after LoadCache finds a cache.
    /// </summary>
    public event Action? Updated;

    public WeatherService(string? cachePath = null)
    {
        _cachePath = cachePath ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "DutyIsland", "weather.json");
    }

    public void LoadCache()
    {
        try
        {
            Current = JsonSerializer.Deserialize<WeatherInfo>(File.ReadAllText(_cachePath));
        }
        catch (Exception)
        {
            return;
        }
        if (Current != null) Updated?.Invoke();
    }

    /// <summary>
    /// With auto-locate on, the server locates the caller by IP. A failure keeps the last weather
    /// and throws nothing, since callers fire and forget it.
    /// </summary>
    public async Task RefreshAsync(string? city, bool autoLocate)
    {
        var place = autoLocate ? "" : city?.Trim() ?? "";
        if (!autoLocate && place.Length == 0) return;

        var baseUrl = Environment.GetEnvironmentVariable("DUTYISLAND_WEATHER_URL") ?? DefaultBaseUrl;
        WeatherInfo info;
        try
        {
            var json = await Http.GetStringAsync(baseUrl + Uri.EscapeDataString(place) + "?format=j1&lang=zh");
            using var doc = JsonDocument.Parse(json);
            var current = doc.RootElement.GetProperty("current_condition")[0];
            var desc = current.TryGetProperty("lang_zh", out var zh) ? zh[0] : current.GetProperty("weatherDesc")[0];
            info = new WeatherInfo
            {
                Place = doc.RootElement.GetProperty("nearest_area")[0].GetProperty("areaName")[0].GetProperty("value").GetString() ?? "",
                Description = desc.GetProperty("value").GetString() ?? "",
                Temperature = int.Parse(current.GetProperty("temp_C").GetString()!),
                FetchedAt = DateTime.Now
            };
        }
        catch (Exception)
        {
            return;
        }

        Current = info;
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(_cachePath))!);
            File.WriteAllText(_cachePath, JsonSerializer.Serialize(info));
        }
        catch (Exception)
        {
            // A cache that can't be written only costs the weather at the next start.
        }
        Updated?.Invoke();
    }
}
