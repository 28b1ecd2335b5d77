// Stand-in for SIPSorcery (not the real library): the SIP transport and its channels (UDP, TCP,
// TLS through SslStream, secure WebSocket), with the transactions of RFC 3261 section 17:
// retransmission over UDP, matching by branch, the ACK of a non-2xx final response.
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Text;
using System.Text.RegularExpressions;

namespace SIPSorcery.SIP;

public abstract class SIPChannel : IDisposable
{
    protected SIPChannel(SIPProtocolsEnum protocol) => Protocol = protocol;

    internal SIPProtocolsEnum Protocol { get; }

    /// <summary>The far end, this side's host:port towards it, and the message.</summary>
    internal Action<SIPChannel, IPEndPoint, string, string>? Received;

    /// <summary>Sends to the far end; host is the name the URI gave, which TLS and WSS need.</summary>
    internal abstract Task SendAsync(IPEndPoint remote, string host, byte[] data);

    /// <summary>This side's host:port as the far end reaches it, for Via and Contact.</summary>
    internal abstract Task<string> LocalHostPortAsync(IPEndPoint remote, string host);

    public abstract void Dispose();

    internal static IPAddress LocalAddress(string localHostPort, IPAddress remote) =>
        IPAddress.TryParse(localHostPort.Split(':')[0], out var address) ? address : RouteAddress(remote);

    protected static IPAddress RouteAddress(IPAddress remote)
    {
        using var probe = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
        probe.Connect(remote, 9);
        return ((IPEndPoint)probe.LocalEndPoint).Address;
    }
}

public sealed class SIPUDPChannel : SIPChannel
{
    private readonly Socket _socket = new(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);

    public SIPUDPChannel(IPEndPoint endPoint, bool reuseAddress) : base(SIPProtocolsEnum.udp)
    {
        _socket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, reuseAddress);
        _socket.Bind(endPoint);
        new Thread(ReceiveLoop) { IsBackground = true, Name = "SIP UDP" }.Start();
    }

    private string HostPort(IPEndPoint remote) => $"{RouteAddress(remote.Address)}:{((IPEndPoint)_socket.LocalEndPoint).Port}";

    private void ReceiveLoop()
    {
        var buffer = new byte[65535];
        while (true)
        {
            EndPoint from = new IPEndPoint(IPAddress.Any, 0);
            int count;
            try
            {
                count = _socket.ReceiveFrom(buffer, ref from);
            }
            catch (SocketException ex) when (ex.SocketErrorCode == SocketError.ConnectionReset)
            {
                continue;
            }
            catch
            {
                return;
            }

            Received?.Invoke(this, (IPEndPoint)from, HostPort((IPEndPoint)from), Encoding.UTF8.GetString(buffer, 0, count));
        }
    }

    internal override Task SendAsync(IPEndPoint remote, string host, byte[] data)
    {
        _socket.SendTo(data, remote);
        return Task.CompletedTask;
    }

    internal override Task<string> LocalHostPortAsync(IPEndPoint remote, string host) => Task.FromResult(HostPort(remote));

    public override void Dispose() => _socket.Close();
}

/// <summary>SIP over TCP: a connection to each far end, opened when first needed. The protocol only tags the channel.</summary>
public class SIPTCPChannel(IPEndPoint endPoint, SIPProtocolsEnum protocol, bool reuseAddress, bool noDelay) : SIPChannel(protocol)
{
    /// <summary>
    /// Only outgoing connections are kept here, one per far end, each bound to the channel's end
    /// point; unlike SIPSorcery's SIPTCPChannel, this one never listens for connections coming in.
    /// </summary>
    private readonly ConcurrentDictionary<string, Task<(Stream Stream, string HostPort)>> _connections = new();

    public SIPTCPChannel(IPEndPoint endPoint, bool reuseAddress) : this(endPoint, SIPProtocolsEnum.tcp, reuseAddress, false)
    {
    }

