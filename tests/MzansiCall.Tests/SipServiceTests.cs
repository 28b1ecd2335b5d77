using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using MzansiCall.Models;
using MzansiCall.Services;

namespace MzansiCall.Tests;

/// <summary>
/// The SIP jobs through SipService as the program calls it, against sipp on 127.0.0.1 running a
/// scenario of tests/sipp: registrar.xml (registrar and far end of an outgoing call) or ringer.xml
/// (registrar that calls the program).
/// </summary>
public sealed class SipServiceTests : IDisposable
{
    private readonly SipService _sip = new();
    private readonly List<string> _messages = new();
    private readonly TaskCompletionSource<string> _incoming = new(TaskCreationOptions.RunContinuationsAsynchronously);
    private readonly TaskCompletionSource<bool> _ended = new(TaskCreationOptions.RunContinuationsAsynchronously);

    public SipServiceTests()
    {
        _sip.StatusChanged += (_, message) => { lock (_messages) _messages.Add(message); };
        _sip.CallStateChanged += (_, message) => { lock (_messages) _messages.Add(message); };
        _sip.IncomingCall += (_, caller) => _incoming.TrySetResult(caller);
        _sip.CallEnded += (_, _) => _ended.TrySetResult(true);
    }

    public void Dispose() => _sip.Dispose();

    private static SipSettings Account(Sipp sipp, string password = "secret") => new()
    {
        AccountName = "Test", SipServer = "127.0.0.1", Domain = "127.0.0.1", Port = sipp.Port, Transport = sipp.Transport,
        Username = "1001", Login = "1001", Password = password,
    };

    private static async Task<T> Within<T>(Task<T> task, int seconds = 10) =>
        await Task.WhenAny(task, Task.Delay(TimeSpan.FromSeconds(seconds))) == task ? await task : throw new TimeoutException();

    [Theory]
    [InlineData("UDP")]
    [InlineData("TCP")]
    public async Task Register_succeeds_and_disconnect_unregisters(string transport)
    {
        using var sipp = new Sipp("registrar.xml", transport);

        Assert.True(await _sip.RegisterAsync(Account(sipp)));
        Assert.True(_sip.IsRegistered);
        await sipp.SawAsync("Authorization: Digest username=\"1001\"");

        await _sip.DisconnectAsync(sendUnregister: true);
        Assert.False(_sip.IsRegistered);
        await sipp.SawAsync("Expires: 0");
    }

    [Fact]
    public async Task A_wrong_password_fails_with_the_registrars_reason()
    {
        using var sipp = new Sipp("registrar.xml");

        Assert.False(await _sip.RegisterAsync(Account(sipp, password: "wrong")));
        Assert.False(_sip.IsRegistered);
        lock (_messages) Assert.Contains(_messages, m => m.StartsWith("Registration failed: 403 Wrong password"));
    }

    [Fact]
    public async Task An_outgoing_call_connects_its_controls_reach_the_far_end_and_hangup_sends_bye()
    {
        using var sipp = new Sipp("registrar.xml");
        Assert.True(await _sip.RegisterAsync(Account(sipp)));

        Assert.True(await _sip.MakeCallAsync("2000"), string.Join("\n", _messages));
        Assert.True(_sip.IsCallActive);
        await sipp.SawAsync("Authorization: Digest", times: 2);

        Assert.True(await _sip.ToggleHoldAsync());
        await sipp.SawAsync("a=sendonly");
        Assert.False(await _sip.ToggleHoldAsync());
        await sipp.SawAsync("a=sendrecv", times: 3);

        await _sip.SendDtmfAsync('5');
        await sipp.SawAsync("Signal=5");

        Assert.True(await _sip.BlindTransferAsync("3000"));
        await sipp.SawAsync("Refer-To: <sip:3000@127.0.0.1:");

        await _sip.HangupAsync();
        Assert.False(_sip.IsCallActive);
        await sipp.SawAsync("BYE sip:sipp@127.0.0.1");
        await sipp.SawAsync(" BYE\n", times: 2);
    }

