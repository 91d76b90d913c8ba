using System.Text.Json;
using Npgsql;

namespace Talroria.Edge.Api;

/// <summary>
/// Answers "is there something newer to download?" without adopting it.
///
/// The public body is the website's download catalogue:
/// { "downloads": [ { "platform", "product", "version", ... } ] }, read by hand with JsonDocument.
///
/// This never throws. No catalogue URL, an offline road, or an unreadable answer all
/// come back as an empty result with a detail saying why.
/// </summary>
public sealed class HttpUpdateCatalogProbe : IUpdateCatalogProbe
{
    /// <summary>
    /// Our product's installer ids all start with this. It's how, on the public catalogue,
    /// we say "this is our download" without hard-coding the ids the build writes. (When a
    /// download id is configured, that exact id is required as well.)
    /// </summary>
    internal const string ProductDownloadPrefix = "garage-";

    /// <summary>
    /// Whitespace around the id is ignored here. The exact-id comparison in ExtractBest does not
    /// trim the entry id.
    /// </summary>
    private static bool IsThisProduct(string? id) => !string.IsNullOrWhiteSpace(id)
        && id!.Trim().StartsWith(ProductDownloadPrefix, StringComparison.OrdinalIgnoreCase);

    private readonly IConfiguration _config;
    private readonly ILogger<HttpUpdateCatalogProbe> _log;
    private readonly HttpClient _client;
    /// <summary>
    /// A null data source means no licence id can be read, so only the public catalogue is used.
    /// </summary>
    private readonly NpgsqlDataSource? _db;

    // A small cache so a status poll costs the site a request at most a few
    // times an hour. Used for the server answer.
    private static readonly TimeSpan CacheFor = TimeSpan.FromMinutes(15);
    private readonly SemaphoreSlim _lock = new(1, 1);
    private UpdateCatalogResult? _cached;
    private DateTimeOffset _cachedAt;

    // The client ("program") answer is cached separately — different targeted URL, different id
    // filter, and it has its own lock so a slow desktop fetch can't hold the server one.
    private readonly SemaphoreSlim _clientLock = new(1, 1);
    private UpdateCatalogResult? _clientCached;
    private DateTimeOffset _clientCachedAt;

    public HttpUpdateCatalogProbe(IConfiguration config, ILogger<HttpUpdateCatalogProbe> log)
        : this(config, log, null) { }

    public HttpUpdateCatalogProbe(IConfiguration config, ILogger<HttpUpdateCatalogProbe> log,
        NpgsqlDataSource? db)
    {
        _config = config;
        _log = log;
        _db = db;
        // The client is owned by this instance and never disposed. Each request, including the
        // targeted one, gets five seconds, so a fallback can take up to about ten.
        _client = new HttpClient { Timeout = TimeSpan.FromSeconds(5) };
    }

    public async Task<UpdateCatalogResult> LatestVersionAsync(CancellationToken ct)
    {
        // This is an unlocked fast path: a stale or torn read only costs a trip into the lock. The
        // same check is repeated under the lock so that concurrent callers fetch once.
        if (_cached is not null && DateTimeOffset.UtcNow - _cachedAt < CacheFor)
            return _cached;

        await _lock.WaitAsync(ct);
        try
        {
            if (_cached is not null && DateTimeOffset.UtcNow - _cachedAt < CacheFor)
                return _cached;

            // Failures are cached too. FetchAsync only throws when cancelled, so an "offline" result is also
            // served for fifteen minutes unless RefreshAsync is called.
            var fresh = await FetchAsync(ct);
            _cached = fresh;
            _cachedAt = DateTimeOffset.UtcNow;
            return fresh;
        }
        finally
        {
            _lock.Release();
        }
    }

    /// <summary>An explicit refresh: ignores the cache, writes a fresh stamp.</summary>
    public async Task<UpdateCatalogResult> RefreshAsync(CancellationToken ct)
    {
        // This waits behind any in-flight LatestVersionAsync fetch, then always fetches again even
        // if that fetch just finished.
        await _lock.WaitAsync(ct);
        try
        {
            var fresh = await FetchAsync(ct);
            _cached = fresh;
            _cachedAt = DateTimeOffset.UtcNow;
            return fresh;
        }
        finally
        {
            _lock.Release();
        }
    }

    // ---- the desktop client's update (the "program") ------------------------------------
    //
    // Same questions as above, but for the *client* product (its own installer id, its own
    // channel, its own targeted URL) and its own cache. The channel defaults to the server's
    // when the client has none of its own.

