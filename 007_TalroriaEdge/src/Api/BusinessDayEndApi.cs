/*
 * Serves the business day-end endpoints: a status read, a history list, a close that can also lock
 * back-dated posting, and a reopen that undoes that lock. The status read and the close both call
 * BuildStatusAsync, which runs the checklist queries and the day's summary figures over one
 * connection. The close passes its transaction in, so the checks and figures it stores are the
 * ones evaluated inside the transaction it commits. The close keeps the posting.controls lock date
 * it found in previous_lock on the business_day_close row, and the reopen reads that value back to
 * restore the setting. Each handler applies the DayEnd feature gate first and scopes its queries
 * to the request's company.
 */
using System.Data;
using System.Globalization;
using System.Text.Json;
using Dapper;
using Npgsql;
using Talroria.Contracts;
using Talroria.Edge.Domain;

namespace Talroria.Edge.Api;

/// <summary>
/// Business day-end close.
///
/// Closing a day writes a summary, runs a fixed checklist (draft invoices, open POS shifts, unposted
/// cheques ...) and optionally locks back-dated entry on or before that date through the booksLockedUpTo
/// posting control setting.
///
/// Reopen releases the lock and leaves an audit trail.
/// </summary>
public static class BusinessDayEndApi
{
    /// <summary>
    /// Registers the four routes relative to the given builder.
    /// </summary>
    public static void MapTalroriaBusinessDayEnd(this IEndpointRouteBuilder api)
    {
        api.MapGet("day-end/status", StatusAsync);
        api.MapGet("day-end/history", HistoryAsync);
        api.MapPost("day-end/close", CloseAsync);
        api.MapPost("day-end/{id:guid}/reopen", ReopenAsync);
    }

    /// <summary>
    /// Returns a ready error result when the DayEnd feature is not enabled, otherwise null; every
    /// handler returns a non-null gate before opening a connection.
    /// </summary>
    static IResult? Gate(IEntitlements ent) => ApiErrors.FeatureGate(ent, Feature.DayEnd);

    // ----- status -----

    public static async Task<IResult> StatusAsync(string? date, IEntitlements ent, NpgsqlDataSource db, RequestScope scope, CancellationToken ct)
    {
        if (Gate(ent) is { } gate) return gate;
        var companyId = await scope.CompanyIdAsync(ct);
        await using var conn = await db.OpenConnectionAsync(ct);
        // Today comes from the database's CURRENT_DATE, so it follows the database session's time
        // zone rather than the web server's clock.
        var today = await TodayAsync(conn, ct);
        // An empty or missing date falls back to today; any text not exactly in yyyy-MM-dd form is
        // rejected.
        if (!TryDate(date, today, out var day)) return ApiErrors.Validation("date must be a yyyy-MM-dd date.");
        // Called without a transaction, so a check whose table does not exist reads as zero
        // instead of failing the status screen.
        return Results.Ok(await BuildStatusAsync(conn, companyId, day, today, ct));
    }

    // ----- history -----

    public static async Task<IResult> HistoryAsync(int? limit, IEntitlements ent, NpgsqlDataSource db, RequestScope scope, CancellationToken ct)
    {
        if (Gate(ent) is { } gate) return gate;
        var companyId = await scope.CompanyIdAsync(ct);
        await using var conn = await db.OpenConnectionAsync(ct);
        // Newest closes first; status is not filtered, so reopened closes are listed alongside
        // closed ones.
        var rows = await conn.QueryAsync<CloseRow>(new CommandDefinition(
            $"{CloseSelect}WHERE d.company_id = @CompanyId AND NOT d.is_deleted\r\nORDER BY d.close_date DESC, d.closed_at DESC LIMIT @Limit",
            new { CompanyId = companyId, Limit = Math.Clamp(limit ?? 60, 1, 366) }, cancellationToken: ct));
        return Results.Ok(rows.Select(ToDto).ToList());
    }

    /// <summary>
    /// Shared projection for history, close and reopen responses; it ends with a space and no WHERE
    /// so each caller appends its own filter. The left join keeps rows whose closed_by matches no
    /// app_user, with ClosedBy as an empty string.
    /// </summary>
    const string CloseSelect = "SELECT d.id AS Id, d.close_date AS CloseDate, d.status AS Status, COALESCE(u.username, '') AS ClosedBy, d.closed_at AS ClosedAt,\r\n" +
                               "       d.notes AS Notes, d.books_locked AS BooksLocked, d.reopened_at AS ReopenedAt, d.reopen_reason AS ReopenReason\r\n" +
                               "FROM business_day_close d LEFT JOIN app_user u ON u.id = d.closed_by ";

