/*
 * The constructor picks a random port and starts sipp with the scenario, the transport and the
 * 1001/secret credentials. It drains sipp's output and keeps the error lines for a start-up
 * failure. Every message sipp sends or receives is traced to a temporary log file. SawAsync and
 * Messages read that file while sipp is still writing it. Dispose kills the process and deletes
 * the log.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using MzansiCall.Models;

namespace MzansiCall.Tests;

/// <summary>sipp on 127.0.0.1 and a free port with a scenario of tests/sipp, killed at the end.</summary>
internal sealed class Sipp : IDisposable
{
    /// <summary>
    /// A new GUID per instance keeps the logs of several sipp runs apart.
    /// </summary>
    private readonly string _log = Path.Combine(Path.GetTempPath(), $"sipp-{Guid.NewGuid():N}.log");
    private readonly List<string?> _errors = new();
    /// <summary>
    /// Assigned in the first pass of the constructor's loop, before anything reads it.
    /// </summary>
    private Process _process = null!;

    /// <summary>Starts sipp; a port another process takes first is given up for a new one.</summary>
    public Sipp(string scenario, string transport = "UDP")
    {
        Transport = transport;
        // At most three attempts, each on a new port.
        for (var attempt = 1; ; attempt++)
        {
            Port = FreePort();
            var start = new ProcessStartInfo("sipp") { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
            foreach (var argument in new[]
            {
                "-sf", Path.Combine(ScenarioFolder(), scenario), "-i", "127.0.0.1", "-p", Port.ToString(),
                "-t", transport == "TCP" ? "t1" : "u1", "-set", "user", "1001", "-set", "pass", "secret",
                "-nostdin", "-trace_msg", "-message_file", _log,
            }.Concat(scenario == "ringer.xml" ? new[] { "-recv_timeout", "2000" } : Array.Empty<string>()))
            {
                // ArgumentList passes each argument as is, so paths with spaces need no quoting.
                start.ArgumentList.Add(argument);
            }

            _process = Process.Start(start)!;
            // Standard output is read and thrown away so its pipe does not fill up.
            _process.OutputDataReceived += (_, _) => { };
            _process.ErrorDataReceived += (_, e) => { lock (_errors) _errors.Add(e.Data); };
            _process.BeginOutputReadLine();
            _process.BeginErrorReadLine();
            // Listening is true once sipp has bound the port.
            if (Listening()) return;
            Stop();
            // The third failed attempt throws with the error lines sipp printed. Earlier failures
            // kill that sipp and loop to a new port.
            if (attempt == 3) lock (_errors) throw new InvalidOperationException("sipp did not start: " + string.Join("\n", _errors));
        }
    }

    public int Port { get; private set; }
    public string Transport { get; }

    /// <summary>The account the scenarios expect (-set user 1001 -set pass secret).</summary>
    public SipSettings Account(string password = "secret") => new()
    {
        AccountName = "Test", SipServer = "127.0.0.1", Domain = "127.0.0.1", Port = Port, Transport = Transport,
        Username = "1001", Login = "1001", Password = password,
    };

    /// <summary>A port free for UDP and TCP, below the range the system hands out to port 0.</summary>
    private static int FreePort()
    {
        // Random.Next excludes its upper bound, so ports run from 20000 to 29999.
        var random = new Random();
        while (true)
        {
            var port = random.Next(20000, 30000);
            try
            {
                // Binding UDP and then TCP, and releasing both, shows the port is free for either
                // transport. A SocketException on either one moves on to another port.
                new UdpClient(new IPEndPoint(IPAddress.Loopback, port)).Close();
                var listener = new TcpListener(IPAddress.Loopback, port);
                listener.Start();
                listener.Stop();
                return port;
            }
            catch (SocketException)
            {
            }
        }
    }

    private static string ScenarioFolder()
    {
        // Walks up from the test binaries' folder to the first ancestor that holds tests/sipp.
        for (var dir = new DirectoryInfo(AppContext.BaseDirectory); dir is not null; dir = dir.Parent)
        {
            var folder = Path.Combine(dir.FullName, "tests", "sipp");
            if (Directory.Exists(folder)) return folder;
        }

        throw new DirectoryNotFoundException("tests/sipp not found above " + AppContext.BaseDirectory);
    }

    private bool Listening()
    {
        // Polls every 50 ms for up to 5 s while sipp is running.
        for (var clock = Stopwatch.StartNew(); clock.ElapsedMilliseconds < 5000 && !_process.HasExited; Thread.Sleep(50))
        {
            try
            {
                using var probe = Transport == "TCP"
                    ? new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp)
                    : new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
                // A successful bind means sipp has not taken the port yet, so the probe is
                // released and the loop waits.
                probe.Bind(new IPEndPoint(IPAddress.Loopback, Port));
            }
            catch (SocketException)
            {
                // The bind failed, so the port is taken. The result is true only if sipp is still
                // alive 100 ms later.
                Thread.Sleep(100);
                return !_process.HasExited;
            }
        }

        // Reached after five seconds without the port being taken, or once sipp has exited.
        return false;
    }

    /// <summary>Waits until sipp's message log holds the text the given number of times.</summary>
    public async Task SawAsync(string text, int times = 1)
    {
        // Polls every 100 ms for up to 10 s. The log may not exist until sipp traces its first
        // message.
        for (var clock = Stopwatch.StartNew(); clock.ElapsedMilliseconds < 10000; await Task.Delay(100))
        {
            if (File.Exists(_log) && Count(Read(), text) >= times) return;
        }

        throw new Xunit.Sdk.XunitException($"sipp's messages do not hold \"{text}\" {times} time(s); log {_log}");
    }

    /// <summary>How many of sipp's logged messages have the given first line and hold the text.</summary>
    public int Messages(string firstLine, string text) =>
        Read().Split(new[] { "-----------------------------------------------" }, StringSplitOptions.None)
            .Count(message => message.Contains("\n\n" + firstLine + "\n") && message.Contains(text));

    private string Read()
    {
        // FileShare.ReadWrite and Delete let the log be read while sipp still holds it open for
        // writing.
        using var stream = new FileStream(_log, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
        // CRLF becomes LF, so searches written with "\n" match either line ending.
        return new StreamReader(stream).ReadToEnd().Replace("\r\n", "\n");
    }

    private static int Count(string haystack, string needle)
    {
        var count = 0;
        // Each search restarts one character past the last hit, so overlapping hits count: "aa" in
        // "aaa" gives 2.
        for (var at = haystack.IndexOf(needle, StringComparison.Ordinal); at >= 0; at = haystack.IndexOf(needle, at + 1, StringComparison.Ordinal))
            count++;
        return count;
    }

    private void Stop()
    {
        try
        {
            // An InvalidOperationException from Kill or WaitForExit is ignored, so the process is
            // still disposed.
            _process.Kill();
            _process.WaitForExit(2000);
        }
        catch (InvalidOperationException)
        {
        }

        _process.Dispose();
    }

    public void Dispose()
    {
        Stop();
        // The trace log is deleted along with the process.
        File.Delete(_log);
    }
}
