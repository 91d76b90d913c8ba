/*
 * Serves the point-of-sale shift and cash-drawer endpoints over PostgreSQL through Dapper.
 * MapTalroriaPos attaches the handlers to an endpoint builder. Each handler checks the POS feature
 * entitlement, validates its input, resolves company and user from RequestScope, opens its own
 * connection and runs parameterised SQL. The pos_shift table is the state they share: opening a
 * shift inserts a row, the drawer kick and the current-shift lookup read the open row, and the
 * list joins shifts with sales, refunds and cash movements to derive totals. A shift counts as
 * open only while closed_at is NULL and the row is not soft-deleted, and money is rounded to the
 * company's decimals.
 */
using Dapper;
using Npgsql;
using Talroria.Contracts;
using Talroria.Edge.Domain;
using Talroria.Edge.Printing;
using Talroria.Edge.Security;

namespace Talroria.Edge.Api;

// POS shifts and the day-close guard.
public static partial class PosApi
{

    /// <summary>
    /// Routes are given without a leading slash, so they resolve relative to whatever prefix the
    /// supplied builder already carries.
    /// </summary>
    public static void MapTalroriaPos(this IEndpointRouteBuilder api)
    {
        api.MapPost("pos/shifts/open", OpenShiftAsync);
        api.MapPost("pos/drawer", KickDrawerAsync);
        api.MapGet("pos/shifts", ListShiftsAsync);
        api.MapGet("pos/shifts/current", CurrentShiftAsync);
        api.MapPost("pos/sales", SubmitSaleAsync);
        api.MapPromotions();
        api.MapPost("pos/returns", ReturnAsync);
        api.MapPost("pos/cancellations", CancelReceiptAsync);
        api.MapGet("pos/shifts/{id:guid}/z", ZReportAsync);
        api.MapPost("pos/shifts/{id:guid}/close", CloseShiftAsync);
        api.MapTalroriaPosTiles();
    }

    /// <summary>
    /// Opens a shift for a terminal after checking that the terminal has no open shift and that the
    /// business day is not locked by a day close. It returns the stored id and opened_at.
    /// </summary>
    public static async Task<IResult> OpenShiftAsync(
        PosShiftOpenRequest req,
        IEntitlements ent,
        NpgsqlDataSource db,
        RequestScope scope,
        CancellationToken ct)
    {
        if (ApiErrors.FeatureGate(ent, Feature.Pos) is { } denied) return denied;
        var terminal = req.Terminal?.Trim();
        if (string.IsNullOrWhiteSpace(terminal)) return ApiErrors.Validation("terminal is required.");
        if (req.OpeningFloat < 0) return ApiErrors.Validation("openingFloat cannot be negative.");
        // With no date, the business date defaults to today's local date. An unparseable date
        // returns the error produced by ParseDateOrDefault.
        var (businessDate, dateError) = ParseDateOrDefault(req.Date, EdgeClock.LocalToday, "date");
        if (dateError is not null)
            return dateError;
        // A shift opened for today is stamped with the current UTC time. A back-dated shift is
        // stamped at 12:00 local on its business date, far from both midnights, so the converted
        // UTC instant stays on that calendar date for offsets under twelve hours.
        var requestedOpenedAt = string.IsNullOrWhiteSpace(req.Date) || businessDate == EdgeClock.LocalToday
            ? EdgeClock.UtcNow.UtcDateTime
            : EdgeClock.LocalToUtc(businessDate, new TimeOnly(12, 0));

        var companyId = await scope.CompanyIdAsync(ct);
        var userId = await scope.UserIdAsync(ct);
        await using var conn = await db.OpenConnectionAsync(ct);
        var money = await CompanyMoneyAsync(conn, companyId, ct);
        // The float is rounded to the company's currency decimals before storage. Negativity is
        // checked on the raw value beforehand.
        var openingFloat = money.Round(req.OpeningFloat);

        // at most one open shift per terminal
        var existing = await conn.ExecuteScalarAsync<Guid?>(new CommandDefinition(
            """
            SELECT id FROM pos_shift
            WHERE company_id = @CompanyId AND terminal = @Terminal
              AND closed_at IS NULL AND NOT is_deleted
            LIMIT 1
            """,
            new { CompanyId = companyId, Terminal = terminal },
            cancellationToken: ct));
        if (existing is not null)
            return ApiErrors.Conflict("ALREADY_OPEN", $"an open shift already exists for terminal '{terminal}' — close it before opening a new one.");

        // The day-close check uses the company's first branch, and the new shift is stored under
        // that same branch.
        var branchId = await FirstBranchIdAsync(conn, companyId, ct);
        var closeRejection = await RejectLockedDayCloseAsync(conn, companyId, branchId, businessDate, ct);
        if (closeRejection is not null) return closeRejection;

        // declared_cash is seeded with the opening float. ListShiftsAsync uses
        // COALESCE(declared_cash, opening_float) as the base of expected cash, so an untouched
        // shift starts from its float.
        var shift = await conn.QuerySingleAsync<(Guid Id, DateTime OpenedAt)>(new CommandDefinition(
            """
            INSERT INTO pos_shift
              (company_id, branch_id, terminal, opened_by, opened_at, opening_float, declared_cash, updated_by)
            VALUES
              (@CompanyId, @BranchId, @Terminal, @UserId, @OpenedAt, @OpeningFloat, @OpeningFloat, @UserId)
            RETURNING id, opened_at
            """,
            new
            {
                CompanyId = companyId,
                BranchId = branchId,
                Terminal = terminal,
                OpenedAt = requestedOpenedAt,
                OpeningFloat = openingFloat,
                UserId = userId,
            },
            cancellationToken: ct));

        // OpenedAt comes back from RETURNING, meaning the value as the database stored it.
        return Results.Ok(new PosShiftOpenResult(shift.Id, terminal, shift.OpenedAt));
    }