    // ----- close -----

    public static async Task<IResult> CloseAsync(DayEndCloseRequest req, IEntitlements ent, NpgsqlDataSource db, RequestScope scope, CancellationToken ct)
    {
        if (Gate(ent) is { } gate) return gate;
        var companyId = await scope.CompanyIdAsync(ct);
        var userId = await scope.UserIdAsync(ct);
        await using var conn = await db.OpenConnectionAsync(ct);
        var today = await TodayAsync(conn, ct);
        // Unlike status, the close passes no fallback, so an empty date fails validation instead
        // of meaning today.
        if (!TryDate(req.Date, null, out var day)) return ApiErrors.Validation("date must be a yyyy-MM-dd date.");
        // Future days are refused; today itself may be closed.
        if (day > today) return ApiErrors.Validation("A day that has not started cannot be closed.");

        // Per-company claim under the name dayend, released when the method returns; a null claim
        // means another close holds it, reported as DAY_END_BUSY.
        await using var claim = await ActionLock.TryAcquireAsync(db, "dayend", companyId, ct);
        if (claim is null) return ApiErrors.Conflict("DAY_END_BUSY", "The day is already being closed - try again in a moment.");

        // The duplicate check, status build, lock write and insert all run in this transaction;
        // any early return disposes it uncommitted, so nothing is written.
        await using var tx = await conn.BeginTransactionAsync(ct);

        // Only CLOSED rows count, so a day that was reopened can be closed again.
        var already = await conn.ExecuteScalarAsync<bool>(new CommandDefinition(
            "SELECT EXISTS (SELECT 1 FROM business_day_close WHERE company_id = @CompanyId AND close_date = @Day::date AND status = 'CLOSED' AND NOT is_deleted)",
            new { CompanyId = companyId, Day = day.ToDateTime(TimeOnly.MinValue) }, transaction: tx, cancellationToken: ct));
        if (already) return ApiErrors.Conflict("ALREADY_CLOSED", req.Date + " has already been closed.");

        // Passing tx means a check whose table does not exist now throws instead of reading as
        // zero, as ScalarOrNullAsync only swallows that error outside a transaction.
        var status = await BuildStatusAsync(conn, companyId, day, today, ct, tx);
        var blocks = status.Checks.Where(c => c.Severity == "BLOCK").ToList();
        // Any BLOCK check stops the close with 422 regardless of AcknowledgeWarnings; the full
        // checklist is returned so the client can show every item.
        if (blocks.Count > 0)
            return Results.Json(new { error = "DAY_END_BLOCKED", message = "These must be fixed before the day can be closed: " + string.Join("; ", blocks.Select(b => b.Title)), checks = status.Checks }, statusCode: StatusCodes.Status422UnprocessableEntity);

        var warns = status.Checks.Where(c => c.Severity == "WARN").ToList();
        // Warnings alone give 409 until the client repeats the request with AcknowledgeWarnings
        // set; with no warnings the flag has no effect.
        if (warns.Count > 0 && !req.AcknowledgeWarnings)
            return Results.Json(new { error = "DAY_END_WARNINGS", message = "Some things are still open for this day. Review them, then close again to acknowledge.", checks = status.Checks }, statusCode: StatusCodes.Status409Conflict);

        // Closing is what turns the lock on. Remember what was set before so a reopen can put it back exactly.
        string? previousLock = null;
        var locked = false;
        if (req.LockBooks)
        {
            // The lock found is recorded even when it is not replaced below, so the stored row
            // shows the lock as it stood at close time.
            previousLock = status.BooksLockedUpTo;
            // Ordinal comparison matches date order when both values are yyyy-MM-dd strings. The
            // lock only moves forward: with no lock or an earlier one it becomes this day; an
            // equal or later lock is left alone and locked stays false.
            if (previousLock is null || string.CompareOrdinal(previousLock, req.Date.Trim()) < 0)
            {
                // Upsert: creates the posting.controls row holding only booksLockedUpTo, or sets
                // just that key in the existing JSON keeping its other keys, and revives a
                // soft-deleted row.
                await conn.ExecuteAsync(new CommandDefinition(
                    "INSERT INTO app_setting (company_id, key, value, updated_by)\r\n" +
                    "VALUES (@CompanyId, 'posting.controls', jsonb_build_object('booksLockedUpTo', @Day::text), @UserId)\r\n" +
                    "ON CONFLICT (company_id, key) DO UPDATE\r\n" +
                    "SET value = jsonb_set(COALESCE(app_setting.value, '{}'::jsonb), '{booksLockedUpTo}', to_jsonb(@Day::text)),\r\n" +
                    "    is_deleted = false, updated_by = EXCLUDED.updated_by",
                    new { CompanyId = companyId, Day = req.Date.Trim(), UserId = userId }, transaction: tx, cancellationToken: ct));
                // locked = true is what tells a later reopen that this close set the lock and must
                // undo it.
                locked = true;
            }
        }

        // Stores the exact summary and checklist this close evaluated, serialized with web
        // defaults so property names are camelCase; blank notes become null.
        var id = await conn.ExecuteScalarAsync<Guid>(new CommandDefinition(
            "INSERT INTO business_day_close (company_id, close_date, closed_by, notes, summary, checks, books_locked, previous_lock, updated_by)\r\n" +
            "VALUES (@CompanyId, @Day::date, @UserId, @Notes, @Summary::jsonb, @Checks::jsonb, @Locked, @PreviousLock, @UserId)\r\n" +
            "RETURNING id",
            new
            {
                CompanyId = companyId, Day = day.ToDateTime(TimeOnly.MinValue), UserId = userId,
                Notes = string.IsNullOrWhiteSpace(req.Notes) ? null : req.Notes.Trim(),
                Summary = JsonSerializer.Serialize(status.Summary, new JsonSerializerOptions(JsonSerializerDefaults.Web)),
                Checks = JsonSerializer.Serialize(status.Checks, new JsonSerializerOptions(JsonSerializerDefaults.Web)),
                Locked = locked, PreviousLock = previousLock
            }, transaction: tx, cancellationToken: ct));

        await tx.CommitAsync(ct);
        // Read back after commit, outside the transaction, to return the joined username in the
        // same shape as the history list.
        var row = await conn.QuerySingleAsync<CloseRow>(new CommandDefinition(CloseSelect + " WHERE d.id = @Id", new { Id = id }, cancellationToken: ct));
        return Results.Ok(ToDto(row));
    }

