/*
 * Provides the HTTP endpoints that list, show, run and reopen per-branch day-end closes stored in
 * PostgreSQL through Dapper. Running a close refuses while any POS shift opened that day is still
 * open, then totals that day's closed shifts. It stores the totals and shift rows as a JSON
 * snapshot in a locked day_close row and can queue email and WhatsApp share_log rows with a
 * generated PDF, with all database writes in one transaction. The reading endpoints rebuild each
 * row from that snapshot plus a live count of queued shares, and they fetch the day's closed
 * shifts fresh instead of from the snapshot. Reopen only clears the lock, so a later run for the
 * same branch and date overwrites the same row. Every endpoint passes the DayEnd feature gate
 * first and scopes its queries to the request's company.
 */
using System.Globalization;
using System.Text.Json;
using Dapper;
using Npgsql;
using Talroria.Contracts;
using Talroria.Edge.Api.Garage;
using Talroria.Edge.Domain;
using Talroria.Edge.Printing;

namespace Talroria.Edge.Api;

public static class DayEndApi
{
    /// <summary>
    /// Web defaults give camelCase names and case-insensitive matching. The SQL in ListAsync and
    /// LoadDayCloseRowAsync reads snapshot keys such as shiftCount and posCountedCash, so the
    /// snapshot must be written with these options.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOpts = new(JsonSerializerDefaults.Web);

    /// <summary>
    /// The routes are relative to the given builder. The {id:guid} constraint means a non-GUID id
    /// never reaches GetAsync or ReopenAsync.
    /// </summary>
    public static void MapTalroriaDayEnd(this Microsoft.AspNetCore.Routing.IEndpointRouteBuilder api)
    {
        api.MapGet("pos/day-close", ListAsync);
        api.MapGet("pos/day-close/{id:guid}", GetAsync);
        api.MapPost("pos/day-close/run", RunAsync);
        api.MapPost("pos/day-close/{id:guid}/reopen", ReopenAsync);
    }