    private Task<(Stream Stream, string HostPort)> ConnectionAsync(IPEndPoint remote, string host) =>
        _connections.GetOrAdd(remote.ToString(), _ => ConnectAsync(remote, host));

    private async Task<(Stream, string)> ConnectAsync(IPEndPoint remote, string host)
    {
        try
        {
            var client = new TcpClient(AddressFamily.InterNetwork) { NoDelay = noDelay };
            client.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, reuseAddress);
            client.Client.Bind(endPoint);
            await client.ConnectAsync(remote.Address, remote.Port);
            var stream = await OnConnectedAsync(client.GetStream(), host);

            var hostPort = $"{RouteAddress(remote.Address)}:{((IPEndPoint)client.Client.LocalEndPoint).Port}";
            _ = Task.Run(() => ReadLoopAsync(stream, remote, hostPort));
            return (stream, hostPort);
        }
        catch
        {
            _connections.TryRemove(remote.ToString(), out _);
            throw;
        }
    }

    private async Task ReadLoopAsync(Stream stream, IPEndPoint remote, string hostPort)
    {
        var pending = new List<byte>();
        var buffer = new byte[8192];
        try
        {
            int count;
            while ((count = await stream.ReadAsync(buffer, 0, buffer.Length)) > 0)
            {
                pending.AddRange(buffer.Take(count));
                while (TakeMessage(pending) is { } message)
                    Received?.Invoke(this, remote, hostPort, message);
            }
        }
        catch
        {
        }

        _connections.TryRemove(remote.ToString(), out _);
        stream.Dispose();
    }

    /// <summary>Cuts one whole message off the front of the stream (RFC 3261 18.3).</summary>
    private static string? TakeMessage(List<byte> pending)
    {
        while (pending.Count > 0 && pending[0] is (byte)'\r' or (byte)'\n')
            pending.RemoveAt(0);
        var text = Encoding.UTF8.GetString(pending.ToArray());
        var end = text.IndexOf("\r\n\r\n", StringComparison.Ordinal);
        if (end < 0) return null;
        var length = Regex.Match(text[..end], @"^(?:Content-Length|l)\s*:\s*(\d+)", RegexOptions.Multiline | RegexOptions.IgnoreCase);
        var total = Encoding.UTF8.GetByteCount(text[..(end + 4)]) + (length.Success ? int.Parse(length.Groups[1].Value) : 0);
        if (pending.Count < total) return null;
        var message = Encoding.UTF8.GetString(pending.ToArray(), 0, total);
        pending.RemoveRange(0, total);
        return message;
    }

    /// <summary>The stream messages go over once connected: the plain connection here.</summary>
    protected virtual Task<Stream> OnConnectedAsync(Stream stream, string host) => Task.FromResult(stream);

    internal override async Task SendAsync(IPEndPoint remote, string host, byte[] data)
    {
        var (stream, _) = await ConnectionAsync(remote, host);
        lock (stream)
            stream.Write(data, 0, data.Length);
    }

    internal override async Task<string> LocalHostPortAsync(IPEndPoint remote, string host) => (await ConnectionAsync(remote, host)).HostPort;

    public override void Dispose()
    {
        foreach (var connection in _connections.Values.Where(c => c.Status == TaskStatus.RanToCompletion))
            connection.Result.Stream.Dispose();
    }
}

/// <summary>SIP over TLS: a TCP channel whose connections go through SslStream, checking the server's certificate for its host name.</summary>
public sealed class SIPTLSChannel(IPEndPoint endPoint) : SIPTCPChannel(endPoint, SIPProtocolsEnum.tls, false, false)
{
    protected override async Task<Stream> OnConnectedAsync(Stream stream, string host)
    {
        var ssl = new SslStream(stream);
        await ssl.AuthenticateAsClientAsync(host);
        return ssl;
    }
}

