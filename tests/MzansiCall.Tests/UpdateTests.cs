using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Reflection.Emit;
using System.Security.Cryptography;
using System.Text;
using MzansiCall.Models;
using MzansiCall.Services;

namespace MzansiCall.Tests;

// One class, so its tests run one after another: they set MZANSICALL_UPDATE_BASE_URL.
public sealed class UpdateTests : IDisposable
{
    private const string BaseUrlVariable = "MZANSICALL_UPDATE_BASE_URL";
    /// <summary>
    /// Read when the instance is created, so Dispose can restore it; a null here removes the
    /// variable again on restore.
    /// </summary>
    private readonly string? _savedBaseUrl = Environment.GetEnvironmentVariable(BaseUrlVariable);
    /// <summary>
    /// xUnit makes a new instance for each test, so every test gets its own folder.
    /// </summary>
    private readonly string _temp = Directory.CreateDirectory(
        Path.Combine(Path.GetTempPath(), "mzc-update-test-" + Guid.NewGuid().ToString("N"))).FullName;
    private readonly HttpListener _listener = new();
    /// <summary>
    /// Request path to response body, read by the serving loop that Publish starts.
    /// </summary>
    private readonly Dictionary<string, byte[]> _files = new();

    public void Dispose()
    {
        // Closing the listener makes the pending GetContextAsync throw, which ends the serving
        // loop in Publish.
        if (_listener.IsListening) _listener.Close();
        Environment.SetEnvironmentVariable(BaseUrlVariable, _savedBaseUrl);
        // Failures are ignored, for example a file still held by the program an installer test
        // started.
        try { Directory.Delete(_temp, recursive: true); } catch { }
    }

    /// <summary>
    /// The installed version is 1.0.0 (asserted below): 1.0.1 is newer and counts as an update,
    /// 1.0.0 is equal and does not.
    /// </summary>
    [Theory]
    [InlineData("1.0.1", true)]
    [InlineData("1.0.0", false)]
    public async Task CheckComparesTheManifestWithTheInstalledVersion(string latest, bool available)
    {
        Publish(latest, Encoding.UTF8.GetBytes("program"));
        using var service = new UpdateService();

        var result = await service.CheckAsync();

        Assert.Null(result.Error);
        Assert.Equal(new Version(1, 0, 0), result.InstalledVersion);
        Assert.Equal(Version.Parse(latest), result.LatestVersion);
        Assert.Equal(available, result.UpdateAvailable);
        // The manifest's fileSize is the byte length of "program", which is 7.
        Assert.Equal(7, result.Update!.FileSize);
        Assert.Equal(new[] { "Fixes" }, result.Update.ReleaseNotes);
    }

    [Fact]
    public async Task CheckAgainstAnUnreachableServerSetsError()
    {
        // FreePort releases its port, so nothing listens there and the connection is refused.
        Environment.SetEnvironmentVariable(BaseUrlVariable, $"http://127.0.0.1:{FreePort()}");
        using var service = new UpdateService();

        var result = await service.CheckAsync();

        Assert.False(string.IsNullOrWhiteSpace(result.Error));
        Assert.False(result.UpdateAvailable);
    }

    [Fact]
    public async Task DownloadIsVerifiedAndLandsInItsOwnFolder()
    {
        var program = Encoding.UTF8.GetBytes(new string('x', 300_000));
        Publish("1.0.1", program);
        using var service = new UpdateService();
        var update = (await service.CheckAsync()).Update!;
        var progress = new Recorder();

        var path = await service.DownloadAsync(update, progress, CancellationToken.None);

        Assert.Equal(program, File.ReadAllBytes(path));
        // Only the first and last reports are checked: the download must start at 0 and end at 100
        // percent.
        Assert.Equal(new[] { 0, 100 }, new[] { progress.Values.First(), progress.Values.Last() });
        Assert.Single(Directory.GetFiles(Path.GetDirectoryName(path)!));
        // The download folder lies outside _temp, so Dispose would not remove it.
        Directory.Delete(Path.GetDirectoryName(path)!, recursive: true);
    }

