/*
 * Tests UpdateService against a local test server: checking versions, a check with no server
 * behind it, downloading with its stage reports, and a failed checksum. Release sets a
 * process-wide environment variable that later tests overwrite, and CheckAsync reads it on every
 * call.
 */
using System.IO.Compression;
using DutyIsland.Services;
using DutyIsland.Stubs;
using Xunit;

namespace DutyIsland.Tests;

public class UpdateServiceTests
{
    /// <summary>
    /// Records each report in order so a test can check the stages and percentages.
    /// </summary>
    private sealed class Recorder : IProgress<UpdateProgress>
    {
        public List<UpdateProgress> Reports { get; } = new();
        public void Report(UpdateProgress value) => Reports.Add(value);
    }

    /// <summary>
    /// Serves a release folder with release.json and a zip holding readme.txt.
    /// </summary>
    private static StubServer Release(string latest)
    {
        var dir = TestServer.TempDir();
        // Only the version and text fields are written here. The download test reads DownloadUrl,
        // Size and Sha256 from the UpdateInfo that CheckAsync returns.
        File.WriteAllText(Path.Combine(dir, "release.json"),
            $$"""{ "latest": "{{latest}}", "title": "修复提醒", "changelog": "- 修复", "publishedAt": "2026-12-01", "force": false }""");
        var content = TestServer.TempDir();
        File.WriteAllText(Path.Combine(content, "readme.txt"), "新版本");
        ZipFile.CreateFromDirectory(content, Path.Combine(dir, "DutyIsland.zip"));
        var server = TestServer.Start(dir);
        // CheckAsync asks for update/latest.json, not for release.json by name.
        Environment.SetEnvironmentVariable("DUTYISLAND_UPDATE_URL", server.BaseUrl + "update/latest.json");
        return server;
    }

    [Theory]
    [InlineData("1.0.10", true)]
    [InlineData("1.0.4", false)]
    public async Task CheckComparesTheLatestWithTheRunningVersion(string latest, bool hasUpdate)
    {
        using var server = Release(latest);

        var info = await UpdateService.CheckAsync();

        Assert.Equal(latest, info!.Latest);
        Assert.Equal(hasUpdate, info.HasUpdate);
    }

    [Fact]
    public async Task CheckWithoutAServerGivesNull()
    {
        // Nothing listens on the free port, so the request fails and CheckAsync gives null.
        Environment.SetEnvironmentVariable("DUTYISLAND_UPDATE_URL", $"http://127.0.0.1:{TestServer.FreePort()}/update/latest.json");

        Assert.Null(await UpdateService.CheckAsync());
    }

    [Fact]
    public async Task DownloadVerifiesAndExtractsInStages()
    {
        using var server = Release("1.0.10");
        var info = (await UpdateService.CheckAsync())!;
        var progress = new Recorder();

        var dir = await UpdateService.DownloadAsync(info, progress);

        Assert.Equal("新版本", File.ReadAllText(Path.Combine(dir, "readme.txt")));
        // Distinct keeps the order in which stages first appear, so this checks the stage order as
        // well as the set of stages.
        Assert.Equal(
            new[] { UpdateStage.Preparing, UpdateStage.Downloading, UpdateStage.Verifying, UpdateStage.Extracting, UpdateStage.Installing, UpdateStage.Done },
            progress.Reports.Select(p => p.Stage).Distinct());
        var downloaded = progress.Reports.Last(p => p.Stage == UpdateStage.Downloading);
        // The last download report reaches 100 percent, with exactly Size bytes read.
        Assert.Equal((100.0, info.Size), (downloaded.Percent, downloaded.BytesRead));
        Assert.Equal(100, progress.Reports[^1].Percent);
    }

    [Fact]
    public async Task WrongChecksumThrows()
    {
        using var server = Release("1.0.10");
        var info = (await UpdateService.CheckAsync())!;
        // The expected checksum is replaced so that verification fails and DownloadAsync throws.
        info.Sha256 = new string('0', 64);

        await Assert.ThrowsAsync<InvalidDataException>(() => UpdateService.DownloadAsync(info, new Recorder()));
    }
}