    [Fact]
    public async Task An_incoming_call_is_answered_a_second_invite_gets_486_and_a_remote_bye_ends_it()
    {
        using var sipp = new Sipp("ringer.xml");
        Assert.True(await _sip.RegisterAsync(Account(sipp)));

        Assert.Equal("3000", await Within(_incoming.Task));
        Assert.True(await _sip.AnswerIncomingAsync());
        Assert.True(_sip.IsCallActive);

        await sipp.SawAsync("SIP/2.0 486 Busy");
        Assert.True(await Within(_ended.Task));
        Assert.False(_sip.IsCallActive);
        await sipp.SawAsync("CSeq: 2 BYE", times: 2);
    }

    [Fact]
    public async Task Rejecting_an_incoming_call_sends_486()
    {
        using var sipp = new Sipp("ringer.xml");
        Assert.True(await _sip.RegisterAsync(Account(sipp)));

        await Within(_incoming.Task);
        await _sip.RejectIncomingAsync();

        await sipp.SawAsync("SIP/2.0 486 Busy");
        Assert.False(_sip.HasIncomingCall);
        Assert.False(_sip.IsCallActive);
    }

    /// <summary>sipp on 127.0.0.1 and a free port with a scenario of tests/sipp, killed at the end.</summary>
    private sealed class Sipp : IDisposable
    {
        private readonly string _log = Path.Combine(Path.GetTempPath(), $"sipp-{Guid.NewGuid():N}.log");
        private readonly List<string?> _errors = new();
        private Process _process = null!;

        /// <summary>Starts sipp; a port another process takes first is given up for a new one.</summary>
        public Sipp(string scenario, string transport = "UDP")
        {
            Transport = transport;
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
                    start.ArgumentList.Add(argument);
                }

                _process = Process.Start(start)!;
                _process.OutputDataReceived += (_, _) => { };
                _process.ErrorDataReceived += (_, e) => { lock (_errors) _errors.Add(e.Data); };
                _process.BeginOutputReadLine();
                _process.BeginErrorReadLine();
                if (Listening()) return;
                Stop();
                if (attempt == 3) lock (_errors) throw new InvalidOperationException("sipp did not start: " + string.Join("\n", _errors));
            }
        }

        public int Port { get; private set; }
        public string Transport { get; }

        /// <summary>A port free for UDP and TCP, below the range the system hands out to port 0.</summary>
        private static int FreePort()
        {
            var random = new Random();
            while (true)
            {
                var port = random.Next(20000, 30000);
                try
                {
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
            for (var dir = new DirectoryInfo(AppContext.BaseDirectory); dir is not null; dir = dir.Parent)
            {
                var folder = Path.Combine(dir.FullName, "tests", "sipp");
                if (Directory.Exists(folder)) return folder;
            }

            throw new DirectoryNotFoundException("tests/sipp not found above " + AppContext.BaseDirectory);
        }

        private bool Listening()
        {
            for (var clock = Stopwatch.StartNew(); clock.ElapsedMilliseconds < 5000 && !_process.HasExited; Thread.Sleep(50))
            {
                try
                {
                    using var probe = Transport == "TCP"
                        ? new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp)
                        : new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
                    probe.Bind(new IPEndPoint(IPAddress.Loopback, Port));
                }
                catch (SocketException)
                {
                    Thread.Sleep(100);
                    return !_process.HasExited;
                }
            }

            return false;
        }

        /// <summary>Waits until sipp's message log holds the text the given number of times.</summary>
        public async Task SawAsync(string text, int times = 1)
        {
            for (var clock = Stopwatch.StartNew(); clock.ElapsedMilliseconds < 10000; await Task.Delay(100))
            {
                if (File.Exists(_log) && Count(Read(), text) >= times) return;
            }

            throw new Xunit.Sdk.XunitException($"sipp's messages do not hold \"{text}\" {times} time(s); log {_log}");
        }

        private string Read()
        {
            using var stream = new FileStream(_log, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
            return new StreamReader(stream).ReadToEnd().Replace("\r\n", "\n");
        }

        private static int Count(string haystack, string needle)
        {
            var count = 0;
            for (var at = haystack.IndexOf(needle, StringComparison.Ordinal); at >= 0; at = haystack.IndexOf(needle, at + 1, StringComparison.Ordinal))
                count++;
            return count;
        }

        private void Stop()
        {
            try
            {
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
            File.Delete(_log);
        }
    }
}