    /// <summary>
    /// Returns one row per close in the date range plus a summary of the rows. When from or to is
    /// omitted, it falls back to today, so a call with neither returns only today's closes.
    /// </summary>
    public static async Task<IResult> ListAsync(
        string? from,
        string? to,
        string? branchCode,
        IEntitlements ent,
        NpgsqlDataSource db,
        RequestScope scope,
        CancellationToken ct)
    {
        var gate = ApiErrors.FeatureGate(ent, Feature.DayEnd);
        if (gate != null) return gate;
        // DateTime.Today is the server's local date, so the default range follows the server
        // clock.
        var today = DateOnly.FromDateTime(DateTime.Today);
        if (!TryDate(from, today, out var fromDate))
            return ApiErrors.Validation("from must be a YYYY-MM-DD date.");
        if (!TryDate(to, today, out var toDate))
            return ApiErrors.Validation("to must be a YYYY-MM-DD date.");
        // Equal dates are allowed and select a single day.
        if (fromDate > toDate)
            return ApiErrors.Validation("from must be on or before to.");

        var companyId = await scope.CompanyIdAsync(ct);
        await using var conn = await db.OpenConnectionAsync(ct);
        var (branch, branchErr) = await ResolveBranchAsync(conn, companyId, branchCode, required: false, ct);
        if (branchErr != null) return branchErr;

        // The totals columns come from the jsonb snapshot written by RunAsync, with 0 for a
        // missing key. The lateral subquery counts only QUEUED, non-deleted shares of each close.
        // The inner join on app_user drops closes whose closed_by has no user row. When @BranchId
        // is null, the branch filter is off. Rows are ordered newest date first, then by branch
        // code.
        const string sql = """
SELECT dc.id AS Id, b.code AS BranchCode, b.name AS BranchName,
       dc.close_date::text AS Date, dc.closed_at::text AS ClosedAt,
       COALESCE(u.full_name, u.username, '') AS ClosedBy,
       ROUND(dc.cash_counted, 2) AS CashCounted,
       ROUND(dc.expected_cash, 2) AS ExpectedCash,
       ROUND(dc.variance, 2) AS Variance,
       dc.locked AS Locked,
       COALESCE((dc.dbs_snapshot->'totals'->>'shiftCount')::int, 0) AS ShiftCount,
       COALESCE((dc.dbs_snapshot->'totals'->>'salesCount')::int, 0) AS SalesCount,
       ROUND(COALESCE((dc.dbs_snapshot->'totals'->>'gross')::numeric, 0), 2) AS Gross,
       ROUND(COALESCE((dc.dbs_snapshot->'totals'->>'net')::numeric, 0), 2) AS Net,
       ROUND(COALESCE((dc.dbs_snapshot->'totals'->>'vat')::numeric, 0), 2) AS Vat,
       ROUND(COALESCE((dc.dbs_snapshot->'totals'->>'posCountedCash')::numeric, 0), 2) AS PosCountedCash,
       ROUND(COALESCE((dc.dbs_snapshot->'totals'->>'posOverShort')::numeric, 0), 2) AS PosOverShort,
       COALESCE(sl.share_queued, 0)::int AS ShareQueued,
       dc.reopened_at::text AS ReopenedAt,
       dc.reopen_reason AS ReopenReason
FROM day_close dc
JOIN branch b ON b.id = dc.branch_id
JOIN app_user u ON u.id = dc.closed_by
LEFT JOIN LATERAL (
  SELECT COUNT(*) FILTER (WHERE status = 'QUEUED') AS share_queued
  FROM share_log
  WHERE company_id = dc.company_id AND entity_type = 'DAY_CLOSE'
    AND entity_id = dc.id AND NOT is_deleted
) sl ON true
WHERE dc.company_id = @CompanyId AND NOT dc.is_deleted
  AND dc.close_date BETWEEN @From::date AND @To::date
  AND (@BranchId IS NULL OR dc.branch_id = @BranchId)
ORDER BY dc.close_date DESC, b.code
""";
        // Dates go in as yyyy-MM-dd text and are cast with ::date in SQL.
        var rows = (await conn.QueryAsync<DayCloseRowDto>(new CommandDefinition(
            sql,
            new { CompanyId = companyId, From = Iso(fromDate), To = Iso(toDate), BranchId = branch?.Id },
            cancellationToken: ct))).AsList();
        // Each row is already rounded to 2 places in SQL, so Round2 here only keeps the sums at
        // two places. An empty result gives a count of 0 and zero totals.
        var summary = new DayCloseListSummaryDto(
            rows.Count,
            MoneyMath.Round2(rows.Sum(r => r.Gross)),
            MoneyMath.Round2(rows.Sum(r => r.Net)),
            MoneyMath.Round2(rows.Sum(r => r.Vat)),
            MoneyMath.Round2(rows.Sum(r => r.CashCounted)),
            MoneyMath.Round2(rows.Sum(r => r.ExpectedCash)),
            MoneyMath.Round2(rows.Sum(r => r.Variance)),
            rows.Sum(r => r.ShareQueued));
        return Results.Ok(new DayCloseListDto(summary, rows));
    }

    /// <summary>
    /// Returns one close with its shifts and share log entries. A close that is missing, deleted or
    /// belongs to another company returns 404.
    /// </summary>
    public static async Task<IResult> GetAsync(
        Guid id,
        IEntitlements ent,
        NpgsqlDataSource db,
        RequestScope scope,
        CancellationToken ct)
    {
        var gate = ApiErrors.FeatureGate(ent, Feature.DayEnd);
        if (gate != null) return gate;
        var companyId = await scope.CompanyIdAsync(ct);
        await using var conn = await db.OpenConnectionAsync(ct);
        var row = await LoadDayCloseRowAsync(conn, companyId, id, ct);
        if (row is null)
            return ApiErrors.NotFound($"Day close {id} not found.");
        // The shifts are re-read live from pos_shift using the row's branch code and date text, so
        // they can differ from the shift rows frozen in the snapshot.
        var shifts = await ClosedShiftRowsAsync(conn, companyId, row.BranchCode, row.Date, ct);
        var shares = await ShareLogsAsync(conn, companyId, id, ct);
        return Results.Ok(new DayCloseDto(row, shifts, shares));
    }

