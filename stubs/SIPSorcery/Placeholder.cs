// Compile-only placeholder for the SIPSorcery stand-in; the SIP issue replaces it.
using System.Net;
using SIPSorcery.SIP;
using SIPSorceryMedia.Abstractions;

namespace SIPSorcery.SIP
{
    public enum SIPProtocolsEnum { udp, tcp, tls, ws, wss }
    public enum SIPResponseStatusCodesEnum { BusyHere = 486 }
    public abstract class SIPChannel { }
    public class SIPUDPChannel : SIPChannel { public SIPUDPChannel(IPEndPoint e, bool b) { } }
    public class SIPTCPChannel : SIPChannel { public SIPTCPChannel(IPEndPoint e, bool b) { } public SIPTCPChannel(IPEndPoint e, SIPProtocolsEnum p, bool a, bool b) { } }
    public class SIPClientWebSocketChannel : SIPChannel { }
    public class SIPTransport : IDisposable { public void AddSIPChannel(SIPChannel c) { } public void Shutdown() { } public void Dispose() { } }
    public class SIPURI { public string User { get; set; } = ""; public static SIPURI ParseSIPURI(string s) => new(); }
    public class SIPFromHeader { public string? FromName { get; set; } public SIPURI? FromURI { get; set; } }
    public class SIPHeader { public SIPFromHeader? From { get; set; } }
    public class SIPEndPoint { }
    public class SIPRequest { public SIPHeader? Header { get; set; } public SIPEndPoint? RemoteSIPEndPoint { get; set; } }
    public class SIPResponse { public int StatusCode { get; set; } public string ReasonPhrase { get; set; } = ""; }
    public class SIPDialogue { }
}

namespace SIPSorcery.SIP.App
{
    public class SIPRegistrationUserAgent
    {
        public SIPRegistrationUserAgent(SIPTransport t, string u, string p, string s, int e, int a, int b, int c, bool d, bool f) { }
        public string UserAgent { get; set; } = "";
        public string UserDisplayName { get; set; } = "";
        public bool IsRegistered => false;
        public event Action<SIPURI, SIPResponse>? RegistrationSuccessful;
        public event Action<SIPURI, SIPResponse?, string>? RegistrationFailed;
        public event Action<SIPURI, SIPResponse?, string>? RegistrationTemporaryFailure;
        public event Action<SIPURI, SIPResponse>? RegistrationRemoved;
        public void Start() => throw new NotImplementedException();
        public void Stop(bool sendUnregister) { }
    }
    public class SIPServerUserAgent { public void Reject(SIPResponseStatusCodesEnum code, string reason) { } }
    public class SIPClientUserAgent { }
    public class SIPUserAgent
    {
        public SIPUserAgent(SIPTransport t, object? proxy, bool b) { }
        public bool IsCallActive => false;
        public bool IsCalling => false;
        public bool IsRinging => false;
        public event Action<SIPClientUserAgent, SIPResponse>? ClientCallTrying;
        public event Action<SIPClientUserAgent, SIPResponse>? ClientCallRinging;
        public event Action<SIPClientUserAgent, string, SIPResponse?>? ClientCallFailed;
        public event Action<SIPDialogue>? OnCallHungup;
        public event Action<SIPServerUserAgent, SIPRequest>? ServerCallCancelled;
        public event Action<byte, int>? OnDtmfTone;
        public event Action<SIPUserAgent, SIPRequest>? OnIncomingCall;
        public void Hangup() { }
        public void Cancel() { }
        public Task<bool> Call(string d, string u, string p, SIPSorcery.Media.VoIPMediaSession? m) => Task.FromResult(false);
        public Task<bool> Answer(SIPServerUserAgent uas, SIPSorcery.Media.VoIPMediaSession? m) => Task.FromResult(false);
        public SIPServerUserAgent AcceptCall(SIPRequest r) => new();
        public void PutOnHold() { }
        public void TakeOffHold() { }
        public Task SendDtmf(byte tone) => Task.CompletedTask;
        public Task<bool> BlindTransfer(SIPURI uri, TimeSpan t, CancellationToken c) => Task.FromResult(false);
    }
}

namespace SIPSorceryMedia.Abstractions
{
    public class AudioFormat { }
    public class MediaEndPoints { }
}

namespace SIPSorcery.Net
{
    public class RTPSession { }
}

namespace SIPSorcery.Media
{
    public class AudioEncoder { public AudioEncoder(bool b) { } }
    public class AudioExtrasSource { public void SetAudioSourceFormat(AudioFormat f) { } }
    public class VoIPMediaSession : IDisposable
    {
        public VoIPMediaSession(MediaEndPoints m) { }
        public bool AcceptRtpFromAny { get; set; }
        public AudioExtrasSource AudioExtrasSource { get; } = new();
        public event Action<List<AudioFormat>>? OnAudioFormatsNegotiated;
        public void Close(string reason) { }
        public void Dispose() { }
    }
}

namespace SIPSorceryMedia.Windows
{
    public class WindowsAudioEndPoint
    {
        public WindowsAudioEndPoint(SIPSorcery.Media.AudioEncoder e) { }
        public MediaEndPoints ToMediaEndPoints() => new();
        public Task PauseAudio() => Task.CompletedTask;
        public Task ResumeAudio() => Task.CompletedTask;
        public Task CloseAudio() => Task.CompletedTask;
    }
}