    /// <summary>Cached — the first ask fetches, read-only, exactly as the server's does.</summary>
    public async Task<UpdateCatalogResult> LatestClientVersionAsync(CancellationToken ct)
    {
        if (_clientCached is not null && DateTimeOffset.UtcNow - _clientCachedAt < CacheFor)
            return _clientCached;
        await _clientLock.WaitAsync(ct);
        try
        {
            if (_clientCached is not null && DateTimeOffset.UtcNow - _clientCachedAt < CacheFor)
                return _clientCached;
            var fresh = await FetchClientAsync(ct);
            _clientCached = fresh;
            _clientCachedAt = DateTimeOffset.UtcNow;
            return fresh;
        }
        finally { _clientLock.Release(); }
    }

    /// <summary>An explicit refresh: ignores the cache, writes a fresh stamp.</summary>
    public async Task<UpdateCatalogResult> RefreshClientAsync(CancellationToken ct)
    {
        await _clientLock.WaitAsync(ct);
        try
        {
            var fresh = await FetchClientAsync(ct);
            _clientCached = fresh;
            _clientCachedAt = DateTimeOffset.UtcNow;
            return fresh;
        }
        finally { _clientLock.Release(); }
    }

    // ---- fetch helpers (shared by both products) ----------------------------------------

    private Task<UpdateCatalogResult> FetchAsync(CancellationToken ct) =>
        FetchAsync(_config["Talroria:Update:CatalogUrl"], _config["Talroria:Update:TargetedUrl"],
            _config["Talroria:Update:DownloadId"], _config["Talroria:Update:Channel"], ct);

    /// <summary>
    /// Both products read the same public catalogue URL and differ only in targeted URL, id and
    /// channel.
    /// </summary>
    private Task<UpdateCatalogResult> FetchClientAsync(CancellationToken ct) =>
        FetchAsync(_config["Talroria:Update:CatalogUrl"],
            _config["Talroria:Update:ClientTargetedUrl"],
            _config["Talroria:Update:ClientDownloadId"] ?? "garage-windows-client",
            _config["Talroria:Update:ClientChannel"] ?? _config["Talroria:Update:Channel"], ct);

    /// <summary>
    /// Asks the targeted address first, with this installation's licence id: its answer says
    /// what to install, or an honest none. When it can't be asked or gives no usable answer,
    /// the public catalogue answers, filtered to <paramref name="downloadId"/> and
    /// <paramref name="channel"/>.
    /// </summary>
    private async Task<UpdateCatalogResult> FetchAsync(string? url, string? targetedUrl,
        string? downloadId, string? channel, CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(url))
            return new UpdateCatalogResult(null, "update check not configured");

        // Our own question first: "what is this installation's download?" with the licence id
        // attached. Any sign it missed (an error status, an answer that can't be read) falls
        // through to the public catalogue.
        if (!string.IsNullOrWhiteSpace(targetedUrl))
        {
            try
            {
                var licenceId = await LicenceIdAsync(ct);
                // Without a licence id the targeted URL is never asked, even when configured.
                if (licenceId is not null)
                {
                    using var targeted = await _client.GetAsync(
                        WithLicence(targetedUrl, licenceId.Value), ct);
                    if (targeted.IsSuccessStatusCode)
                    {
                        if (TryExtractTargeted(await targeted.Content.ReadAsStringAsync(ct),
                            out var answer))
                        {
                            // Say which way it answered, in the detail (the channel rides
                            // along on the result).
                            return answer with
                            {
                                Detail = answer.LatestVersion is null ? answer.Detail
                                    : $"targeted {answer.Channel ?? "stable"} version {answer.LatestVersion}"
                            };
                        }
                    }
                    else
                    {
                        _log.LogDebug("Targeted update check returned HTTP {Status}; falling back to the public catalogue", (int)targeted.StatusCode);
                    }
                }
            }
            catch (Exception ex) when (ex is not OperationCanceledException || !ct.IsCancellationRequested)
            {
                _log.LogDebug(ex, "Targeted update check failed; falling back to the public catalogue");
            }
        }

