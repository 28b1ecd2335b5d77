// Stand-in for SIPSorcery (not the real library): the SIP message types, written from RFC 3261
// and the MD5 digest of RFC 2617.
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace SIPSorcery.SIP;

public enum SIPProtocolsEnum { udp, tcp, tls, ws, wss }

/// <summary>
/// This stub defines only these two codes, while SIPSorcery's enum lists the SIP status codes at
/// large.
/// </summary>
public enum SIPResponseStatusCodesEnum
{
    BusyHere = 486,
    Decline = 603,
}

public sealed class SIPURI
{
    private static readonly Regex Syntax = new(@"^(sips?):(?:([^:@]*)(?::[^@]*)?@)?(\[[^\]]+\]|[^:;?]+)(?::(\d+))?([^?]*)", RegexOptions.IgnoreCase);

    public string User { get; private set; } = "";
    internal string Scheme { get; private set; } = "sip";
    internal string Host { get; private set; } = "";
    internal int Port { get; private set; }
    internal string Parameters { get; private set; } = "";

    internal SIPProtocolsEnum Protocol => Scheme == "sips"
        ? SIPProtocolsEnum.tls
        : Enum.TryParse<SIPProtocolsEnum>(SIPHeader.Param(Parameters, "transport")?.ToLowerInvariant(), out var p) ? p : SIPProtocolsEnum.udp;

    public static SIPURI ParseSIPURI(string uri)
    {
        var m = Syntax.Match(uri.Trim());
        if (!m.Success) throw new FormatException("Not a SIP URI: " + uri);
        return new SIPURI
        {
            Scheme = m.Groups[1].Value.ToLowerInvariant(),
            User = m.Groups[2].Value,
            Host = m.Groups[3].Value,
            Port = m.Groups[4].Success ? int.Parse(m.Groups[4].Value) : 0,
            Parameters = m.Groups[5].Value,
        };
    }

    public override string ToString() =>
        $"{Scheme}:{(User.Length > 0 ? User + "@" : "")}{Host}{(Port > 0 ? ":" + Port : "")}{Parameters}";
}

public sealed class SIPEndPoint(SIPProtocolsEnum protocol, IPEndPoint endPoint)
{
    internal IPEndPoint EndPoint { get; } = endPoint;

    public override string ToString() => $"{protocol}:{EndPoint}";
}

/// <summary>A From or To header value: display name, URI and tag.</summary>
public sealed class SIPFromHeader
{
    public string? FromName { get; private set; }
    public SIPURI FromURI { get; private set; } = null!;
    public string? FromTag { get; private set; }

    internal static SIPFromHeader Parse(string value)
    {
        string? name = null;
        string uri, parameters;
        var lt = value.IndexOf('<');
        if (lt >= 0)
        {
            var gt = value.IndexOf('>', lt);
            name = value[..lt].Trim().Trim('"');
            uri = value[(lt + 1)..gt];
            parameters = value[(gt + 1)..];
        }
        else
        {
            var semi = value.IndexOf(';');
            uri = semi >= 0 ? value[..semi] : value;
            parameters = semi >= 0 ? value[semi..] : "";
        }

        return new SIPFromHeader
        {
            FromName = string.IsNullOrEmpty(name) ? null : name,
            FromURI = SIPURI.ParseSIPURI(uri),
            FromTag = SIPHeader.Param(parameters, "tag"),
        };
    }
}

/// <summary>The header lines of a message, in order, under their full names.</summary>
public sealed class SIPHeader
{
    private static readonly Dictionary<string, string> CompactNames = new(StringComparer.OrdinalIgnoreCase)
    {
        ["i"] = "Call-ID", ["m"] = "Contact", ["l"] = "Content-Length", ["c"] = "Content-Type", ["f"] = "From",
        ["t"] = "To", ["v"] = "Via", ["k"] = "Supported", ["r"] = "Refer-To", ["b"] = "Referred-By", ["o"] = "Event",
    };

    private readonly List<KeyValuePair<string, string>> _lines = new();
    private SIPFromHeader? _from;

    public SIPFromHeader? From => _from ??= Get("From") is { } f ? SIPFromHeader.Parse(f) : null;

    internal string CallId => Get("Call-ID") ?? "";
    internal int CSeq => int.TryParse(Get("CSeq")?.Split(' ')[0], out var n) ? n : 0;
    internal string CSeqMethod => Get("CSeq")?.Split(' ').Last().Trim() ?? "";
    internal string Branch => Param(Get("Via")?.Split(',')[0] ?? "", "branch") ?? "";
    internal string? ToTag => Get("To") is { } t ? SIPFromHeader.Parse(t).FromTag : null;

    internal string? Get(string name) => GetAll(name).FirstOrDefault();

    internal IEnumerable<string> GetAll(string name) =>
        _lines.Where(l => string.Equals(l.Key, name, StringComparison.OrdinalIgnoreCase)).Select(l => l.Value);

    internal void Add(string name, string value) =>
        _lines.Add(new(CompactNames.TryGetValue(name, out var full) ? full : name, value));

    /// <summary>Replaces the header's lines with one, in the place of the first.</summary>
    internal void Set(string name, string value)
    {
        var at = _lines.FindIndex(l => string.Equals(l.Key, name, StringComparison.OrdinalIgnoreCase));
        _lines.RemoveAll(l => string.Equals(l.Key, name, StringComparison.OrdinalIgnoreCase));
        _lines.Insert(at < 0 ? _lines.Count : at, new(name, value));
        _from = null;
    }

