// Stand-in for SIPSorcery (not the real library): the registration user agent, written from
// RFC 3261 section 10 (REGISTER, refresh before expiry, Expires: 0 to unregister) and RFC 2617.
using SIPSorcery.SIP;

namespace SIPSorcery.SIP.App;

public class SIPRegistrationUserAgent
{
    private readonly SIPTransport _transport;
    private readonly string _username;
    private readonly string _password;
    private readonly SIPURI _registrar;
    private readonly int _retryIntervalSeconds;
    private readonly int _maxRetryIntervalSeconds;
    private readonly int _maxRegisterAttempts;
    private readonly bool _exitOnUnequivocalFailure;
    private readonly bool _sendUsernameInContactHeader;
    private readonly string _callId = Guid.NewGuid().ToString("N");
    private readonly string _fromTag = SIPTransport.NewTag();
    private int _expiry;
    private int _cseq;
    private CancellationTokenSource? _cts;

    /// <param name="expiry">Seconds asked of the registrar.</param>
    /// <param name="retryIntervalSeconds">Wait after a failed attempt; it doubles on each further failure.</param>
    /// <param name="maxRetryIntervalSeconds">The longest wait between attempts.</param>
    /// <param name="maxRegisterAttempts">Failed attempts in a row before giving up (0: never).</param>
    /// <param name="exitOnUnequivocalFailure">Give up at once when the registrar refuses (4xx other than 408/423, 6xx).</param>
    /// <param name="sendUsernameInContactHeader">Put the username in the Contact URI.</param>
    public SIPRegistrationUserAgent(SIPTransport sipTransport, string username, string password, string server, int expiry,
        int retryIntervalSeconds, int maxRetryIntervalSeconds, int maxRegisterAttempts, bool exitOnUnequivocalFailure,
        bool sendUsernameInContactHeader)
    {
        _transport = sipTransport;
        _username = username;
        _password = password;
        _registrar = SIPURI.ParseSIPURI(server);
        _expiry = expiry;
        _retryIntervalSeconds = retryIntervalSeconds;
        _maxRetryIntervalSeconds = maxRetryIntervalSeconds;
        _maxRegisterAttempts = maxRegisterAttempts;
        _exitOnUnequivocalFailure = exitOnUnequivocalFailure;
        _sendUsernameInContactHeader = sendUsernameInContactHeader;
    }

    public bool IsRegistered { get; private set; }
    public string? UserAgent { get; set; }
    public string? UserDisplayName { get; set; }

    private SIPURI AddressOfRecord => SIPURI.ParseSIPURI($"{_registrar.Scheme}:{_username}@{_registrar.Host}");

    public event Action<SIPURI, SIPResponse>? RegistrationSuccessful;
    public event Action<SIPURI, SIPResponse?, string>? RegistrationFailed;
    public event Action<SIPURI, SIPResponse?, string>? RegistrationTemporaryFailure;
    public event Action<SIPURI, SIPResponse>? RegistrationRemoved;

    public void Start()
    {
        _cts = new CancellationTokenSource();
        var token = _cts.Token;
        _ = Task.Run(() => RunAsync(token));
    }

    public void Stop(bool sendUnregister = true)
    {
        _cts?.Cancel();
        var wasRegistered = IsRegistered;
        IsRegistered = false;
        if (!sendUnregister || !wasRegistered) return;

        _ = Task.Run(async () =>
        {
            var (response, _) = await RegisterAsync(0);
            if (response is { StatusCode: >= 200 and < 300 })
                RegistrationRemoved?.Invoke(AddressOfRecord, response);
        });
    }

    private async Task RunAsync(CancellationToken token)
    {
        var failures = 0;
        while (!token.IsCancellationRequested)
        {
            var (response, error) = await RegisterAsync(_expiry);
            if (token.IsCancellationRequested) return;

            int waitSeconds;
            if (response is { StatusCode: >= 200 and < 300 })
            {
                failures = 0;
                IsRegistered = true;
                RegistrationSuccessful?.Invoke(AddressOfRecord, response);
                var granted = GrantedExpiry(response);
                waitSeconds = Math.Max(1, granted - Math.Min(30, granted / 2));
            }
            else if (response is { StatusCode: 423 } && int.TryParse(response.Header.Get("Min-Expires"), out var minimum))
            {
                _expiry = minimum;
                continue;
            }
            else
            {
                IsRegistered = false;
                failures++;
                var message = error ?? response!.StatusCode switch
                {
                    401 or 407 => "The registrar did not accept the credentials.",
                    _ => "The registrar refused the registration.",
                };
                var unequivocal = response is { StatusCode: (>= 400 and < 500 and not 408) or >= 600 };
                if ((unequivocal && _exitOnUnequivocalFailure) || (_maxRegisterAttempts > 0 && failures >= _maxRegisterAttempts))
                {
                    RegistrationFailed?.Invoke(AddressOfRecord, response, message);
                    return;
                }

                RegistrationTemporaryFailure?.Invoke(AddressOfRecord, response, message);
                waitSeconds = (int)Math.Min(_retryIntervalSeconds * Math.Pow(2, failures - 1), _maxRetryIntervalSeconds);
            }

            try
            {
                await Task.Delay(TimeSpan.FromSeconds(waitSeconds), token);
            }
            catch (OperationCanceledException)
            {
                return;
            }
        }
    }

    /// <summary>One REGISTER, answered with a digest if the registrar challenges it.</summary>
    private async Task<(SIPResponse? Response, string? Error)> RegisterAsync(int expiry)
    {
        try
        {
            var hop = await _transport.ResolveAsync(_registrar);
            var aor = UserDisplayName is { Length: > 0 } name ? $"\"{name}\" <{AddressOfRecord}>" : $"<{AddressOfRecord}>";
            var (response, transaction) = await _transport.SendAuthenticatedAsync(hop, authorization =>
            {
                var request = SIPTransport.NewRequest("REGISTER", _registrar, hop, $"{aor};tag={_fromTag}", aor, _callId, Interlocked.Increment(ref _cseq));
                request.Header.Add("Contact", $"{hop.Contact(_sendUsernameInContactHeader ? _username : null)};expires={expiry}");
                request.Header.Add("Expires", expiry.ToString());
                if (UserAgent is { Length: > 0 } userAgent) request.Header.Add("User-Agent", userAgent);
                if (authorization is { } auth) request.Header.Add(auth.Name, auth.Value);
                return request;
            }, _username, _password);
            return (response, response is null ? transaction.Error ?? "No response from the registrar." : null);
        }
        catch (Exception ex)
        {
            return (null, ex.Message);
        }
    }

    private int GrantedExpiry(SIPResponse response)
    {
        foreach (var contact in response.Header.GetAll("Contact").SelectMany(c => c.Split(',')))
        {
            if (int.TryParse(SIPHeader.Param(contact, "expires"), out var seconds))
                return seconds;
        }

        return int.TryParse(response.Header.Get("Expires"), out var expires) ? expires : _expiry;
    }
}