/// <summary>SIP over a secure WebSocket (RFC 7118): subprotocol "sip", one message per text frame.</summary>
public sealed class SIPClientWebSocketChannel : SIPChannel
{
    private readonly string _invalidHost = Guid.NewGuid().ToString("N")[..12] + ".invalid";
    private readonly SemaphoreSlim _connectLock = new(1, 1);
    private readonly SemaphoreSlim _sendLock = new(1, 1);
    private ClientWebSocket? _socket;

    public SIPClientWebSocketChannel() : base(SIPProtocolsEnum.wss)
    {
    }

    private async Task<ClientWebSocket> SocketAsync(IPEndPoint remote, string host)
    {
        await _connectLock.WaitAsync();
        try
        {
            if (_socket?.State == WebSocketState.Open) return _socket;
            var socket = new ClientWebSocket();
            socket.Options.AddSubProtocol("sip");
            await socket.ConnectAsync(new Uri($"wss://{host}:{remote.Port}"), CancellationToken.None);
            _ = Task.Run(() => ReadLoopAsync(socket, remote));
            return _socket = socket;
        }
        finally
        {
            _connectLock.Release();
        }
    }

    private async Task ReadLoopAsync(ClientWebSocket socket, IPEndPoint remote)
    {
        var buffer = new byte[8192];
        var message = new MemoryStream();
        try
        {
            while (true)
            {
                var result = await socket.ReceiveAsync(new ArraySegment<byte>(buffer), CancellationToken.None);
                if (result.MessageType == WebSocketMessageType.Close) return;
                message.Write(buffer, 0, result.Count);
                if (!result.EndOfMessage) continue;
                Received?.Invoke(this, remote, _invalidHost, Encoding.UTF8.GetString(message.ToArray()));
                message.SetLength(0);
            }
        }
        catch
        {
        }
    }

    internal override async Task SendAsync(IPEndPoint remote, string host, byte[] data)
    {
        var socket = await SocketAsync(remote, host);
        await _sendLock.WaitAsync();
        try
        {
            await socket.SendAsync(new ArraySegment<byte>(data), WebSocketMessageType.Text, true, CancellationToken.None);
        }
        finally
        {
            _sendLock.Release();
        }
    }

    internal override async Task<string> LocalHostPortAsync(IPEndPoint remote, string host)
    {
        await SocketAsync(remote, host);
        return _invalidHost;
    }

    public override void Dispose() => _socket?.Abort();
}

/// <summary>Where a request goes: the channel, the far end, and this side's host:port there.</summary>
internal sealed class SIPHop
{
    internal SIPChannel Channel = null!;
    internal IPEndPoint Remote = null!;
    internal string Host = "";
    internal string LocalHostPort = "";

    internal IPAddress LocalAddress => SIPChannel.LocalAddress(LocalHostPort, Remote.Address);

    internal string Contact(string? user) => ContactValue(Channel.Protocol, user, LocalHostPort);

    internal static string ContactValue(SIPProtocolsEnum protocol, string? user, string hostPort) =>
        $"<sip:{(string.IsNullOrEmpty(user) ? "" : user + "@")}{hostPort};transport={(protocol == SIPProtocolsEnum.wss ? "ws" : protocol.ToString())}>";
}

/// <summary>A request sent: its final response (null when none came) and the ACK to repeat.</summary>
internal sealed class SIPClientTransaction
{
    internal SIPRequest Request = null!;
    internal SIPHop Hop = null!;
    internal Action<SIPResponse>? Provisional;
    internal bool GotProvisional;
    internal byte[]? Ack;
    internal string? Error;
    internal readonly TaskCompletionSource<SIPResponse?> Final = new(TaskCreationOptions.RunContinuationsAsynchronously);
}

public class SIPTransport : IDisposable
{
    private const int T1 = 500, T2 = 4000, TimerB = 64 * T1;

