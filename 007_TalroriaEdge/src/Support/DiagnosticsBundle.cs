using System.IO.Compression;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using Dapper;
using Npgsql;

namespace Talroria.Edge.Support;

/// <summary>
/// The client-side diagnostics bundle — a zip of what a trained professional needs to
/// diagnose a client's machine DOCUMENT-FIRST, with no login and no screen share: the file
/// travels from the client to the professional as an attachment.
///
/// <para><b>It never includes anything a person typed</b>: no documents, parties, lines,
/// payments, ledger entries or prices, ever. Error text is scrubbed of connection strings and
/// anything that looks like a secret, and configuration is emitted only for allow-listed keys.</para>
/// </summary>
internal static class DiagnosticsBundle
{
    /// <summary>
    /// The recent-error window the bundle carries. A bundle is an attachment that has to
    /// survive an email, and the error log is the one table that grows without bound.
    /// </summary>
    private const int ErrorRows = 200;

    /// <summary>
    /// Indented for a human reading the attachment; errors.jsonl uses the default compact form
    /// instead.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true };

    /// <summary>
    /// Configuration keys that may appear VALUE-FOR-VALUE — each is something a professional
    /// needs to know, and none is a secret. EVERYTHING ELSE IS WITHHELD BY ITS NAME ALONE:
    /// a new setting is private until somebody decides otherwise, so a secret added next year
    /// cannot leak next year.
    /// </summary>
    private static readonly string[] SafeConfigPrefixes =
    {
        "Talroria:Update:Channel",
        "Talroria:Update:AllowApply",
        "Talroria:Update:CatalogUrl",
        "Talroria:Update:TargetedUrl",
        "Talroria:Seed:Demo",
        "Talroria:Backup:Schedule",
        "Talroria:Backup:RetentionDays",
        "Talroria:Backup:Targets",
        "Talroria:Sync:Enabled",
        "Talroria:Sync:PeerUrl",
        "Talroria:Lan:BindUrl",
        "Talroria:Lan:Tls",
        "Logging:LogLevel",
        "ASPNETCORE_ENVIRONMENT",
    };

    /// <summary>
    /// Secret material in free text — passwords, bearer tokens, key=value sniffs.
    /// The bundle is an ATTACHMENT that leaves the site (an email, a Downloads folder that is
    /// then synced to cloud), so a connection string leaking a password would be a real
    /// incident, not a theoretical one.
    /// </summary>
    private static readonly (Regex Pattern, string Replacement)[] TextScrubs =
    {
        (new Regex(@"(?i)(password|pwd)\s*=\s*[^;""\s]+", RegexOptions.Compiled), "$1=[redacted]"),
        (new Regex(@"(?i)bearer\s+[A-Za-z0-9\-._~+/]+=*", RegexOptions.Compiled), "Bearer [redacted]"),
        (new Regex(@"(?i)(api[_-]?key|token|secret)\s*[:=]\s*[^;,""\s]+", RegexOptions.Compiled), "$1=[redacted]"),
    };

