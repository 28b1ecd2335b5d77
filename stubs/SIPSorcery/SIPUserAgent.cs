// Stand-in for SIPSorcery (not the real library): the call user agent, written from RFC 3261
// (INVITE, CANCEL, ACK, BYE), RFC 3264 (offer/answer, hold by re-INVITE), RFC 3515 (REFER) and
// SIP INFO with application/dtmf-relay for DTMF both ways.
using System.Net;
using System.Text;
using SIPSorcery.Net;
using SIPSorcery.SIP;

namespace SIPSorcery.SIP.App;

public class SIPUserAgent
{
    private const int DtmfDurationMs = 160;

    private readonly SIPTransport _transport;
    private readonly SIPEndPoint? _outboundProxy;
    private readonly bool _raiseEventsAsync;
    private readonly object _sync = new();
    private readonly List<SIPServerUserAgent> _ringing = new();
    private SIPDialogue? _dialogue;
    private RTPSession? _media;
    private SIPClientTransaction? _inviteTransaction;
    private bool _cancelRequested;
    private bool _cancelSent;
    private string? _password;

    /// <param name="outboundProxy">Where every request goes, or null for the host of each request's URI.</param>
    /// <param name="raiseEventsAsync">Raise events on the thread pool, so a slow handler does not hold up the SIP receive loop.</param>
    public SIPUserAgent(SIPTransport transport, SIPEndPoint? outboundProxy, bool raiseEventsAsync = false)
    {
        _transport = transport;
        _outboundProxy = outboundProxy;
        _raiseEventsAsync = raiseEventsAsync;
        transport.RequestReceived = OnRequest;
    }

    /// <summary>An outgoing call has been sent and has no final answer yet.</summary>
    public bool IsCalling => _inviteTransaction is not null;

    /// <summary>An incoming call is ringing here: accepted, not yet answered or rejected.</summary>
    public bool IsRinging
    {
        get { lock (_sync) return _ringing.Count > 0; }
    }

    public bool IsCallActive => _dialogue is not null;

    public event Action<SIPUserAgent, SIPResponse>? ClientCallTrying;
    public event Action<SIPUserAgent, SIPResponse>? ClientCallRinging;
    public event Action<SIPUserAgent, string, SIPResponse?>? ClientCallFailed;
    public event Action<SIPDialogue>? OnCallHungup;
    public event Action<SIPServerUserAgent, SIPRequest>? ServerCallCancelled;
    public event Action<byte, int>? OnDtmfTone;
    public event Action<SIPUserAgent, SIPRequest>? OnIncomingCall;

    private void Raise(Action action)
    {
        if (_raiseEventsAsync) Task.Run(action);
        else action();
    }

