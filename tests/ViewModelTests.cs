/*
 * Tests the two view models. The island must show today's duty and follow weather updates. It must
 * hide a blank class name and name an empty roster. Settings edits must stay in the copy until
 * Save, which writes them, drops blank rows and raises ConfigChanged once.
 */
using DutyIsland.Models;
using DutyIsland.Services;
using DutyIsland.ViewModels;
using Xunit;

namespace DutyIsland.Tests;

public class ViewModelTests
{
    private static ConfigService NewConfig(string path)
    {
        var config = new ConfigService(path);
        // Turning weekends off makes the expected duty the same whatever day the test runs.
        config.Config.SkipWeekends = false;
        return config;
    }

    [Fact]
    public async Task IslandShowsTodaysDutyAndFollowsTheWeather()
    {
        using var server = TestServer.Start();
        var config = NewConfig(Path.Combine(TestServer.TempDir(), "config.json"));
        config.Config.Students = new() { new() { Name = "张三" }, new() { Name = "李四" }, new() { Name = "王五" } };
        // Today is working day 1, so with three students at two a day it takes slots 2 and 3,
        // wrapping to 王五 and 张三.
        config.Config.RotationStartDate = DateTime.Today.AddDays(-1);
        var duty = new DutyService(config);
        var weather = new WeatherService(Path.Combine(TestServer.TempDir(), "weather.json"));
        var vm = new IslandViewModel(config, duty, weather);

        Assert.Equal("王五 · 张三", vm.DutyText);
        Assert.Equal(string.Join(" · ", duty.GetDuty(DateTime.Today).Students.Select(s => s.Name)), vm.DutyText);
        // No reading has been loaded or fetched yet, so the weather chip is hidden.
        Assert.False(vm.ShowWeather);

        // The refresh raises Updated, which reruns the view model's Refresh.
        await weather.RefreshAsync("广州", false);

        Assert.True(vm.ShowWeather);
        Assert.Equal("广州 小雨 19°C", vm.WeatherText);
    }

    [Fact]
    public void IslandHidesABlankClassNameAndSaysWhenNobodyIsListed()
    {
        var config = NewConfig(Path.Combine(TestServer.TempDir(), "config.json"));
        var vm = new IslandViewModel(config, new DutyService(config), new WeatherService(Path.Combine(TestServer.TempDir(), "weather.json")));
        // The name is still empty, so the chip stays hidden until Refresh runs with a name.
        Assert.False(vm.ShowClassName);

        config.Config.ClassName = "初二（1）班";
        vm.Refresh();

        Assert.True(vm.ShowClassName);
        // The roster is empty, so today shows the empty-roster text, not the rest-day text.
        Assert.Equal("今日暂无安排", vm.DutyText);
    }

    [Fact]
    public void SettingsReachTheConfigOnlyOnSave()
    {
        var path = Path.Combine(TestServer.TempDir(), "config.json");
        var config = NewConfig(path);
        config.Config.Students.Add(new Student { Name = "张三" });
        var changed = 0;
        config.ConfigChanged += () => changed++;
        var vm = new SettingsViewModel(config, null);

        // Renaming the row edits only the copy; the config below still shows the old name.
        vm.Students[0].Name = "张三丰";
        vm.Students.Add(new Student { Name = "李四" });
        // A whitespace-only row, which Save drops.
        vm.Students.Add(new Student { Name = "  " });
        vm.Tasks.Add(new DutyTask { Icon = "🧹", Name = "扫地" });
        vm.ShowWeather = false;
        Assert.Equal("张三", Assert.Single(config.Config.Students).Name);
        Assert.Empty(config.Config.Tasks);
        Assert.Equal(0, changed);

        vm.SaveCommand.Execute(null);
        var saved = new ConfigService(path);
        saved.Load();

        // The saved roster holds only the renamed row and 李四; the whitespace row is gone.
        Assert.Equal(new[] { "张三丰", "李四" }, saved.Config.Students.Select(s => s.Name));
        Assert.Equal("扫地", Assert.Single(saved.Config.Tasks).Name);
        Assert.False(saved.Config.ShowWeather);
        // Save raised ConfigChanged exactly once.
        Assert.Equal(1, changed);
    }
}
