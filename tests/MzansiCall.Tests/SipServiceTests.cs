/*
 * Each test gets a fresh SipService whose events feed a shared message list and two completion
 * sources. This lets a test await the first incoming caller and the end of a call. Within bounds
 * each of those awaits, ten seconds by default. Each call test registers first, since the
 * scenarios exchange calls only with a registered account.
 */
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
    /// <summary>
    /// RunContinuationsAsynchronously keeps the test's continuation from running inline inside
    /// SipService's event handler when TrySetResult completes the task.
    /// </summary>
    private readonly TaskCompletionSource<string> _incoming = new(TaskCreationOptions.RunContinuationsAsynchronously);
    private readonly TaskCompletionSource<bool> _ended = new(TaskCreationOptions.RunContinuationsAsynchronously);

    public SipServiceTests()
    {
        // The list is locked on both add and read, because the events and the test body can run on
        // different threads.
        _sip.StatusChanged += (_, message) => { lock (_messages) _messages.Add(message); };
        _sip.CallStateChanged += (_, message) => { lock (_messages) _messages.Add(message); };
        // TrySetResult keeps only the first caller; later events change nothing.
        _sip.IncomingCall += (_, caller) => _incoming.TrySetResult(caller);
        _sip.CallEnded += (_, _) => _ended.TrySetResult(true);
    }

    public void Dispose() => _sip.Dispose();

    /// <summary>
    /// Throws TimeoutException if the task is not finished after the given seconds. The task itself
    /// keeps running.
    /// </summary>
    internal static async Task<T> Within<T>(Task<T> task, int seconds = 10) =>
        await Task.WhenAny(task, Task.Delay(TimeSpan.FromSeconds(seconds))) == task ? await task : throw new TimeoutException();

    [Theory]
    [InlineData("UDP")]
    [InlineData("TCP")]
    public async Task Register_succeeds_and_disconnect_unregisters(string transport)
    {
        using var sipp = new Sipp("registrar.xml", transport);

        Assert.True(await _sip.RegisterAsync(sipp.Account()));
        Assert.True(_sip.IsRegistered);
        // The REGISTER is sent again with a Digest Authorization for user 1001 after sipp's
        // challenge.
        await sipp.SawAsync("Authorization: Digest username=\"1001\"");

        await _sip.DisconnectAsync(sendUnregister: true);
        Assert.False(_sip.IsRegistered);
        // Unregistering sends a REGISTER with Expires: 0.
        await sipp.SawAsync("Expires: 0");
    }

    [Fact]
    public async Task Tls_registration_starts_with_a_tls_handshake()
    {
        // Port 0 lets the system pick a free port, which is read back from LocalEndpoint.
        var server = new TcpListener(IPAddress.Loopback, 0);
        server.Start();
        var account = new SipSettings { SipServer = "127.0.0.1", Domain = "127.0.0.1", Port = ((IPEndPoint)server.LocalEndpoint).Port, Transport = "TLS", Username = "1001", Login = "1001", Password = "secret" };

        // Not awaited, because nothing answers the TLS handshake. Only the first byte sent is
        // needed.
        _ = _sip.RegisterAsync(account);
        using var connection = await Within(server.AcceptTcpClientAsync());
        var first = new byte[1];
        await Within(connection.GetStream().ReadAsync(first, 0, 1));
        server.Stop();

        // A TLS handshake record, not the plain text of a REGISTER.
        Assert.Equal(0x16, first[0]);
    }

    [Fact]
    public async Task A_wrong_password_fails_with_the_registrars_reason()
    {
        using var sipp = new Sipp("registrar.xml");

        // The wrong password draws a 403 with sipp's reason text, which shows up in the status
        // message.
        Assert.False(await _sip.RegisterAsync(sipp.Account("wrong")));
        Assert.False(_sip.IsRegistered);
        lock (_messages) Assert.Contains(_messages, m => m.StartsWith("Registration failed: 403 Wrong password"));
    }

    [Fact]
    public async Task An_outgoing_call_connects_its_controls_reach_the_far_end_and_hangup_sends_bye()
    {
        using var sipp = new Sipp("registrar.xml");
        Assert.True(await _sip.RegisterAsync(sipp.Account()));

        Assert.True(await _sip.MakeCallAsync("2000"), string.Join("\n", _messages));
        Assert.True(_sip.IsCallActive);
        // A second Digest Authorization in sipp's log shows the INVITE was authenticated as well.
        await sipp.SawAsync("Authorization: Digest", times: 2);

        Assert.True(await _sip.ToggleHoldAsync());
        // ToggleHoldAsync returns the new held state: true while held, then false on resume.
        await sipp.SawAsync("a=sendonly");
        Assert.False(await _sip.ToggleHoldAsync());
        // This count covers every a=sendrecv logged so far, including the SDP sent on resume.
        await sipp.SawAsync("a=sendrecv", times: 3);

        await _sip.SendDtmfAsync('5');
        // The DTMF digit reaches sipp as a "Signal=5" body.
        await sipp.SawAsync("Signal=5");

        Assert.True(await _sip.BlindTransferAsync("3000"));
        // The blind transfer sends a REFER naming 3000 at the same host.
        await sipp.SawAsync("Refer-To: <sip:3000@127.0.0.1:");

        await _sip.HangupAsync();
        Assert.False(_sip.IsCallActive);
        await sipp.SawAsync("BYE sip:sipp@127.0.0.1");
        // Two logged lines must end in " BYE", such as the CSeq lines of the BYE and its reply.
        await sipp.SawAsync(" BYE\n", times: 2);
    }

    [Fact]
    public async Task An_incoming_call_is_answered_a_second_invite_gets_486_and_a_remote_bye_ends_it()
    {
        using var sipp = new Sipp("ringer.xml");
        Assert.True(await _sip.RegisterAsync(sipp.Account()));

        // ringer.xml calls from 3000.
        Assert.Equal("3000", await Within(_incoming.Task));
        Assert.True(await _sip.AnswerIncomingAsync());
        Assert.True(_sip.IsCallActive);

        // The scenario sends a second INVITE during the call, and the busy program answers it with
        // 486.
        await sipp.SawAsync("SIP/2.0 486 Busy");
        // sipp then sends its own BYE, which ends the call.
        Assert.True(await Within(_ended.Task));
        Assert.False(_sip.IsCallActive);
        await sipp.SawAsync("CSeq: 2 BYE", times: 2);
        Assert.Equal(1, sipp.Messages("SIP/2.0 200 OK", "CSeq: 1 INVITE"));
    }

    [Fact]
    public async Task Rejecting_an_incoming_call_sends_486()
    {
        using var sipp = new Sipp("ringer.xml");
        Assert.True(await _sip.RegisterAsync(sipp.Account()));

        await Within(_incoming.Task);
        // The pending call is refused with 486 Busy and no longer counts as incoming.
        await _sip.RejectIncomingAsync();

        await sipp.SawAsync("SIP/2.0 486 Busy");
        Assert.False(_sip.HasIncomingCall);
        Assert.False(_sip.IsCallActive);
    }
}
