/*
 * Sends a periodic error report from this install to the platform, gated by a stored consent
 * setting and a stored licence. ErrorPhoneHome.RunOnceAsync reads consent, licence and a watermark
 * over one connection, has ErrorTelemetryBuilder build a batch, posts it, and moves the watermark
 * forward only after a success status. ErrorPhoneHomeService is the hosted loop that calls it
 * through a fresh DI scope on each pass and then re-reads the wait interval from the same consent
 * setting. Failures come back as a PhoneHomeOutcome rather than an exception; only cancellation
 * propagates.
 */
using System.Net.Http.Json;
using System.Text.Json;
using Dapper;
using Npgsql;
using Talroria.Contracts;
using Talroria.Edge.Relay;

namespace Talroria.Edge.Telemetry;

/// <summary>
/// Attempted is false only when consent is off or no licence exists; Sent is true only after the
/// platform returned a success status; Items is 0 when nothing was built or the cycle threw.
/// </summary>
internal sealed record PhoneHomeOutcome(bool Attempted, bool Sent, int Items, string Detail);

/// <summary>Drives the consent-gated error report; empty batches send nothing.</summary>
internal sealed class ErrorPhoneHome : IErrorPhoneHome
{
    private readonly NpgsqlDataSource _db;
    private readonly IHttpClientFactory _http;
    private readonly IConfiguration _configuration;
    private readonly ILogger<ErrorPhoneHome> _log;

    public ErrorPhoneHome(NpgsqlDataSource db, IHttpClientFactory http, IConfiguration configuration,
        ILogger<ErrorPhoneHome> log)
    {
        _db = db;
        _http = http;
        _configuration = configuration;
        _log = log;
    }

    public async Task<PhoneHomeOutcome> RunOnceAsync(CancellationToken ct)
    {
        try
        {
            // One connection serves every read and the final watermark write of the cycle, and it
            // is disposed on every return path.
            await using var conn = await _db.OpenConnectionAsync(ct);
            var consent = await ReadConsentAsync(conn, ct);
            if (!consent.Enabled)
                return new PhoneHomeOutcome(false, false, 0, "Error reporting is off for this install.");

            // Only a site with a licence has a fleet record to report against.
            var licenceId = await conn.ExecuteScalarAsync<string?>(new CommandDefinition(
                "SELECT license_id FROM license_cache WHERE NOT is_deleted ORDER BY loaded_at DESC LIMIT 1",
                cancellationToken: ct));
            // The newest non-deleted row by loaded_at wins; a null or whitespace id stops the
            // cycle before any errors are read.
            if (string.IsNullOrWhiteSpace(licenceId))
                return new PhoneHomeOutcome(false, false, 0, "No licence on this install yet — nothing to report against.");

            // A null watermark, from a missing row or a value DateTimeOffset cannot parse, is
            // passed to the builder as-is.
            var watermark = await ReadWatermarkAsync(conn, ct);
            var batch = await ErrorTelemetryBuilder.BuildAsync(conn, consent, watermark, BuildInfo.ProductVersion, ct);
            if (batch.IsEmpty)
                return new PhoneHomeOutcome(true, false, 0, "No new errors to report.");

            var baseUrl = EdgeRelayOptions.FromConfiguration(_configuration).PlatformApiBaseUrl;
            var client = _http.CreateClient();
            // The 20-second timeout bounds the post, so a stalled platform ends in the general
            // catch below rather than holding the loop.
            client.Timeout = TimeSpan.FromSeconds(20);
            var payload = new
            {
                licenseId = licenceId,
                productVersion = batch.ProductVersion,
                domain = batch.Detail,
                generatedAt = batch.GeneratedAt,
                items = batch.Items
            };
            var uri = new Uri(baseUrl, "/v1/telemetry/errors");
            using var response = await client.PostAsJsonAsync(uri, payload, ct);
            if (!response.IsSuccessStatusCode)
                return new PhoneHomeOutcome(true, false, batch.Items.Count,
                    $"Platform declined the report ({(int)response.StatusCode}); will retry.");

            // Advance the watermark only once the report landed, so a rejection
            // re-sends rather than losing the batch.
            var mark = ErrorTelemetryBuilder.HighWaterMark(batch);
            // A null high-water mark leaves the stored watermark unchanged even though the report
            // was sent.
            if (mark is not null)
                await WriteWatermarkAsync(conn, mark.Value, ct);
            return new PhoneHomeOutcome(true, true, batch.Items.Count, $"Reported {batch.Items.Count} fault group(s).");
        }
        catch (OperationCanceledException)
        {
            // Cancellation is rethrown so the hosted loop can stop; every other exception becomes
            // an outcome.
            throw;
        }
        catch (Exception ex)
        {
            // Failure isolation: an unreachable platform or a held
            // connection must never surface into staff diagnostics — retry next run.
            _log.LogDebug(ex, "Error phone-home cycle failed; will retry on the next tick.");
            return new PhoneHomeOutcome(true, false, 0, "Could not reach the support service; will retry.");
        }
    }

