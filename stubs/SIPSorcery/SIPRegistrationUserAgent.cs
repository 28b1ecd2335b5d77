// Stand-in for SIPSorcery (not the real library): the registration user agent, written from
// RFC 3261 section 10: REGISTER with a digest, refreshed before it expires, Expires: 0 to end it.
using System.Text.RegularExpressions;

namespace SIPSorcery.SIP.App;

/// <summary>
/// Registers username with the registrar at server for expiry seconds. After a failed attempt it
/// waits retryIntervalSeconds, doubled on each further failure up to maxRetryIntervalSeconds; it
/// gives up after maxRegisterAttempts failures in a row (0: never), or at once on a refusal (4xx
/// but 408, 6xx) when exitOnUnequivocalFailure. The Contact carries the username when
/// sendUsernameInContactHeader.
/// </summary>
public class SIPRegistrationUserAgent(SIPTransport sipTransport, string username, string password, string server, int expiry,
    int retryIntervalSeconds, int maxRetryIntervalSeconds, int maxRegisterAttempts, bool exitOnUnequivocalFailure,
    bool sendUsernameInContactHeader)
{
    private readonly SIPURI _registrar = SIPURI.ParseSIPURI(server);
    private readonly string _callId = Guid.NewGuid().ToString("N");
    private readonly string _fromTag = SIPTransport.NewTag();
    private int _cseq;
    private CancellationTokenSource? _cts;

    public bool IsRegistered { get; private set; }
    public string? UserAgent { get; set; }
    public string? UserDisplayName { get; set; }

    private SIPURI AddressOfRecord => SIPURI.ParseSIPURI($"{_registrar.Scheme}:{username}@{_registrar.Host}");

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

    /// <summary>Stops refreshing; with sendUnregister, a registration in place is removed (Expires: 0).</summary>
    public void Stop(bool sendUnregister = true)
    {
        _cts?.Cancel();
        var wasRegistered = IsRegistered;
        IsRegistered = false;
        if (!sendUnregister || !wasRegistered) return;

        _ = Task.Run(async () =>
        {
            if (await RegisterAsync(0) is { Response: { StatusCode: >= 200 and < 300 } response })
                RegistrationRemoved?.Invoke(AddressOfRecord, response);
        });
    }

    private async Task RunAsync(CancellationToken token)
    {
        for (var failures = 0; !token.IsCancellationRequested;)
        {
            var (response, error) = await RegisterAsync(expiry);
            if (token.IsCancellationRequested) return;

            int waitSeconds;
            if (response is { StatusCode: >= 200 and < 300 })
            {
                failures = 0;
                IsRegistered = true;
                RegistrationSuccessful?.Invoke(AddressOfRecord, response);
                var contactExpires = Regex.Match(string.Join(",", response.Header.GetAll("Contact")), @";\s*expires=(\d+)", RegexOptions.IgnoreCase);
                var granted = int.TryParse(contactExpires.Success ? contactExpires.Groups[1].Value : response.Header.Get("Expires"), out var seconds) ? seconds : expiry;
                waitSeconds = Math.Max(1, granted - Math.Min(30, granted / 2));
            }
            else
            {
                IsRegistered = false;
                failures++;
                var message = error ?? (response!.StatusCode is 401 or 407 ? "The registrar did not accept the credentials." : "The registrar refused the registration.");
                if ((exitOnUnequivocalFailure && response is { StatusCode: (>= 400 and < 500 and not 408) or >= 600 })
                    || (maxRegisterAttempts > 0 && failures >= maxRegisterAttempts))
                {
                    RegistrationFailed?.Invoke(AddressOfRecord, response, message);
                    return;
                }

                RegistrationTemporaryFailure?.Invoke(AddressOfRecord, response, message);
                waitSeconds = (int)Math.Min(retryIntervalSeconds * Math.Pow(2, failures - 1), maxRetryIntervalSeconds);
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

    private async Task<(SIPResponse? Response, string? Error)> RegisterAsync(int seconds)
    {
        try
        {
            var hop = await sipTransport.ResolveAsync(_registrar);
            var aor = UserDisplayName is { Length: > 0 } name ? $"\"{name}\" <{AddressOfRecord}>" : $"<{AddressOfRecord}>";
            var (response, transaction) = await sipTransport.SendAuthenticatedAsync(hop, authorization =>
            {
                var request = SIPTransport.NewRequest("REGISTER", _registrar, hop, $"{aor};tag={_fromTag}", aor, _callId, Interlocked.Increment(ref _cseq));
                request.Header.Add("Contact", $"{hop.Contact(sendUsernameInContactHeader ? username : null)};expires={seconds}");
                request.Header.Add("Expires", seconds.ToString());
                if (UserAgent is { Length: > 0 } userAgent) request.Header.Add("User-Agent", userAgent);
                if (authorization is { } auth) request.Header.Add(auth.Name, auth.Value);
                return request;
            }, username, password);
            return (response, response is null ? transaction.Error ?? "No response from the registrar." : null);
        }
        catch (Exception ex)
        {
            return (null, ex.Message);
        }
    }
}