    // GET /api/v1/pos/shifts — the history list (most recent first, bounded by `limit`).
    // `status`: OPEN | CLOSED | ALL (default ALL); from/to: dates on shift open date; terminal: exact match.
    public static async Task<IResult> ListShiftsAsync(
        string? from,
        string? to,
        string? status,
        string? terminal,
        int? limit,
        IEntitlements ent,
        NpgsqlDataSource db,
        RequestScope scope,
        CancellationToken ct)
    {
        // Returns the matching shifts with per-shift sales and cash figures, plus a summary over
        // the returned rows.
        if (ApiErrors.FeatureGate(ent, Feature.Pos) is { } denied) return denied;

        var statusFilter = string.IsNullOrWhiteSpace(status) ? null : status.Trim().ToUpperInvariant();
        if (statusFilter is not (null or "OPEN" or "CLOSED" or "ALL"))
            return ApiErrors.Validation("status must be OPEN, CLOSED or ALL.");
        // ALL becomes null, and a null status disables the status filter in SQL.
        if (statusFilter == "ALL") statusFilter = null;

        // Both bounds default to today, so a call with neither returns only shifts opened today. A
        // from later than to is rejected.
        var (fromDate, fromError) = ParseDateOrDefault(from, EdgeClock.LocalToday, "from");
        if (fromError is not null)
            return fromError;
        var (toDate, toError) = ParseDateOrDefault(to, EdgeClock.LocalToday, "to");
        if (toError is not null)
            return toError;
        if (fromDate > toDate)
            return ApiErrors.Validation("from must be on or before to.");

        // The limit defaults to 200 and is clamped, so 0 becomes 1 and 1000 becomes 500.
        var take = Math.Clamp(limit ?? 200, 1, 500);
        var terminalFilter = string.IsNullOrWhiteSpace(terminal) ? null : terminal.Trim();

        var companyId = await scope.CompanyIdAsync(ct);
        await using var conn = await db.OpenConnectionAsync(ct);
        var money = await CompanyMoneyAsync(conn, companyId, ct);
        // A closed shift with an expectedCash value in its z_report reports that stored figure.
        // Otherwise expected cash is base + cash sale payments - cash refunds + PAID_IN movements
        // - every other posted movement. For example, 100 + 250 - 30 + 20 - 50 = 290. The lateral
        // subqueries are aggregates without GROUP BY, so each shift gets exactly one row, and NULL
        // sums from shifts without sales are COALESCEd to zero. Sales and refunds link to a shift
        // through extra->>'shiftId'. First and last document numbers order by posted_at with nulls
        // last, then by doc_no.
        var rows = (await conn.QueryAsync<PosShiftListRowDto>(new CommandDefinition(
            """
            SELECT s.id AS ShiftId,
                   s.terminal AS Terminal,
                   s.opened_at AS OpenedAt,
                   s.closed_at AS ClosedAt,
                   s.opening_float AS OpeningFloat,
                   CASE WHEN s.closed_at IS NOT NULL AND s.z_report->>'expectedCash' IS NOT NULL
                        THEN (s.z_report->>'expectedCash')::numeric
                        ELSE ROUND(COALESCE(s.declared_cash, s.opening_float) + COALESCE(a.cash_total, 0) - COALESCE(a.cash_refunds, 0)
                               + COALESCE((SELECT SUM(CASE WHEN m.kind = 'PAID_IN' THEN m.amount ELSE -m.amount END) FROM pos_cash_movement m
                                           WHERE m.shift_id = s.id AND m.status = 'POSTED' AND NOT m.is_deleted), 0), @Decimals::int) END AS ExpectedCash,
                   s.counted_cash AS CountedCash,
                   s.over_short AS OverShort,
                   COALESCE(a.sales_count, 0)::int AS SalesCount,
                   ROUND(COALESCE(a.gross, 0), @Decimals::int) AS Gross,
                   ROUND(COALESCE(a.net, 0), @Decimals::int) AS Net,
                   ROUND(COALESCE(a.vat, 0), @Decimals::int) AS Vat,
                   a.first_doc_no AS FirstDocNo,
                   a.last_doc_no AS LastDocNo
            FROM pos_shift s
            LEFT JOIN LATERAL (
              SELECT da.sales_count, da.gross, da.net, da.vat, da.first_doc_no, da.last_doc_no,
                     ca.cash_total, rf.cash_refunds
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
              CROSS JOIN (
                -- cash handed back on POS refunds (SR stamped with this shift): leaves the drawer, so it is not expected to be counted
                SELECT SUM(pay.amount) AS cash_refunds
                FROM doc_payment pay
                JOIN doc d ON d.id = pay.doc_id
                WHERE d.company_id = s.company_id AND d.doc_type = 'SR'
                  AND d.status IN ('SUBMITTED','AMENDED') AND NOT d.is_deleted AND NOT pay.is_deleted
                  AND d.extra->>'shiftId' = s.id::text AND d.extra->>'posAction' = 'RETURN' AND pay.mode = 'CASH'
              ) rf
            ) a ON true
            WHERE s.company_id = @CompanyId AND NOT s.is_deleted
              AND s.opened_at::date BETWEEN @From::date AND @To::date
              AND (@Terminal IS NULL OR s.terminal = @Terminal)
              AND (@Status IS NULL OR (@Status = 'OPEN' AND s.closed_at IS NULL)
                   OR (@Status = 'CLOSED' AND s.closed_at IS NOT NULL))
            ORDER BY s.opened_at DESC
            LIMIT @Limit
            """,
            new
            {
                CompanyId = companyId,
                From = fromDate.ToString("yyyy-MM-dd"),
                To = toDate.ToString("yyyy-MM-dd"),
                Terminal = terminalFilter,
                Status = statusFilter,
                Limit = take,
                money.Decimals,
            },
            cancellationToken: ct))).AsList();
        // The summary is computed after this masking, so it sums the values as returned (a masked
        // open shift's ExpectedCash is zero).
        rows = PosCashApi.MaskOpenExpected(rows, await PosCashApi.HideExpectedAsync(conn, companyId, scope, ct));

        // Counts and totals cover only the rows on this page, which is capped by the limit, not
        // every shift matching the filters.
        var summary = new PosShiftSummaryDto(
            rows.Count(r => r.ClosedAt is null),
            rows.Count(r => r.ClosedAt is not null),
            money.Round(rows.Sum(r => r.Gross)),
            money.Round(rows.Sum(r => r.Net)),
            money.Round(rows.Sum(r => r.Vat)),
            money.Round(rows.Sum(r => r.ExpectedCash)),
            money.Round(rows.Sum(r => r.CountedCash ?? 0m)),
            money.Round(rows.Sum(r => r.OverShort ?? 0m)));

        return Results.Ok(new PosShiftListDto(summary, rows));
    }