    /// <summary>A ;name=value parameter of a header value or URI parameter list.</summary>
    internal static string? Param(string value, string name) =>
        value.Split(';').Skip(1).Select(p => p.Split(new[] { '=' }, 2))
            .Where(p => string.Equals(p[0].Trim(), name, StringComparison.OrdinalIgnoreCase))
            .Select(p => p.Length > 1 ? p[1].Trim().Trim('"', '>') : "").FirstOrDefault();

    internal static string ToWire(string startLine, SIPHeader header, string body)
    {
        var sb = new StringBuilder(startLine).Append("\r\n");
        foreach (var line in header._lines.Where(l => !string.Equals(l.Key, "Content-Length", StringComparison.OrdinalIgnoreCase)))
            sb.Append(line.Key).Append(": ").Append(line.Value).Append("\r\n");
        return sb.Append("Content-Length: ").Append(Encoding.UTF8.GetByteCount(body)).Append("\r\n\r\n").Append(body).ToString();
    }

    /// <summary>Parses one message: a SIPRequest or a SIPResponse, or null for anything else.</summary>
    internal static object? ParseMessage(string text)
    {
        var end = text.IndexOf("\r\n\r\n", StringComparison.Ordinal);
        var head = end >= 0 ? text[..end] : text;
        var body = end >= 0 ? text[(end + 4)..] : "";
        var lines = Regex.Split(head, "\r?\n(?![ \t])").Select(l => Regex.Replace(l, @"\r?\n[ \t]+", " ")).ToArray();
        var header = new SIPHeader();
        foreach (var line in lines.Skip(1))
        {
            var colon = line.IndexOf(':');
            if (colon > 0) header.Add(line[..colon].Trim(), line[(colon + 1)..].Trim());
        }

        var start = lines[0].Split(new[] { ' ' }, 3);
        if (start.Length < 3) return null;
        try
        {
            if (start[0] == "SIP/2.0")
                return new SIPResponse(int.Parse(start[1]), start[2], header, body);
            var request = new SIPRequest(start[0], SIPURI.ParseSIPURI(start[1]), header, body);
            _ = request.Header.From?.FromURI;
            _ = request.Header.ToTag;
            return request;
        }
        catch (FormatException)
        {
            return null;
        }
    }
}

public sealed class SIPRequest(string method, SIPURI uri, SIPHeader header, string body)
{
    internal string Method { get; } = method;
    internal SIPURI URI { get; } = uri;
    public SIPHeader Header { get; } = header;
    internal string Body { get; set; } = body;
    public SIPEndPoint? RemoteSIPEndPoint { get; internal set; }

    /// <summary>The channel it came in on, and this side's host:port there.</summary>
    internal SIPChannel? Channel { get; set; }
    internal string LocalHostPort { get; set; } = "";

    public override string ToString() => SIPHeader.ToWire($"{Method} {URI} SIP/2.0", Header, Body);
}

public sealed class SIPResponse(int statusCode, string reasonPhrase, SIPHeader header, string body)
{
    public int StatusCode { get; } = statusCode;
    public string ReasonPhrase { get; } = reasonPhrase;
    internal SIPHeader Header { get; } = header;
    internal string Body { get; set; } = body;

    public override string ToString() => SIPHeader.ToWire($"SIP/2.0 {StatusCode} {ReasonPhrase}", Header, Body);
}

/// <summary>An established call: the identifiers and targets of RFC 3261 section 12.</summary>
public sealed class SIPDialogue
{
    internal string CallId = "";
    internal string LocalTag = "";
    internal string RemoteTag = "";
    internal string LocalField = "";
    internal string RemoteField = "";
    internal SIPURI RemoteTarget = null!;
    internal List<string> RouteSet = new();
    internal int CSeq;
    internal string User = "";
    internal IPAddress LocalAddress = IPAddress.Loopback;
}

internal static class SIPDigest
{
    /// <summary>The Authorization value answering a WWW- or Proxy-Authenticate challenge.</summary>
    internal static string Authorize(string challenge, string method, string uri, string user, string password)
    {
        var fields = Regex.Matches(challenge, @"(\w+)\s*=\s*(?:""([^""]*)""|([^\s,]+))").Cast<Match>()
            .GroupBy(m => m.Groups[1].Value.ToLowerInvariant())
            .ToDictionary(g => g.Key, g => g.First().Groups[2].Success ? g.First().Groups[2].Value : g.First().Groups[3].Value);
        string F(string name) => fields.TryGetValue(name, out var v) ? v : "";

        var ha1 = Md5($"{user}:{F("realm")}:{password}");
        var ha2 = Md5($"{method}:{uri}");
        var sb = new StringBuilder($"Digest username=\"{user}\", realm=\"{F("realm")}\", nonce=\"{F("nonce")}\", uri=\"{uri}\"");
        if (F("qop").Split(',').Any(q => q.Trim() == "auth"))
        {
            var cnonce = Guid.NewGuid().ToString("N")[..16];
            sb.Append($", response=\"{Md5($"{ha1}:{F("nonce")}:00000001:{cnonce}:auth:{ha2}")}\", qop=auth, nc=00000001, cnonce=\"{cnonce}\"");
        }
        else
        {
            sb.Append($", response=\"{Md5($"{ha1}:{F("nonce")}:{ha2}")}\"");
        }

        sb.Append(", algorithm=MD5");
        if (fields.ContainsKey("opaque")) sb.Append($", opaque=\"{F("opaque")}\"");
        return sb.ToString();
    }

    private static string Md5(string text)
    {
        using var md5 = MD5.Create();
        return string.Concat(md5.ComputeHash(Encoding.UTF8.GetBytes(text)).Select(b => b.ToString("x2")));
    }
}
