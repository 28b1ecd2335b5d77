// Stand-in for SIPSorcery (not the real library): the call user agent, written from RFC 3261
// (INVITE, CANCEL, ACK, BYE), RFC 3264 (offer/answer, hold by re-INVITE), RFC 3515 (REFER) and
// SIP INFO with application/dtmf-relay for DTMF both ways.
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using SIPSorcery.Net;

namespace SIPSorcery.SIP.App;

public class SIPUserAgent
{
    private readonly SIPTransport _transport;
    private readonly bool _raiseEventsAsync;
    private readonly object _sync = new();
    private readonly List<SIPServerUserAgent> _ringing = new();
    private readonly SemaphoreSlim _requestLock = new(1, 1);
    private SIPDialogue? _dialogue;
    private RTPSession? _media;
    private SIPRequest? _invite;
    private SIPHop? _inviteHop;
    private bool _gotProvisional;
    private bool _cancelRequested;
    private bool _cancelSent;
    private string? _password;

    /// <param name="outboundProxy">Must be null: the stand-in sends each request to the host of its URI.</param>
    /// <param name="raiseEventsAsync">Raise events on the thread pool, so a slow handler does not hold up the receive loop.</param>
    public SIPUserAgent(SIPTransport transport, SIPEndPoint? outboundProxy, bool raiseEventsAsync = false)
    {
        // A non-null proxy throws here, unlike SIPSorcery, whose user agent sends its requests
        // through the outbound proxy it is given.
        if (outboundProxy is not null) throw new NotSupportedException("The SIPSorcery stand-in has no outbound proxy.");
        _transport = transport;
        _raiseEventsAsync = raiseEventsAsync;
        transport.RequestReceived = OnRequest;
    }

    /// <summary>An outgoing call has no final answer yet.</summary>
    public bool IsCalling => _invite is not null;

    /// <summary>An incoming call is ringing: accepted, not yet answered or rejected.</summary>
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
        _gotProvisional = _cancelRequested = _cancelSent = false;
        var uri = SIPURI.ParseSIPURI(dst);
        SIPHop hop;
        try
        {
            hop = await _transport.ResolveAsync(uri);
        }
        catch (Exception ex)
        {
            return Failed(ex.Message, null);
        }

        var callId = Guid.NewGuid().ToString("N");
        var localTag = SIPTransport.NewTag();
        var from = $"<sip:{username}@{uri.Host}>;tag={localTag}";
        var offer = mediaSession?.CreateOffer(hop.LocalAddress) ?? "";
        var cseq = 0;
        _inviteHop = hop;
        var (response, transaction) = await _transport.SendAuthenticatedAsync(hop, authorization =>
        {
            var invite = SIPTransport.NewRequest("INVITE", uri, hop, from, $"<{uri}>", callId, ++cseq);
            invite.Header.Add("Contact", hop.Contact(username));
            if (authorization is { } auth) invite.Header.Add(auth.Name, auth.Value);
            invite.Header.Add("Content-Type", "application/sdp");
            invite.Body = offer;
            _gotProvisional = false;
            return _invite = invite;
        }, username, password, OnInviteProvisional, () => !_cancelRequested);

        if (response is null) return Failed(transaction.Error ?? "No answer.", null);
        if (response.StatusCode >= 300) return Failed(response.ReasonPhrase, response);

