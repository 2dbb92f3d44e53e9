using System.IO;
using System.Text.Json;
using DutyIsland.Models;

namespace DutyIsland.Services;

public class ConfigService
{
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };
    private readonly string _path;

    public AppConfig Config { get; private set; } = new();

    /// <summary>
    /// Raised after every Save, so open windows can show the new settings.
    /// </summary>
    public event Action? ConfigChanged;

    public ConfigService(string? path = null)
    {
        _path = path ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "DutyIsland", "config.json");
    }

    /// <summary>
    /// A missing or unreadable file leaves the current settings (the defaults at start).
    /// </summary>
    public void Load()
    {
        try
        {
            Config = JsonSerializer.Deserialize<AppConfig>(File.ReadAllText(_path)) ?? Config;
        }
        catch (Exception)
        {
        }
    }

    public void Save()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(_path))!);
        File.WriteAllText(_path, JsonSerializer.Serialize(Config, JsonOptions));
        ConfigChanged?.Invoke();
    }
}
