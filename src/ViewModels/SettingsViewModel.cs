/*
 * Backs the settings window. The constructor copies every config value into its own properties,
 * and the roster and task lists into new objects, so edits in the window never touch the live
 * config. Save writes everything back in one pass: it trims the text, drops rows whose name is
 * blank and saves through ConfigService. When a WeatherService was supplied, Save then starts a
 * weather refresh and does not wait for it to finish.
 */
using System.Collections.ObjectModel;
using System.Windows.Input;
using DutyIsland.Models;
using DutyIsland.Services;

namespace DutyIsland.ViewModels;

/// <summary>
/// An editable copy of the config; nothing reaches the config before SaveCommand.
/// </summary>
public class SettingsViewModel
{
    private readonly ConfigService _config;
    /// <summary>
    /// May be null, as in the tests; Save then skips the weather refresh.
    /// </summary>
    private readonly WeatherService? _weather;

    public string ClassName { get; set; }
    public bool WeatherAutoLocate { get; set; }
    public string WeatherCity { get; set; }
    public ObservableCollection<Student> Students { get; }
    public ObservableCollection<DutyTask> Tasks { get; }
    public DateTime RotationStartDate { get; set; }
    public int StudentsPerDay { get; set; }
    public bool SkipWeekends { get; set; }
    public bool ShowClassName { get; set; }
    public bool ShowDate { get; set; }
    public bool ShowWeather { get; set; }
    public bool ReminderEnabled { get; set; }
    public string ReminderTime { get; set; }
    public int ReminderDuration { get; set; }
    public bool AnimationsEnabled { get; set; }

    public ICommand SaveCommand { get; }

    public SettingsViewModel(ConfigService config, WeatherService? weather)
    {
        _config = config;
        _weather = weather;
        var cfg = config.Config;
        ClassName = cfg.ClassName;
        WeatherAutoLocate = cfg.WeatherAutoLocate;
        WeatherCity = cfg.WeatherCity;
        // New Student objects are made here, so renaming a row in the grid changes only the copy.
        Students = new(CopyStudents(cfg.Students));
        Tasks = new(CopyTasks(cfg.Tasks));
        RotationStartDate = cfg.RotationStartDate;
        StudentsPerDay = cfg.StudentsPerDay;
        SkipWeekends = cfg.SkipWeekends;
        ShowClassName = cfg.ShowClassName;
        ShowDate = cfg.ShowDate;
        ShowWeather = cfg.ShowWeather;
        ReminderEnabled = cfg.ReminderEnabled;
        ReminderTime = cfg.ReminderTime;
        ReminderDuration = cfg.ReminderDuration;
        AnimationsEnabled = cfg.AnimationsEnabled;
        // Save runs only through this command.
        SaveCommand = new RelayCommand(Save);
    }

    private void Save()
    {
        var cfg = _config.Config;
        // The text fields are trimmed. A null string would throw here.
        cfg.ClassName = ClassName.Trim();
        cfg.WeatherAutoLocate = WeatherAutoLocate;
        cfg.WeatherCity = WeatherCity.Trim();
        // Copies again, so later edits in the grids wait for the next save; blank rows are dropped.
        cfg.Students = CopyStudents(Students.Where(s => !string.IsNullOrWhiteSpace(s.Name)));
        cfg.Tasks = CopyTasks(Tasks.Where(t => !string.IsNullOrWhiteSpace(t.Name)));
        // .Date removes any time part, so the rotation counts from midnight.
        cfg.RotationStartDate = RotationStartDate.Date;
        cfg.StudentsPerDay = StudentsPerDay;
        cfg.SkipWeekends = SkipWeekends;
        cfg.ShowClassName = ShowClassName;
        cfg.ShowDate = ShowDate;
        cfg.ShowWeather = ShowWeather;
        cfg.ReminderEnabled = ReminderEnabled;
        cfg.ReminderTime = ReminderTime.Trim();
        cfg.ReminderDuration = ReminderDuration;
        cfg.AnimationsEnabled = AnimationsEnabled;
        // The config is saved before the weather refresh starts, so the refresh sees the saved
        // city.
        _config.Save();

        if (_weather != null)
            _ = _weather.RefreshAsync(WeatherAutoLocate ? null : cfg.WeatherCity, WeatherAutoLocate);
    }

    /// <summary>
    /// Example: "  李四 " becomes "李四".
    /// </summary>
    private static List<Student> CopyStudents(IEnumerable<Student> students) =>
        students.Select(s => new Student { Name = s.Name.Trim() }).ToList();

    /// <summary>
    /// Icon is copied as it is; only Name is trimmed.
    /// </summary>
    private static List<DutyTask> CopyTasks(IEnumerable<DutyTask> tasks) =>
        tasks.Select(t => new DutyTask { Icon = t.Icon, Name = t.Name.Trim() }).ToList();
}
