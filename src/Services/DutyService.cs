using DutyIsland.Models;

namespace DutyIsland.Services;

public class DutyService
{
    private readonly ConfigService _config;

    public DutyService(ConfigService config)
    {
        _config = config;
    }

    /// <summary>
    /// The rotation walks the student list in order, StudentsPerDay names a duty day, wrapping round.
    /// Duty days are counted from RotationStartDate (day 0); rest days are not counted.
    /// </summary>
    public DailyDuty GetDuty(DateTime date)
    {
        // The config is read on every call, so a saved change shows at once.
        var cfg = _config.Config;
        var duty = new DailyDuty { Date = date.Date };
        if (IsRestDay(cfg, duty.Date))
        {
            duty.IsRestDay = true;
            return duty;
        }
        var students = cfg.Students;
        if (students.Count == 0) return duty;

        int perDay = Math.Clamp(cfg.StudentsPerDay, 1, students.Count);
        long first = CountDutyDays(cfg, cfg.RotationStartDate.Date, duty.Date) * perDay;
        for (int i = 0; i < perDay; i++)
        {
            // The modulo may be negative before the start date, so it is shifted into range.
            int index = (int)(((first + i) % students.Count + students.Count) % students.Count);
            duty.Students.Add(students[index]);
        }
        return duty;
    }

    private static bool IsRestDay(AppConfig cfg, DateTime date) =>
        cfg.SkipWeekends && date.DayOfWeek is DayOfWeek.Saturday or DayOfWeek.Sunday;

    /// <summary>
    /// Duty days from start up to (not including) date; negative when date is before start.
    /// </summary>
    private static long CountDutyDays(AppConfig cfg, DateTime start, DateTime date)
    {
        var (from, to, sign) = date >= start ? (start, date, 1) : (date, start, -1);
        long days = 0;
        for (var d = from; d < to; d = d.AddDays(1))
            if (!IsRestDay(cfg, d)) days++;
        return sign * days;
    }
}