    /// <summary>Places a call; true once it is answered and ACKed, false when it fails.</summary>
    public async Task<bool> Call(string dst, string username, string password, RTPSession? mediaSession)
    {
        _password = password;
        _media = mediaSession;
        _cancelRequested = _cancelSent = false;
        var uri = SIPURI.ParseSIPURI(dst);
        SIPHop hop;
        try
        {
            hop = await _transport.ResolveAsync(uri, _outboundProxy);
        }
        catch (Exception ex)
        {
            return Failed(ex.Message, null);
        }

        var callId = Guid.NewGuid().ToString("N");
        var from = $"<sip:{username}@{uri.Host}>;tag={SIPTransport.NewTag()}";
        var offer = mediaSession?.CreateOffer(hop.LocalAddress) ?? "";
        (string Name, string Value)? authorization = null;
        for (var cseq = 1; ; cseq++)
        {
            var invite = SIPTransport.NewRequest("INVITE", uri, hop, from, $"<{uri}>", callId, cseq);
            invite.Header.Add("Contact", hop.Contact(username));
            if (authorization is { } auth) invite.Header.Add(auth.Name, auth.Value);
            invite.Header.Add("Content-Type", "application/sdp");
            invite.Body = offer;

            var transaction = _transport.SendRequest(invite, hop, OnInviteProvisional);
            _inviteTransaction = transaction;
            var response = await transaction.Final.Task;
            if (authorization is null && !_cancelRequested && Authorize(response, invite, username, password) is { } next)
            {
                authorization = next;
                continue;
            }

            _inviteTransaction = null;
            if (response is null) return Failed(transaction.Error ?? "No answer.", null);
            if (response.StatusCode >= 300) return Failed(response.ReasonPhrase, response);

            var dialogue = new SIPDialogue
            {
                CallId = callId,
                LocalTag = SIPFromHeader.Parse(from).FromTag!,
                RemoteTag = response.Header.ToTag ?? "",
                LocalField = from,
                RemoteField = response.Header.Get("To")!,
                RemoteTarget = ContactUri(response.Header) ?? uri,
                RouteSet = RecordRoutes(response.Header).Reverse().ToList(),
                CSeq = cseq,
                User = username,
                LocalAddress = hop.LocalAddress,
            };
            var ackHop = await NextHopAsync(dialogue);
            var ack = NewInDialogRequest("ACK", dialogue, ackHop, cseq);
            if (authorization is { } ackAuth) ack.Header.Add(ackAuth.Name, ackAuth.Value);
            transaction.Ack = Encoding.UTF8.GetBytes(ack.ToString());
            await _transport.SendRawAsync(ackHop, transaction.Ack);
            mediaSession?.SetRemoteDescription(response.Body);

            if (_cancelRequested)
            {
                // Answered while being cancelled: end it at once.
                _ = SendInDialogAsync(dialogue, "BYE");
                return false;
            }

            _dialogue = dialogue;
            return true;
        }
    }

    private bool Failed(string error, SIPResponse? response)
    {
        _inviteTransaction = null;
        Raise(() => ClientCallFailed?.Invoke(this, error, response));
        return false;
    }

    private void OnInviteProvisional(SIPResponse response)
    {
        if (response.StatusCode == 100)
            Raise(() => ClientCallTrying?.Invoke(this, response));
        else if (response.StatusCode is 180 or 183)
            Raise(() => ClientCallRinging?.Invoke(this, response));

        if (_cancelRequested && _inviteTransaction is { } transaction)
            SendCancel(transaction);
    }

    /// <summary>
    /// Ends a call that is not yet established: an outgoing one with CANCEL (sent once a
    /// provisional response has come, RFC 3261 9.1), a ringing incoming one with 603 Decline.
    /// </summary>
    public void Cancel()
    {
        if (_inviteTransaction is { } transaction)
        {
            _cancelRequested = true;
            if (transaction.GotProvisional) SendCancel(transaction);
            return;
        }

        List<SIPServerUserAgent> ringing;
        lock (_sync) ringing = _ringing.ToList();
        foreach (var uas in ringing)
            uas.Reject(SIPResponseStatusCodesEnum.Decline, "Decline");
    }

    private void SendCancel(SIPClientTransaction transaction)
    {
        lock (_sync)
        {
            if (_cancelSent) return;
            _cancelSent = true;
        }

        var invite = transaction.Request;
        var cancel = SIPTransport.NewRequest("CANCEL", invite.URI, transaction.Hop, invite.Header.Get("From")!, invite.Header.Get("To")!, invite.Header.CallId, invite.Header.CSeq);
        cancel.Header.Set("Via", invite.Header.Get("Via")!);
        _transport.SendRequest(cancel, transaction.Hop);
    }

    public void Hangup()
    {
        if (Interlocked.Exchange(ref _dialogue, null) is { } dialogue)
            _ = SendInDialogAsync(dialogue, "BYE");
    }

