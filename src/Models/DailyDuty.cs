/*
 * One day's duty: the date, the students on duty, and whether it is a rest day.
 */
namespace DutyIsland.Models;

public class DailyDuty
{
    public DateTime Date { get; set; }
    public List<Student> Students { get; set; } = new();
    /// <summary>
    /// On a skipped weekend this is true and Students stays empty.
    /// </summary>
    public bool IsRestDay { get; set; }
}
