using Dapper;
using Npgsql;
using Talroria.Contracts;
using Talroria.Edge.Domain;
using Talroria.Edge.Infrastructure;
using Talroria.Edge.Printing;
using Talroria.Edge.Security;

namespace Talroria.Edge.Api;

/// <summary>
/// Cash management: shift open / close / current / list / Z-report, POS sales, returns,
/// cancellations and drawer kick. Every route is gated behind <see cref="Feature.CashManagement"/>;
/// every handler scopes queries by the company resolved through <see cref="RequestScope"/>.
/// Endpoints live under the /api/v1 group.
/// </summary>
public static partial class PosApi
{
    private const string PosSaleSubmitEndpoint = "/api/v1/pos/sales";
    private const string PosReturnSubmitEndpoint = "/api/v1/pos/returns";

    public static void MapTalroriaPos(this IEndpointRouteBuilder api)
    {
        api.MapPost("pos/shifts/open", OpenShiftAsync);
        api.MapPost("pos/drawer", KickDrawerAsync);
        api.MapGet("pos/shifts", ListShiftsAsync);
        api.MapGet("pos/shifts/current", CurrentShiftAsync);
        api.MapPost("pos/sales", SubmitSaleAsync);
        api.MapPost("pos/returns", SubmitReturnAsync);
        api.MapPost("pos/cancellations", CancelReceiptAsync);
        api.MapGet("pos/shifts/{id:guid}/z", ZReportAsync);
        api.MapPost("pos/shifts/{id:guid}/close", CloseShiftAsync);
    }

    public static async Task<IResult> KickDrawerAsync(
        CashDrawerKickRequestDto req,
        IEntitlements ent,
        NpgsqlDataSource db,
        RequestScope scope,
        ICashDrawerDriver drawer,
        IAuditWriter audit,
        CancellationToken ct)
    {
        if (ApiErrors.FeatureGate(ent, Feature.CashManagement) is { } denied)
            return denied;
        if (req == null)
            return ApiErrors.Validation("body is required.");

        // Reason is normalised so "cash-sale", " Cash_Sale " and "CASH_SALE" all compare equal; a
        // null reason becomes empty and fails validation.
        var reason = (req.Reason ?? "").Trim().ToUpperInvariant().Replace('-', '_');
        if (reason is not ("DEMAND" or "CASH_SALE"))
            return ApiErrors.Validation("reason must be DEMAND or CASH_SALE.");

        var companyId = await scope.CompanyIdAsync(ct);
        var userId = await scope.UserIdAsync(ct);
        await using var conn = await db.OpenConnectionAsync(ct);
        // The shift must be open, not deleted and opened by the calling user. An explicit shiftId
        // wins over terminal; with neither, terminal is null and no row matches, so the call ends
        // as NO_OPEN_SHIFT. Newest opened_at wins if several match.
        var shiftId = await conn.ExecuteScalarAsync<Guid?>(new CommandDefinition(
            @"SELECT id
FROM pos_shift
WHERE company_id = @CompanyId
  AND opened_by = @UserId
  AND closed_at IS NULL
  AND NOT is_deleted
  AND ((@ShiftId IS NOT NULL AND id = @ShiftId)
       OR (@ShiftId IS NULL AND terminal = @Terminal))
ORDER BY opened_at DESC
LIMIT 1",
            new
            {
                CompanyId = companyId,
                UserId = userId,
                req.ShiftId,
                Terminal = string.IsNullOrWhiteSpace(req.Terminal) ? null : req.Terminal.Trim()
            },
            cancellationToken: ct));
        if (shiftId is null)
            return ApiErrors.Conflict("NO_OPEN_SHIFT", "Open a POS shift for this cashier before opening the cash drawer.");

        var settings = await AppSettingsApi.LoadPosAsync(conn, companyId, ct);
        // NEVER is checked before the reason, so both DEMAND and CASH_SALE are refused as a
        // conflict when drawer control is off.
        if (settings.DrawerTrigger == "NEVER")
            return ApiErrors.Conflict("DRAWER_DISABLED", "Cash drawer control is disabled in Settings > POS Behaviour.");
        // A CASH_SALE kick that policy does not allow returns 200 with a false result rather than
        // an error, so a sale flow can carry on without the drawer opening. DEMAND kicks pass
        // whenever the trigger is not NEVER.
        if (reason == "CASH_SALE" && settings.DrawerTrigger != "CASH")
            return Results.Ok(new CashDrawerKickResultDto(false, "", "Cash-sale drawer opening is disabled by policy."));

        var result = await drawer.KickAsync(
            string.IsNullOrWhiteSpace(settings.DrawerPrinterName) ? null : settings.DrawerPrinterName,
            settings.DrawerPulsePin,
            ct);
        if (!result.Succeeded)
            return ApiErrors.Conflict("DRAWER_KICK_FAILED", result.Detail);

        // The audit entry is written only after a successful kick and is keyed to the shift, not
        // the user.
        await audit.WriteAsync("pos.drawer.kick", "pos_shift", shiftId, new
        {
            reason,
            printer = result.Printer,
            pin = settings.DrawerPulsePin
        }, ct);
        return Results.Ok(new CashDrawerKickResultDto(true, result.Printer, result.Detail));
    }