    /// <summary>
    /// Missing, blank or malformed JSON all fall back to SupportTelemetrySettingsDto.Defaults; only
    /// a parsed value goes through Normalized(). Web defaults make property matching
    /// case-insensitive. ErrorPhoneHomeService also calls this to read the interval.
    /// </summary>
    internal static async Task<SupportTelemetrySettingsDto> ReadConsentAsync(NpgsqlConnection conn,
        CancellationToken ct)
    {
        var json = await conn.ExecuteScalarAsync<string?>(new CommandDefinition(
            "SELECT value::text FROM app_setting WHERE key = @Key AND NOT is_deleted LIMIT 1",
            new { Key = "support.telemetry" }, cancellationToken: ct));
        if (string.IsNullOrWhiteSpace(json))
            return SupportTelemetrySettingsDto.Defaults;
        try
        {
            var parsed = JsonSerializer.Deserialize<SupportTelemetrySettingsDto>(json,
                new JsonSerializerOptions(JsonSerializerDefaults.Web));
            return (parsed ?? SupportTelemetrySettingsDto.Defaults).Normalized();
        }
        catch (JsonException)
        {
            return SupportTelemetrySettingsDto.Defaults;
        }
    }

    /// <summary>
    /// The #&gt;&gt; '{}' operator returns the stored JSON scalar as unquoted text, which is the
    /// form WriteWatermarkAsync stores, so the round-trip "O" string parses back with its offset.
    /// </summary>
    internal static async Task<DateTimeOffset?> ReadWatermarkAsync(NpgsqlConnection conn, CancellationToken ct)
    {
        var raw = await conn.ExecuteScalarAsync<string?>(new CommandDefinition(
            "SELECT value #>> '{}' FROM app_setting WHERE key = @Key AND NOT is_deleted LIMIT 1",
            new { Key = WatermarkKey }, cancellationToken: ct));
        return DateTimeOffset.TryParse(raw, out var mark) ? mark : null;
    }

    /// <summary>
    /// Writes the install-wide row (company_id NULL) as a JSON string and sets is_deleted false, so
    /// a soft-deleted watermark becomes readable again.
    /// </summary>
    internal static async Task WriteWatermarkAsync(NpgsqlConnection conn, DateTimeOffset mark, CancellationToken ct)
    {
        await conn.ExecuteAsync(new CommandDefinition(
            """
            INSERT INTO app_setting (company_id, key, value)
            VALUES (NULL, @Key, to_jsonb(@Value::text))
            ON CONFLICT (company_id, key) DO UPDATE
              SET value = EXCLUDED.value, updated_at = now(), is_deleted = false
            """,
            new { Key = WatermarkKey, Value = mark.ToString("O") }, cancellationToken: ct));
    }

    internal const string WatermarkKey = "support.telemetry.watermark";
}

internal sealed class ErrorPhoneHomeService : BackgroundService
{
    private readonly IServiceProvider _services;

    public ErrorPhoneHomeService(IServiceProvider services)
    {
        _services = services;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // Stagger start — never collide with migration/boot activity.
        await Task.Delay(TimeSpan.FromMinutes(2), stoppingToken);
        while (!stoppingToken.IsCancellationRequested)
        {
            // Reset every pass, so if the pass or the consent re-read throws, the next wait uses
            // the default rather than the last value read.
            int interval = SupportTelemetrySettingsDto.Defaults.IntervalMinutes;
            try
            {
                // A new scope per pass gives each run its own scoped services; the scope and
                // connection are disposed before the delay.
                using var scope = _services.CreateScope();
                var phone = scope.ServiceProvider.GetRequiredService<IErrorPhoneHome>();
                await phone.RunOnceAsync(stoppingToken);
                // Re-read the cadence after each pass so a changed interval
                // applies on the next pass.
                var db = scope.ServiceProvider.GetRequiredService<NpgsqlDataSource>();
                await using var conn = await db.OpenConnectionAsync(stoppingToken);
                interval = (await ErrorPhoneHome.ReadConsentAsync(conn, stoppingToken)).IntervalMinutes;
            }
            catch (OperationCanceledException)
            {
                break;
            }
            #pragma warning disable CA1031 // failure isolation: one run must never stop the loop
            catch
            {
            }
            #pragma warning restore CA1031
            await Task.Delay(TimeSpan.FromMinutes(interval), stoppingToken);
        }
    }
}
