namespace MzansiCall.Models;

/// <summary>
/// One release as the update manifest describes it.
/// </summary>
public sealed class UpdateInfo
{
    public string LatestVersion { get; set; } = "";
    public string DownloadUrl { get; set; } = "";
    public long FileSize { get; set; }
    public string Sha256 { get; set; } = "";
    public bool Mandatory { get; set; }
    public List<string> ReleaseNotes { get; set; } = new();
}
