/*
 * Handles the file-swap step of a self-update. A process started with --apply-update waits for the
 * old process to exit, copies the downloaded executable over the target with retries, and launches
 * the target. It can also pass the target a directory to remove. ScheduleCleanupIfRequested looks
 * for that --cleanup-update pair and deletes the directory in the background. All arguments are
 * read as name/value pairs through GetArgument.
 */
using System.IO;
using System.Threading;

namespace MzansiCall.Services;

public static class UpdateInstaller
{
    /// <summary>
    /// True when the process was started to apply a downloaded update: it replaces the
    /// target executable, launches the installed copy and then exits.
    /// </summary>
    public static bool IsApplyUpdateMode(string[] args)
        => args.Any(arg => arg.Equals("--apply-update", StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Returns an exit code: 0 after the target is launched, 2 when --target or --source is
    /// missing, 3 when the source file does not exist, and 4 when every copy attempt failed. A
    /// missing or non-numeric --wait-pid skips the wait.
    /// </summary>
    public static async Task<int> ApplyUpdateAsync(string[] args)
    {
        var target = GetArgument(args, "--target");
        var source = GetArgument(args, "--source");
        var waitPid = GetArgument(args, "--wait-pid");
        var cleanupDirectory = GetArgument(args, "--cleanup-dir");

        if (string.IsNullOrWhiteSpace(target) || string.IsNullOrWhiteSpace(source))
            return 2;

        if (!File.Exists(source))
            return 3;

        if (int.TryParse(waitPid, out var pid))
            await WaitForProcessExitAsync(pid);

        if (!await ReplaceWithRetryAsync(source, target))
            return 4;

        var startInfo = new System.Diagnostics.ProcessStartInfo
        {
            FileName = target,
            UseShellExecute = true
        };

        if (!string.IsNullOrWhiteSpace(cleanupDirectory))
        {
            startInfo.ArgumentList.Add("--cleanup-update");
            startInfo.ArgumentList.Add(cleanupDirectory);
        }

        // Starts the replaced executable as a separate process and returns without waiting for it.
        System.Diagnostics.Process.Start(startInfo);
        return 0;
    }

    public static void ScheduleCleanupIfRequested(string[] args)
    {
        var cleanupDirectory = GetArgument(args, "--cleanup-update");
        if (string.IsNullOrWhiteSpace(cleanupDirectory))
            return;

        // Runs in the background without being awaited, making up to 20 attempts, each after a 500
        // ms delay (about 10 s in all). A missing directory or a successful delete ends the loop,
        // and a final failure is dropped silently.
        _ = Task.Run(async () =>
        {
            for (var attempt = 0; attempt < 20; attempt++)
            {
                await Task.Delay(500);
                try
                {
                    if (Directory.Exists(cleanupDirectory))
                        Directory.Delete(cleanupDirectory, recursive: true);
                    break;
                }
                catch
                {
                    // The new process may still be releasing file handles. Retry briefly.
                }
            }
        });
    }

    /// <summary>
    /// Waits at most 30 s. An unknown pid makes GetProcessById throw, and that is swallowed in the
    /// same way as the timeout.
    /// </summary>
    private static async Task WaitForProcessExitAsync(int pid)
    {
        try
        {
            using var process = System.Diagnostics.Process.GetProcessById(pid);
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(30));
            await process.WaitForExitAsync(timeout.Token);
        }
        catch
        {
            // Process already exited or timeout elapsed. Replacement retry follows.
        }
    }

    /// <summary>
    /// Makes up to ReplaceRetryCount copy attempts spaced ReplaceRetryDelayMilliseconds apart,
    /// which is 40 × 500 ms, about 20 s, while the old executable may still be locked. The target's
    /// directory is created first, so a new install path works.
    /// </summary>
    private static async Task<bool> ReplaceWithRetryAsync(string source, string target)
    {
        for (var attempt = 0; attempt < UpdateConfiguration.ReplaceRetryCount; attempt++)
        {
            try
            {
                var targetDirectory = Path.GetDirectoryName(target);
                if (!string.IsNullOrWhiteSpace(targetDirectory))
                    Directory.CreateDirectory(targetDirectory);

                File.Copy(source, target, overwrite: true);
                return true;
            }
            catch
            {
                await Task.Delay(UpdateConfiguration.ReplaceRetryDelayMilliseconds);
            }
        }

        return false;
    }

    /// <summary>
    /// The loop stops one short of the end so the value index stays in range, so a name that is
    /// last or absent yields null. Names are compared case-insensitively, and the first match wins.
    /// </summary>
    private static string? GetArgument(string[] args, string name)
    {
        for (var index = 0; index < args.Length - 1; index++)
        {
            if (args[index].Equals(name, StringComparison.OrdinalIgnoreCase))
                return args[index + 1];
        }

        return null;
    }
}