    private readonly List<SIPChannel> _channels = new();
    private readonly ConcurrentDictionary<string, SIPClientTransaction> _clientTransactions = new();
    private readonly ConcurrentDictionary<string, byte[]?> _serverTransactions = new();
    private readonly ConcurrentDictionary<string, TaskCompletionSource<SIPRequest?>> _ackWaits = new();

    /// <summary>Every new request (not an ACK, not a retransmission) goes here; the user agent sets it.</summary>
    internal Action<SIPRequest>? RequestReceived;

    public void AddSIPChannel(SIPChannel channel)
    {
        channel.Received = OnReceived;
        _channels.Add(channel);
    }

    public void Shutdown()
    {
        _channels.ForEach(c => c.Dispose());
        _channels.Clear();
        foreach (var transaction in _clientTransactions.Values)
            transaction.Final.TrySetResult(null);
        foreach (var wait in _ackWaits.Values)
            wait.TrySetResult(null);
    }

    public void Dispose() => Shutdown();

    internal static string NewTag() => Guid.NewGuid().ToString("N")[..10];

    internal async Task<SIPHop> ResolveAsync(SIPURI uri)
    {
        var channel = _channels.FirstOrDefault(c => c.Protocol == uri.Protocol) ?? _channels.FirstOrDefault()
            ?? throw new InvalidOperationException("The SIP transport has no channel.");
        var address = IPAddress.TryParse(uri.Host.Trim('[', ']'), out var ip)
            ? ip
            : (await Dns.GetHostAddressesAsync(uri.Host)).First(a => a.AddressFamily == AddressFamily.InterNetwork);
        var defaultPort = channel.Protocol switch { SIPProtocolsEnum.tls => 5061, SIPProtocolsEnum.wss => 443, _ => 5060 };
        var remote = new IPEndPoint(address, uri.Port > 0 ? uri.Port : defaultPort);
        return new SIPHop { Channel = channel, Remote = remote, Host = uri.Host, LocalHostPort = await channel.LocalHostPortAsync(remote, uri.Host) };
    }

    /// <summary>A new request with Via (a fresh branch), Max-Forwards, From, To, Call-ID and CSeq.</summary>
    internal static SIPRequest NewRequest(string method, SIPURI uri, SIPHop hop, string from, string to, string callId, int cseq)
    {
        var header = new SIPHeader();
        header.Add("Via", $"SIP/2.0/{hop.Channel.Protocol.ToString().ToUpperInvariant()} {hop.LocalHostPort};branch=z9hG4bK{Guid.NewGuid():N};rport");
        header.Add("Max-Forwards", "70");
        header.Add("From", from);
        header.Add("To", to);
        header.Add("Call-ID", callId);
        header.Add("CSeq", $"{cseq} {method}");
        return new SIPRequest(method, uri, header, "");
    }

    /// <summary>A response with the request's Via, From, To (tagged if it has no tag), Call-ID and CSeq.</summary>
    internal static SIPResponse NewResponse(SIPRequest request, int code, string reason, string? toTag)
    {
        var header = new SIPHeader();
        foreach (var via in request.Header.GetAll("Via"))
            header.Add("Via", via);
        header.Add("From", request.Header.Get("From") ?? "");
        var to = request.Header.Get("To") ?? "";
        header.Add("To", toTag is not null && request.Header.ToTag is null ? $"{to};tag={toTag}" : to);
        header.Add("Call-ID", request.Header.CallId);
        header.Add("CSeq", request.Header.Get("CSeq") ?? "");
        return new SIPResponse(code, reason, header, "");
    }

    private static string Key(SIPHeader header, string method) => header.Branch + "|" + method;

    private static string DialogAckKey(SIPHeader header, string? toTag) => $"{header.CallId}|{header.From?.FromTag}|{toTag}|{header.CSeq}";

    internal Task SendRawAsync(SIPHop hop, byte[] data) => hop.Channel.SendAsync(hop.Remote, hop.Host, data);

