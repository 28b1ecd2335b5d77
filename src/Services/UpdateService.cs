using MzansiCall.Models;

namespace MzansiCall.Services;

// Compile-only placeholder; the update issue gives it its behaviour.
public sealed class UpdateService : IDisposable
{
    public Task<UpdateCheckResult> CheckAsync() => Task.FromResult(new UpdateCheckResult { Error = "Update checks are not available yet." });
    public Task<string> DownloadAsync(UpdateInfo update, IProgress<int> progress, CancellationToken token) => throw new NotSupportedException();
    public void LaunchUpdaterAndExit(string path) => throw new NotSupportedException();
    public void Dispose() { }
}