    [Fact]
    public async Task TamperedOrForeignDownloadIsRejected()
    {
        // The manifest carries the hash of "tampered" while the server sends "program", so the
        // hashes differ.
        Publish("1.0.1", Encoding.UTF8.GetBytes("program"), sha256Of: Encoding.UTF8.GetBytes("tampered"));
        using var service = new UpdateService();
        var update = (await service.CheckAsync()).Update!;

        var mismatch = await Assert.ThrowsAsync<InvalidDataException>(
            () => service.DownloadAsync(update, new Recorder(), CancellationToken.None));
        Assert.Contains("SHA-256", mismatch.Message);

        // Changing only the host name to localhost is enough for the download to be refused with
        // InvalidOperationException.
        update.DownloadUrl = update.DownloadUrl.Replace("127.0.0.1", "localhost");
        await Assert.ThrowsAsync<InvalidOperationException>(
            () => service.DownloadAsync(update, new Recorder(), CancellationToken.None));
    }

    [Fact]
    public void A_mandatory_update_whose_download_times_out_can_be_retried() => Ui.Run(() =>
    {
        Publish("1.0.1", Encoding.UTF8.GetBytes("program"));
        using var service = new UpdateService();
        // The private HttpClient's timeout is cut to one second so the stalled download below ends
        // quickly.
        Ui.Field<System.Net.Http.HttpClient>(service, "_http").Timeout = TimeSpan.FromSeconds(1);
        // Blocking on .Result here on the UI thread would deadlock if CheckAsync's continuations
        // were posted back to it, so the check runs on a pool thread instead.
        var result = Task.Run(service.CheckAsync).Result;
        result.Mandatory = true;
        // A server on this machine that takes the request and never answers.
        var silent = new TcpListener(IPAddress.Loopback, 0);
        // Started but never accepted from: the connection is made, but no HTTP response ever
        // comes.
        silent.Start();
        result.Update!.DownloadUrl = $"http://127.0.0.1:{((IPEndPoint)silent.LocalEndpoint).Port}/MzansiCall.exe";

        using var form = new UpdateRequiredForm(result, service);
        form.Show();
        Ui.Click(form, "btnUpdate_Click");
        var error = Ui.Field<System.Windows.Forms.Label>(form, "lblError");
        // The click's continuations return to this thread, so messages must be pumped until the
        // error label appears.
        Ui.Pump(() => error.Visible);
        silent.Stop();

        // The HttpClient timeout surfaces as a cancellation, which the form reports with this
        // text.
        Assert.Equal("The update was cancelled.", error.Text);
        // The button is enabled again, which is what lets a mandatory update be retried.
        Assert.True(Ui.Field<Control>(form, "btnUpdate").Enabled);
    });

    [Fact]
    public async Task UpdaterModeRefusesMissingArgumentsAndSource()
    {
        var target = Path.Combine(_temp, "MzansiCall.exe");

        // Without --source the installer returns 2; with a source file that does not exist it
        // returns 3.
        Assert.Equal(2, await UpdateInstaller.ApplyUpdateAsync(new[] { "--apply-update", "--target", target }));
        Assert.Equal(3, await UpdateInstaller.ApplyUpdateAsync(
            new[] { "--apply-update", "--target", target, "--source", Path.Combine(_temp, "missing.exe") }));
    }

    [Fact]
    public async Task UpdaterModeReplacesTheTargetAndStartsIt()
    {
        // The update is a tiny program that writes the arguments it was started with and ends.
        var marker = Path.Combine(_temp, "started.txt");
        var source = WriteArgumentsProgram(Path.Combine(_temp, "download"), marker);
        var target = Path.Combine(_temp, "app", "MzansiCall.exe");
        Directory.CreateDirectory(Path.GetDirectoryName(target)!);
        // Old contents that differ from the source, so the byte comparison below proves the file
        // was replaced.
        File.WriteAllText(target, "old version");

        var code = await UpdateInstaller.ApplyUpdateAsync(new[]
        {
            "--apply-update", "--target", target, "--source", source,
            "--wait-pid", "999999", "--cleanup-dir", Path.GetDirectoryName(source)!
        });

        Assert.Equal(0, code);
        Assert.Equal(File.ReadAllBytes(source), File.ReadAllBytes(target));
        Assert.True(await WaitUntil(() => File.Exists(marker)), "the replaced target was not started");
        // The marker can exist before both lines are written, so the test waits for the full two
        // lines before comparing.
        await WaitUntil(() => File.ReadAllLines(marker).Length == 2);
        // The replaced program is started with --cleanup-update and the download folder, so that
        // folder is removed on the next start.
        Assert.Equal(new[] { "--cleanup-update", Path.GetDirectoryName(source)! }, File.ReadAllLines(marker));
    }

