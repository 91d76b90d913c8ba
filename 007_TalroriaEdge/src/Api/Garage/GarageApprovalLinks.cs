/*
 * Issues, lists and revokes one-time customer approval links for issued estimate revisions of a
 * garage job. It also reads and saves the per-company link settings, kept as one JSON value in
 * app_setting. CreateAsync reads the settings for the expiry days, then revokes the revision's
 * active links and inserts a new one, all in one transaction under the job lock. The random token
 * goes back only in that response; the table keeps just the SHA-256 hex from Hash. ListAsync and
 * RevokeAsync read rows through the shared LinkSelect join and shape them with ToDto, which shows
 * stale ACTIVE links as EXPIRED. ReadSettingsAsync falls back to defaults field by field, and
 * SaveSettingsAsync merges a partial request over the stored values before an upsert.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Dapper;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using Npgsql;
using Talroria.Contracts;
using Talroria.Edge.Security;

namespace Talroria.Edge.Api.Garage;

/// <summary>
/// Approval links: a one-time link to an issued estimate revision that the garage sends the customer, listed and
/// revoked on the job, and the company's link settings (public address, days a link stays valid). The link's token is
/// shown once, at creation; only its SHA-256 is kept. A new revision revokes the links of the earlier ones
/// (<see cref="RevokeSupersededAsync"/>). Written from GarageApi's map call, GarageEstimateRevise's call, the
/// permission catalogue's routes and the 008 wire types (ApprovalLinkDto, CreateApprovalLinkRequest,
/// ApprovalLinkSettingsDto, SaveApprovalLinkSettingsRequest).
/// </summary>
public static class GarageApprovalLinks
{
    /// <summary>
    /// The app_setting key under which ReadSettingsAsync and SaveSettingsAsync keep one JSON object
    /// per company.
    /// </summary>
    internal const string SettingsKey = "garage.approval-links";
    /// <summary>
    /// Permission needed to create or revoke a link. Listing only passes the garage gate and the
    /// job load.
    /// </summary>
    private const string IssueKey = "garage.estimate.issue";
    /// <summary>
    /// Permission needed to save the settings. Reading them needs only the garage gate.
    /// </summary>
    private const string SettingsAmendKey = "settings.amend";
    /// <summary>
    /// Used when there is no settings row, when the stored value is not JSON, or when expiryDays is
    /// missing, not an integer, or outside 1..MaxExpiryDays.
    /// </summary>
    private const int DefaultExpiryDays = 7;
    /// <summary>
    /// Upper bound checked in two places: on save, where an out-of-range request is refused, and on
    /// read, where an out-of-range stored value is ignored.
    /// </summary>
    private const int MaxExpiryDays = 90;

    /// <summary>
    /// Registers the job-scoped link routes and the company-wide settings routes. The guid and int
    /// route constraints make malformed ids miss the route instead of reaching the handlers.
    /// </summary>
    public static void Map(IEndpointRouteBuilder api)
    {
        api.MapGet("/garage/jobs/{id:guid}/approval-links", ListAsync);
        api.MapPost("/garage/jobs/{id:guid}/estimates/{revisionNo:int}/approval-link", CreateAsync);
        api.MapPost("/garage/jobs/{id:guid}/approval-links/{linkId:guid}/revoke", RevokeAsync);
        api.MapGet("/garage/settings/approval-links", GetSettingsAsync);
        api.MapPut("/garage/settings/approval-links", SaveSettingsAsync);
    }

    /// <summary>
    /// Dapper target for LinkSelect, whose column aliases must match these property names. Status
    /// and RevokedAt are settable because RevokeAsync rewrites them in memory after its update
    /// rather than reading the row again.
    /// </summary>
    private sealed class LinkRow
    {
        public Guid Id { get; set; }
        public int RevisionNo { get; set; }
        public string JobNo { get; set; } = "";
        public string Status { get; set; } = "";
        public DateTime CreatedAt { get; set; }
        public DateTime ExpiresAt { get; set; }
        public DateTime? UsedAt { get; set; }
        public DateTime? RevokedAt { get; set; }
        public string Channel { get; set; } = "";
        public string? ApproverName { get; set; }
    }

    /// <summary>
    /// Shared SELECT that each link read extends with its own WHERE clause. The join to doc
    /// supplies the job's document number used in the display name.
    /// </summary>
    private const string LinkSelect = """
        SELECT l.id AS Id, l.revision_no AS RevisionNo, j.doc_no AS JobNo, l.status AS Status, l.created_at AS CreatedAt,
               l.expires_at AS ExpiresAt, l.used_at AS UsedAt, l.revoked_at AS RevokedAt, l.channel AS Channel,
               l.approver_name AS ApproverName
        FROM garage_approval_link l JOIN doc j ON j.id = l.garage_job_id
        """;

    /// <summary>A live link past its expiry reads as EXPIRED.</summary>
    private static ApprovalLinkDto ToDto(LinkRow r, string? token = null, string? publicBase = null)
    {
        // Expiry is decided on read: the stored status stays ACTIVE after expires_at passes. For
        // example, a 7-day link viewed on day 8 shows EXPIRED while its row still says ACTIVE. The
        // check compares against DateTime.UtcNow.
        var status = r.Status == "ACTIVE" && r.ExpiresAt < DateTime.UtcNow ? "EXPIRED" : r.Status;
        // Only the create response passes a token. List and revoke pass none, so their path and
        // full URL come back null.
        var path = token is null ? null : "/approve/" + token;
        // The full URL is the base with trailing slashes trimmed, followed by "/approve/{token}".
        // With a blank base, only the relative path is returned.
        return new ApprovalLinkDto(r.Id, r.RevisionNo, GarageEstimatesApi.DocNoDisplay(r.JobNo, r.RevisionNo), status,
            GarageAccess.Iso(r.CreatedAt), GarageAccess.Iso(r.ExpiresAt), r.UsedAt is { } u ? GarageAccess.Iso(u) : null,
            r.RevokedAt is { } v ? GarageAccess.Iso(v) : null, r.Channel, r.ApproverName ?? "", token, path,
            path is null || string.IsNullOrWhiteSpace(publicBase) ? null : publicBase.TrimEnd('/') + path,
            Reach: "SHOP_NETWORK");
    }

    /// <summary>GET /garage/jobs/{id}/approval-links — the job's links, newest first.</summary>
    public static async Task<IResult> ListAsync(Guid id, IEntitlements ent, NpgsqlDataSource db, RequestScope scope, CancellationToken ct)
    {
        // Every handler follows the same order: the garage entitlement gate first, then company
        // and user from the request scope.
        if (GarageAccess.Gate(ent) is { } denied) return denied;
        var companyId = await scope.CompanyIdAsync(ct);
        var user = await scope.UserAsync(ct);
        await using var conn = await db.OpenConnectionAsync(ct);
        // The job is loaded only to confirm it exists for this company and is visible to the user.
        // A refusal is returned as is, and the job row itself is discarded.
        if ((await GarageEstimatesApi.LoadJobAsync(conn, null, companyId, id, user, false, ct)).Refusal is { } refusal) return refusal;
        // Soft-deleted links are left out; revoked and used ones stay in the list. A job with no
        // links returns an empty list, not 404.
        var rows = await conn.QueryAsync<LinkRow>(new CommandDefinition(LinkSelect + """
             WHERE l.company_id = @CompanyId AND l.garage_job_id = @JobId AND NOT l.is_deleted
             ORDER BY l.created_at DESC
            """, new { CompanyId = companyId, JobId = id }, cancellationToken: ct));
        return Results.Ok(rows.Select(r => ToDto(r)).ToList());
    }

    /// <summary>POST /garage/jobs/{id}/estimates/{revisionNo}/approval-link — a new link to an issued revision; the
    /// revision's earlier live link is revoked, so one link per revision answers.</summary>
    public static async Task<IResult> CreateAsync(Guid id, int revisionNo, CreateApprovalLinkRequest? req, IEntitlements ent,
        NpgsqlDataSource db, RequestScope scope, CancellationToken ct)
    {
        if (GarageAccess.Gate(ent) is { } denied) return denied;
        var companyId = await scope.CompanyIdAsync(ct);
        var userId = await scope.UserIdAsync(ct);
        var user = await scope.UserAsync(ct);
        // Creating a link needs the issue permission on top of the garage gate.
        if (!GarageEstimatesApi.Has(user, IssueKey)) return ApiErrors.Forbidden($"Missing permission {IssueKey}.");
        // An absent or blank channel defaults to WHATSAPP. Any other value is trimmed and
        // upper-cased before the exact ordinal membership check, so " whatsapp " matches WHATSAPP.
        var channel = string.IsNullOrWhiteSpace(req?.Channel) ? "WHATSAPP" : req!.Channel!.Trim().ToUpperInvariant();
        if (!GarageApprovalChannels.All.Contains(channel, StringComparer.Ordinal))
            return GarageErrors.Validation("CHANNEL_INVALID", $"channel must be one of {string.Join(", ", GarageApprovalChannels.All)}.");

        // All validation happens before the connection opens. From here on every step runs in one
        // transaction; an early return disposes it without commit, so nothing is written.
        await using var conn = await db.OpenConnectionAsync(ct);
        await using var tx = await conn.BeginTransactionAsync(ct);
        // The job lock is taken first, so the load, revoke and insert below all run while it is
        // held for the rest of the transaction.
        await GarageJobLock.LockAsync(conn, tx, id, ct);
        // The loaded job is used further down: its PartyName becomes the link's approver_name, and
        // its DocNo forms the name in the not-found message.
        var (job, refusal) = await GarageEstimatesApi.LoadJobAsync(conn, tx, companyId, id, user, true, ct);
        if (refusal is not null) return refusal;
        // A revision counts as issued only if it has a row that is not deleted. A route revision
        // number with no such row returns 404 before anything is written.
        var revisionId = await conn.ExecuteScalarAsync<Guid?>(new CommandDefinition(
            "SELECT id FROM garage_estimate_revision WHERE garage_job_id = @JobId AND revision_no = @RevisionNo AND NOT is_deleted",
            new { JobId = id, RevisionNo = revisionNo }, tx, cancellationToken: ct));
        if (revisionId is null)
            return ApiErrors.NotFound($"Estimate {GarageEstimatesApi.DocNoDisplay(job.DocNo, revisionNo)} has not been issued.");

        // Settings are read inside the transaction. ExpiryDays is used for the insert, and after
        // commit the base addresses are used for the returned URL.
        var settings = await ReadSettingsAsync(conn, tx, companyId, ct);
        // Any ACTIVE link for the same revision is revoked first, including one already past
        // expiry. After commit, at most one ACTIVE link per revision comes from this path.
        await conn.ExecuteAsync(new CommandDefinition(
            """
            UPDATE garage_approval_link SET status = 'REVOKED', revoked_at = now(), revoked_by = @UserId, updated_by = @UserId
            WHERE company_id = @CompanyId AND garage_job_id = @JobId AND revision_no = @RevisionNo AND status = 'ACTIVE' AND NOT is_deleted
            """, new { CompanyId = companyId, JobId = id, RevisionNo = revisionNo, UserId = userId }, tx, cancellationToken: ct));
        // 24 bytes from the cryptographic random generator, written as 48 lower-case hex
        // characters. This plain token appears only in this method's response.
        var token = Convert.ToHexString(RandomNumberGenerator.GetBytes(24)).ToLowerInvariant();
        // The row stores Hash(token), never the token. expires_at is set by the database as now()
        // plus ExpiryDays, so with default settings a link lasts 7 days.
        var linkId = await conn.ExecuteScalarAsync<Guid>(new CommandDefinition(
            """
            INSERT INTO garage_approval_link
              (company_id, garage_job_id, revision_id, revision_no, token_hash, channel, status, expires_at, approver_name, created_by, updated_by)
            VALUES (@CompanyId, @JobId, @RevisionId, @RevisionNo, @TokenHash, @Channel, 'ACTIVE', now() + make_interval(days => @Days),
                    @ApproverName, @UserId, @UserId)
            RETURNING id
            """,
            new
            {
                CompanyId = companyId, JobId = id, RevisionId = revisionId, RevisionNo = revisionNo, TokenHash = Hash(token),
                Channel = channel, Days = settings.ExpiryDays, ApproverName = job.PartyName, UserId = userId,
            }, tx, cancellationToken: ct));
        // The new row is read back through LinkSelect inside the transaction. This picks up
        // server-set values such as created_at and expires_at, plus the job's doc number.
        var row = await conn.QuerySingleAsync<LinkRow>(new CommandDefinition(LinkSelect + " WHERE l.id = @Id",
            new { Id = linkId }, tx, cancellationToken: ct));
        await tx.CommitAsync(ct);
        // A non-blank ApprovalBaseUrl takes priority over PublicBaseUrl for the link URL. With
        // neither set, the DTO carries only the relative path.
        return Results.Created($"/api/v1/garage/jobs/{id}/approval-links",
            ToDto(row, token, string.IsNullOrWhiteSpace(settings.ApprovalBaseUrl) ? settings.PublicBaseUrl : settings.ApprovalBaseUrl));
    }

    /// <summary>POST /garage/jobs/{id}/approval-links/{linkId}/revoke — the link stops answering.</summary>
    public static async Task<IResult> RevokeAsync(Guid id, Guid linkId, IEntitlements ent, NpgsqlDataSource db, RequestScope scope,
        CancellationToken ct)
    {
        if (GarageAccess.Gate(ent) is { } denied) return denied;
        var companyId = await scope.CompanyIdAsync(ct);
        var userId = await scope.UserIdAsync(ct);
        var user = await scope.UserAsync(ct);
        if (!GarageEstimatesApi.Has(user, IssueKey)) return ApiErrors.Forbidden($"Missing permission {IssueKey}.");
        await using var conn = await db.OpenConnectionAsync(ct);
        if ((await GarageEstimatesApi.LoadJobAsync(conn, null, companyId, id, user, false, ct)).Refusal is { } refusal) return refusal;
        // The link must belong to both this company and the route's job, so a link id from another
        // job gets 404.
        var row = await conn.QuerySingleOrDefaultAsync<LinkRow>(new CommandDefinition(LinkSelect + """
             WHERE l.id = @Id AND l.company_id = @CompanyId AND l.garage_job_id = @JobId AND NOT l.is_deleted
            """, new { Id = linkId, CompanyId = companyId, JobId = id }, cancellationToken: ct));
        if (row is null) return ApiErrors.NotFound("This approval link is not on this job.");
        // This checks the stored status, not the computed one. A link past expiry still reads
        // ACTIVE here and is revoked normally; REVOKED or any other status gives a 409 that names
        // the status.
        if (row.Status != "ACTIVE")
            return ApiErrors.Conflict("LINK_NOT_ACTIVE", $"This link is already {row.Status.ToLowerInvariant()}.");
        // The WHERE repeats status = 'ACTIVE', so if the row changed after the read above, this
        // update leaves it alone.
        await conn.ExecuteAsync(new CommandDefinition(
            "UPDATE garage_approval_link SET status = 'REVOKED', revoked_at = now(), revoked_by = @UserId, updated_by = @UserId WHERE id = @Id AND status = 'ACTIVE'",
            new { Id = linkId, UserId = userId }, cancellationToken: ct));
        // The response is built from the row already read, with status and revocation time set in
        // memory; no second query is made.
        row.Status = "REVOKED";
        row.RevokedAt = DateTime.UtcNow;
        return Results.Ok(ToDto(row));
    }

    /// <summary>After a new revision <paramref name="revisionNo"/> is issued, the live links of the earlier revisions
    /// stop answering: the customer must see the new terms. Outside the caller's transaction (best effort).</summary>
    internal static Task RevokeSupersededAsync(NpgsqlConnection conn, Guid companyId, Guid jobId, int revisionNo, Guid userId,
        CancellationToken ct) =>
        conn.ExecuteAsync(new CommandDefinition(
            """
            UPDATE garage_approval_link SET status = 'REVOKED', revoked_at = now(), revoked_by = @UserId, updated_by = @UserId
            WHERE company_id = @CompanyId AND garage_job_id = @JobId AND revision_no < @RevisionNo AND status = 'ACTIVE' AND NOT is_deleted
            """, new { CompanyId = companyId, JobId = jobId, RevisionNo = revisionNo, UserId = userId }, cancellationToken: ct));

    /// <summary>
    /// SHA-256 of the token's UTF-8 bytes in lower-case hex: a 48-character token gives a
    /// 64-character hash stored in token_hash.
    /// </summary>
    private static string Hash(string token) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(token))).ToLowerInvariant();

    // ── settings ──────────────────────────────────────────────────

    private sealed record StoredSettings(string PublicBaseUrl, int ExpiryDays, string? ApprovalBaseUrl, bool CloudEnabled);

    /// <summary>
    /// Reads each field only when it is present with the right JSON kind; otherwise that field's
    /// default stays. A missing row, blank value or unparseable JSON gives all defaults: empty
    /// public base, 7 days, no approval base, cloud off. The transaction is optional so that
    /// CreateAsync can read inside its own.
    /// </summary>
    private static async Task<StoredSettings> ReadSettingsAsync(NpgsqlConnection conn, NpgsqlTransaction? tx, Guid companyId,
        CancellationToken ct)
    {
        var raw = await conn.ExecuteScalarAsync<string?>(new CommandDefinition(
            "SELECT value::text FROM app_setting WHERE company_id = @CompanyId AND key = @Key AND NOT is_deleted",
            new { CompanyId = companyId, Key = SettingsKey }, tx, cancellationToken: ct));
        string publicBase = "", approvalBase = "";
        int days = DefaultExpiryDays;
        var cloud = false;
        if (!string.IsNullOrWhiteSpace(raw))
        {
            try
            {
                using var doc = JsonDocument.Parse(raw);
                var root = doc.RootElement;
                if (root.TryGetProperty("publicBaseUrl", out var p) && p.ValueKind == JsonValueKind.String) publicBase = p.GetString() ?? "";
                if (root.TryGetProperty("approvalBaseUrl", out var a) && a.ValueKind == JsonValueKind.String) approvalBase = a.GetString() ?? "";
                // expiryDays must be an integer from 1 to MaxExpiryDays. For example, a stored 0,
                // 120 or 7.5 falls back to 7.
                if (root.TryGetProperty("expiryDays", out var d) && d.ValueKind == JsonValueKind.Number && d.TryGetInt32(out var n)
                    && n is >= 1 and <= MaxExpiryDays) days = n;
                if (root.TryGetProperty("cloudEnabled", out var c) && c.ValueKind is JsonValueKind.True or JsonValueKind.False) cloud = c.GetBoolean();
            }
            catch (JsonException)
            {
                // A stored value that is not JSON reads as the defaults.
            }
        }
        // A blank approval base is normalised to null, so callers test only one empty state for
        // it. The public base stays an empty string instead.
        return new StoredSettings(publicBase, days, string.IsNullOrWhiteSpace(approvalBase) ? null : approvalBase, cloud);
    }

    /// <summary>
    /// The SMTP flag comes from the secret store, not from the stored JSON.
    /// </summary>
    private static ApprovalLinkSettingsDto ToDto(StoredSettings s, bool smtp) =>
        new(s.PublicBaseUrl, s.ExpiryDays, smtp, s.ApprovalBaseUrl, s.CloudEnabled, false);

    /// <summary>GET /garage/settings/approval-links.</summary>
    public static async Task<IResult> GetSettingsAsync(IEntitlements ent, NpgsqlDataSource db, RequestScope scope, SmtpSecretStore smtp,
        CancellationToken ct)
    {
        if (GarageAccess.Gate(ent) is { } denied) return denied;
        var companyId = await scope.CompanyIdAsync(ct);
        await using var conn = await db.OpenConnectionAsync(ct);
        return Results.Ok(ToDto(await ReadSettingsAsync(conn, null, companyId, ct), smtp.Has(companyId)));
    }

    /// <summary>PUT /garage/settings/approval-links — an absolute http(s) address and 1-90 days; fields left out keep their value.</summary>
    public static async Task<IResult> SaveSettingsAsync(SaveApprovalLinkSettingsRequest req, IEntitlements ent, NpgsqlDataSource db,
        RequestScope scope, SmtpSecretStore smtp, CancellationToken ct)
    {
        if (GarageAccess.Gate(ent) is { } denied) return denied;
        var companyId = await scope.CompanyIdAsync(ct);
        var userId = await scope.UserIdAsync(ct);
        var user = await scope.UserAsync(ct);
        if (!GarageEstimatesApi.Has(user, SettingsAmendKey)) return ApiErrors.Forbidden($"Missing permission {SettingsAmendKey}.");
        // A blank address passes, because it keeps or clears the field. Otherwise the trimmed text
        // must parse as an absolute URI with scheme http or https, so a relative path or another
        // scheme is refused.
        static bool Url(string? text) => string.IsNullOrWhiteSpace(text)
            || (Uri.TryCreate(text.Trim(), UriKind.Absolute, out var u) && u.Scheme is "http" or "https");
        if (!Url(req.PublicBaseUrl) || !Url(req.ApprovalBaseUrl))
            return GarageErrors.Validation("URL_INVALID", "The address must be a full http:// or https:// address.");
        // Only a supplied ExpiryDays is range-checked: 0 or 91 is refused, and null keeps the
        // current value.
        if (req.ExpiryDays is { } days && days is < 1 or > MaxExpiryDays)
            return GarageErrors.Validation("EXPIRY_DAYS_INVALID", $"A link stays valid for 1 to {MaxExpiryDays} days.");

        await using var conn = await db.OpenConnectionAsync(ct);
        // The current values are read first because the request is partial and the merge below
        // needs them.
        var current = await ReadSettingsAsync(conn, null, companyId, ct);
        // Merge rules: null keeps the stored value. A blank public base is stored as an empty
        // string after Trim, while a blank approval base clears it to null.
        var saved = new StoredSettings(req.PublicBaseUrl?.Trim() ?? current.PublicBaseUrl, req.ExpiryDays ?? current.ExpiryDays,
            req.ApprovalBaseUrl is null ? current.ApprovalBaseUrl : string.IsNullOrWhiteSpace(req.ApprovalBaseUrl) ? null : req.ApprovalBaseUrl.Trim(),
            req.CloudEnabled ?? current.CloudEnabled);
        // The upsert on (company_id, key) also resets is_deleted, so saving revives a soft-deleted
        // settings row. The whole object is rewritten with the merged values, including fields the
        // request left out.
        await conn.ExecuteAsync(new CommandDefinition(
            """
            INSERT INTO app_setting (company_id, key, value, updated_by)
            VALUES (@CompanyId, @Key, @Value::jsonb, @UserId)
            ON CONFLICT (company_id, key) DO UPDATE SET value = EXCLUDED.value, is_deleted = false, updated_by = EXCLUDED.updated_by
            """,
            new
            {
                CompanyId = companyId, Key = SettingsKey, UserId = userId,
                Value = JsonSerializer.Serialize(new
                {
                    publicBaseUrl = saved.PublicBaseUrl, expiryDays = saved.ExpiryDays, approvalBaseUrl = saved.ApprovalBaseUrl,
                    cloudEnabled = saved.CloudEnabled,
                }),
            }, cancellationToken: ct));
        // Returns the merged values that were written, not a fresh read from the table.
        return Results.Ok(ToDto(saved, smtp.Has(companyId)));
    }
}