    // ----- reopen -----

    public static async Task<IResult> ReopenAsync(Guid id, DayEndReopenRequest req, IEntitlements ent, NpgsqlDataSource db, RequestScope scope, CancellationToken ct)
    {
        if (Gate(ent) is { } gate) return gate;
        var companyId = await scope.CompanyIdAsync(ct);
        var userId = await scope.UserIdAsync(ct);
        await using var conn = await db.OpenConnectionAsync(ct);
        // No day-end claim is taken here; the row lock below is what serializes reopens of the
        // same close.
        await using var tx = await conn.BeginTransactionAsync(ct);

        // FOR UPDATE holds this close row until commit, so a second concurrent reopen waits, then
        // sees REOPENED and gets NOT_CLOSED.
        var row = await conn.QuerySingleOrDefaultAsync<(DateTime Day, string Status, bool Locked, string? PreviousLock)?>(new CommandDefinition(
            "SELECT close_date AS Day, status AS Status, books_locked AS Locked, previous_lock AS PreviousLock\r\n" +
            "FROM business_day_close WHERE id = @Id AND company_id = @CompanyId AND NOT is_deleted FOR UPDATE",
            new { Id = id, CompanyId = companyId }, transaction: tx, cancellationToken: ct));
        // A row of another company or a soft-deleted row is reported as not found.
        if (row is null) return ApiErrors.NotFound("closed day not found.");
        if (row.Value.Status != "CLOSED") return ApiErrors.Conflict("NOT_CLOSED", "This day is not closed.");

        // Put the lock back exactly as it was - removed if there was none before.
        if (row.Value.Locked)
        {
            // The lock is matched as text, so the day is formatted in the same yyyy-MM-dd form the
            // close wrote.
            var day = DateOnly.FromDateTime(row.Value.Day).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
            // Only changes the setting while booksLockedUpTo still equals this day; if it has
            // since moved, the update matches nothing and the setting stays. A null previous lock
            // removes the key with the jsonb minus operator, otherwise the earlier date is written
            // back.
            await conn.ExecuteAsync(new CommandDefinition(
                "UPDATE app_setting\r\nSET value = CASE WHEN @Previous::text IS NULL THEN value - 'booksLockedUpTo'\r\n                 ELSE jsonb_set(value, '{booksLockedUpTo}', to_jsonb(@Previous::text)) END,\r\n    updated_by = @UserId\r\nWHERE company_id = @CompanyId AND key = 'posting.controls' AND NOT is_deleted AND value->>'booksLockedUpTo' = @Day",
                new { CompanyId = companyId, Previous = row.Value.PreviousLock, Day = day, UserId = userId }, transaction: tx, cancellationToken: ct));
        }

        // The reason becomes null when req is null or the reason is blank.
        await conn.ExecuteAsync(new CommandDefinition(
            "UPDATE business_day_close\r\nSET status = 'REOPENED', reopened_by = @UserId, reopened_at = now(), reopen_reason = @Reason, updated_by = @UserId\r\nWHERE id = @Id",
            new { Id = id, UserId = userId, Reason = string.IsNullOrWhiteSpace(req?.Reason) ? null : req.Reason!.Trim() }, transaction: tx, cancellationToken: ct));

        await tx.CommitAsync(ct);
        // Read back after commit so the response carries the new status and reopen fields.
        var closed = await conn.QuerySingleAsync<CloseRow>(new CommandDefinition(CloseSelect + " WHERE d.id = @Id", new { Id = id }, cancellationToken: ct));
        return Results.Ok(ToDto(closed));
    }

