/*
 * Wraps a SIPSorcery SIP stack for one account and one call at a time, and reports most outcomes
 * as status text through its events. RegisterAsync first tears down any earlier stack through
 * DisconnectAsync. It then builds a transport with a single channel, a user agent whose events
 * WireUserAgentEvents hooks up, and a registration agent. Outgoing calls, answers and transfers
 * all go through that one user agent. CreateMediaSession and CloseMedia own the Windows audio
 * endpoint and media session, which are rebuilt for each call. An incoming call stays parked in
 * the pending request/UAS pair until AnswerIncomingAsync or RejectIncomingAsync resolves it.
 */
using System.Net;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using MzansiCall.Models;
using SIPSorcery.Media;
using SIPSorcery.Net;
using SIPSorcery.SIP;
using SIPSorcery.SIP.App;
using SIPSorceryMedia.Abstractions;
using SIPSorceryMedia.Windows;

namespace MzansiCall.Services;

/// <summary>
/// Production SIP stack wrapper for MzansiCall.
///
/// Uses SIPSorcery for real UDP/TCP/TLS/WSS SIP signalling and Windows audio devices.
/// </summary>
public sealed class SipService : IDisposable
{
    /// <summary>
    /// RegisterAsync creates these three together and DisconnectAsync clears them together; null
    /// means no account is connected.
    /// </summary>
    private SIPTransport? _sipTransport;
    private SIPRegistrationUserAgent? _registrationAgent;
    private SIPUserAgent? _userAgent;
    /// <summary>
    /// These exist only between CreateMediaSession and CloseMedia, and both are replaced for each
    /// call.
    /// </summary>
    private WindowsAudioEndPoint? _audioEndPoint;
    private VoIPMediaSession? _mediaSession;

    /// <summary>
    /// The incoming-call handler sets these, and they are cleared once the call is answered,
    /// rejected, cancelled or torn down. A non-null request means a call is waiting, and it blocks
    /// any other call.
    /// </summary>
    private SIPRequest? _pendingIncomingRequest;
    private SIPServerUserAgent? _pendingIncomingUas;

    /// <summary>
    /// Holds the settings from the last RegisterAsync attempt that passed validation; calls and
    /// transfers reuse its credentials and address parts.
    /// </summary>
    private SipSettings? _currentSettings;
    /// <summary>
    /// These flags track the last toggle and are reset on each end-of-call path in this class.
    /// </summary>
    private bool _muted;
    private bool _onHold;
    private bool _disposed;

    public bool IsRegistered => _registrationAgent?.IsRegistered == true;
    public bool IsCallActive => _userAgent?.IsCallActive == true;
    public bool IsCalling => _userAgent?.IsCalling == true;
    public bool IsRinging => _userAgent?.IsRinging == true;
    public bool HasIncomingCall => _pendingIncomingRequest != null;
    public bool IsMuted => _muted;
    public bool IsOnHold => _onHold;

    /// <summary>
    /// Several of these are raised from inside SIPSorcery callbacks, so handlers cannot assume they
    /// run on the thread that called into this class.
    /// </summary>
    public event EventHandler<string>? StatusChanged;
    public event EventHandler<bool>? RegistrationChanged;
    public event EventHandler<string>? CallStateChanged;
    public event EventHandler<string>? IncomingCall;
    public event EventHandler? CallEnded;

    /// <summary>
    /// Collects every problem rather than stopping at the first, and an empty list means the
    /// settings passed. Transport is compared trimmed and case-insensitively, so " udp " passes and
    /// a null transport is reported rather than thrown.
    /// </summary>
    public IReadOnlyList<string> Validate(SipSettings sip)
    {
        var errors = new List<string>();

        if (string.IsNullOrWhiteSpace(sip.SipServer))
            errors.Add("SIP Server is required.");

        if (string.IsNullOrWhiteSpace(sip.Username))
            errors.Add("Username is required.");

        if (string.IsNullOrWhiteSpace(sip.Domain))
            errors.Add("Domain is required.");

        if (string.IsNullOrWhiteSpace(sip.Login))
            errors.Add("Login is required.");

        if (string.IsNullOrWhiteSpace(sip.Password))
            errors.Add("Password is required.");

        // With this relational pattern, ports 0 and 65536 fail and 5060 passes.
        if (sip.Port is < 1 or > 65535)
            errors.Add("SIP Port must be between 1 and 65535.");

        var transport = (sip.Transport ?? "").Trim().ToUpperInvariant();
        if (!new[] { "UDP", "TCP", "TLS", "WSS" }.Contains(transport))
            errors.Add("Transport must be UDP, TCP, TLS or WSS.");

        return errors;
    }