    public static async Task<DiagnosticsBundleResult> BuildAsync(
        NpgsqlDataSource db, IConfiguration configuration, Guid? companyId,
        string? requestedBy, bool includeStacks, string productVersion, object health,
        CancellationToken ct)
    {
        // One connection serves every query; the bundle reads only and opens no transaction, so
        // the sections may reflect slightly different moments.
        await using var conn = await db.OpenConnectionAsync(ct);

        // The recent errors — the point of the ticket. Newest first, scrubbed, and the stack
        // trace withheld from a caller who may not see it.
        // The query scopes itself to the requested company plus rows that carry no company,
        // so fault lines belonging to other companies on the device stay out of the attachment.
        var errors = (await conn.QueryAsync<ErrorRow>(
            """
            SELECT e.occurred_at, e.trace_id, e.http_method, e.path, e.status_code,
                   e.kind, e.exception_type, e.message, e.stack_trace,
                   u.username AS user_name
            FROM error_log e
            LEFT JOIN app_user u ON u.id = e.user_id
            WHERE NOT e.is_deleted
              AND (@CompanyId::uuid IS NULL OR e.company_id = @CompanyId::uuid OR e.company_id IS NULL)
            ORDER BY e.occurred_at DESC
            LIMIT @Take
            """,
            new { CompanyId = companyId, Take = ErrorRows },
            cancellationToken: ct)).ToList();

        // Backup state — the part nobody checks until the disk dies. Verification is the
        // point: an unverified backup is a hope, and "last run failed" is the alert.
        var backup = await conn.QuerySingleOrDefaultAsync<BackupSummaryRow>(
            """
            SELECT COUNT(*)                                        AS total_runs,
                   COUNT(*) FILTER (WHERE status = 'VERIFIED')     AS verified_runs,
                   COUNT(*) FILTER (WHERE status = 'FAILED')       AS failed_runs,
                   MAX(started_at) FILTER (WHERE status <> 'RUNNING') AS last_run_at,
                   MAX(restore_verified_at)                        AS last_verified_at
            FROM backup_run
            WHERE NOT is_deleted
            """,
            cancellationToken: ct);

        // LAN sync — absent sync tables are tolerated, not fatal: the bundle must build when
        // the thing it is diagnosing is broken.
        var sync = await ReadSyncAsync(conn, ct);

        // Yields null when no migration row exists, reported as "(none applied)" below. With
        // several rows the highest version is used.
        var schemaVersion = await conn.ExecuteScalarAsync<string?>(
            "SELECT version FROM schema_migration ORDER BY version DESC LIMIT 1", cancellationToken: ct);

        var (safeConfig, withheldConfig) = ReadConfiguration(configuration);
        var takenAt = DateTimeOffset.UtcNow;

        // The zip must be disposed before the buffer is read, so the central directory is written;
        // leaveOpen keeps the MemoryStream usable for ToArray after the using block ends.
        using var buffer = new MemoryStream();
        using (var zip = new ZipArchive(buffer, ZipArchiveMode.Create, leaveOpen: true))
        {
            // The manifest records what was withheld and how many error rows were included against
            // the limit, so a reader can tell a quiet log from a truncated one.
            await WriteJsonAsync(zip, "manifest.json", new
            {
                bundle = "talroria-diagnostics",
                schemaVersion = 1,
                takenAt,
                requestedBy,                 // who asked for the bundle
                host = Environment.MachineName,
                productVersion,
                withheld = new
                {
                    stackTraces = includeStacks
                        ? "none — included"
                        : "all (caller lacks security.amend)",
                    businessData = "always — no documents, parties, ledger or prices are ever included",
                    configKeys = withheldConfig,
                },
                errorRowsIncluded = errors.Count,
                errorRowsLimit = ErrorRows,
            }, ct);

            await WriteJsonAsync(zip, "health.json", health, ct);

            await WriteJsonAsync(zip, "versions.json", new
            {
                product = productVersion,
                schema = schemaVersion ?? "(none applied)",
                runtime = RuntimeInformation.FrameworkDescription,
                os = RuntimeInformation.OSDescription,
                architecture = RuntimeInformation.OSArchitecture.ToString(),
                apiAssembly = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version?.ToString(),
                computerTime = takenAt,
                localTime = DateTimeOffset.Now,
                timeZone = TimeZoneInfo.Local.Id,
            }, ct);

            // An empty summary stands in when the query returns no row, so backup.json always
            // exists with zero counts and null dates.
            await WriteJsonAsync(zip, "backup.json", backup ?? new BackupSummaryRow(), ct);
            await WriteJsonAsync(zip, "sync.json", sync, ct);

            await WriteJsonAsync(zip, "config.json", new
            {
                note = "Allow-listed keys only. 'withheld' names keys that exist but were not emitted.",
                values = safeConfig,
                withheld = withheldConfig,
            }, ct);

            var lines = new StringBuilder();
            foreach (var row in errors)
            {
                // One JSON object per line (JSON Lines), compact rather than indented, so each
                // error stays on its own line.
                lines.AppendLine(JsonSerializer.Serialize(new
                {
                    at = row.occurred_at,
                    trace = row.trace_id,
                    method = row.http_method,
                    path = row.path,
                    status = row.status_code,
                    kind = row.kind,
                    exception = row.exception_type,
                    message = Scrub(row.message),
                    user = row.user_name,

                    // Stack traces carry file paths and class names; only a caller who may
                    // amend security gets them in the file.
                    stack = includeStacks ? Scrub(row.stack_trace) : null,
                }));
            }

            await WriteTextAsync(zip, "errors.jsonl", lines.ToString(), ct);
        }

        // The machine name is reduced to lowercase letters, digits and dashes so it is a safe file
        // name; "Front Desk.1" becomes "front-desk-1". The timestamp is UTC, taken once and shared
        // with the manifest.
        var name = $"talroria-diagnostics-{Sanitize(Environment.MachineName)}" +
                   $"-{takenAt:yyyyMMdd-HHmmss}.zip";

        return new DiagnosticsBundleResult(buffer.ToArray(), name, errors.Count, includeStacks);
    }

