/*
 * Tests ConfigService: saved settings must load back unchanged, Save must raise ConfigChanged
 * once, and a file that cannot be parsed must leave the defaults in place.
 */
using DutyIsland.Models;
using DutyIsland.Services;
using Xunit;

namespace DutyIsland.Tests;

public class ConfigServiceTests
{
    [Fact]
    public void SaveWritesWhatLoadReadsBackAndRaisesConfigChanged()
    {
        // The folder "new folder" does not exist yet, so this also shows that Save creates missing
        // folders.
        var path = Path.Combine(TestServer.TempDir(), "new folder", "config.json");
        var config = new ConfigService(path);
        var changed = 0;
        config.ConfigChanged += () => changed++;
        config.Config.ClassName = "高一（3）班";
        config.Config.Students.Add(new Student { Name = "张三" });
        config.Config.Tasks.Add(new DutyTask { Icon = "🧹", Name = "扫地" });
        config.Config.RotationStartDate = new DateTime(2026, 9, 1);

        config.Save();
        var reloaded = new ConfigService(path);
        reloaded.Load();

        // Only the saving instance has the handler; loading into the second instance adds nothing
        // to the count.
        Assert.Equal(1, changed);
        Assert.Equal("高一（3）班", reloaded.Config.ClassName);
        Assert.Equal("张三", Assert.Single(reloaded.Config.Students).Name);
        Assert.Equal("🧹", Assert.Single(reloaded.Config.Tasks).Icon);
        Assert.Equal(new DateTime(2026, 9, 1), reloaded.Config.RotationStartDate);
    }

    [Fact]
    public void CorruptFileLeavesTheDefaults()
    {
        var path = Path.Combine(TestServer.TempDir(), "config.json");
        // JSON cut off mid-object, so it cannot be parsed.
        File.WriteAllText(path, "{ \"ClassName\": ");
        var config = new ConfigService(path);

        config.Load();

        // These are the AppConfig defaults, unchanged after the failed load.
        Assert.Equal("", config.Config.ClassName);
        Assert.Equal(2, config.Config.StudentsPerDay);
        Assert.Equal("07:30", config.Config.ReminderTime);
    }
}
