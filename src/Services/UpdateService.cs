using System.Diagnostics;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using MzansiCall.Models;

namespace MzansiCall.Services;

/// <summary>
/// Reads the update manifest, downloads and verifies the release it names, and hands over to the
/// downloaded program in updater mode.
/// </summary>
public sealed class UpdateService : IDisposable
{
    // The manifest may name its fields in any case: latestVersion, LatestVersion, ...
    private static readonly JsonSerializerOptions ManifestOptions = new() { PropertyNameCaseInsensitive = true };

    private readonly HttpClient _http = new();

    /// <summary>
    /// Never throws: an unreachable server or an unreadable manifest sets Error.
    /// </summary>
    public async Task<UpdateCheckResult> CheckAsync()
    {
        var installed = typeof(UpdateService).Assembly.GetName().Version ?? new Version(0, 0, 0);
        var result = new UpdateCheckResult { InstalledVersion = new Version(installed.Major, installed.Minor, installed.Build) };
        try
        {
            using var timeout = new CancellationTokenSource(UpdateConfiguration.RequestTimeout);
            using var response = await _http.GetAsync(UpdateConfiguration.ManifestUrl, timeout.Token);
            response.EnsureSuccessStatusCode();
            var update = JsonSerializer.Deserialize<UpdateInfo>(await response.Content.ReadAsStringAsync(), ManifestOptions)
                ?? throw new InvalidDataException("The update manifest is empty.");

            result.LatestVersion = Version.Parse(update.LatestVersion);
            result.Update = update;
            // 1.0.1 and 1.0.1.0 are the same release, so missing parts count as 0.
            result.UpdateAvailable = Padded(result.LatestVersion) > Padded(result.InstalledVersion);
            result.Mandatory = result.UpdateAvailable && update.Mandatory;
        }
        catch (Exception ex)
        {
            result.Error = ex is OperationCanceledException ? "The update server did not answer in time." : ex.Message;
        }

        return result;
    }

    /// <summary>
    /// Downloads into a fresh temp folder and gives the file's path. A host other than the allowed
    /// one, or a SHA-256 that differs from the manifest's, throws and the folder is deleted.
    /// </summary>
    public async Task<string> DownloadAsync(UpdateInfo update, IProgress<int> progress, CancellationToken token)
    {
        var url = new Uri(update.DownloadUrl);
        EnsureAllowedHost(url);

        var folder = Path.Combine(Path.GetTempPath(), "MzansiCall-update-" + Guid.NewGuid().ToString("N"));
        // The download is saved under the program's own name, so it runs as the program.
        var path = Path.Combine(folder, Path.GetFileName(typeof(UpdateService).Assembly.Location));
        Directory.CreateDirectory(folder);
        try
        {
            using var response = await _http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, token);
            // A redirect must not lead the download off the allowed host.
            EnsureAllowedHost(response.RequestMessage?.RequestUri ?? url);
            response.EnsureSuccessStatusCode();
            var total = response.Content.Headers.ContentLength ?? update.FileSize;

            using var sha = SHA256.Create();
            using (var input = await response.Content.ReadAsStreamAsync())
            using (var output = File.Create(path))
            {
                var buffer = new byte[81920];
                long received = 0;
                int read;
                progress.Report(0);
                while ((read = await input.ReadAsync(buffer, 0, buffer.Length, token)) > 0)
                {
                    await output.WriteAsync(buffer, 0, read, token);
                    sha.TransformBlock(buffer, 0, read, null, 0);
                    received += read;
                    if (total > 0)
                        progress.Report((int)Math.Min(100, received * 100 / total));
                }
                sha.TransformFinalBlock(buffer, 0, 0);
            }

            var actual = BitConverter.ToString(sha.Hash!).Replace("-", "");
            if (!actual.Equals(update.Sha256.Trim(), StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("The downloaded file failed verification (SHA-256 mismatch).");

            progress.Report(100);
            return path;
        }
        catch
        {
            try { Directory.Delete(folder, recursive: true); } catch { }
            throw;
        }
    }

    /// <summary>
    /// Starts the downloaded program in updater mode to replace this one, then ends this process.
    /// </summary>
    public void LaunchUpdaterAndExit(string path)
    {
        var target = typeof(UpdateService).Assembly.Location;
        var startInfo = new ProcessStartInfo { FileName = path, UseShellExecute = false };
        // Mono loads the download's libraries from the installed folder, since the temp folder
        // holds only the program.
        startInfo.EnvironmentVariables["MONO_PATH"] = Path.GetDirectoryName(target);
        foreach (var argument in new[]
                 {
                     "--apply-update", "--target", target, "--source", path,
                     "--wait-pid", Process.GetCurrentProcess().Id.ToString(),
                     "--cleanup-dir", Path.GetDirectoryName(path)!
                 })
            startInfo.ArgumentList.Add(argument);

        Process.Start(startInfo);
        Environment.Exit(0);
    }

    public void Dispose() => _http.Dispose();

    private static Version Padded(Version version)
        => new(version.Major, version.Minor, Math.Max(version.Build, 0), Math.Max(version.Revision, 0));

    private static void EnsureAllowedHost(Uri url)
    {
        if (!url.Host.Equals(UpdateConfiguration.AllowedDownloadHost, StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException($"Updates are only downloaded from {UpdateConfiguration.AllowedDownloadHost}, not {url.Host}.");
    }
}