    /// <summary>Sends 100 Trying and 180 Ringing; the returned agent answers or rejects the call.</summary>
    public SIPServerUserAgent AcceptCall(SIPRequest inviteRequest)
    {
        var uas = new SIPServerUserAgent(this, _transport, inviteRequest);
        lock (_sync) _ringing.Add(uas);
        _transport.SendResponse(inviteRequest, SIPTransport.NewResponse(inviteRequest, 100, "Trying", null));
        _transport.SendResponse(inviteRequest, uas.Response(180, "Ringing"));
        return uas;
    }

    internal bool EndRinging(SIPServerUserAgent uas)
    {
        lock (_sync) return _ringing.Remove(uas);
    }

    /// <summary>Sends 200 OK with the SDP answer; true once the caller's ACK arrives.</summary>
    public async Task<bool> Answer(SIPServerUserAgent uas, RTPSession? mediaSession)
    {
        if (!EndRinging(uas)) return false;

        var invite = uas.Request;
        _media = mediaSession;
        var localAddress = SIPChannel.LocalAddress(invite.LocalHostPort, invite.RemoteSIPEndPoint!.EndPoint.Address);
        var ok = uas.Response(200, "OK");
        ok.Header.Add("Content-Type", "application/sdp");
        ok.Body = (invite.Body.Length > 0 ? mediaSession?.CreateAnswer(invite.Body, localAddress) : mediaSession?.CreateOffer(localAddress)) ?? "";
        var dialogue = new SIPDialogue
        {
            CallId = invite.Header.CallId,
            LocalTag = uas.LocalTag,
            RemoteTag = invite.Header.From?.FromTag ?? "",
            LocalField = ok.Header.Get("To")!,
            RemoteField = invite.Header.Get("From")!,
            RemoteTarget = ContactUri(invite.Header) ?? invite.Header.From!.FromURI,
            RouteSet = RecordRoutes(invite.Header).ToList(),
            User = invite.URI.User,
            LocalAddress = localAddress,
        };

        _dialogue = dialogue;
        var ack = await _transport.SendResponse(invite, ok);
        if (ack is null || _dialogue != dialogue)
        {
            if (Interlocked.CompareExchange(ref _dialogue, null, dialogue) == dialogue)
                _ = SendInDialogAsync(dialogue, "BYE");
            return false;
        }

        if (invite.Body.Length == 0) mediaSession?.SetRemoteDescription(ack.Body);
        return true;
    }

    public void PutOnHold() => _ = ReinviteAsync("sendonly");

    public void TakeOffHold() => _ = ReinviteAsync("sendrecv");

    private async Task ReinviteAsync(string direction)
    {
        if (_dialogue is not { } dialogue || _media is not { } media) return;
        var response = await SendInDialogAsync(dialogue, "INVITE", "application/sdp", media.CreateOffer(dialogue.LocalAddress, direction));
        if (response is { StatusCode: >= 200 and < 300 })
            media.SetRemoteDescription(response.Body);
    }

    /// <summary>Sends a DTMF event (0-9, 10 for *, 11 for #, 12-15 for A-D) as SIP INFO.</summary>
    public async Task SendDtmf(byte tone)
    {
        if (_dialogue is not { } dialogue) return;
        var signal = tone switch
        {
            < 10 => tone.ToString(),
            10 => "*",
            11 => "#",
            _ => ((char)('A' + tone - 12)).ToString(),
        };
        await SendInDialogAsync(dialogue, "INFO", "application/dtmf-relay", $"Signal={signal}\r\nDuration={DtmfDurationMs}\r\n");
    }

    /// <summary>Sends REFER; true when the far end accepts it (2xx) within the timeout.</summary>
    public async Task<bool> BlindTransfer(SIPURI destination, TimeSpan timeout, CancellationToken ct)
    {
        if (_dialogue is not { } dialogue) return false;
        var refer = SendInDialogAsync(dialogue, "REFER", null, "",
            ("Refer-To", $"<{destination}>"),
            ("Referred-By", $"<{SIPFromHeader.Parse(dialogue.LocalField).FromURI}>"));
        return await Task.WhenAny(refer, Task.Delay(timeout, ct)) == refer && refer.Result is { StatusCode: >= 200 and < 300 };
    }

