using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.Extensions.Configuration;
using Talroria.Contracts;

namespace Talroria.Edge.Relay;

/// <summary>
/// The token the relay worker sends the PLATFORM with.
///
/// It is obtained by signing in with the install's own slug and pairing code. The token
/// is short-lived, so this holder logs in on first use, keeps the token, and refreshes it
/// shortly before it expires, so the relay can stay up with no operator action.
///
/// The refresh is guarded by a semaphore so that two callers never log in at once.
/// </summary>
public sealed class EdgePlatformToken
{
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    /// <summary>
    /// Refresh this long before the token's own expiry, so a request that is already in
    /// flight never arrives with a dead bearer.
    /// </summary>
    private static readonly TimeSpan RefreshBefore = TimeSpan.FromMinutes(5);

    /// <summary>
    /// How long a failed login is remembered before trying again, so a bad pairing code
    /// does not turn into a steady stream of login attempts.
    /// </summary>
    private static readonly TimeSpan FailureMemory = TimeSpan.FromSeconds(30);

    private readonly IConfiguration _configuration;
    private readonly IEntitlements _entitlements;
    private readonly HttpClient _http;
    private readonly Func<DateTimeOffset> _now;
    private readonly SemaphoreSlim _gate = new(1, 1);

    private (string Token, DateTimeOffset ExpiresAt, string Slug)? _cached;
    private (EdgePlatformTokenResult Result, DateTimeOffset At)? _lastFailure;

    public EdgePlatformToken(IConfiguration configuration, IEntitlements entitlements, HttpClient http,
        Func<DateTimeOffset>? now = null)
    {
        _configuration = configuration;
        _entitlements = entitlements;
        _http = http;
        _now = now ?? (() => DateTimeOffset.UtcNow);
    }

    /// <summary>Count of real logins attempted — exposed so tests can prove the token is cached.</summary>
    public int TokenRequests { get; private set; }

    /// <summary>
    /// Whether the configured credentials are enough to log in. Local and offline.
    /// </summary>
    public bool CanResolve(out string? problem)
    {
        var options = EdgeRelayOptions.FromConfiguration(_configuration);
        return EdgeRelayIdentityResolver.TryResolve(_configuration, _entitlements, options, out _, out problem);
    }

    /// <summary>The install's platform base URL, for messages that have to name it.</summary>
    public Uri ApiBase => EdgeRelayOptions.FromConfiguration(_configuration).PlatformApiBaseUrl;

    /// <summary>Forget the held token so the next call logs in again (after a 401).</summary>
    public void Invalidate() => _cached = null;

    /// <summary>
    /// A live PLATFORM bearer token, or the reason there is not one.
    ///
    /// Returns the held token while it is comfortably clear of expiry; otherwise logs in
    /// afresh. <paramref name="ct"/> bounds the login call.
    /// </summary>
    public async Task<EdgePlatformTokenResult> GetAsync(CancellationToken ct)
    {
        var options = EdgeRelayOptions.FromConfiguration(_configuration);

        if (!EdgeRelayIdentityResolver.TryResolve(_configuration, _entitlements, options,
                out var identity, out var problem))
        {
            return EdgePlatformTokenResult.NoIdentity(problem ?? "not identified");
        }

        // The held token is reused only for the same install slug and with more than RefreshBefore
        // left. For example, a token expiring at 12:00 is reused at 11:54 but replaced at 11:56.
        if (_cached is { } cached
            && string.Equals(cached.Slug, identity.InstallSlug, StringComparison.Ordinal)
            && cached.ExpiresAt - _now() > RefreshBefore)
        {
            return EdgePlatformTokenResult.Ok(cached.Token);
        }

        // Do not ask again while the last attempt is still inside its cool-down.
        if (_lastFailure is { } last && _now() - last.At < FailureMemory)
        {
            return last.Result;
        }

        // The wait sits outside the try block, so a wait cancelled by ct throws without reaching
        // the finally. Release then runs only after the semaphore was actually acquired.
        await _gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            // Another caller may have refreshed while this one waited on the semaphore.
            if (_cached is { } fresh
                && string.Equals(fresh.Slug, identity.InstallSlug, StringComparison.Ordinal)
                && fresh.ExpiresAt - _now() > RefreshBefore)
            {
                return EdgePlatformTokenResult.Ok(fresh.Token);
            }

            // Counts every attempt that reaches the network, whether it succeeds or fails.
            TokenRequests++;

            var url = new Uri(identity.ServiceBaseUrl, PlatformRelayPaths.InstallLogin);

            // Explicit UTF-8 and application/json: the bare `new StringContent(json)` form
            // would be sent as text/plain.
            var json = JsonSerializer.Serialize(new
            {
                slug = identity.InstallSlug,
                pairingCode = identity.PairingCode,
            });
            using var content = new StringContent(json, System.Text.Encoding.UTF8, "application/json");

            using var response = await _http.PostAsync(url, content, ct).ConfigureAwait(false);
            var body = await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);

            // A 401 gets its own message because it means the pairing code itself was refused. It
            // still starts the cool-down like any other failure.
            if (response.StatusCode == HttpStatusCode.Unauthorized)
            {
                var refused = EdgePlatformTokenResult.Failed(
                    $"the platform refused the pairing code ({Brief(body)}).");
                _lastFailure = (refused, _now());
                return refused;
            }

            // Any other status outside 200–299 is a failure, reported with its code and a
            // shortened body.
            if ((int)response.StatusCode is < 200 or >= 300)
            {
                var rejected = EdgePlatformTokenResult.Failed(
                    $"the login call returned HTTP {(int)response.StatusCode}: {Brief(body)}.");
                _lastFailure = (rejected, _now());
                return rejected;
            }

            EdgeInstallLoginResponse? login;
            try
            {
                login = System.Text.Json.JsonSerializer.Deserialize<EdgeInstallLoginResponse>(body, JsonOptions);
            }
            catch (JsonException)
            {
                var notJson = EdgePlatformTokenResult.Failed("the login call returned a body that is not JSON.");
                _lastFailure = (notJson, _now());
                return notJson;
            }

            // This also covers a body of JSON null, where login itself is null.
            if (string.IsNullOrWhiteSpace(login?.Token))
            {
                var noToken = EdgePlatformTokenResult.Failed("the login call returned no token.");
                _lastFailure = (noToken, _now());
                return noToken;
            }

            // The expiry is taken from the platform's response. A successful login clears any
            // remembered failure.
            _cached = (login.Token, login.ExpiresAt, identity.InstallSlug);
            _lastFailure = null;
            return EdgePlatformTokenResult.Ok(login.Token);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            // Cancellation requested by the caller is rethrown and not remembered as a failure. A
            // cancellation that did not come from ct falls through to the next handler and starts
            // the cool-down.
            throw;
        }
        catch (Exception ex)
        {
            // Network and other unexpected errors become a failed result, so callers are not
            // handed an exception.
            var failure = EdgePlatformTokenResult.Failed($"the login call failed: {Brief(ex.Message)}");
            _lastFailure = (failure, _now());
            return failure;
        }
        finally
        {
            _gate.Release();
        }
    }

    internal static string Brief(string? text)
    {
        // Null becomes empty. The text is trimmed and cut to at most 200 characters, keeping
        // messages short when the body is a large error page.
        var t = (text ?? "").Trim();
        return t.Length > 200 ? t[..200] : t;
    }
}
