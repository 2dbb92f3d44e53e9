/*
 * Tests WeatherService against the local test server: a refresh by city, auto-location, an unknown
 * city, and a blank city with auto-location off. Current changes and Updated is raised only after
 * a successful lookup or cache load. The cache file lets a new instance restore the last reading.
 */
using DutyIsland.Services;
using Xunit;

namespace DutyIsland.Tests;

public class WeatherServiceTests
{
    private static string CachePath() => Path.Combine(TestServer.TempDir(), "weather.json");

    [Fact]
    public async Task RefreshByCityFillsCurrentAndTheCache()
    {
        using var server = TestServer.Start();
        var cache = CachePath();
        var weather = new WeatherService(cache);
        var updated = 0;
        weather.Updated += () => updated++;

        // One Updated comes from this refresh and one from the reload's LoadCache, which gives the
        // total of 2 below.
        await weather.RefreshAsync("上海", false);
        var reloaded = new WeatherService(cache);
        reloaded.Updated += () => updated++;
        reloaded.LoadCache();

        Assert.Equal(("上海", "多云", 9), (weather.Current!.Place, weather.Current.Description, weather.Current.Temperature));
        Assert.Equal("上海", reloaded.Current!.Place);
        Assert.Equal(2, updated);
    }

    [Fact]
    public async Task AutoLocateAsksForTheCallersCity()
    {
        using var server = TestServer.Start();
        var weather = new WeatherService(CachePath());

        // With auto-locate on, the place that comes back is 北京, not the 上海 passed in.
        await weather.RefreshAsync("上海", true);

        Assert.Equal("北京", weather.Current!.Place);
    }

    [Fact]
    public async Task UnknownCityKeepsThePreviousWeather()
    {
        using var server = TestServer.Start();
        var weather = new WeatherService(CachePath());
        await weather.RefreshAsync("广州", false);
        var updated = 0;
        // The handler is attached after the first refresh, so only the failing refresh could
        // count.
        weather.Updated += () => updated++;

        // The failed lookup leaves Current as it was and raises nothing.
        await weather.RefreshAsync("不存在的城市", false);

        Assert.Equal("广州", weather.Current!.Place);
        Assert.Equal(0, updated);
    }

    [Fact]
    public async Task BlankCityWithoutAutoLocateAsksNothing()
    {
        // Any request would reach the stand-in and be located, so no weather means no request.
        using var server = TestServer.Start();
        var weather = new WeatherService(CachePath());
        var updated = 0;
        weather.Updated += () => updated++;

        // No cache file has been written at this path, so loading leaves Current null and raises
        // nothing.
        weather.LoadCache();
        await weather.RefreshAsync("  ", false);

        Assert.Null(weather.Current);
        Assert.Equal(0, updated);
    }
}