    public static async Task<IResult> OpenShiftAsync(
        PosShiftOpenRequest req,
        IEntitlements ent,
        NpgsqlDataSource db,
        RequestScope scope,
        CancellationToken ct)
    {
        if (ApiErrors.FeatureGate(ent, Feature.CashManagement) is { } denied)
            return denied;

        var terminal = req.Terminal?.Trim();
        if (string.IsNullOrWhiteSpace(terminal))
            return ApiErrors.Validation("terminal is required.");
        if (req.OpeningFloat < 0)
            return ApiErrors.Validation("openingFloat cannot be negative.");

        // An explicit date opens the shift at 12:00 UTC on that day, so back-dated shifts land
        // mid-day; with no date the current UTC time of day is kept on today's local date.
        if (ParseDateOrDefault(req.Date, DateOnly.FromDateTime(DateTime.Today), "date") is var (businessDate, dateError) && dateError is not null)
            return dateError;
        var requestedOpenedAt = string.IsNullOrWhiteSpace(req.Date)
            ? businessDate.ToDateTime(TimeOnly.FromDateTime(DateTime.UtcNow), DateTimeKind.Utc)
            : businessDate.ToDateTime(new TimeOnly(12, 0), DateTimeKind.Utc);

        var companyId = await scope.CompanyIdAsync(ct);
        var userId = await scope.UserIdAsync(ct);
        await using var conn = await db.OpenConnectionAsync(ct);
        var money = await CompanyMoneyAsync(conn, companyId, ct);
        // The float is rounded to the company's money precision before it is stored, so the stored
        // and returned amounts use that precision.
        var openingFloat = money.Round(req.OpeningFloat);

        // One open shift per terminal per company.
        var alreadyOpen = await conn.ExecuteScalarAsync<Guid?>(new CommandDefinition(
            @"SELECT id FROM pos_shift
WHERE company_id = @CompanyId AND terminal = @Terminal
  AND closed_at IS NULL AND NOT is_deleted
LIMIT 1",
            new { CompanyId = companyId, Terminal = terminal },
            cancellationToken: ct));
        if (alreadyOpen is not null)
            return ApiErrors.Conflict("ALREADY_OPEN",
                $"an open shift already exists for terminal '{terminal}' — close it before opening a new one.");

        // The shift is tied to the company's first branch, and a locked day close for that branch
        // and business date blocks the open.
        var branchId = await FirstBranchIdAsync(conn, companyId, ct);
        if (await RejectLockedDayCloseAsync(conn, companyId, branchId, businessDate, ct) is { } lockedError)
            return lockedError;

        // declared_cash starts equal to the opening float; the list's expected cash adds cash
        // payments on top of it.
        var (id, openedAt) = await conn.QuerySingleAsync<(Guid, DateTime)>(new CommandDefinition(
            @"INSERT INTO pos_shift
  (company_id, branch_id, terminal, opened_by, opened_at, opening_float, declared_cash, updated_by)
VALUES
  (@CompanyId, @BranchId, @Terminal, @UserId, @OpenedAt, @OpeningFloat, @OpeningFloat, @UserId)
RETURNING id, opened_at",
            new
            {
                CompanyId = companyId,
                BranchId = branchId,
                Terminal = terminal,
                OpenedAt = requestedOpenedAt,
                OpeningFloat = openingFloat,
                UserId = userId
            },
            cancellationToken: ct));

        return Results.Ok(new PosShiftOpenResult(id, terminal, openedAt));
    }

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
        if (ApiErrors.FeatureGate(ent, Feature.CashManagement) is { } denied)
            return denied;

        // ALL is accepted but treated like no filter; anything other than OPEN, CLOSED or ALL is
        // rejected.
        var statusFilter = string.IsNullOrWhiteSpace(status) ? null : status.Trim().ToUpperInvariant();
        if (statusFilter is not (null or "OPEN" or "CLOSED" or "ALL"))
            return ApiErrors.Validation("status must be OPEN, CLOSED or ALL.");
        if (statusFilter == "ALL")
            statusFilter = null;