    internal SIPClientTransaction SendRequest(SIPRequest request, SIPHop hop, Action<SIPResponse>? provisional = null)
    {
        var transaction = new SIPClientTransaction { Request = request, Hop = hop, Provisional = provisional };
        var key = Key(request.Header, request.Method);
        _clientTransactions[key] = transaction;
        _ = RunClientTransactionAsync(transaction, key);
        return transaction;
    }

    /// <summary>
    /// Sends a request, built anew for each try, and answers one 401/407 challenge with a digest
    /// (RFC 2617) when a password is known and mayRetry allows it.
    /// </summary>
    internal async Task<(SIPResponse? Response, SIPClientTransaction Transaction)> SendAuthenticatedAsync(SIPHop hop,
        Func<(string Name, string Value)?, SIPRequest> build, string user, string? password,
        Action<SIPResponse>? provisional = null, Func<bool>? mayRetry = null)
    {
        (string Name, string Value)? authorization = null;
        while (true)
        {
            var request = build(authorization);
            var transaction = SendRequest(request, hop, provisional);
            var response = await transaction.Final.Task;
            var challenge = response?.StatusCode switch
            {
                401 => response.Header.Get("WWW-Authenticate"),
                407 => response.Header.Get("Proxy-Authenticate"),
                _ => null,
            };
            if (challenge is null || authorization is not null || password is null || mayRetry?.Invoke() == false)
                return (response, transaction);
            authorization = (response!.StatusCode == 407 ? "Proxy-Authorization" : "Authorization",
                SIPDigest.Authorize(challenge, request.Method, request.URI.ToString(), user, password));
        }
    }

    private async Task RunClientTransactionAsync(SIPClientTransaction transaction, string key)
    {
        var data = Encoding.UTF8.GetBytes(transaction.Request.ToString());
        var invite = transaction.Request.Method == "INVITE";
        try
        {
            await SendRawAsync(transaction.Hop, data);
            // A ringing INVITE is no longer repeated, and waits up to three minutes (Timer C).
            var answered = await RepeatAsync(transaction.Final.Task,
                transaction.Hop.Channel.Protocol != SIPProtocolsEnum.udp ? null
                    : () => invite && transaction.GotProvisional ? Task.CompletedTask : SendRawAsync(transaction.Hop, data),
                () => invite && transaction.GotProvisional ? 180_000 : TimerB);
            if (!answered) transaction.Error = "No final response within the transaction timeout.";
        }
        catch (Exception ex)
        {
            transaction.Error = ex.Message;
        }

        transaction.Final.TrySetResult(null);
        await Task.Delay(TimerB);
        _clientTransactions.TryRemove(key, out _);
    }

    /// <summary>Waits for done, resending at T1, 2T1, ... at most T2 apart; false on timeout.</summary>
    private static async Task<bool> RepeatAsync(Task done, Func<Task>? resend, Func<int> timeoutMs)
    {
        var clock = Stopwatch.StartNew();
        for (var interval = T1; clock.ElapsedMilliseconds < timeoutMs(); interval = Math.Min(interval * 2, T2))
        {
            if (await Task.WhenAny(done, Task.Delay(interval)) == done) return true;
            if (resend is not null) await resend();
        }

        return false;
    }

    private void OnReceived(SIPChannel channel, IPEndPoint remote, string localHostPort, string text)
    {
        switch (SIPHeader.ParseMessage(text))
        {
            case SIPResponse response:
                OnResponse(response);
                break;
            case SIPRequest request:
                request.Channel = channel;
                request.LocalHostPort = localHostPort;
                request.RemoteSIPEndPoint = new SIPEndPoint(channel.Protocol, remote);
                OnRequest(request);
                break;
        }
    }