    [Fact]
    public async Task CleanupUpdateDeletesItsFolder()
    {
        var folder = Directory.CreateDirectory(Path.Combine(_temp, "old-download")).FullName;
        File.WriteAllText(Path.Combine(folder, "MzansiCall.exe"), "downloaded");

        UpdateInstaller.ScheduleCleanupIfRequested(new[] { "--cleanup-update", folder });

        // The deletion happens after ScheduleCleanupIfRequested returns, so the test polls for it.
        Assert.True(await WaitUntil(() => !Directory.Exists(folder)));
    }

    // Serves the program and its manifest on 127.0.0.1 and points the updates at them.
    private void Publish(string version, byte[] program, byte[]? sha256Of = null)
    {
        var baseUrl = $"http://127.0.0.1:{FreePort()}";
        using var sha = SHA256.Create();
        // Lowercase hex without dashes, for example bytes AB CD give "abcd".
        var hash = BitConverter.ToString(sha.ComputeHash(sha256Of ?? program)).Replace("-", "").ToLowerInvariant();
        _files["/MzansiCall.exe"] = program;
        // In a $$ raw string single braces are literal JSON and double braces interpolate.
        _files["/api/version.php"] = Encoding.UTF8.GetBytes(
            $$"""{"latestVersion":"{{version}}","downloadUrl":"{{baseUrl}}/MzansiCall.exe","fileSize":{{program.Length}},"sha256":"{{hash}}","mandatory":false,"releaseNotes":["Fixes"]}""");

        _listener.Prefixes.Add(baseUrl + "/");
        _listener.Start();
        _ = Task.Run(async () =>
        {
            while (true)
            {
                HttpListenerContext context;
                // Throws once Dispose closes the listener, which ends this loop.
                try { context = await _listener.GetContextAsync(); } catch { return; }
                if (_files.TryGetValue(context.Request.Url!.AbsolutePath, out var body))
                {
                    context.Response.ContentLength64 = body.Length;
                    context.Response.OutputStream.Write(body, 0, body.Length);
                }
                else context.Response.StatusCode = 404;
                // Closing the response sends it; an unknown path gets a 404 with no body.
                context.Response.Close();
            }
        });
        // Set only after the listener is running, so any request made from here on finds a server.
        Environment.SetEnvironmentVariable(BaseUrlVariable, baseUrl);
    }

    private static int FreePort()
    {
        // Port 0 lets the operating system pick a free port, which is released again before
        // returning.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }

    // A managed exe whose Main is File.WriteAllLines(marker, args).
    private static string WriteArgumentsProgram(string folder, string marker)
    {
        Directory.CreateDirectory(folder);
        // AssemblyBuilderAccess.Save and AssemblyBuilder.Save need a runtime that can write
        // dynamic assemblies to disk, such as Mono.
        var assembly = AppDomain.CurrentDomain.DefineDynamicAssembly(
            new AssemblyName("WriteArguments"), AssemblyBuilderAccess.Save, folder);
        var type = assembly.DefineDynamicModule("WriteArguments", "MzansiCall.exe")
            .DefineType("Program", TypeAttributes.Public | TypeAttributes.Abstract | TypeAttributes.Sealed);
        var main = type.DefineMethod("Main", MethodAttributes.Public | MethodAttributes.Static, typeof(void), new[] { typeof(string[]) });
        var il = main.GetILGenerator();
        // Pushes the marker path and the string[] args, then calls File.WriteAllLines(string,
        // string[]), so each argument becomes one line.
        il.Emit(OpCodes.Ldstr, marker);
        il.Emit(OpCodes.Ldarg_0);
        il.Emit(OpCodes.Call, typeof(File).GetMethod(nameof(File.WriteAllLines), new[] { typeof(string), typeof(string[]) })!);
        il.Emit(OpCodes.Ret);
        type.CreateType();
        assembly.SetEntryPoint(main, PEFileKinds.ConsoleApplication);
        assembly.Save("MzansiCall.exe");
        return Path.Combine(folder, "MzansiCall.exe");
    }

    private static async Task<bool> WaitUntil(Func<bool> condition)
    {
        // At most 100 tries 100 ms apart, about ten seconds; the final check is returned either
        // way.
        for (var i = 0; i < 100 && !condition(); i++)
            await Task.Delay(100);
        return condition();
    }

    /// <summary>
    /// Records reports synchronously and in order, unlike Progress&lt;T&gt;, which posts them to a
    /// captured synchronization context.
    /// </summary>
    private sealed class Recorder : IProgress<int>
    {
        public List<int> Values { get; } = new();
        public void Report(int value) => Values.Add(value);
    }
}