    /// <summary>
    /// Closes one branch for one date, or re-closes a reopened close, and returns the stored
    /// result.
    /// </summary>
    public static async Task<IResult> RunAsync(
        DayCloseRunRequest req,
        IEntitlements ent,
        NpgsqlDataSource db,
        RequestScope scope,
        CancellationToken ct)
    {
        var gate = ApiErrors.FeatureGate(ent, Feature.DayEnd);
        if (gate != null) return gate;
        // Unlike ListAsync, the date here has no default and must be exact yyyy-MM-dd.
        if (!TryRequiredDate(req.Date, out var closeDate))
            return ApiErrors.Validation("date must be a YYYY-MM-DD date.");

        var companyId = await scope.CompanyIdAsync(ct);
        var userId = await scope.UserIdAsync(ct);
        await using var conn = await db.OpenConnectionAsync(ct);
        // Every step up to the commit runs in this transaction. Any early return disposes it
        // uncommitted, which rolls back whatever was written, including queued shares.
        await using var tx = await conn.BeginTransactionAsync(ct);

        var (branch, branchErr) = await ResolveBranchAsync(conn, companyId, req.BranchCode, required: true, ct, tx);
        if (branchErr != null) return branchErr;
        var branchRow = branch!;

        // A shift counts as belonging to the day by the date of opened_at, so a shift opened on
        // the close date and still open blocks the close. Its terminal is listed in the error.
        var openTerminals = (await conn.QueryAsync<string>(new CommandDefinition("""
SELECT terminal
FROM pos_shift
WHERE company_id = @CompanyId AND branch_id = @BranchId
  AND opened_at::date = @Date::date
  AND closed_at IS NULL AND NOT is_deleted
ORDER BY terminal
""", new { CompanyId = companyId, BranchId = branchRow.Id, Date = Iso(closeDate) },
            transaction: tx, cancellationToken: ct))).AsList();
        if (openTerminals.Count > 0)
            return ApiErrors.Conflict("OPEN_SHIFTS",
                "Close open POS shift(s) before day-end: " + string.Join(", ", openTerminals) + ".");

        // The transaction is passed so the reads see the same snapshot as the later writes.
        var shifts = await ClosedShiftRowsAsync(conn, companyId, branchRow.Code, Iso(closeDate), ct, tx);
        if (shifts.Count == 0)
            return ApiErrors.Validation($"No closed POS shifts found for {branchRow.Code} on {Iso(closeDate)}.");

        // Example: with shift expected cash 500 and 300.50, and counted cash 500 and null,
        // defaultCount is 500. With no CashCounted in the request, cashCounted is 500 and variance
        // is 500 - 800.50 = -300.50. A CashCounted value in the request replaces the summed POS
        // count.
        var expectedCash = MoneyMath.Round2(shifts.Sum(s => s.ExpectedCash));
        var defaultCount = MoneyMath.Round2(shifts.Sum(s => s.CountedCash ?? 0m));
        var cashCounted = MoneyMath.Round2(req.CashCounted ?? defaultCount);
        var variance = MoneyMath.Round2(cashCounted - expectedCash);
        // The arguments are positional. defaultCount lands in PosCountedCash and the summed shift
        // over/short in PosOverShort, so the snapshot keeps the POS figures next to the counted
        // figure that may have been overridden.
        var totals = new DbsTotals(
            shifts.Count,
            shifts.Sum(s => s.SalesCount),
            MoneyMath.Round2(shifts.Sum(s => s.Gross)),
            MoneyMath.Round2(shifts.Sum(s => s.Net)),
            MoneyMath.Round2(shifts.Sum(s => s.Vat)),
            expectedCash,
            cashCounted,
            variance,
            defaultCount,
            MoneyMath.Round2(shifts.Sum(s => s.OverShort ?? 0m)));
        // Whitespace-only notes become null. The shift rows are stored in full, so the snapshot
        // records the shifts as they were at close time.
        var snapshot = JsonSerializer.Serialize(new
        {
            date = Iso(closeDate),
            branch = new { code = branchRow.Code, name = branchRow.Name },
            totals,
            shifts,
            notes = string.IsNullOrWhiteSpace(req.Notes) ? null : req.Notes!.Trim()
        }, JsonOpts);

        // FOR UPDATE locks an existing row for this branch and date until commit. The nullable
        // tuple is null when no such row exists.
        var existing = await conn.QuerySingleOrDefaultAsync<(Guid Id, bool Locked)?>(new CommandDefinition("""
SELECT id, locked
FROM day_close
WHERE company_id = @CompanyId AND branch_id = @BranchId
  AND close_date = @Date::date AND NOT is_deleted
FOR UPDATE
""", new { CompanyId = companyId, BranchId = branchRow.Id, Date = Iso(closeDate) },
            transaction: tx, cancellationToken: ct));
        // A locked close can't be run again. It must be reopened first.
        if (existing is { Locked: true })
            return ApiErrors.Conflict("DAY_ALREADY_CLOSED", $"{branchRow.Code} is already day-closed for {Iso(closeDate)}.");

        Guid dayCloseId;
        // A new close is created already locked.
        if (existing is null)
        {
            dayCloseId = await conn.ExecuteScalarAsync<Guid>(new CommandDefinition("""
INSERT INTO day_close
  (company_id, branch_id, close_date, closed_by, cash_counted, expected_cash,
   variance, dbs_snapshot, locked, updated_by)
VALUES
  (@CompanyId, @BranchId, @Date::date, @UserId, @CashCounted, @ExpectedCash,
   @Variance, @Snapshot::jsonb, true, @UserId)
RETURNING id
""", new
            {
                CompanyId = companyId,
                BranchId = branchRow.Id,
                Date = Iso(closeDate),
                UserId = userId,
                CashCounted = cashCounted,
                ExpectedCash = expectedCash,
                Variance = variance,
                Snapshot = snapshot
            }, transaction: tx, cancellationToken: ct));
        }
        else
        {
            // A reopened close keeps its id. It is overwritten, stamped with the current user and
            // now(), and relocked. The reopened_at and reopen_reason values are left in place, so
            // they remain visible on the row.
            dayCloseId = existing.Value.Id;
            await conn.ExecuteAsync(new CommandDefinition("""
UPDATE day_close
SET closed_by = @UserId, closed_at = now(), cash_counted = @CashCounted,
    expected_cash = @ExpectedCash, variance = @Variance,
    dbs_snapshot = @Snapshot::jsonb, locked = true, updated_by = @UserId
WHERE id = @Id AND company_id = @CompanyId
""", new { Id = dayCloseId, CompanyId = companyId, UserId = userId, CashCounted = cashCounted,
                ExpectedCash = expectedCash, Variance = variance, Snapshot = snapshot },
                transaction: tx, cancellationToken: ct));
        }

        // Shares from earlier runs of the same close stay. Each run with QueueSharing adds a new
        // set.
        if (req.QueueSharing)
            await QueueDbsSharesAsync(conn, tx, companyId, userId, dayCloseId, branchRow.Code, Iso(closeDate), totals, ct);

        // The commit comes before the reload. The reload uses no transaction, so it reads the
        // committed row with its updated queued-share count.
        await tx.CommitAsync(ct);
        var row = await LoadDayCloseRowAsync(conn, companyId, dayCloseId, ct);
        var shares = await ShareLogsAsync(conn, companyId, dayCloseId, ct);
        return Results.Ok(new DayCloseDto(row!, shifts, shares));
    }