    // ----- building the day figure and its checklist -----

    /// <summary>
    /// The whole of the day end for one date: the figures a person would otherwise add up by hand, and the
    /// checklist of things that are normally left behind. Shared by the status screen and the close itself,
    /// so the number on screen is exactly the number that is stored.
    /// </summary>
    internal static async Task<DayEndStatusDto> BuildStatusAsync(NpgsqlConnection conn, Guid companyId, DateOnly day, DateOnly today, CancellationToken ct, NpgsqlTransaction? tx = null)
    {
        // The ISO form of the day is what the returned status reports as its date.
        var iso = day.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        // One parameter object for most queries; the day is passed as midnight and cast back to
        // date in SQL.
        var p = new { CompanyId = companyId, Day = day.ToDateTime(TimeOnly.MinValue) };

        // A CLOSED row for this exact day decides isClosed and the embedded close details.
        var closeRow = await conn.QueryFirstOrDefaultAsync<CloseRow>(new CommandDefinition(
            CloseSelect + "WHERE d.company_id = @CompanyId AND d.close_date = @Day::date AND d.status = 'CLOSED' AND NOT d.is_deleted", p, transaction: tx, cancellationToken: ct));

        // Latest closed day over all dates, independent of the day asked for.
        var lastClosed = await conn.ExecuteScalarAsync<DateTime?>(new CommandDefinition(
            "SELECT max(close_date) FROM business_day_close WHERE company_id = @CompanyId AND status = 'CLOSED' AND NOT is_deleted", p, transaction: tx, cancellationToken: ct));

        // The setting's VALUE, which is a JSON date string - not its UPDATED timestamp.
        var lockDate = await conn.ExecuteScalarAsync<string?>(new CommandDefinition(
            "SELECT value->>'booksLockedUpTo' FROM app_setting WHERE company_id = @CompanyId AND key = 'posting.controls' AND NOT is_deleted", p, transaction: tx, cancellationToken: ct));

        var checks = new List<DayEndCheckDto>();

        // Turns a count into a check row: count 0 gives severity OK with okText, count 3 with
        // severity WARN gives WARN with issueText. The backup and ledger rows are built directly
        // instead.
        void Check(string key, string title, int count, string okText, string issueText, string severity, string? link = null) =>
            checks.Add(new DayEndCheckDto(key, title, count == 0 ? "OK" : severity, count, count == 0 ? okText : issueText, link));

        // Drafts that could never have hit the books are not items to finish.
        var drafts = await conn.ExecuteScalarAsync<int>(new CommandDefinition(
            "SELECT count(*)::int FROM doc\r\nWHERE company_id = @CompanyId AND status = 'DRAFT' AND NOT is_deleted AND doc_date <= @Day::date AND NOT (doc_type = ANY(@Skip))",
            new { p.CompanyId, p.Day, Skip = NonLedgerDrafts }, transaction: tx, cancellationToken: ct));
        // Counts drafts of every type except NonLedgerDrafts dated on or before the day; a
        // warning, so it can be acknowledged.
        Check("drafts", "Unposted draft documents", drafts, "No drafts waiting.", $"{drafts} draft document(s) dated on or before this day are not posted. Post or delete them.", "WARN", "/sales/invoices");

        // Shifts opened on or before the day and not closed; one of the checks here that blocks
        // the close.
        var openShifts = await conn.ExecuteScalarAsync<int>(new CommandDefinition(
            "SELECT count(*)::int FROM pos_shift WHERE company_id = @CompanyId AND closed_at IS NULL AND NOT is_deleted AND opened_at::date <= @Day::date",
            p, transaction: tx, cancellationToken: ct));
        Check("pos-shifts", "Open POS shifts", openShifts, "Every POS shift is closed.", $"{openShifts} POS shift(s) are still open. Close each one so its cash is counted.", "BLOCK", "/pos");

        // Counts distinct branches with submitted or amended POS documents on exactly this day
        // that have no POS day_close row for that branch and date which is neither deleted nor
        // reopened.
        var posUnclosed = await conn.ExecuteScalarAsync<int>(new CommandDefinition(
            "SELECT count(DISTINCT d.branch_id)::int FROM doc d\r\nWHERE d.company_id = @CompanyId AND d.doc_type = 'POS' AND d.doc_date = @Day::date AND d.status IN ('SUBMITTED','AMENDED') AND NOT d.is_deleted\r\n  AND NOT EXISTS (SELECT 1 FROM day_close c WHERE c.company_id = d.company_id AND c.branch_id = d.branch_id\r\n                  AND c.close_date = d.doc_date AND NOT c.is_deleted AND c.reopened_at IS NULL)",
            p, transaction: tx, cancellationToken: ct));
        Check("pos-day-close", "POS day close", posUnclosed, "Every branch with POS sales has closed its day.", $"{posUnclosed} branch(es) had POS sales but have not done the POS day close.", "WARN", "/pos/day-close");

        // Counts every open session regardless of date; through ScalarOrZeroAsync, a missing table
        // gives 0 on the status path.
        var fieldSessionsOpen = await ScalarOrZeroAsync(conn, tx,
            "SELECT count(*)::int FROM van_session WHERE company_id = @CompanyId AND status = 'OPEN' AND NOT is_deleted", p, ct);
        Check("field-sessions", "Field sales sessions still out", fieldSessionsOpen, "No field sales session is open.", $"{fieldSessionsOpen} field sales session(s) are still open - the salesperson should send the day and close it.", "WARN", "/sales/field-sessions");

        // Pending approvals of any date are counted.
        var pendingApprovals = await ScalarOrZeroAsync(conn, tx,
            "SELECT count(*)::int FROM approval_request WHERE company_id = @CompanyId AND state = 'PENDING' AND NOT is_deleted", p, ct);
        Check("approvals", "Approvals waiting", pendingApprovals, "No approvals waiting.", $"{pendingApprovals} document(s) are still waiting for approval.", "WARN", "/approvals");

        // Cheques still REGISTERED or DEPOSITED whose due date is on or before the day.
        var cheques = await ScalarOrZeroAsync(conn, tx,
            "SELECT count(*)::int FROM pdc WHERE company_id = @CompanyId AND status IN ('REGISTERED','DEPOSITED') AND due_date <= @Day::date AND NOT is_deleted", p, ct);
        Check("cheques", "Cheques due and not cleared", cheques, "No cheque is overdue for clearing.", $"{cheques} post-dated cheque(s) are due on or before this day and not cleared yet.", "WARN", "/accounting/pdc");

        // Item/warehouse pairs whose summed qty_in minus qty_out is below zero over all ledger
        // rows, with no date bound; run directly, so a missing table raises an error.
        var negativeStock = await conn.ExecuteScalarAsync<int>(new CommandDefinition(
            "SELECT count(*)::int FROM (\r\n  SELECT 1 FROM stock_ledger WHERE company_id = @CompanyId AND NOT is_deleted\r\n  GROUP BY item_id, warehouse_id HAVING sum(qty_in - qty_out) < 0) x",
            p, transaction: tx, cancellationToken: ct));
        Check("negative-stock", "Negative stock", negativeStock, "No item is below zero.", $"{negativeStock} item/warehouse balance(s) are below zero - check the last movements.", "WARN", "/inventory/stock");

        // Sale lines on submitted or amended documents dated up to the day whose summed qty_delta
        // in the true-up ledger is still positive.
        var waitingCost = await ScalarOrZeroAsync(conn, tx,
            "SELECT count(*)::int FROM (\r\n  SELECT 1 FROM cost_trueup_ledger t\r\n  JOIN doc d ON d.id = t.sale_doc_id AND d.status IN ('SUBMITTED', 'AMENDED') AND NOT d.is_deleted\r\n  WHERE t.company_id = @CompanyId AND NOT t.is_deleted AND d.doc_date <= @Day::date\r\n  GROUP BY t.sale_doc_line_id HAVING sum(t.qty_delta) > 0) x", p, ct);
        Check("sales-waiting", "Sales waiting for a purchase", waitingCost, "No sale is waiting for a purchase.", $"{waitingCost} sale line(s) were invoiced before the goods were bought and still carry a provisional cost. Enter the purchase, or settle them from the waiting list.", "WARN", "/reports/sales-waiting");

        // The backup matters more on the day itself than on a back-dated one.
        if (day == today)
        {
            // Hours since the newest WRITTEN or VERIFIED backup, counting backups with no company
            // as well; null when there is none or, on the status path, when the table is absent.
            var hours = await ScalarOrNullAsync<double?>(conn, tx,
                "SELECT extract(epoch FROM (now() - max(finished_at))) / 3600.0 FROM backup_run\r\nWHERE status IN ('WRITTEN','VERIFIED') AND (company_id IS NULL OR company_id = @CompanyId)",
                p, ct);
            // Worked values: 40 hours gives WARN "The last backup is 40 hours old."; 12.34 gives
            // OK "Last backup 12.3 hours ago."; null gives WARN with count 1 and "No backup has
            // been taken yet."
            var stale = hours is null || hours > 36;
            checks.Add(new DayEndCheckDto("backup", "Backup", stale ? "WARN" : "OK", stale ? 1 : 0,
                hours is null ? "No backup has been taken yet." : stale ? $"The last backup is {hours:0} hours old." : $"Last backup {hours:0.#} hours ago.",
                "/settings/backup"));
        }

        // Rows from other modules are appended as returned, so the list order is the order shown;
        // the commission checks take no day, the card settlement checks take it.
        checks.AddRange(await CommissionApi.DayEndChecksAsync(conn, tx, companyId, ct));

        checks.AddRange(await CardSettlementsApi.DayEndChecksAsync(conn, tx, companyId, day, ct));

        // A journal that does not balance blocks the close: closing the day over it would only hide it.
        var ledgerDelta = await conn.ExecuteScalarAsync<decimal>(new CommandDefinition(
            "SELECT COALESCE(sum(debit - credit), 0) FROM gl_entry WHERE company_id = @CompanyId AND NOT is_deleted", p, transaction: tx, cancellationToken: ct));
        // Sums debit minus credit over every entry of the company, not only this day; any non-zero
        // difference becomes a BLOCK with count 1 and the amount to two decimals.
        checks.Add(new DayEndCheckDto("ledger", "Ledger balances", ledgerDelta == 0 ? "OK" : "BLOCK", ledgerDelta == 0 ? 0 : 1,
            ledgerDelta == 0 ? "Debits equal credits." : $"Debits and credits differ by {ledgerDelta:0.00}. Do not close - call support.", "/reports"));

        // The summary reads inside the same transaction as the checks when one is given.
        var summary = await BuildSummaryAsync(conn, tx, p, ct);

        var isClosed = closeRow is not null;
        // Mirrors the close's own gates apart from warnings: not already closed, not a future day,
        // no BLOCK row. Warnings never make canClose false.
        var canClose = !isClosed && day <= today && checks.All(c => c.Severity != "BLOCK");
        return new DayEndStatusDto(iso, today.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture), isClosed, closeRow is null ? null : ToDto(closeRow),
            lastClosed is null ? null : DateOnly.FromDateTime(lastClosed.Value).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture), lockDate, checks, summary, canClose);
    }

    /// <summary>
    /// Document figures cover only documents dated exactly on the day with status SUBMITTED or
    /// AMENDED, each total taken through MoneyMath.BaseDocTotalSql; balances are cumulative over GL
    /// entries whose document is dated on or before the day. p must carry CompanyId and Day.
    /// </summary>
    static async Task<DayEndSummaryDto> BuildSummaryAsync(NpgsqlConnection conn, NpgsqlTransaction? tx, object p, CancellationToken ct)
    {
        // FILTER clauses compute every figure in one pass over the day's documents; COALESCE gives
        // 0 for a type with no documents. Receipts, payments and expenses report totals without
        // counts.
        var d = await conn.QuerySingleAsync<DocFigures>(new CommandDefinition(
            $"SELECT\r\n  count(*) FILTER (WHERE doc_type = 'SI')::int                                       AS SalesCount,\r\n  COALESCE(sum({MoneyMath.BaseDocTotalSql("d", "taxable")}) FILTER (WHERE doc_type = 'SI'), 0)               AS SalesNet,\r\n  COALESCE(sum({MoneyMath.BaseDocTotalSql("d", "vat_total")}) FILTER (WHERE doc_type = 'SI'), 0)               AS SalesVat,\r\n  COALESCE(sum({MoneyMath.BaseDocTotalSql("d", "grand_total")}) FILTER (WHERE doc_type = 'SI'), 0)             AS SalesTotal,\r\n  count(*) FILTER (WHERE doc_type = 'SR')::int                                       AS ReturnsCount,\r\n  COALESCE(sum({MoneyMath.BaseDocTotalSql("d", "grand_total")}) FILTER (WHERE doc_type = 'SR'), 0)             AS ReturnsTotal,\r\n  count(*) FILTER (WHERE doc_type = 'POS')::int                                      AS PosCount,\r\n  COALESCE(sum({MoneyMath.BaseDocTotalSql("d", "grand_total")}) FILTER (WHERE doc_type = 'POS'), 0)            AS PosTotal,\r\n  count(*) FILTER (WHERE doc_type = 'PI')::int                                       AS PurchasesCount,\r\n  COALESCE(sum({MoneyMath.BaseDocTotalSql("d", "grand_total")}) FILTER (WHERE doc_type = 'PI'), 0)             AS PurchasesTotal,\r\n  COALESCE(sum({MoneyMath.BaseDocTotalSql("d", "grand_total")}) FILTER (WHERE doc_type = 'RV'), 0)             AS ReceiptsTotal,\r\n  COALESCE(sum({MoneyMath.BaseDocTotalSql("d", "grand_total")}) FILTER (WHERE doc_type = 'PV'), 0)             AS PaymentsTotal,\r\n  COALESCE(sum({MoneyMath.BaseDocTotalSql("d", "grand_total")}) FILTER (WHERE doc_type = 'EXP'), 0)            AS ExpensesTotal\r\nFROM doc d\r\nWHERE d.company_id = @CompanyId AND d.doc_date = @Day::date AND d.status IN ('SUBMITTED','AMENDED') AND NOT d.is_deleted",
            p, transaction: tx, cancellationToken: ct));

        // Payable uses credit minus debit so a normal credit balance shows as positive; the other
        // balances use debit minus credit. The inner join to doc counts only GL entries linked to
        // a document.
        var b = await conn.QuerySingleAsync<Balances>(new CommandDefinition(
            "SELECT\r\n  COALESCE(sum(g.debit - g.credit) FILTER (WHERE a.account_type = 'Cash'), 0)        AS Cash,\r\n  COALESCE(sum(g.debit - g.credit) FILTER (WHERE a.account_type = 'Bank'), 0)        AS Bank,\r\n  -- Same definition as the dashboard, Aging, Outstanding and the statements (LedgerBooksApi.PartyTypes): the control account\r\n  -- PLUS the party's advance account, so money paid ahead and not yet applied reduces what is shown as owed.\r\n  COALESCE(sum(g.debit - g.credit) FILTER (WHERE a.account_type IN ('Receivable', 'CustomerAdvance')), 0)  AS Receivable,\r\n  COALESCE(sum(g.credit - g.debit) FILTER (WHERE a.account_type IN ('Payable', 'SupplierAdvance')), 0)     AS Payable,\r\n  COALESCE(sum(g.debit - g.credit) FILTER (WHERE a.account_type = 'Inventory'), 0)   AS Inventory\r\nFROM gl_entry g\r\nJOIN account a ON a.id = g.account_id\r\nJOIN doc dd ON dd.id = g.doc_id\r\nWHERE g.company_id = @CompanyId AND NOT g.is_deleted AND dd.doc_date <= @Day::date",
            p, transaction: tx, cancellationToken: ct));

        // Positional arguments, so their order must follow DayEndSummaryDto's parameter order.
        return new DayEndSummaryDto(d.SalesCount, d.SalesNet, d.SalesVat, d.SalesTotal, d.ReturnsCount, d.ReturnsTotal, d.PosCount, d.PosTotal,
            d.PurchasesCount, d.PurchasesTotal, d.ReceiptsTotal, d.PaymentsTotal, d.ExpensesTotal, b.Cash, b.Bank, b.Receivable, b.Payable, b.Inventory);
    }

    static async Task<DateOnly> TodayAsync(NpgsqlConnection conn, CancellationToken ct)
    {
        // Runs on its own, outside any transaction, before the close begins one.
        var today = await conn.ExecuteScalarAsync<DateTime>(new CommandDefinition("SELECT CURRENT_DATE", cancellationToken: ct));
        return DateOnly.FromDateTime(today);
    }

    /// <summary>A date the caller typed, defaulting to the fallback when it is empty, and only a day.</summary>
    static bool TryDate(string? text, DateOnly? fallback, out DateOnly date)
    {
        // The fallback applies only to blank text; with a null fallback blank text goes on to
        // parsing and fails.
        if (string.IsNullOrWhiteSpace(text) && fallback is { } f) { date = f; return true; }
        // Surrounding whitespace is trimmed; the format is exact in the invariant culture, so a
        // single-digit month or a time part fails.
        return DateOnly.TryParseExact((text ?? "").Trim(), "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out date);
    }

    /// <summary>
    /// A null result, from a missing table or a NULL scalar, becomes 0; count(*) itself never
    /// returns NULL.
    /// </summary>
    static async Task<int> ScalarOrZeroAsync(NpgsqlConnection conn, NpgsqlTransaction? tx, string sql, object p, CancellationToken ct)
        => await ScalarOrNullAsync<int?>(conn, tx, sql, p, ct) ?? 0;

    /// <summary>
    /// One of the day-end checks reads a table that other slices own: cheques, approvals, field sales. If that
    /// slice is not deployed yet the table is missing, and the checklist should quietly omit the row rather
    /// than fail the whole day end. Only a missing table outside a transaction is swallowed - any other error
    /// still surfaces.
    /// </summary>
    static async Task<T> ScalarOrNullAsync<T>(NpgsqlConnection conn, NpgsqlTransaction? tx, string sql, object p, CancellationToken ct)
    {
        // Error 42P01 is undefined_table. It is swallowed only without a transaction, because a
        // failed statement aborts a PostgreSQL transaction and every later command in it would
        // fail too.
        try { return await conn.ExecuteScalarAsync<T>(new CommandDefinition(sql, p, transaction: tx, cancellationToken: ct)); }
        catch (PostgresException ex) when (ex.SqlState == "42P01" && tx is null) { return default!; }
    }

    /// <summary>Draft documents that never post an entry - quotations, sales orders, proforma drafts and purchase orders.</summary>
    static readonly string[] NonLedgerDrafts = { "SQ", "SO", "PFI", "PO" };

    /// <summary>
    /// The timestamps are marked as UTC without shifting their value; CloseDate keeps only its date
    /// part.
    /// </summary>
    static DayEndCloseDto ToDto(CloseRow r) => new(
        Id: r.Id,
        CloseDate: DateOnly.FromDateTime(r.CloseDate).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
        Status: r.Status,
        ClosedBy: r.ClosedBy,
        ClosedAt: new DateTimeOffset(DateTime.SpecifyKind(r.ClosedAt, DateTimeKind.Utc)),
        Notes: r.Notes,
        BooksLocked: r.BooksLocked,
        ReopenedAt: r.ReopenedAt is { } x ? new DateTimeOffset(DateTime.SpecifyKind(x, DateTimeKind.Utc)) : null,
        ReopenReason: r.ReopenReason);

    /// <summary>
    /// Dapper fills these by the column aliases in CloseSelect; the string defaults keep them
    /// non-null when a column is null.
    /// </summary>
    sealed class CloseRow
    {
        public Guid Id { get; set; }
        public DateTime CloseDate { get; set; }
        public string Status { get; set; } = "";
        public string ClosedBy { get; set; } = "";
        public DateTime ClosedAt { get; set; }
        public string? Notes { get; set; }
        public bool BooksLocked { get; set; }
        public DateTime? ReopenedAt { get; set; }
        public string? ReopenReason { get; set; }
    }

    /// <summary>
    /// Property names must match the aliases in BuildSummaryAsync's document query, as Dapper maps
    /// by name.
    /// </summary>
    sealed class DocFigures
    {
        public int SalesCount { get; set; }
        public decimal SalesNet { get; set; }
        public decimal SalesVat { get; set; }
        public decimal SalesTotal { get; set; }
        public int ReturnsCount { get; set; }
        public decimal ReturnsTotal { get; set; }
        public int PosCount { get; set; }
        public decimal PosTotal { get; set; }
        public int PurchasesCount { get; set; }
        public decimal PurchasesTotal { get; set; }
        public decimal ReceiptsTotal { get; set; }
        public decimal PaymentsTotal { get; set; }
        public decimal ExpensesTotal { get; set; }
    }

    /// <summary>
    /// Filled by name from the balance query's aliases; Payable is the credit-minus-debit figure.
    /// </summary>
    sealed class Balances
    {
        public decimal Cash { get; set; }
        public decimal Bank { get; set; }
        public decimal Receivable { get; set; }
        public decimal Payable { get; set; }
        public decimal Inventory { get; set; }
    }
}