    /// <summary>
    /// Returns the open shift for a terminal, or a 200 response with a null body when there is
    /// none.
    /// </summary>
    public static async Task<IResult> CurrentShiftAsync(
        string terminal,
        IEntitlements ent,
        NpgsqlDataSource db,
        RequestScope scope,
        CancellationToken ct)
    {
        if (ApiErrors.FeatureGate(ent, Feature.Pos) is { } denied) return denied;
        if (string.IsNullOrWhiteSpace(terminal)) return ApiErrors.Validation("terminal query parameter is required.");

        var companyId = await scope.CompanyIdAsync(ct);
        await using var conn = await db.OpenConnectionAsync(ct);
        // The terminal is trimmed before matching. OpenShiftAsync rejects a second open shift per
        // terminal, so at most one row is expected here.
        var row = await conn.QuerySingleOrDefaultAsync<ShiftRow>(new CommandDefinition(
            """
            SELECT id AS Id, terminal AS Terminal, branch_id AS BranchId, opened_at AS OpenedAt,
                   opening_float AS OpeningFloat, declared_cash AS DeclaredCash,
                   counted_cash AS CountedCash, over_short AS OverShort, closed_at AS ClosedAt,
                   z_report::text AS ZReport
            FROM pos_shift
            WHERE company_id = @CompanyId AND terminal = @Terminal
              AND closed_at IS NULL AND NOT is_deleted
            LIMIT 1
            """,
            new { CompanyId = companyId, Terminal = terminal.Trim() },
            cancellationToken: ct));

        if (row is null) return Results.Ok<PosShiftDto?>(null);
        // Money settings are loaded only when a shift exists, because they are needed only to
        // round its opening float.
        var money = await CompanyMoneyAsync(conn, companyId, ct);

        // Only id, terminal, opened_at and the rounded opening float are returned, even though the
        // row reads more columns.
        return Results.Ok<PosShiftDto?>(new PosShiftDto(row.Id, row.Terminal, row.OpenedAt, money.Round(row.OpeningFloat)));
    }
}