        try
        {
            // The catalogue request is sent with no licence id and the plain configured URL.
            using var response = await _client.GetAsync(url, ct);
            if (!response.IsSuccessStatusCode)
                return new UpdateCatalogResult(null, $"update check unavailable (HTTP {(int)response.StatusCode})");

            var body = await response.Content.ReadAsStringAsync(ct);
            var best = ExtractBest(body, downloadId, channel);
            return best is null
                ? new UpdateCatalogResult(null, "update catalogue had no readable version")
                : best with { Detail = $"latest published version {best.LatestVersion}" };
        }
        catch (Exception ex) when (ex is not OperationCanceledException || !ct.IsCancellationRequested)
        {
            _log.LogDebug(ex, "Update catalogue probe to {Url} failed", url);
            return new UpdateCatalogResult(null, "update check unavailable (offline)");
        }
    }

    /// The licence on file for this installation (the newest row not soft-deleted).
    /// Without a database or a readable licence id, no targeted question is asked.
    private async Task<Guid?> LicenceIdAsync(CancellationToken ct)
    {
        if (_db is null) return null;
        try
        {
            await using var conn = await _db.OpenConnectionAsync(ct);
            var text = await Dapper.SqlMapper.ExecuteScalarAsync<string?>(conn, new Dapper.CommandDefinition(
                "SELECT license_id FROM license_cache WHERE NOT is_deleted ORDER BY loaded_at DESC LIMIT 1",
                cancellationToken: ct));
            // A null, empty or malformed license_id all give null here, which skips the targeted
            // question.
            return Guid.TryParse(text, out var id) ? id : null;
        }
        catch (Exception ex)
        {
            _log.LogDebug(ex, "Could not read the licence id for a targeted update check");
            return null;
        }
    }

    /// <summary>
    /// The Guid is formatted as "D", for example licenceId=0f8fad5b-d9cb-469f-a165-70867728950e.
    /// The URL is not otherwise parsed, so a URL with a fragment would get the query appended after
    /// the '#'.
    /// </summary>
    internal static string WithLicence(string url, Guid licenceId) =>
        url.Contains('?') ? $"{url}&licenceId={licenceId}" : $"{url}?licenceId={licenceId}";

    /// <summary>
    /// Pure pull, separated from the fetch so it's testable without a network.
    /// Understands both shapes the route can give: the catalogue body
    /// <c>{"downloads":[…]}</c>, or its single-record form, one download
    /// <c>{"version":…,"url":…,"sha256":…,"bytes":…,"channel":…}</c>.
    /// In the catalogue only downloads whose id begins with the product prefix count;
    /// a given <paramref name="downloadId"/> must match exactly, and a given
    /// <paramref name="channel"/> must match the entry's (a missing channel counts as none).
    /// Among the rest a Windows server-side entry beats any other Windows entry, and the
    /// newest version wins within the same rank.
    /// </summary>
    internal static UpdateCatalogResult? ExtractBest(string json, string? downloadId = null, string? channel = null)
    {
        try
        {
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;
            var wantedChannel = channel?.Trim() ?? "";
            if (root.ValueKind == JsonValueKind.Object
                && root.TryGetProperty("downloads", out var downloads)
                && downloads.ValueKind == JsonValueKind.Array)
            {
                var wantedId = downloadId?.Trim() ?? "";

                UpdateCatalogResult? best = null;
                var bestScore = -1;
                foreach (var d in downloads.EnumerateArray())
                {
                    if (d.ValueKind != JsonValueKind.Object) continue;
                    if (d.TryGetProperty("available", out var avail) && avail.ValueKind == JsonValueKind.False)
                        continue;
                    if (!d.TryGetProperty("version", out var ver) || ver.ValueKind != JsonValueKind.String)
                        continue;
                    var version = ver.GetString();
                    if (string.IsNullOrWhiteSpace(version)) continue;

                    var platform = Str(d, "platform") ?? "";
                    var product = Str(d, "product") ?? "";
                    var id = Str(d, "id") ?? "";
                    var entryChannel = Str(d, "channel"); // null = an old row without a channel

                    // The prefix test runs even when an exact id is wanted. A configured id that
                    // lacks the prefix can therefore never match anything, and the catalogue then
                    // reports no readable version.
                    if (!IsThisProduct(id)) continue;
                    if (wantedId.Length > 0 && !string.Equals(id, wantedId, StringComparison.OrdinalIgnoreCase)) continue;
                    // An entry without a channel is compared as "", so once a channel is asked
                    // for, old rows without one never match. With no channel asked for, every
                    // channel passes.
                    if (wantedChannel.Length > 0 && !string.Equals(entryChannel ?? "", wantedChannel, StringComparison.OrdinalIgnoreCase)) continue;

                    // Scoring: a product's own install id wins outright; else Windows server-side, else any Windows.
                    var entryScore = 0;
                    // When a download id is set, the exact-match filter above has already dropped
                    // every other id, so every entry that reaches here scores 3. The Windows ranks
                    // only matter when no id is configured.
                    if (wantedId.Length > 0 && string.Equals(id, wantedId, StringComparison.OrdinalIgnoreCase)) entryScore = 3;
                    else if (IsWindows(platform) && IsServerSide(id, product)) entryScore = 2;
                    else if (IsWindows(platform)) entryScore = 1;
                    // Once an exact-id entry has been chosen (score 3), weaker entries are skipped
                    // outright. The score comparison below would also reject them, but this skip
                    // avoids building a result for each one.
                    if (wantedId.Length > 0 && entryScore < 3 && bestScore == 3) continue;

                    // A higher rank always wins regardless of version. Only ties go to the version
                    // compare, so a newer "any Windows" entry loses to an older server-side one.
                    if (best is null || entryScore > bestScore
                        || (entryScore == bestScore && UpdateVersion.Compare(version, best.LatestVersion) > 0))
                    {
                        // Catalogue entries don't carry a detail; the caller fills it in.
                        best = new UpdateCatalogResult(version.Trim(), "",
                            Uri.TryCreate(Str(d, "url"), UriKind.Absolute, out var u) ? u : null,
                            Str(d, "sha256"),
                            d.TryGetProperty("bytes", out var b) && b.ValueKind == JsonValueKind.Number
                                && b.TryGetInt64(out var n) ? n : null,
                            Str(d, "channel"));
                        bestScore = entryScore;
                    }
                }
                // When the array exists but no entry survives the filters, the code falls through
                // to the single-record shape. A catalogue root normally has no "version" property,
                // so this ends as null.
                if (best is not null) return best;
            }

            // The single-record shape.
            if (root.ValueKind == JsonValueKind.Object
                && root.TryGetProperty("version", out var v) && v.ValueKind == JsonValueKind.String
                && !string.IsNullOrWhiteSpace(v.GetString()))
            {
                return new UpdateCatalogResult(v.GetString()!.Trim(), "",
                    Uri.TryCreate(Str(root, "url"), UriKind.Absolute, out var u2) ? u2 : null,
                    Str(root, "sha256"),
                    root.TryGetProperty("bytes", out var b2) && b2.ValueKind == JsonValueKind.Number
                        && b2.TryGetInt64(out var n2) ? n2 : null,
                    Str(root, "channel"));
            }
        }
        catch (JsonException)
        {
            return null;
        }
        return null;
    }

    /// <summary>
    /// Pure pull from the targeted answer — a download record with a version, or an honest
    /// null: <c>{"version":null,…,"reason":"…"}</c>. False when the body isn't JSON, has no
    /// version property, or names our download but can't be read as one.
    /// </summary>
    internal static bool TryExtractTargeted(string json, out UpdateCatalogResult result)
    {
        // This default is only seen by callers when they ignore a false return. FetchAsync
        // discards it and falls back.
        result = new UpdateCatalogResult(null, "targeted update answer was unreadable");
        try
        {
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;
            if (root.ValueKind != JsonValueKind.Object || !root.TryGetProperty("version", out var v))
                return false;

            // An explicit null version is the site saying "nothing for you". It is a definite
            // answer, so it returns true and suppresses the catalogue fallback.
            if (v.ValueKind == JsonValueKind.Null)
            {
                // The rule's channel rides along on its nothing, too.
                var channelOf = Str(root, "channel");
                result = new UpdateCatalogResult(null,
                    Str(root, "reason") ?? "no update is assigned to this installation", null, null, null, channelOf);
                return true;
            }

            // The download the answer is for — only when the target is this product's own.
            var targetId = Str(root, "id");
            // A non-null version with a missing or foreign id still counts as an answer (true).
            // The caller then returns an empty result and does not fall back to the public
            // catalogue.
            if (targetId is null || !IsThisProduct(targetId))
            {
                var why = targetId is null
                    ? "the targeted answer did not say which download it was, so it was ignored"
                    : "the targeted answer was for another product's download, so it was ignored";
                var channelOfNone = Str(root, "channel");
                result = new UpdateCatalogResult(null, why, null, null, null, channelOfNone);
                return true;
            }

            // The targeted body is parsed again through ExtractBest with no id or channel filter.
            // With no "downloads" array it takes the single-record path, which reads version, url,
            // sha256, bytes and channel from the root.
            var entry = ExtractBest(json);
            if (entry is null) return false;
            result = entry;
            return true;
        }
        catch (JsonException)
        {
            return false;
        }
    }

    private static string? Str(JsonElement obj, string name) =>
        obj.TryGetProperty(name, out var p) && p.ValueKind == JsonValueKind.String ? p.GetString() : null;

    /// <summary>
    /// This is a substring test; "darwin" is excluded so it does not count as Windows.
    /// </summary>
    private static bool IsWindows(string platform) => platform.Contains("win", StringComparison.OrdinalIgnoreCase)
        && !platform.Contains("darwin", StringComparison.OrdinalIgnoreCase);

    /// Server-side: an id or product that names the server (or "edge").
    private static bool IsServerSide(string id, string product) =>
        id.Contains("server", StringComparison.OrdinalIgnoreCase)
        || id.Contains("edge", StringComparison.OrdinalIgnoreCase)
        || product.Contains("server", StringComparison.OrdinalIgnoreCase)
        || product.Contains("edge", StringComparison.OrdinalIgnoreCase);
}
