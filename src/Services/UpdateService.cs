/*
 * Checks for, downloads and installs new versions. CheckAsync fetches the JSON manifest and gives
 * null on any failure. DownloadAsync streams the zip into a temp folder, checks its SHA-256
 * against the manifest and unpacks it, reporting each stage. Apply then hands that folder to a cmd
 * script. The script waits for this process to exit before copying, so the caller has to shut the
 * app down after calling Apply. All three steps use the same temp working folder.
 */
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;

namespace DutyIsland.Services;

public static class UpdateService
{
    public const string CurrentVersion = "1.0.4";
    // The real update server is not known; an address under .invalid fails like an unreachable one.
    private const string DefaultManifestUrl = "https://update.dutyisland.invalid/latest.json";
    /// <summary>
    /// A single client shared by every call, so connections are reused.
    /// </summary>
    private static readonly HttpClient Http = new();
    /// <summary>
    /// Web defaults match the manifest's camelCase keys, such as "downloadUrl", to the PascalCase
    /// properties without regard to case.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    /// <summary>
    /// Shared by DownloadAsync and Apply: it holds update.zip, the unpacked package folder and the
    /// apply script.
    /// </summary>
    private static string WorkDir => Path.Combine(Path.GetTempPath(), "DutyIslandUpdate");

    /// <summary>
    /// Any failure (network, status, bad JSON) gives null.
    /// </summary>
    public static async Task<UpdateInfo?> CheckAsync()
    {
        try
        {
            // The environment variable overrides the built-in manifest address. The tests point it
            // at a local server this way.
            var url = Environment.GetEnvironmentVariable("DUTYISLAND_UPDATE_URL") ?? DefaultManifestUrl;
            return JsonSerializer.Deserialize<UpdateInfo>(await Http.GetStringAsync(url), JsonOptions);
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>
    /// Downloads, verifies and unpacks the package; returns the folder it was unpacked to.
    /// </summary>
    public static async Task<string> DownloadAsync(UpdateInfo info, IProgress<UpdateProgress> progress)
    {
        progress.Report(new UpdateProgress { Stage = UpdateStage.Preparing });
        Directory.CreateDirectory(WorkDir);
        var zipPath = Path.Combine(WorkDir, "update.zip");

        // With ResponseHeadersRead the body is streamed as it arrives and is not buffered in
        // memory first.
        using (var response = await Http.GetAsync(info.DownloadUrl, HttpCompletionOption.ResponseHeadersRead))
        {
            response.EnsureSuccessStatusCode();
            // With no Content-Length and a Size of 0, total is 0, and every Downloading report
            // then shows 0 percent.
            long total = response.Content.Headers.ContentLength ?? info.Size;
            await using var input = await response.Content.ReadAsStreamAsync();
            await using var output = File.Create(zipPath);
            var buffer = new byte[81920];
            long read = 0;
            int n;
            // Example: with a total of 163840 bytes, the first full 81920-byte chunk reports 50
            // percent. Percent is clamped so that a body longer than the total still reports 100.
            while ((n = await input.ReadAsync(buffer)) > 0)
            {
                await output.WriteAsync(buffer.AsMemory(0, n));
                read += n;
                progress.Report(new UpdateProgress
                {
                    Stage = UpdateStage.Downloading,
                    Percent = total > 0 ? Math.Min(100, read * 100.0 / total) : 0,
                    BytesRead = read,
                    TotalBytes = total
                });
            }
        }

        // The streams from the block above are already disposed here, so the file is complete and
        // closed before it is hashed.
        progress.Report(new UpdateProgress { Stage = UpdateStage.Verifying, Percent = 100 });
        string hash;
        await using (var file = File.OpenRead(zipPath))
            hash = Convert.ToHexString(await SHA256.HashDataAsync(file));
        // On a mismatch the method throws before anything is extracted, and update.zip is left in
        // place.
        if (!hash.Equals(info.Sha256.Trim(), StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("更新包校验失败，文件可能已损坏。");

        progress.Report(new UpdateProgress { Stage = UpdateStage.Extracting, Percent = 100 });
        var dir = Path.Combine(WorkDir, "package");
        // A folder left by an earlier run is deleted, because ExtractToDirectory throws on files
        // that already exist.
        if (Directory.Exists(dir)) Directory.Delete(dir, true);
        ZipFile.ExtractToDirectory(zipPath, dir);

        // Installing and Done are reported together with no work between them; Apply does the
        // copying.
        progress.Report(new UpdateProgress { Stage = UpdateStage.Installing, Percent = 100 });
        progress.Report(new UpdateProgress { Stage = UpdateStage.Done, Percent = 100 });
        return dir;
    }

    /// <summary>
    /// A running exe can't be overwritten on Windows, so a hidden script waits for this process to
    /// exit, copies dir over the app folder and starts the app again. Windows only.
    /// </summary>
    public static void Apply(string dir)
    {
        // BaseDirectory ends in a backslash. Trimming it keeps the quoted target in the script
        // from ending in \".
        var target = AppContext.BaseDirectory.TrimEnd('\\');
        var pid = Environment.ProcessId;
        var script = Path.Combine(WorkDir, "apply.cmd");
        // The script runs as UTF-8 so non-ASCII paths survive. It checks tasklist for this PID
        // about once a second, using ping as the delay, until the process is gone. xcopy then
        // copies subfolders too (/E), overwrites without asking (/Y), treats the target as a
        // folder (/I) and runs quietly (/Q).
        File.WriteAllText(script,
            "@echo off\r\nchcp 65001 >nul\r\n:wait\r\n" +
            $"tasklist /FI \"PID eq {pid}\" /NH | find \" {pid} \" >nul && (ping -n 2 localhost >nul & goto wait)\r\n" +
            $"xcopy \"{dir}\" \"{target}\" /E /Y /I /Q >nul\r\n" +
            $"start \"\" \"{Path.Combine(target, "DutyIsland.exe")}\"\r\n");
        // The script runs without a window. Apply returns at once and does not wait for the
        // script.
        Process.Start(new ProcessStartInfo("cmd.exe", $"/c \"{script}\"")
        {
            UseShellExecute = false,
            CreateNoWindow = true,
            WindowStyle = ProcessWindowStyle.Hidden
        });
    }
}