    /// <summary>
    /// The LAN-sync picture. Tolerated when the tables do not exist (a device that has never
    /// paired) — the bundle must build in exactly the situation that prompted it.
    /// </summary>
    private static async Task<object> ReadSyncAsync(NpgsqlConnection conn, CancellationToken ct)
    {
        // Only a PostgresException is absorbed, such as an undefined table; connection failures
        // and cancellation still propagate.
        try
        {
            return await conn.QuerySingleAsync<object>(
                """
                SELECT
                  (SELECT COUNT(*) FROM sync_device WHERE NOT is_deleted)     AS devices,
                  (SELECT COUNT(*) FROM sync_conflict WHERE NOT is_deleted)   AS conflicts,
                  (SELECT MAX(received_at) FROM sync_outbox_receipt)          AS last_receipt_at
                """,
                cancellationToken: ct);
        }
        catch (PostgresException e)
        {
            // The SQL state is kept so the professional can tell a missing table from another
            // server-side error.
            return new { notInstalled = true, reason = e.SqlState };
        }
    }

    /// <summary>
    /// Returns the allow-listed entries, and the NAMES of the rest. The names are kept
    /// deliberately: that a key exists is a fact about the machine, and the names of withheld
    /// keys are how you notice a setting nobody knew was there.
    /// </summary>
    private static (Dictionary<string, string> Safe, List<string> Withheld) ReadConfiguration(
        IConfiguration configuration)
    {
        var safe = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        var withheld = new List<string>();

        foreach (var entry in configuration.AsEnumerable())
        {
            // Section nodes carry no value; skipping them keeps parent keys out of both lists.
            if (entry.Value is null) continue;
            // Matching is by prefix, so "Logging:LogLevel" admits every child level and
            // "Talroria:Backup:Targets" admits each indexed target beneath it. A key that merely
            // starts with an allowed name also passes, unless its name marks it as a secret.
            if (SafeConfigPrefixes.Any(p =>
                    entry.Key.StartsWith(p, StringComparison.OrdinalIgnoreCase))
                && !Regex.IsMatch(entry.Key, @"(?i)password|pwd|secret|token|api[_-]?key"))
            {
                // Allowed values are still scrubbed, so a URL or target holding a password or
                // token is redacted even under an allowed key.
                safe[entry.Key] = Scrub(entry.Value)!;
            }
            else
            {
                withheld.Add(entry.Key);
            }
        }

        // Sorted so two bundles from the same machine diff cleanly.
        withheld.Sort(StringComparer.OrdinalIgnoreCase);
        return (safe, withheld);
    }

    internal static string? Scrub(string? text)
    {
        // Null and empty pass through unchanged, which the stack field relies on when stacks are
        // absent.
        if (string.IsNullOrEmpty(text)) return text;
        foreach (var (pattern, replacement) in TextScrubs)
        {
            // The scrubs run in order; a password is redacted before the generic token pattern
            // sees the text.
            text = pattern.Replace(text, replacement);
        }
        return text;
    }

    private static string Sanitize(string value) =>
        new(value.Select(c => char.IsLetterOrDigit(c) ? char.ToLowerInvariant(c) : '-').ToArray());

    private static async Task WriteJsonAsync(ZipArchive zip, string name, object payload, CancellationToken ct) =>
        await WriteTextAsync(zip, name, JsonSerializer.Serialize(payload, Json), ct);

    private static async Task WriteTextAsync(ZipArchive zip, string name, string content, CancellationToken ct)
    {
        // Each file is a separate entry; the writer is disposed before the next entry is created,
        // as ZipArchive in Create mode allows only one open entry at a time.
        var entry = zip.CreateEntry(name, CompressionLevel.Optimal);
        await using var stream = entry.Open();
        await using var writer = new StreamWriter(stream, Encoding.UTF8);
        await writer.WriteAsync(content.AsMemory(), ct);
    }

    /// <summary>One error-log row, joined for the accountable user's name.</summary>
    private sealed class ErrorRow
    {
        public DateTimeOffset occurred_at { get; set; }
        public string? trace_id { get; set; }
        public string? http_method { get; set; }
        public string? path { get; set; }
        public int? status_code { get; set; }
        public string kind { get; set; } = null!;
        public string? exception_type { get; set; }
        public string message { get; set; } = null!;
        public string? stack_trace { get; set; }
        public string? user_name { get; set; }
    }

    /// <summary>The verification ledger rolled up — the "is a backup actually usable"
    /// question no dashboard can answer until somebody has asked the database.</summary>
    private sealed class BackupSummaryRow
    {
        public long total_runs { get; set; }
        public long verified_runs { get; set; }
        public long failed_runs { get; set; }
        public DateTimeOffset? last_run_at { get; set; }

        /// <summary>
        /// When a backup was last PROVEN restorable — not merely when one last ran.
        /// </summary>
        public DateTimeOffset? last_verified_at { get; set; }
    }
}

/// <summary>The zipped bundle, its file name, how many error rows it carries and whether their stacks are in it.</summary>
public sealed record DiagnosticsBundleResult(byte[] Zip, string FileName, int ErrorCount, bool StacksIncluded);
