/*
 * Holds every setting the app saves and reloads, with the defaults a new install starts from. When
 * a saved file cannot be read, the config keeps these defaults. SettingsViewModel edits a copy of
 * these values and writes them back on save, and IslandViewModel reads the display flags.
 */
namespace DutyIsland.Models;

public class AppConfig
{
    public string ClassName { get; set; } = "";
    public List<Student> Students { get; set; } = new();
    public List<DutyTask> Tasks { get; set; } = new();
    public int StudentsPerDay { get; set; } = 2;
    /// <summary>
    /// Evaluated when the object is constructed, so a fresh config starts its rotation on the day
    /// it was created.
    /// </summary>
    public DateTime RotationStartDate { get; set; } = DateTime.Today;
    public bool SkipWeekends { get; set; } = true;
    public bool WeatherAutoLocate { get; set; } = true;
    public string WeatherCity { get; set; } = "";
    public bool ReminderEnabled { get; set; } = true;
    /// <summary>
    /// Kept as text and only trimmed on save; nothing here checks its format.
    /// </summary>
    public string ReminderTime { get; set; } = "07:30";
    public int ReminderDuration { get; set; } = 8; // seconds
    // Which chips the island shows.
    public bool ShowClassName { get; set; } = true;
    public bool ShowDate { get; set; } = true;
    public bool ShowWeather { get; set; } = true;
    public bool AnimationsEnabled { get; set; } = true;
    public bool SetupCompleted { get; set; }
    public string SkippedUpdateVersion { get; set; } = "";
}
