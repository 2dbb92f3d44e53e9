/*
 * Tests the rotation in DutyService. Students are taken in list order, wrapping around, and only
 * working days move the rotation forward. Dates before the start count backwards. The number per
 * day is kept between 1 and the roster size.
 */
using DutyIsland.Models;
using DutyIsland.Services;
using Xunit;

namespace DutyIsland.Tests;

public class DutyServiceTests
{
    /// <summary>
    /// A Monday, so the next seven days cover one weekend.
    /// </summary>
    private static readonly DateTime Monday = new(2026, 12, 14);

    private static DutyService Service(int perDay, params string[] names)
    {
        var config = new ConfigService(Path.Combine(TestServer.TempDir(), "config.json"));
        config.Config.Students = names.Select(n => new Student { Name = n }).ToList();
        config.Config.StudentsPerDay = perDay;
        config.Config.RotationStartDate = Monday;
        return new DutyService(config);
    }

    private static string Names(DutyService duty, DateTime date) =>
        string.Join(" ", duty.GetDuty(date).Students.Select(s => s.Name));

    [Fact]
    public void RotatesInOrderAndSkipsTheWeekend()
    {
        var duty = Service(2, "A", "B", "C", "D", "E");

        var week = Enumerable.Range(0, 8).Select(i => Names(duty, Monday.AddDays(i)));

        // Five names at two a day: A B, C D, E A (wrapping), B C and D E. Saturday and Sunday are
        // empty and do not advance the rotation, so the next Monday starts again at A B.
        Assert.Equal(new[] { "A B", "C D", "E A", "B C", "D E", "", "", "A B" }, week);
        Assert.True(duty.GetDuty(Monday.AddDays(6)).IsRestDay);
        Assert.False(duty.GetDuty(Monday.AddDays(7)).IsRestDay);
    }

    [Fact]
    public void CountsBackwardsBeforeTheStart()
    {
        var duty = Service(2, "A", "B", "C", "D", "E");

        // The Friday before is working day -1, which gives the last two names, D E. The Thursday
        // is day -2, which gives B C.
        Assert.Equal("D E", Names(duty, Monday.AddDays(-3)));
        Assert.Equal("B C", Names(duty, Monday.AddDays(-4)));
    }

    [Fact]
    public void StudentsPerDayIsKeptWithinTheList()
    {
        // 9 is clamped to the three students. 0 is raised to 1, so Tuesday, the second working
        // day, gets B.
        Assert.Equal("A B C", Names(Service(9, "A", "B", "C"), Monday));
        Assert.Equal("B", Names(Service(0, "A", "B", "C"), Monday.AddDays(1)));
    }

    [Fact]
    public void NoStudentsIsAnEmptyWorkingDay()
    {
        // With no students the day is still a working day, not a rest day.
        var duty = Service(2).GetDuty(Monday);

        Assert.Empty(duty.Students);
        Assert.False(duty.IsRestDay);
    }
}
