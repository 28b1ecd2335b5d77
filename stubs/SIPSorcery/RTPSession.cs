// Stand-in for SIPSorcery (not the real library): the media session's RTP socket and its SDP
// offer and answer (RFC 4566, RFC 3264). No audio samples flow over it.
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using SIPSorceryMedia.Abstractions;

namespace SIPSorcery.Net;

public class RTPSession : IDisposable
{
    private static readonly AudioFormat TelephoneEvent = new(101, "telephone-event", 8000);

    private readonly Socket _rtpSocket = new(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
    private readonly List<AudioFormat> _formats;
    private readonly long _sessionId = DateTime.UtcNow.Ticks % 1_000_000_000;
    private int _version;

    protected RTPSession(List<AudioFormat> formats)
    {
        _formats = formats;
        _rtpSocket.Bind(new IPEndPoint(IPAddress.Any, 0));
    }

    /// <summary>Accept RTP from any address, not only the one in the remote description.</summary>
    public bool AcceptRtpFromAny { get; set; }

    public event Action<List<AudioFormat>>? OnAudioFormatsNegotiated;

    private int RtpPort => ((IPEndPoint)_rtpSocket.LocalEndPoint).Port;

    internal string CreateOffer(IPAddress localAddress, string direction = "sendrecv") =>
        Sdp(localAddress, _formats.Append(TelephoneEvent), direction);

    /// <summary>Answers an offer with the formats both sides have, in its order and payload types; no offer gets one.</summary>
    internal string CreateAnswer(string offer, IPAddress localAddress)
    {
        if (!offer.Contains("m=audio")) return CreateOffer(localAddress);
        var agreed = Agree(offer);
        var direction = Regex.Match(offer, @"^a=(sendonly|recvonly|inactive)", RegexOptions.Multiline).Groups[1].Value switch
        {
            "sendonly" => "recvonly",
            "recvonly" => "sendonly",
            "inactive" => "inactive",
            _ => "sendrecv",
        };
        return Sdp(localAddress, agreed, direction);
    }

    /// <summary>
    /// Any answer is taken here, even one that shares no format with this side; SIPSorcery's
    /// SetRemoteDescription returns a result that reports such a mismatch.
    /// </summary>
    internal void SetRemoteDescription(string answer) => Agree(answer);

    private List<AudioFormat> Agree(string remoteSdp)
    {
        var media = Regex.Match(remoteSdp, @"^m=audio \d+ [\w/]+ ([\d ]+)", RegexOptions.Multiline);
        var names = Regex.Matches(remoteSdp, @"^a=rtpmap:(\d+) ([^/\s]+)/(\d+)", RegexOptions.Multiline).Cast<Match>()
            .ToDictionary(m => int.Parse(m.Groups[1].Value), m => m.Groups[2].Value);
        var agreed = new List<AudioFormat>();
        foreach (var id in media.Groups[1].Value.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries).Select(int.Parse))
        {
            var ours = _formats.Append(TelephoneEvent).FirstOrDefault(f => names.TryGetValue(id, out var name)
                ? string.Equals(name, f.FormatName, StringComparison.OrdinalIgnoreCase)
                : id == f.FormatID && id < 96);
            if (ours is not null) agreed.Add(new AudioFormat(id, ours.FormatName, ours.ClockRate));
        }

        var audio = agreed.Where(f => f.FormatName != TelephoneEvent.FormatName).ToList();
        OnAudioFormatsNegotiated?.Invoke(audio);
        return agreed;
    }

    private string Sdp(IPAddress address, IEnumerable<AudioFormat> formats, string direction)
    {
        var list = formats.ToList();
        var sb = new StringBuilder()
            .Append("v=0\r\n")
            .Append($"o=- {_sessionId} {++_version} IN IP4 {address}\r\n")
            .Append("s=-\r\n")
            .Append($"c=IN IP4 {address}\r\n")
            .Append("t=0 0\r\n")
            .Append($"m=audio {RtpPort} RTP/AVP {string.Join(" ", list.Select(f => f.FormatID))}\r\n");
        foreach (var format in list)
        {
            sb.Append($"a=rtpmap:{format.FormatID} {format.FormatName}/{format.ClockRate}\r\n");
            if (format.FormatName == TelephoneEvent.FormatName) sb.Append($"a=fmtp:{format.FormatID} 0-16\r\n");
        }

        return sb.Append($"a={direction}\r\n").ToString();
    }

    /// <summary>
    /// The reason is ignored in this stub; SIPSorcery's session also sends it in an RTCP BYE as it
    /// closes.
    /// </summary>
    public void Close(string reason) => _rtpSocket.Close();

    public void Dispose() => _rtpSocket.Close();
}