        var dialogue = new SIPDialogue
        {
            CallId = callId,
            LocalTag = localTag,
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
        transaction.Ack = Encoding.UTF8.GetBytes(ack.ToString());
        await _transport.SendRawAsync(ackHop, transaction.Ack);
        _invite = null;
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

    private bool Failed(string error, SIPResponse? response)
    {
        _invite = null;
        Raise(() => ClientCallFailed?.Invoke(this, error, response));
        return false;
    }

    private void OnInviteProvisional(SIPResponse response)
    {
        _gotProvisional = true;
        if (response.StatusCode == 100)
            Raise(() => ClientCallTrying?.Invoke(this, response));
        else if (response.StatusCode is 180 or 183)
            Raise(() => ClientCallRinging?.Invoke(this, response));
        if (_cancelRequested) SendCancel();
    }

    /// <summary>
    /// Ends a call not yet established: an outgoing one with CANCEL (sent once a provisional
    /// response has come, RFC 3261 9.1), a ringing incoming one with 603 Decline.
    /// </summary>
    public void Cancel()
    {
        if (_invite is not null)
        {
            _cancelRequested = true;
            if (_gotProvisional) SendCancel();
            return;
        }

        List<SIPServerUserAgent> ringing;
        lock (_sync) ringing = _ringing.ToList();
        ringing.ForEach(uas => uas.Reject(SIPResponseStatusCodesEnum.Decline, "Decline"));
    }

    private void SendCancel()
    {
        lock (_sync)
        {
            if (_cancelSent || _invite is not { } invite) return;
            _cancelSent = true;
            var cancel = SIPTransport.NewRequest("CANCEL", invite.URI, _inviteHop!, invite.Header.Get("From")!, invite.Header.Get("To")!, invite.Header.CallId, invite.Header.CSeq);
            cancel.Header.Set("Via", invite.Header.Get("Via")!);
            _transport.SendRequest(cancel, _inviteHop!);
        }
    }

    public void Hangup()
    {
        if (Interlocked.Exchange(ref _dialogue, null) is { } dialogue)
            _ = SendInDialogAsync(dialogue, "BYE");
    }

    /// <summary>Sends 100 Trying and 180 Ringing.</summary>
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
        ok.Body = mediaSession?.CreateAnswer(invite.Body, localAddress) ?? "";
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
        if (await _transport.SendResponse(invite, ok) is not null && _dialogue == dialogue) return true;
        if (Interlocked.CompareExchange(ref _dialogue, null, dialogue) == dialogue)
            _ = SendInDialogAsync(dialogue, "BYE");
        return false;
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

    /// <summary>Sends a DTMF event (0-9, 10 for *, 11 for #, 12-15 for A-D) in SIP INFO.</summary>
    public async Task SendDtmf(byte tone)
    {
        // Tones go out as SIP INFO here, unlike SIPSorcery, whose SendDtmf sends them as RTP
        // telephone events on the media session.
        if (_dialogue is { } dialogue && tone < 16)
            await SendInDialogAsync(dialogue, "INFO", "application/dtmf-relay", $"Signal={"0123456789*#ABCD"[tone]}\r\nDuration=160\r\n");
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
                ok.Body = _media?.CreateAnswer(request.Body, dialogue.LocalAddress) ?? "";
                _transport.SendResponse(request, ok);
                break;

            case "INFO" when inDialog:
                Respond(request, 200, "OK");
                var signal = Regex.Match(request.Body, @"Signal\s*=\s*([0-9*#A-D])", RegexOptions.IgnoreCase);
                var duration = Regex.Match(request.Body, @"Duration\s*=\s*(\d+)", RegexOptions.IgnoreCase);
                if (signal.Success)
                {
                    var tone = (byte)"0123456789*#ABCD".IndexOf(char.ToUpperInvariant(signal.Groups[1].Value[0]));
                    Raise(() => OnDtmfTone?.Invoke(tone, duration.Success ? int.Parse(duration.Groups[1].Value) : 160));
                }

                break;

            case "NOTIFY" when inDialog:
                Respond(request, 200, "OK");
                break;

            default:
                Respond(request, request.Header.ToTag is null ? 501 : 481, request.Header.ToTag is null ? "Not Implemented" : "Call Leg/Transaction Does Not Exist");
                break;
        }
    }

    private void Respond(SIPRequest request, int code, string reason) =>
        _transport.SendResponse(request, SIPTransport.NewResponse(request, code, reason, code == 200 ? SIPTransport.NewTag() : null));

    private Task<SIPHop> NextHopAsync(SIPDialogue dialogue) =>
        _transport.ResolveAsync(dialogue.RouteSet.Count > 0 ? SIPFromHeader.Parse(dialogue.RouteSet[0]).FromURI : dialogue.RemoteTarget);

    private static SIPRequest NewInDialogRequest(string method, SIPDialogue dialogue, SIPHop hop, int cseq)
    {
        var request = SIPTransport.NewRequest(method, dialogue.RemoteTarget, hop, dialogue.LocalField, dialogue.RemoteField, dialogue.CallId, cseq);
        foreach (var route in dialogue.RouteSet)
            request.Header.Add("Route", route);
        return request;
    }

    /// <summary>
    /// Sends a request in the call (answering one challenge); an answered re-INVITE is ACKed. The
    /// requests go one after another, a re-INVITE's ACK before the next (RFC 3261 14.1); BYE waits for none.
    /// </summary>
    private async Task<SIPResponse?> SendInDialogAsync(SIPDialogue dialogue, string method, string? contentType = null, string body = "",
        params (string Name, string Value)[] headers)
    {
        if (method != "BYE") await _requestLock.WaitAsync();
        try
        {
            var hop = await NextHopAsync(dialogue);
            var (response, transaction) = await _transport.SendAuthenticatedAsync(hop, authorization =>
            {
                var request = NewInDialogRequest(method, dialogue, hop, Interlocked.Increment(ref dialogue.CSeq));
                if (method is "INVITE" or "REFER") request.Header.Add("Contact", hop.Contact(dialogue.User));
                foreach (var (name, value) in headers)
                    request.Header.Add(name, value);
                if (authorization is { } auth) request.Header.Add(auth.Name, auth.Value);
                if (contentType is not null) request.Header.Add("Content-Type", contentType);
                request.Body = body;
                return request;
            }, dialogue.User, _password);

            if (method == "INVITE" && response is { StatusCode: >= 200 and < 300 })
            {
                transaction.Ack = Encoding.UTF8.GetBytes(NewInDialogRequest("ACK", dialogue, hop, transaction.Request.Header.CSeq).ToString());
                await _transport.SendRawAsync(hop, transaction.Ack);
            }

            return response;
        }
        catch
        {
            return null;
        }
        finally
        {
            if (method != "BYE") _requestLock.Release();
        }
    }

    private static SIPURI? ContactUri(SIPHeader header) =>
        header.Get("Contact") is { } contact ? SIPFromHeader.Parse(contact.Split(',')[0]).FromURI : null;

    private static IEnumerable<string> RecordRoutes(SIPHeader header) =>
        header.GetAll("Record-Route").SelectMany(r => r.Split(',')).Select(r => r.Trim());
}

/// <summary>An incoming call, ringing until it is answered, rejected or cancelled.</summary>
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

    /// <summary>Sends the final response given, unless the call has ended.</summary>
    public void Reject(SIPResponseStatusCodesEnum failureStatus, string reasonPhrase)
    {
        if (_owner.EndRinging(this))
            _transport.SendResponse(Request, Response((int)failureStatus, reasonPhrase));
    }
}
