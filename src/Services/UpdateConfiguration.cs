namespace MzansiCall.Services;

/// <summary>
/// Single source of truth for where the softphone looks for published updates.
/// </summary>
public static class UpdateConfiguration
{
    public const string UpdateBaseUrl = "https://solviria.co.za/solviria-softphone";

    public const string AllowedDownloadHost = "solviria.co.za";

    /// <summary>
    /// 40 attempts 500 ms apart give the target about 20 seconds to become writable.
    /// </summary>
    public const int ReplaceRetryCount = 40;

    public const int ReplaceRetryDelayMilliseconds = 500;

    public static string ManifestUrl =>
        "https://solviria.co.za/solviria-softphone/api/version.php";

    /// Short timeout for the manifest request.
    public static readonly TimeSpan RequestTimeout = TimeSpan.FromSeconds(12);
}
