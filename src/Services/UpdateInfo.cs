/*
 * CheckAsync deserializes the manifest into UpdateInfo, and DownloadAsync streams UpdateProgress
 * reports through the UpdateStage values in declaration order. HasUpdate is false when Latest is
 * not a valid version string, and also when it equals the running version.
 */
namespace DutyIsland.Services;

/// <summary>
/// The update server's manifest.
/// </summary>
public class UpdateInfo
{
    public string Latest { get; set; } = "";
    public string Title { get; set; } = "";
    public string Changelog { get; set; } = "";
    public string PublishedAt { get; set; } = "";
    /// <summary>
    /// Used as the download total only when the response has no Content-Length.
    /// </summary>
    public long Size { get; set; } // bytes
    public string DownloadUrl { get; set; } = "";
    /// <summary>
    /// Hex text; it is trimmed and compared without regard to case.
    /// </summary>
    public string Sha256 { get; set; } = "";
    public bool Force { get; set; }

    /// <summary>
    /// Compared as versions, so "1.0.10" is newer than "1.0.4".
    /// </summary>
    public bool HasUpdate => Version.TryParse(Latest, out var latest) && latest > Version.Parse(UpdateService.CurrentVersion);
}

public enum UpdateStage
{
    Preparing,
    Downloading,
    Verifying,
    Extracting,
    Installing,
    Done
}

public class UpdateProgress
{
    public UpdateStage Stage { get; set; }
    /// <summary>
    /// Set to 100 for every stage after Downloading.
    /// </summary>
    public double Percent { get; set; } // 0–100
    public long BytesRead { get; set; }
    public long TotalBytes { get; set; }
}