    public async Task<bool> RegisterAsync(SipSettings settings)
    {
        ThrowIfDisposed();

        // Invalid settings leave any existing registration untouched; the errors are joined one
        // per line.
        var errors = Validate(settings);
        if (errors.Count > 0)
        {
            var message = string.Join(Environment.NewLine, errors);
            StatusChanged?.Invoke(this, message);
            RegistrationChanged?.Invoke(this, false);
            return false;
        }

        // Any earlier call, registration and transport are torn down, with an unregister, before
        // new ones are built, so calling RegisterAsync again replaces the stack rather than adding
        // a second transport.
        await DisconnectAsync(sendUnregister: true);

        try
        {
            _currentSettings = settings;

            StatusChanged?.Invoke(this, "Initialising SIP transport...");

            // The user agent and the registration agent below both send through this one transport
            // and its single channel.
            _sipTransport = new SIPTransport();
            AddTransportChannel(_sipTransport, settings);

            _userAgent = new SIPUserAgent(_sipTransport, null, true);
            WireUserAgentEvents(_userAgent);

            var authId = string.IsNullOrWhiteSpace(settings.Login)
                ? settings.Username
                : settings.Login;

            // For example, TCP with server host H and port 5060 gives sip:H:5060;transport=tcp.
            var registrarAddress = BuildRegistrarAddress(settings);

            StatusChanged?.Invoke(this, $"Registering {settings.Username}@{settings.Domain} via {settings.Transport.ToUpperInvariant()}...");

            _registrationAgent = new SIPRegistrationUserAgent(
                _sipTransport,
                authId,
                settings.Password,
                registrarAddress,
                settings.RegistrationExpirySeconds,
                60,
                300,
                3,
                true,
                true);

            _registrationAgent.UserAgent = "CallX Phone/0.3";
            _registrationAgent.UserDisplayName = string.IsNullOrWhiteSpace(settings.AccountName)
                ? settings.Username
                : settings.AccountName;

            // This completes with the first registration outcome. RunContinuationsAsynchronously
            // keeps the awaiting code below from running inline inside the SIPSorcery event
            // callback. Later outcomes find the task already complete, so TrySetResult ignores
            // them and they only raise events.
            var registrationDone = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);

            _registrationAgent.RegistrationSuccessful += (uri, response) =>
            {
                StatusChanged?.Invoke(this, $"Registered successfully as {settings.Username}@{settings.Domain}.");
                RegistrationChanged?.Invoke(this, true);
                registrationDone.TrySetResult(true);
            };

            _registrationAgent.RegistrationFailed += (uri, response, error) =>
            {
                var detail = response is null
                    ? error
                    : $"{response.StatusCode} {response.ReasonPhrase}: {error}";

                StatusChanged?.Invoke(this, $"Registration failed: {detail}");
                RegistrationChanged?.Invoke(this, false);
                registrationDone.TrySetResult(false);
            };

            _registrationAgent.RegistrationTemporaryFailure += (uri, response, message) =>
            {
                var detail = response is null
                    ? message
                    : $"{response.StatusCode} {response.ReasonPhrase}: {message}";

                StatusChanged?.Invoke(this, $"Temporary registration failure: {detail}");
                RegistrationChanged?.Invoke(this, false);
                registrationDone.TrySetResult(false);
            };

            // This handler does not touch registrationDone, so a removal only updates listeners.
            _registrationAgent.RegistrationRemoved += (uri, response) =>
            {
                StatusChanged?.Invoke(this, "SIP registration removed.");
                RegistrationChanged?.Invoke(this, false);
            };

            _registrationAgent.Start();

            // On the 20 s timeout the agent keeps running and may still register later, raising
            // RegistrationChanged at that point; the value returned is only the state at the
            // moment of timeout.
            var timeoutTask = Task.Delay(TimeSpan.FromSeconds(20));
            var completed = await Task.WhenAny(registrationDone.Task, timeoutTask);

            if (completed != registrationDone.Task)
            {
                StatusChanged?.Invoke(this, "Registration is still waiting for a response. Check server, transport, firewall and credentials.");
                return _registrationAgent.IsRegistered;
            }

            return await registrationDone.Task;
        }
        catch (Exception ex)
        {
            // An exception while building the stack also tears everything down, without sending an
            // unregister.
            StatusChanged?.Invoke(this, "SIP registration error: " + ex.Message);
            RegistrationChanged?.Invoke(this, false);
            await DisconnectAsync(sendUnregister: false);
            return false;
        }
    }

    /// <summary>
    /// Tears down in this order: call, media, registration, transport, then local state. Each
    /// SIPSorcery step has its own try, so a failure in one still lets the rest run. It also works
    /// with nothing set up, and it raises RegistrationChanged(false) in every case.
    /// </summary>
    public async Task DisconnectAsync(bool sendUnregister = true)
    {
        try
        {
            // An established call is hung up; a call still being set up (outgoing or ringing) is
            // cancelled instead.
            if (_userAgent?.IsCallActive == true)
            {
                _userAgent.Hangup();
            }
            else if (_userAgent?.IsCalling == true || _userAgent?.IsRinging == true)
            {
                _userAgent.Cancel();
            }
        }
        catch
        {
        }

        CloseMedia();

        if (_registrationAgent != null)
        {
            try
            {
                _registrationAgent.Stop(sendUnregister);
                // The 350 ms pause gives the unregister request time to leave before the transport
                // below is shut down.
                if (sendUnregister)
                    await Task.Delay(350);
            }
            catch
            {
            }

            _registrationAgent = null;
        }

        if (_sipTransport != null)
        {
            try
            {
                _sipTransport.Shutdown();
            }
            catch
            {
            }

            try
            {
                _sipTransport.Dispose();
            }
            catch
            {
            }

            _sipTransport = null;
        }

        // The user agent was bound to the transport just disposed, so it is dropped rather than
        // reused.
        _userAgent = null;
        _pendingIncomingRequest = null;
        _pendingIncomingUas = null;
        _muted = false;
        _onHold = false;

        RegistrationChanged?.Invoke(this, false);
    }

    /// <summary>
    /// Returns true only once the remote side answers. While Call is awaited, the trying and
    /// ringing progress arrives through the wired user-agent events.
    /// </summary>
    public async Task<bool> MakeCallAsync(string number)
    {
        ThrowIfDisposed();

        if (!IsRegistered || _currentSettings is null || _userAgent is null)
        {
            CallStateChanged?.Invoke(this, "Not registered. Connect the SIP account first.");
            return false;
        }

        if (string.IsNullOrWhiteSpace(number))
        {
            CallStateChanged?.Invoke(this, "Enter a number first.");
            return false;
        }

        // Only one call at a time is supported. An outgoing, ringing, established or pending
        // incoming call blocks a new one.
        if (_userAgent.IsCallActive || _userAgent.IsCalling || _userAgent.IsRinging || _pendingIncomingRequest != null)
        {
            CallStateChanged?.Invoke(this, "Another call is already in progress.");
            return false;
        }

        try
        {
            // The new media session is passed to Call below and carries the call's audio.
            CreateMediaSession();
            // For example, "1001" with Domain D, port 5060 and UDP becomes
            // sip:1001@D:5060;transport=udp.
            var destination = BuildDestination(number, _currentSettings);
            // Uses the same auth identity rule as RegisterAsync: Login, falling back to Username
            // when Login is blank.
            var authId = string.IsNullOrWhiteSpace(_currentSettings.Login)
                ? _currentSettings.Username
                : _currentSettings.Login;

            CallStateChanged?.Invoke(this, "Calling " + number + "...");

            var connected = await _userAgent.Call(
                destination,
                authId,
                _currentSettings.Password,
                _mediaSession);

            if (connected)
            {
                CallStateChanged?.Invoke(this, "Connected to " + number + ".");
                return true;
            }

            CallStateChanged?.Invoke(this, "Call to " + number + " failed.");
            // Media is released here only on failure; on success it stays with the call until
            // hangup.
            CloseMedia();
            return false;
        }
        catch (Exception ex)
        {
            CallStateChanged?.Invoke(this, "Call error: " + ex.Message);
            CloseMedia();
            return false;
        }
    }

    /// <summary>
    /// Unlike MakeCallAsync, this does not check disposal or registration; it needs only a parked
    /// incoming call and a live user agent.
    /// </summary>
    public async Task<bool> AnswerIncomingAsync()
    {
        if (_pendingIncomingUas is null || _userAgent is null)
            return false;

        try
        {
            // The pending pair is cleared before answering, so HasIncomingCall turns false and a
            // failed answer leaves nothing parked.
            var uas = _pendingIncomingUas;
            _pendingIncomingRequest = null;
            _pendingIncomingUas = null;

            // Normally reuses the media prepared when the call arrived, and rebuilds it only if
            // that preparation failed.
            if (_mediaSession is null || _audioEndPoint is null)
                CreateMediaSession();

            CallStateChanged?.Invoke(this, "Connecting incoming call...");

            var answered = await _userAgent.Answer(uas, _mediaSession);

            if (answered)
            {
                CallStateChanged?.Invoke(this, "Incoming call connected.");
                return true;
            }

            CallStateChanged?.Invoke(this, "Could not answer incoming call.");
            CloseMedia();
            return false;
        }
        catch (Exception ex)
        {
            CallStateChanged?.Invoke(this, "Answer error: " + ex.Message);
            CloseMedia();
            return false;
        }
    }

    /// <summary>
    /// Answers the parked call with 486 Busy Here. With nothing parked, no response is sent, but
    /// the state is still reset and the status is still reported.
    /// </summary>
    public Task RejectIncomingAsync()
    {
        try
        {
            _pendingIncomingUas?.Reject(SIPResponseStatusCodesEnum.BusyHere, "Busy");
        }
        catch
        {
        }

        _pendingIncomingRequest = null;
        _pendingIncomingUas = null;
        CloseMedia();
        CallStateChanged?.Invoke(this, "Incoming call rejected.");
        return Task.CompletedTask;
    }

    /// <summary>
    /// Hangup ends an established call and Cancel ends one not yet answered (an outgoing one, or a
    /// ringing incoming one, which is no longer pending). CallEnded is raised even when no call existed.
    /// </summary>
    public Task HangupAsync()
    {
        try
        {
            if (_userAgent?.IsCallActive == true)
                _userAgent.Hangup();
            else if (_userAgent?.IsCalling == true || _userAgent?.IsRinging == true)
                _userAgent.Cancel();
        }
        catch (Exception ex)
        {
            CallStateChanged?.Invoke(this, "Hangup error: " + ex.Message);
        }

        _pendingIncomingRequest = null;
        _pendingIncomingUas = null;
        CloseMedia();
        _muted = false;
        _onHold = false;

        CallStateChanged?.Invoke(this, "Call ended.");
        CallEnded?.Invoke(this, EventArgs.Empty);
        return Task.CompletedTask;
    }

    /// <summary>
    /// Returns the new mute state. A false result does not tell "unmuted" apart from "no call or
    /// audio endpoint to mute".
    /// </summary>
    public async Task<bool> ToggleMuteAsync()
    {
        if (_audioEndPoint is null || !IsCallActive)
            return false;

        try
        {
            // The flag flips only after the awaited pause or resume succeeds; on an exception the
            // previous state is returned unchanged.
            if (!_muted)
            {
                await _audioEndPoint.PauseAudio();
                _muted = true;
                CallStateChanged?.Invoke(this, "Microphone muted.");
            }
            else
            {
                await _audioEndPoint.ResumeAudio();
                _muted = false;
                CallStateChanged?.Invoke(this, "Microphone unmuted.");
            }

            return _muted;
        }
        catch (Exception ex)
        {
            CallStateChanged?.Invoke(this, "Mute error: " + ex.Message);
            return _muted;
        }
    }

    /// <summary>
    /// Follows the same contract as ToggleMuteAsync, but hold goes through the user agent instead
    /// of the audio endpoint.
    /// </summary>
    public async Task<bool> ToggleHoldAsync()
    {
        if (_userAgent is null || !_userAgent.IsCallActive)
            return false;

        try
        {
            if (!_onHold)
            {
                _userAgent.PutOnHold();
                _onHold = true;
                CallStateChanged?.Invoke(this, "Call placed on hold.");
            }
            else
            {
                _userAgent.TakeOffHold();
                _onHold = false;
                CallStateChanged?.Invoke(this, "Call resumed.");
            }

            return _onHold;
        }
        catch (Exception ex)
        {
            CallStateChanged?.Invoke(this, "Hold error: " + ex.Message);
            return _onHold;
        }
    }

    public async Task SendDtmfAsync(char digit)
    {
        if (_userAgent is null || !_userAgent.IsCallActive)
            return;

        // Maps keypad characters to telephone-event codes (0–9, * = 10, # = 11), so '#' sends 11.
        // The value 255 marks any other character, which is ignored without a status message.
        byte tone = digit switch
        {
            '0' => 0,
            '1' => 1,
            '2' => 2,
            '3' => 3,
            '4' => 4,
            '5' => 5,
            '6' => 6,
            '7' => 7,
            '8' => 8,
            '9' => 9,
            '*' => 10,
            '#' => 11,
            _ => 255
        };

        if (tone != 255)
        {
            await _userAgent.SendDtmf(tone);
            CallStateChanged?.Invoke(this, $"DTMF {digit} sent.");
        }
    }

    /// <summary>
    /// Resolves the target with the same rules as outgoing calls, then allows 12 s for the transfer
    /// result, with the 15 s token as an outer limit. ParseSIPURI throws on a destination it cannot
    /// parse, and that case ends in the catch and returns false.
    /// </summary>
    public async Task<bool> BlindTransferAsync(string destination)
    {
        if (_userAgent is null || !_userAgent.IsCallActive || _currentSettings is null)
            return false;

        try
        {
            var uri = SIPURI.ParseSIPURI(BuildDestination(destination, _currentSettings));
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(15));
            var performed = await _userAgent.BlindTransfer(uri, TimeSpan.FromSeconds(12), cts.Token);
            CallStateChanged?.Invoke(this, performed ? "Transferred to " + destination + "." : "Transfer to " + destination + " failed.");
            return performed;
        }
        catch (Exception ex)
        {
            CallStateChanged?.Invoke(this, "Transfer error: " + ex.Message);
            return false;
        }
    }

    /// <summary>
    /// RegisterAsync calls this once for each user agent it creates. The handlers act on this
    /// service's current media and pending call at the moment they fire.
    /// </summary>
    private void WireUserAgentEvents(SIPUserAgent ua)
    {
        ua.ClientCallTrying += (uac, response) =>
        {
            CallStateChanged?.Invoke(this, "Trying...");
        };

        ua.ClientCallRinging += (uac, response) =>
        {
            CallStateChanged?.Invoke(this, "Ringing...");
        };

        // A failed outgoing call also releases its media here as well as in MakeCallAsync;
        // CloseMedia handles being called twice because it checks for null and resets its fields.
        ua.ClientCallFailed += (uac, error, response) =>
        {
            var detail = response is null ? error : $"{response.StatusCode} {response.ReasonPhrase}: {error}";
            CallStateChanged?.Invoke(this, "Call failed: " + detail);
            CloseMedia();
            CallEnded?.Invoke(this, EventArgs.Empty);
        };

        // A remote hangup resets mute and hold the same way HangupAsync does for a local one.
        ua.OnCallHungup += dialog =>
        {
            CloseMedia();
            _muted = false;
            _onHold = false;
            CallStateChanged?.Invoke(this, "Remote party ended the call.");
            CallEnded?.Invoke(this, EventArgs.Empty);
        };

        // The caller gave up before the call was answered, so the parked request is dropped and
        // listeners are told the call ended.
        ua.ServerCallCancelled += (uas, cancelRequest) =>
        {
            _pendingIncomingRequest = null;
            _pendingIncomingUas = null;
            CloseMedia();
            CallStateChanged?.Invoke(this, "Incoming caller cancelled.");
            CallEnded?.Invoke(this, EventArgs.Empty);
        };

        ua.OnDtmfTone += (tone, duration) =>
        {
            CallStateChanged?.Invoke(this, $"Received DTMF {tone}.");
        };

        ua.OnIncomingCall += async (incomingUa, request) =>
        {
            if (_currentSettings is null)
                return;

            // A call that arrives while another is active, outgoing or already parked is answered
            // with 486 Busy Here. It has to be accepted first, because Reject is called on the
            // server user agent that AcceptCall returns.
            if (_userAgent?.IsCallActive == true || _userAgent?.IsCalling == true || _pendingIncomingRequest != null)
            {
                try
                {
                    incomingUa
                        .AcceptCall(request)
                        .Reject(SIPResponseStatusCodesEnum.BusyHere, "Busy");
                }
                catch
                {
                }

                return;
            }

            // The caller label falls back from the From user part, to its display name, to the
            // remote endpoint, to fixed text; each fallback applies only when the earlier value is
            // null.
            var caller = request.Header?.From?.FromURI?.User
                ?? request.Header?.From?.FromName
                ?? request.RemoteSIPEndPoint?.ToString()
                ?? "Unknown caller";

            try
            {
                // The request is parked together with its server user agent until
                // AnswerIncomingAsync or RejectIncomingAsync takes it.
                _pendingIncomingRequest = request;
                _pendingIncomingUas = incomingUa.AcceptCall(request);

                CallStateChanged?.Invoke(this, "Incoming call from " + caller + ".");
                IncomingCall?.Invoke(this, caller);

                // Audio is prepared while the phone rings. A media failure here is only reported
                // and leaves the call parked, and AnswerIncomingAsync then tries to build the
                // media again.
                try
                {
                if (_mediaSession is null || _audioEndPoint is null)
                    CreateMediaSession();
                }
                catch (Exception mediaEx)
                {
                    CallStateChanged?.Invoke(this, "Incoming call received. Audio will initialise on answer: " + mediaEx.Message);
                }
            }
            catch (Exception ex)
            {
                _pendingIncomingRequest = null;
                _pendingIncomingUas = null;
                CloseMedia();
                CallStateChanged?.Invoke(this, "Incoming call preparation error: " + ex.Message);
            }

            // This line exists only so the async lambda contains an await.
            await Task.CompletedTask;
        };
    }

    /// <summary>
    /// UDP, TCP and TLS channels bind to all local addresses on port 0, so the OS picks a free
    /// local port; WSS uses a client WebSocket channel with no local bind. Transport is normalised
    /// the same way as in Validate. Any other value throws NotSupportedException, which
    /// RegisterAsync turns into a status message.
    /// </summary>
    private void AddTransportChannel(SIPTransport transport, SipSettings settings)
    {
        var protocol = settings.Transport.Trim().ToUpperInvariant();

        switch (protocol)
        {
            case "UDP":
                transport.AddSIPChannel(new SIPUDPChannel(new IPEndPoint(IPAddress.Any, 0), false));
                break;

            case "TCP":
                transport.AddSIPChannel(new SIPTCPChannel(new IPEndPoint(IPAddress.Any, 0), false));
                break;

            case "TLS":
                transport.AddSIPChannel(new SIPTLSChannel(new IPEndPoint(IPAddress.Any, 0)));
                break;

            case "WSS":
                transport.AddSIPChannel(new SIPClientWebSocketChannel());
                break;

            default:
                throw new NotSupportedException("Unsupported transport: " + protocol);
        }
    }

    /// <summary>
    /// TLS uses the sips scheme with no transport parameter, and UDP is the default branch. For
    /// example, TLS with host H and port 5061 gives sips:H:5061.
    /// </summary>
    private string BuildRegistrarAddress(SipSettings settings)
    {
        var host = settings.SipServer.Trim();
        var transport = settings.Transport.Trim().ToUpperInvariant();

        return transport switch
        {
            "TLS" => $"sips:{host}:{settings.Port}",
            "TCP" => $"sip:{host}:{settings.Port};transport=tcp",
            "WSS" => $"sip:{host}:{settings.Port};transport=wss",
            _ => $"sip:{host}:{settings.Port};transport=udp"
        };
    }

    /// <summary>
    /// Full sip: or sips: URIs pass through unchanged, and user@host gets only a sip: prefix, with
    /// no port or transport. A bare number is addressed at Domain, or at SipServer when Domain is
    /// blank, using the account's port and transport.
    /// </summary>
    private string BuildDestination(string number, SipSettings settings)
    {
        var cleanNumber = number.Trim();

        if (cleanNumber.StartsWith("sip:", StringComparison.OrdinalIgnoreCase) ||
            cleanNumber.StartsWith("sips:", StringComparison.OrdinalIgnoreCase))
        {
            return cleanNumber;
        }

        if (cleanNumber.Contains('@'))
            return "sip:" + cleanNumber;

        var host = string.IsNullOrWhiteSpace(settings.Domain)
            ? settings.SipServer
            : settings.Domain;

        var transport = settings.Transport.Trim().ToLowerInvariant();

        if (transport == "tls")
            return $"sips:{cleanNumber}@{host}:{settings.Port}";

        return $"sip:{cleanNumber}@{host}:{settings.Port};transport={transport}";
    }

    /// <summary>
    /// Closing first releases any earlier endpoint before a new one opens the audio devices.
    /// </summary>
    private void CreateMediaSession()
    {
        CloseMedia();

        _audioEndPoint = new WindowsAudioEndPoint(new AudioEncoder(false));

        // AcceptRtpFromAny lets audio arrive from an address other than the one the remote SDP
        // announced, which happens behind NAT.
        _mediaSession = new VoIPMediaSession(_audioEndPoint.ToMediaEndPoints())
        {
            AcceptRtpFromAny = true
        };

        // The first negotiated format becomes the format of the session's extras source, so
        // generated audio matches the agreed codec; a null or empty list leaves that source
        // unchanged.
        _mediaSession.OnAudioFormatsNegotiated += formats =>
        {
            if (formats != null && formats.Count > 0)
            {
                _mediaSession.AudioExtrasSource.SetAudioSourceFormat(formats.First());
            }
        };
    }

    /// <summary>
    /// Each step is guarded separately and both fields end up null, so repeated calls from the
    /// various end-of-call paths do no harm.
    /// </summary>
    private void CloseMedia()
    {
        try
        {
            _mediaSession?.Close("Call ended");
        }
        catch
        {
        }

        try
        {
            _mediaSession?.Dispose();
        }
        catch
        {
        }

        try
        {
            _audioEndPoint?.CloseAudio();
        }
        catch
        {
        }

        _mediaSession = null;
        _audioEndPoint = null;
    }

    /// <summary>
    /// Only RegisterAsync and MakeCallAsync check this; the other public methods act on whatever
    /// state remains.
    /// </summary>
    private void ThrowIfDisposed()
    {
        if (_disposed)
            throw new ObjectDisposedException(nameof(SipService));
    }

    /// <summary>
    /// Runs only once. Unlike DisconnectAsync, it raises no events, hangs up only an established
    /// call, and sends the unregister without waiting for it.
    /// </summary>
    public void Dispose()
    {
        if (_disposed)
            return;

        _disposed = true;

        try
        {
            if (_userAgent?.IsCallActive == true)
                _userAgent.Hangup();
        }
        catch
        {
        }

        try
        {
            _registrationAgent?.Stop(true);
        }
        catch
        {
        }

        CloseMedia();

        try
        {
            _sipTransport?.Shutdown();
        }
        catch
        {
        }

        try
        {
            _sipTransport?.Dispose();
        }
        catch
        {
        }

        _registrationAgent = null;
        _userAgent = null;
        _sipTransport = null;
    }
}