    /// <summary>
    /// Unlocks a locked close so that RunAsync can overwrite it. The reason is trimmed and must
    /// have at least 5 characters.
    /// </summary>
    public static async Task<IResult> ReopenAsync(
        Guid id,
        DayCloseReopenRequest req,
        IEntitlements ent,
        NpgsqlDataSource db,
        RequestScope scope,
        CancellationToken ct)
    {
        var gate = ApiErrors.FeatureGate(ent, Feature.DayEnd);
        if (gate != null) return gate;
        var reason = (req.Reason ?? "").Trim();
        if (reason.Length < 5)
            return ApiErrors.Validation("reason is required and must be at least 5 characters.");
        var companyId = await scope.CompanyIdAsync(ct);
        var userId = await scope.UserIdAsync(ct);
        await using var conn = await db.OpenConnectionAsync(ct);
        // The single UPDATE matches only a locked, non-deleted close of this company. So 0 rows
        // covers not found, deleted and already unlocked alike.
        var updated = await conn.ExecuteAsync(new CommandDefinition("""
UPDATE day_close
SET locked = false, reopened_by = @UserId, reopened_at = now(),
    reopen_reason = @Reason, updated_by = @UserId
WHERE id = @Id AND company_id = @CompanyId AND locked AND NOT is_deleted
""", new { Id = id, CompanyId = companyId, UserId = userId, Reason = reason },
            cancellationToken: ct));
        if (updated == 0)
            return ApiErrors.Conflict("DAY_CLOSE_NOT_LOCKED", $"Day close {id} is not locked or was not found.");
        var row = await LoadDayCloseRowAsync(conn, companyId, id, ct);
        // When the row can't be reloaded, the shift list is left empty instead of queried.
        var shifts = row == null ? [] : await ClosedShiftRowsAsync(conn, companyId, row.BranchCode, row.Date, ct);
        var shares = await ShareLogsAsync(conn, companyId, id, ct);
        return Results.Ok(new DayCloseDto(row!, shifts, shares));
    }