    private void OnRequest(SIPRequest request)
    {
        var dialogue = _dialogue;
        var inDialog = dialogue is not null && request.Header.CallId == dialogue.CallId
            && request.Header.ToTag == dialogue.LocalTag && request.Header.From?.FromTag == dialogue.RemoteTag;

        switch (request.Method)
        {
            case "INVITE" when request.Header.ToTag is null:
                Raise(() => OnIncomingCall?.Invoke(this, request));
                break;

            case "CANCEL":
                SIPServerUserAgent? uas;
                lock (_sync) uas = _ringing.FirstOrDefault(u => u.Request.Header.Branch == request.Header.Branch);
                Respond(request, uas is null ? 481 : 200, uas is null ? "Call Leg/Transaction Does Not Exist" : "OK");
                if (uas is not null && EndRinging(uas))
                {
                    _transport.SendResponse(uas.Request, uas.Response(487, "Request Terminated"));
                    Raise(() => ServerCallCancelled?.Invoke(uas, request));
                }

                break;

            case "OPTIONS":
                Respond(request, 200, "OK");
                break;

            case "BYE" when inDialog:
                Interlocked.CompareExchange(ref _dialogue, null, dialogue);
                Respond(request, 200, "OK");
                Raise(() => OnCallHungup?.Invoke(dialogue!));
                break;

            case "INVITE" when inDialog:
                // A re-INVITE from the far end, such as hold: answer its offer.
                var ok = SIPTransport.NewResponse(request, 200, "OK", null);
                ok.Header.Add("Contact", SIPHop.ContactValue(request.Channel!.Protocol, dialogue!.User, request.LocalHostPort));
                ok.Header.Add("Content-Type", "application/sdp");
                ok.Body = (request.Body.Length > 0 ? _media?.CreateAnswer(request.Body, dialogue.LocalAddress) : _media?.CreateOffer(dialogue.LocalAddress)) ?? "";
                _transport.SendResponse(request, ok);
                break;

            case "INFO" when inDialog:
                Respond(request, 200, "OK");
                var fields = request.Body.Split('\n').Select(l => l.Split('=')).Where(p => p.Length == 2)
                    .ToDictionary(p => p[0].Trim().ToLowerInvariant(), p => p[1].Trim());
                if (fields.TryGetValue("signal", out var signal) && signal.Length == 1 && "0123456789*#ABCD".IndexOf(char.ToUpperInvariant(signal[0])) is var tone and >= 0)
                {
                    var duration = fields.TryGetValue("duration", out var d) && int.TryParse(d, out var ms) ? ms : DtmfDurationMs;
                    Raise(() => OnDtmfTone?.Invoke((byte)tone, duration));
                }

                break;

            case "NOTIFY" when inDialog:
                Respond(request, 200, "OK");
                break;

            default:
                if (request.Header.ToTag is not null)
                    Respond(request, 481, "Call Leg/Transaction Does Not Exist");
                else
                    Respond(request, 501, "Not Implemented");
                break;
        }
    }

    private void Respond(SIPRequest request, int code, string reason) =>
        _transport.SendResponse(request, SIPTransport.NewResponse(request, code, reason, code == 200 ? SIPTransport.NewTag() : null));

    private Task<SIPHop> NextHopAsync(SIPDialogue dialogue) =>
        _transport.ResolveAsync(dialogue.RouteSet.Count > 0 ? SIPFromHeader.Parse(dialogue.RouteSet[0]).FromURI : dialogue.RemoteTarget, _outboundProxy);

    private static SIPRequest NewInDialogRequest(string method, SIPDialogue dialogue, SIPHop hop, int cseq)
    {
        var request = SIPTransport.NewRequest(method, dialogue.RemoteTarget, hop, dialogue.LocalField, dialogue.RemoteField, dialogue.CallId, cseq);
        foreach (var route in dialogue.RouteSet)
            request.Header.Add("Route", route);
        return request;
    }

