namespace MzansiCall.Services;

/// <summary>
/// Single source of truth for where the softphone looks for published updates.
/// </summary>
public static class UpdateConfiguration
{
    /// MZANSICALL_UPDATE_BASE_URL, when set, points the updates at another server (a local one in tests).
    public static string UpdateBaseUrl =>
        Environment.GetEnvironmentVariable("MZANSICALL_UPDATE_BASE_URL")?.TrimEnd('/') is { Length: > 0 } url
            ? url
            : "https://solviria.co.za/solviria-softphone";

    public static string AllowedDownloadHost => new Uri(UpdateBaseUrl).Host;

    /// <summary>
    /// 40 attempts 500 ms apart give the target about 20 seconds to become writable.
    /// </summary>
    public const int ReplaceRetryCount = 40;

    public const int ReplaceRetryDelayMilliseconds = 500;

    public static string ManifestUrl =>
        UpdateBaseUrl + "/api/version.php";

    /// Short timeout for the manifest request.
    public static readonly TimeSpan RequestTimeout = TimeSpan.FromSeconds(12);
}