    /// <summary>
    /// Queues share_log rows for a close when the company's sharing.defaults setting has an enabled
    /// DBS_DAILY event. When there is no such event, it returns before writing any PDF or row.
    /// </summary>
    private static async Task QueueDbsSharesAsync(
        NpgsqlConnection conn,
        NpgsqlTransaction tx,
        Guid companyId,
        Guid userId,
        Guid dayCloseId,
        string branchCode,
        string date,
        DbsTotals totals,
        CancellationToken ct)
    {
        var settings = await conn.ExecuteScalarAsync<string?>(new CommandDefinition("""
SELECT value::text
FROM app_setting
WHERE company_id = @CompanyId AND key = @Key AND NOT is_deleted
""", new { CompanyId = companyId, Key = "sharing.defaults" },
            transaction: tx, cancellationToken: ct));
        // A missing or unparsable setting falls back to SharingSettingsDto.Defaults.
        var sharing = ParseSharing(settings);
        // Only the first enabled DBS_DAILY event is used.
        var ev = sharing.Events?.FirstOrDefault(e => e.EventType == "DBS_DAILY" && e.Enabled);
        if (ev == null)
            return;

        var subject = $"Daily Business Summary {branchCode} {date}";
        // Invariant formatting keeps '.' as the decimal separator whatever the server culture.
        var body = FormattableString.Invariant(
            $"DBS {branchCode} {date}: gross AED {totals.Gross:0.00}, cash variance AED {totals.Variance:0.00}.");
        // One PDF is written per run and shared by every queued row. It is written even when both
        // recipient lists are empty.
        var attachmentPath = WriteDbsPdf(companyId, dayCloseId, branchCode, date, totals);

        foreach (var address in SplitRecipients(ev.EmailTo))
            await InsertShareLogAsync(conn, tx, companyId, userId, dayCloseId,
                "EMAIL", address, subject, body, attachmentPath, ct);

        // The event's ApiEnabled flag picks the channel for every WhatsApp row of this run.
        var whatsAppChannel = ev.ApiEnabled
            ? "WHATSAPP_API"
            : "WHATSAPP_DESKTOP";
        var country = await conn.ExecuteScalarAsync<string?>(new CommandDefinition(
            "SELECT country FROM company WHERE id = @CompanyId",
            new { CompanyId = companyId }, transaction: tx, cancellationToken: ct));
        // The dial code comes from the company's country. When Normalize returns null, the raw
        // recipient text is stored as is.
        var dialCode = GaragePhone.DialCodeFor(country);
        foreach (var raw in SplitRecipients(ev.WhatsAppTo))
            await InsertShareLogAsync(conn, tx, companyId, userId, dayCloseId,
                whatsAppChannel, GaragePhone.Normalize(raw, dialCode) ?? raw, subject, body, attachmentPath, ct);
    }

    /// <summary>
    /// Inserts one QUEUED share row. Its fixed entity_type and entity_id values are what the share
    /// count in the list SQL and ShareLogsAsync filter on.
    /// </summary>
    private static Task InsertShareLogAsync(
        NpgsqlConnection conn,
        NpgsqlTransaction tx,
        Guid companyId,
        Guid userId,
        Guid dayCloseId,
        string channel,
        string to,
        string subject,
        string body,
        string attachmentPath,
        CancellationToken ct) =>
        conn.ExecuteAsync(new CommandDefinition("""
INSERT INTO share_log
  (company_id, event_type, entity_type, entity_id, report_key, channel, to_address,
   subject, body, attachment_path, status, created_by, updated_by)
VALUES
  (@CompanyId, 'DBS_DAILY', 'DAY_CLOSE', @DayCloseId, 'DBS', @Channel, @To,
   @Subject, @Body, @AttachmentPath, 'QUEUED', @UserId, @UserId)
""", new
        {
            CompanyId = companyId,
            DayCloseId = dayCloseId,
            Channel = channel,
            To = to,
            Subject = subject,
            Body = body,
            AttachmentPath = attachmentPath,
            UserId = userId
        }, transaction: tx, cancellationToken: ct));