    /// <summary>Sends a request in the call, answering one challenge; an answered re-INVITE is ACKed.</summary>
    private async Task<SIPResponse?> SendInDialogAsync(SIPDialogue dialogue, string method, string? contentType = null, string body = "",
        params (string Name, string Value)[] headers)
    {
        try
        {
            var hop = await NextHopAsync(dialogue);
            (string Name, string Value)? authorization = null;
            while (true)
            {
                var request = NewInDialogRequest(method, dialogue, hop, Interlocked.Increment(ref dialogue.CSeq));
                if (method is "INVITE" or "REFER") request.Header.Add("Contact", hop.Contact(dialogue.User));
                foreach (var (name, value) in headers)
                    request.Header.Add(name, value);
                if (authorization is { } auth) request.Header.Add(auth.Name, auth.Value);
                if (contentType is not null)
                {
                    request.Header.Add("Content-Type", contentType);
                    request.Body = body;
                }

                var transaction = _transport.SendRequest(request, hop);
                var response = await transaction.Final.Task;
                if (authorization is null && _password is not null && Authorize(response, request, dialogue.User, _password) is { } next)
                {
                    authorization = next;
                    continue;
                }

                if (method == "INVITE" && response is { StatusCode: >= 200 and < 300 })
                {
                    transaction.Ack = Encoding.UTF8.GetBytes(NewInDialogRequest("ACK", dialogue, hop, request.Header.CSeq).ToString());
                    await _transport.SendRawAsync(hop, transaction.Ack);
                }

                return response;
            }
        }
        catch
        {
            return null;
        }
    }

    /// <summary>The Authorization or Proxy-Authorization answering a 401/407, or null for any other response.</summary>
    private static (string Name, string Value)? Authorize(SIPResponse? response, SIPRequest request, string user, string password)
    {
        var challenge = response?.StatusCode switch
        {
            401 => response.Header.Get("WWW-Authenticate"),
            407 => response.Header.Get("Proxy-Authenticate"),
            _ => null,
        };
        if (challenge is null) return null;
        return (response!.StatusCode == 407 ? "Proxy-Authorization" : "Authorization",
            SIPDigest.Authorize(challenge, request.Method, request.URI.ToString(), user, password));
    }

    private static SIPURI? ContactUri(SIPHeader header) =>
        header.Get("Contact") is { } contact ? SIPFromHeader.Parse(contact.Split(',')[0]).FromURI : null;

    private static IEnumerable<string> RecordRoutes(SIPHeader header) =>
        header.GetAll("Record-Route").SelectMany(r => r.Split(',')).Select(r => r.Trim());
}

/// <summary>An incoming call that rings here until it is answered, rejected or cancelled.</summary>
public class SIPServerUserAgent
{
    private readonly SIPUserAgent _owner;
    private readonly SIPTransport _transport;

    internal SIPServerUserAgent(SIPUserAgent owner, SIPTransport transport, SIPRequest request)
    {
        _owner = owner;
        _transport = transport;
        Request = request;
    }

    internal SIPRequest Request { get; }
    internal string LocalTag { get; } = SIPTransport.NewTag();

    internal SIPResponse Response(int code, string reason)
    {
        var response = SIPTransport.NewResponse(Request, code, reason, LocalTag);
        if (code is > 100 and < 300)
        {
            response.Header.Add("Contact", SIPHop.ContactValue(Request.Channel!.Protocol, Request.URI.User, Request.LocalHostPort));
            foreach (var route in Request.Header.GetAll("Record-Route"))
                response.Header.Add("Record-Route", route);
        }

        return response;
    }

    /// <summary>Sends the final response given (such as 486 Busy Here), unless the call has ended.</summary>
    public void Reject(SIPResponseStatusCodesEnum failureStatus, string reasonPhrase)
    {
        if (_owner.EndRinging(this))
            _transport.SendResponse(Request, Response((int)failureStatus, reasonPhrase));
    }
}
