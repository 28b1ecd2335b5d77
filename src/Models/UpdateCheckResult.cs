namespace MzansiCall.Models;

public sealed class UpdateCheckResult
{
    public Version InstalledVersion { get; set; } = new(0, 0, 0);
    public Version? LatestVersion { get; set; }
    public bool UpdateAvailable { get; set; }
    public bool Mandatory { get; set; }
    public UpdateInfo? Update { get; set; }
    /// <summary>
    /// Set instead of throwing when the server can't be reached or the manifest is unreadable.
    /// </summary>
    public string? Error { get; set; }
}