    /// <summary>
    /// Writes the summary PDF under the local application data folder, in a per-company directory
    /// named by the company GUID in N format (32 hex digits, no hyphens). The file name holds the
    /// branch code, the date and the close id, so re-running a reopened close replaces the same
    /// file.
    /// </summary>
    private static string WriteDbsPdf(Guid companyId, Guid dayCloseId, string branchCode, string date, DbsTotals totals)
    {
        var root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "TalroriaGarage", "shares", companyId.ToString("N"));
        Directory.CreateDirectory(root);
        var path = Path.Combine(root, $"DBS-{branchCode}-{date}-{dayCloseId:N}.pdf");
        var lines = new[]
        {
            "Talroria Garage Pro Daily Business Summary",
            $"Branch: {branchCode}",
            $"Date: {date}",
            $"Shifts: {totals.ShiftCount}",
            $"Sales Count: {totals.SalesCount}",
            FormattableString.Invariant($"Gross AED: {totals.Gross:0.00}"),
            FormattableString.Invariant($"Net AED: {totals.Net:0.00}"),
            FormattableString.Invariant($"VAT AED: {totals.Vat:0.00}"),
            FormattableString.Invariant($"Expected Cash AED: {totals.ExpectedCash:0.00}"),
            FormattableString.Invariant($"Counted Cash AED: {totals.CashCounted:0.00}"),
            FormattableString.Invariant($"Variance AED: {totals.Variance:0.00}")
        };
        // File.WriteAllBytes replaces any existing file at the path.
        File.WriteAllBytes(path, SimplePdf.BuildTextPage(lines));
        return path;
    }

    /// <summary>
    /// Loads a single close using the same projection as ListAsync. It returns null when the id is
    /// missing, deleted or belongs to another company.
    /// </summary>
    private static async Task<DayCloseRowDto?> LoadDayCloseRowAsync(
        NpgsqlConnection conn,
        Guid companyId,
        Guid id,
        CancellationToken ct)
    {
        const string sql = """
SELECT dc.id AS Id, b.code AS BranchCode, b.name AS BranchName,
       dc.close_date::text AS Date, dc.closed_at::text AS ClosedAt,
       COALESCE(u.full_name, u.username, '') AS ClosedBy,
       ROUND(dc.cash_counted, 2) AS CashCounted,
       ROUND(dc.expected_cash, 2) AS ExpectedCash,
       ROUND(dc.variance, 2) AS Variance,
       dc.locked AS Locked,
       COALESCE((dc.dbs_snapshot->'totals'->>'shiftCount')::int, 0) AS ShiftCount,
       COALESCE((dc.dbs_snapshot->'totals'->>'salesCount')::int, 0) AS SalesCount,
       ROUND(COALESCE((dc.dbs_snapshot->'totals'->>'gross')::numeric, 0), 2) AS Gross,
       ROUND(COALESCE((dc.dbs_snapshot->'totals'->>'net')::numeric, 0), 2) AS Net,
       ROUND(COALESCE((dc.dbs_snapshot->'totals'->>'vat')::numeric, 0), 2) AS Vat,
       ROUND(COALESCE((dc.dbs_snapshot->'totals'->>'posCountedCash')::numeric, 0), 2) AS PosCountedCash,
       ROUND(COALESCE((dc.dbs_snapshot->'totals'->>'posOverShort')::numeric, 0), 2) AS PosOverShort,
       COALESCE(sl.share_queued, 0)::int AS ShareQueued,
       dc.reopened_at::text AS ReopenedAt,
       dc.reopen_reason AS ReopenReason
FROM day_close dc
JOIN branch b ON b.id = dc.branch_id
JOIN app_user u ON u.id = dc.closed_by
LEFT JOIN LATERAL (
  SELECT COUNT(*) FILTER (WHERE status = 'QUEUED') AS share_queued
  FROM share_log
  WHERE company_id = dc.company_id AND entity_type = 'DAY_CLOSE'
    AND entity_id = dc.id AND NOT is_deleted
) sl ON true
WHERE dc.id = @Id AND dc.company_id = @CompanyId AND NOT dc.is_deleted
""";
        return await conn.QuerySingleOrDefaultAsync<DayCloseRowDto>(new CommandDefinition(
            sql,
            new { Id = id, CompanyId = companyId },
            cancellationToken: ct));
    }

    /// <summary>
    /// Returns every non-deleted share row of the close in any status, oldest update first, with id
    /// breaking ties.
    /// </summary>
    private static async Task<List<ShareLogDto>> ShareLogsAsync(
        NpgsqlConnection conn,
        Guid companyId,
        Guid dayCloseId,
        CancellationToken ct)
    {
        const string sql = """
SELECT id AS Id, event_type AS EventType, channel AS Channel, to_address AS To,
       status AS Status, subject AS Subject, body AS Body, attachment_path AS AttachmentPath,
       provider_msg_id AS ProviderMsgId, error_text AS ErrorText, attempts AS Attempts,
       sent_at::text AS SentAt
FROM share_log
WHERE company_id = @CompanyId AND entity_type = 'DAY_CLOSE'
  AND entity_id = @DayCloseId AND NOT is_deleted
ORDER BY updated_at, id
""";
        return (await conn.QueryAsync<ShareLogDto>(new CommandDefinition(
            sql,
            new { CompanyId = companyId, DayCloseId = dayCloseId },
            cancellationToken: ct))).AsList();
    }

    /// <summary>
    /// Lists the closed shifts of a branch, matched by exact code, that were opened on the given
    /// date. The optional transaction lets RunAsync read inside its own transaction.
    /// </summary>
    private static async Task<List<PosShiftListRowDto>> ClosedShiftRowsAsync(
        NpgsqlConnection conn,
        Guid companyId,
        string branchCode,
        string date,
        CancellationToken ct,
        NpgsqlTransaction? tx = null)
    {
        // Per shift, da aggregates the SUBMITTED and AMENDED POS documents whose extra->>'shiftId'
        // names the shift, and ca sums their non-deleted CASH payments. Both aggregates have no
        // GROUP BY, so each returns exactly one row even with no documents, and the CROSS JOIN
        // still yields one row. First and last doc numbers follow posted_at with nulls last, using
        // doc_no as a tiebreak. ExpectedCash example: opening float 200, no declared cash, cash
        // payments 150 and 75.25 give 425.25.
        const string sql = """
SELECT s.id AS ShiftId,
       s.terminal AS Terminal,
       s.opened_at AS OpenedAt,
       s.closed_at AS ClosedAt,
       s.opening_float AS OpeningFloat,
       ROUND(COALESCE(s.declared_cash, s.opening_float) + COALESCE(a.cash_total, 0), 2) AS ExpectedCash,
       s.counted_cash AS CountedCash,
       s.over_short AS OverShort,
       COALESCE(a.sales_count, 0)::int AS SalesCount,
       ROUND(COALESCE(a.gross, 0), 2) AS Gross,
       ROUND(COALESCE(a.net, 0), 2) AS Net,
       ROUND(COALESCE(a.vat, 0), 2) AS Vat,
       a.first_doc_no AS FirstDocNo,
       a.last_doc_no AS LastDocNo
FROM pos_shift s
JOIN branch b ON b.id = s.branch_id
LEFT JOIN LATERAL (
  SELECT da.sales_count, da.gross, da.net, da.vat, da.first_doc_no, da.last_doc_no,
         ca.cash_total
  FROM (
    SELECT COUNT(*)::int AS sales_count,
           SUM(d.grand_total) AS gross,
           SUM(d.taxable) AS net,
           SUM(d.vat_total) AS vat,
           (ARRAY_AGG(d.doc_no ORDER BY d.posted_at ASC NULLS LAST, d.doc_no ASC))[1] AS first_doc_no,
           (ARRAY_AGG(d.doc_no ORDER BY d.posted_at DESC NULLS LAST, d.doc_no DESC))[1] AS last_doc_no
    FROM doc d
    WHERE d.company_id = s.company_id AND d.doc_type = 'POS'
      AND d.status IN ('SUBMITTED','AMENDED') AND NOT d.is_deleted
      AND d.extra->>'shiftId' = s.id::text
  ) da
  CROSS JOIN (
    SELECT SUM(pay.amount) AS cash_total
    FROM doc_payment pay
    JOIN doc d ON d.id = pay.doc_id
    WHERE d.company_id = s.company_id AND d.doc_type = 'POS'
      AND d.status IN ('SUBMITTED','AMENDED') AND NOT d.is_deleted AND NOT pay.is_deleted
      AND d.extra->>'shiftId' = s.id::text AND pay.mode = 'CASH'
  ) ca
) a ON true
WHERE s.company_id = @CompanyId AND b.code = @BranchCode
  AND s.opened_at::date = @Date::date AND s.closed_at IS NOT NULL
  AND NOT s.is_deleted
ORDER BY s.opened_at, s.terminal
""";
        return (await conn.QueryAsync<PosShiftListRowDto>(new CommandDefinition(
            sql,
            new { CompanyId = companyId, BranchCode = branchCode, Date = date },
            transaction: tx, cancellationToken: ct))).AsList();
    }

    /// <summary>
    /// Dapper target for the branch lookups in ResolveBranchAsync.
    /// </summary>
    private sealed class BranchRow
    {
        public Guid Id { get; set; }
        public string Code { get; set; } = "";
        public string Name { get; set; } = "";
    }

    /// <summary>
    /// With a blank code, the first active branch by code is chosen, even when required is false.
    /// So a list call without branchCode is still filtered to that branch. A missing branch is an
    /// error when required is true or when a branch code was given.
    /// </summary>
    private static async Task<(BranchRow? Branch, IResult? Error)> ResolveBranchAsync(
        NpgsqlConnection conn,
        Guid companyId,
        string? branchCode,
        bool required,
        CancellationToken ct,
        NpgsqlTransaction? tx = null)
    {
        BranchRow? b;
        if (string.IsNullOrWhiteSpace(branchCode))
        {
            b = await conn.QuerySingleOrDefaultAsync<BranchRow>(new CommandDefinition("""
SELECT id AS Id, code AS Code, name AS Name
FROM branch
WHERE company_id = @CompanyId AND is_active AND NOT is_deleted
ORDER BY code
LIMIT 1
""", new { CompanyId = companyId }, transaction: tx, cancellationToken: ct));
        }
        else
        {
            // Both sides are upper-cased and the input is trimmed, so the code matches
            // case-insensitively.
            b = await conn.QuerySingleOrDefaultAsync<BranchRow>(new CommandDefinition("""
SELECT id AS Id, code AS Code, name AS Name
FROM branch
WHERE company_id = @CompanyId AND UPPER(code) = @Code AND is_active AND NOT is_deleted
""", new { CompanyId = companyId, Code = branchCode.Trim().ToUpperInvariant() },
                transaction: tx, cancellationToken: ct));
        }

        if (b is null && (required || !string.IsNullOrWhiteSpace(branchCode)))
            return (null, ApiErrors.Validation(string.IsNullOrWhiteSpace(branchCode)
                ? "No active branch exists for day-end close."
                : $"branchCode '{branchCode.Trim()}' was not found."));
        return (b, null);
    }

    /// <summary>
    /// Blank JSON and invalid JSON give Defaults. A JSON null gives Defaults passed through
    /// Normalized. Only JsonException is caught.
    /// </summary>
    private static SharingSettingsDto ParseSharing(string? json)
    {
        if (string.IsNullOrWhiteSpace(json)) return SharingSettingsDto.Defaults;
        try
        {
            return (JsonSerializer.Deserialize<SharingSettingsDto>(json, JsonOpts)
                    ?? SharingSettingsDto.Defaults).Normalized();
        }
        catch (JsonException)
        {
            return SharingSettingsDto.Defaults;
        }
    }

    /// <summary>
    /// Splits on commas, semicolons and line breaks, trims each entry and drops empty ones.
    /// Duplicates are removed ignoring case, keeping the first spelling, so "a; A,\nb" yields a and
    /// b.
    /// </summary>
    private static IEnumerable<string> SplitRecipients(string? raw) =>
        (raw ?? "")
        .Split([',', ';', '\n', '\r'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
        .Distinct(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Fails on blank input. Otherwise the trimmed text must match yyyy-MM-dd exactly, so a
    /// single-digit month or day is rejected.
    /// </summary>
    private static bool TryRequiredDate(string? raw, out DateOnly value)
    {
        value = default;
        return !string.IsNullOrWhiteSpace(raw)
               && DateOnly.TryParseExact(raw.Trim(), "yyyy-MM-dd", CultureInfo.InvariantCulture,
                   DateTimeStyles.None, out value);
    }

    /// <summary>
    /// Blank input succeeds with the fallback. Anything else gets the same exact-format parse as
    /// TryRequiredDate.
    /// </summary>
    private static bool TryDate(string? raw, DateOnly fallback, out DateOnly value)
    {
        if (string.IsNullOrWhiteSpace(raw))
        {
            value = fallback;
            return true;
        }
        return DateOnly.TryParseExact(raw.Trim(), "yyyy-MM-dd", CultureInfo.InvariantCulture,
            DateTimeStyles.None, out value);
    }

    /// <summary>
    /// Formats with the invariant culture so SQL parameters, messages and file names always carry
    /// yyyy-MM-dd digits.
    /// </summary>
    private static string Iso(DateOnly d) =>
        d.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);

    /// <summary>
    /// Serialized into the snapshot under camelCase names, which the list and load SQL read back by
    /// key. CashCounted is the figure used for the variance, and PosCountedCash is the summed shift
    /// count.
    /// </summary>
    private sealed record DbsTotals(
        int ShiftCount,
        int SalesCount,
        decimal Gross,
        decimal Net,
        decimal Vat,
        decimal ExpectedCash,
        decimal CashCounted,
        decimal Variance,
        decimal PosCountedCash,
        decimal PosOverShort);
}