    private void OnResponse(SIPResponse response)
    {
        if (!_clientTransactions.TryGetValue(Key(response.Header, response.Header.CSeqMethod), out var transaction))
            return;

        if (response.StatusCode < 200)
        {
            if (transaction.Final.Task.IsCompleted) return;
            transaction.GotProvisional = true;
            transaction.Provisional?.Invoke(response);
        }
        else if (transaction.Final.Task.IsCompleted)
        {
            // A repeated final response: repeat the ACK.
            if (transaction.Ack is not null) _ = SendRawAsync(transaction.Hop, transaction.Ack);
        }
        else
        {
            if (transaction.Request.Method == "INVITE" && response.StatusCode >= 300)
            {
                // RFC 3261 17.1.1.3: the ACK of a non-2xx final response is part of the INVITE's transaction.
                var invite = transaction.Request;
                var ack = NewRequest("ACK", invite.URI, transaction.Hop, invite.Header.Get("From")!, response.Header.Get("To")!, invite.Header.CallId, invite.Header.CSeq);
                ack.Header.Set("Via", invite.Header.Get("Via")!);
                foreach (var route in invite.Header.GetAll("Route"))
                    ack.Header.Add("Route", route);
                transaction.Ack = Encoding.UTF8.GetBytes(ack.ToString());
                _ = SendRawAsync(transaction.Hop, transaction.Ack);
            }

            transaction.Final.TrySetResult(response);
        }
    }

    private void OnRequest(SIPRequest request)
    {
        if (request.Method == "ACK")
        {
            if (_ackWaits.TryRemove(DialogAckKey(request.Header, request.Header.ToTag), out var wait)
                || _ackWaits.TryRemove(Key(request.Header, "INVITE"), out wait))
                wait.TrySetResult(request);
            return;
        }

        var key = Key(request.Header, request.Method);
        if (_serverTransactions.TryGetValue(key, out var last))
        {
            // A retransmission: repeat the last response, if there is one yet.
            if (last is not null) _ = request.Channel!.SendAsync(request.RemoteSIPEndPoint!.EndPoint, "", last);
            return;
        }

        _serverTransactions[key] = null;
        _ = Task.Delay(TimerB).ContinueWith(_ => _serverTransactions.TryRemove(key, out var _));
        RequestReceived?.Invoke(request);
    }

    /// <summary>
    /// Sends a response back the way its request came. A final response to an INVITE is repeated
    /// over UDP until the ACK arrives; the task gives that ACK, or null when none came.
    /// </summary>
    internal Task<SIPRequest?> SendResponse(SIPRequest request, SIPResponse response)
    {
        var data = Encoding.UTF8.GetBytes(response.ToString());
        var key = Key(request.Header, request.Method);
        if (_serverTransactions.ContainsKey(key)) _serverTransactions[key] = data;
        var send = () => request.Channel!.SendAsync(request.RemoteSIPEndPoint!.EndPoint, "", data);
        if (request.Method != "INVITE" || response.StatusCode < 200)
        {
            _ = send();
            return Task.FromResult<SIPRequest?>(null);
        }

        // The wait is in place before the response goes out, so a quick ACK finds it. RFC 3261
        // matches the ACK of a 2xx by its dialog and CSeq number (12.2.2, 13.3.1.4), that of a
        // non-2xx by the INVITE's transaction (17.2.3).
        var wait = new TaskCompletionSource<SIPRequest?>(TaskCreationOptions.RunContinuationsAsynchronously);
        var ackKey = response.StatusCode < 300 ? DialogAckKey(request.Header, response.Header.ToTag) : Key(request.Header, "INVITE");
        _ackWaits[ackKey] = wait;
        _ = send();
        _ = RepeatAsync(wait.Task, request.Channel!.Protocol == SIPProtocolsEnum.udp ? send : null, () => TimerB).ContinueWith(_ =>
        {
            _ackWaits.TryRemove(ackKey, out var _);
            wait.TrySetResult(null);
        });
        return wait.Task;
    }
}