        // Both bounds default to today, so with no dates only shifts opened today are listed.
        // Filtering uses opened_at cast to a date in the database.
        if (ParseDateOrDefault(from, DateOnly.FromDateTime(DateTime.Today), "from") is var (fromDate, fromError) && fromError is not null)
            return fromError;
        if (ParseDateOrDefault(to, DateOnly.FromDateTime(DateTime.Today), "to") is var (toDate, toError) && toError is not null)
            return toError;
        if (fromDate > toDate)
            return ApiErrors.Validation("from must be on or before to.");

        // limit defaults to 200 and is clamped to 1..500; 0 becomes 1 and 1000 becomes 500.
        var take = Math.Clamp(limit ?? 200, 1, 500);
        var terminalFilter = string.IsNullOrWhiteSpace(terminal) ? null : terminal.Trim();
        var companyId = await scope.CompanyIdAsync(ct);
        await using var conn = await db.OpenConnectionAsync(ct);
        var money = await CompanyMoneyAsync(conn, companyId, ct);
        // One lateral pass per selected shift: its submitted POS sales totals plus the CASH
        // payment subtotal inside that same shift.
        var rows = (await conn.QueryAsync<PosShiftListRowDto>(new CommandDefinition(
            @"SELECT s.id AS ShiftId,
       s.terminal AS Terminal,
       s.opened_at AS OpenedAt,
       s.closed_at AS ClosedAt,
       s.opening_float AS OpeningFloat,
       ROUND(COALESCE(s.declared_cash, s.opening_float) + COALESCE(a.cash_total, 0), @Decimals::int) AS ExpectedCash,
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
WHERE s.company_id = @CompanyId AND NOT s.is_deleted
  AND s.opened_at::date BETWEEN @From::date AND @To::date
  AND (@Terminal IS NULL OR s.terminal = @Terminal)
  AND (@Status IS NULL OR (@Status = 'OPEN' AND s.closed_at IS NULL)
       OR (@Status = 'CLOSED' AND s.closed_at IS NOT NULL))
ORDER BY s.opened_at DESC
LIMIT @Limit",
            new
            {
                CompanyId = companyId,
                From = fromDate.ToString("yyyy-MM-dd"),
                To = toDate.ToString("yyyy-MM-dd"),
                Terminal = terminalFilter,
                Status = statusFilter,
                Limit = take,
                money.Decimals
            },
            cancellationToken: ct))).AsList();

        // Open and closed counts and the totals cover only the rows returned, so a clamped limit
        // can leave shifts in the date range out of the summary. Missing counted cash or
        // over/short add as 0.
        var summary = new PosShiftSummaryDto(
            rows.Count(r => r.ClosedAt == null),
            rows.Count(r => r.ClosedAt != null),
            money.Round(rows.Sum(r => r.Gross)),
            money.Round(rows.Sum(r => r.Net)),
            money.Round(rows.Sum(r => r.Vat)),
            money.Round(rows.Sum(r => r.ExpectedCash)),
            money.Round(rows.Sum(r => r.CountedCash ?? 0m)),
            money.Round(rows.Sum(r => r.OverShort ?? 0m)));

        return Results.Ok(new PosShiftListDto(summary, rows));
    }

    public static async Task<IResult> CurrentShiftAsync(
        string? terminal,
        IEntitlements ent,
        NpgsqlDataSource db,
        RequestScope scope,
        CancellationToken ct)
    {
        if (ApiErrors.FeatureGate(ent, Feature.CashManagement) is { } denied)
            return denied;
        // Only the terminal is matched, not the user, so any cashier in the company sees the open
        // shift of that terminal.
        if (string.IsNullOrWhiteSpace(terminal))
            return ApiErrors.Validation("terminal query parameter is required.");

        var companyId = await scope.CompanyIdAsync(ct);
        await using var conn = await db.OpenConnectionAsync(ct);
        var row = await conn.QuerySingleOrDefaultAsync<ShiftRow>(new CommandDefinition(
            @"SELECT id AS Id, terminal AS Terminal, branch_id AS BranchId, opened_at AS OpenedAt,
       opening_float AS OpeningFloat, declared_cash AS DeclaredCash,
       counted_cash AS CountedCash, over_short AS OverShort, closed_at AS ClosedAt,
       z_report::text AS ZReport
FROM pos_shift
WHERE company_id = @CompanyId AND terminal = @Terminal
  AND closed_at IS NULL AND NOT is_deleted
LIMIT 1",
            new { CompanyId = companyId, Terminal = terminal.Trim() },
            cancellationToken: ct));

        // No open shift gives 200 with a null body rather than 404.
        if (row == null)
            return Results.Ok((PosShiftDto?)null);
        var money = await CompanyMoneyAsync(conn, companyId, ct);
        return Results.Ok(new PosShiftDto(row.Id, row.Terminal, row.OpenedAt, money.Round(row.OpeningFloat)));
    }
}
