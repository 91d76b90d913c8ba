/*
 * Opens the cash drawer on request for the current cashier of the resolved company. The handler
 * checks the cash-management gate and the reason, then requires an open, undeleted shift opened by
 * this user. It then reads the company's POS drawer settings, pulses the drawer through the
 * driver, and writes an audit entry tied to that shift only after the pulse succeeds.
 */
using Dapper;
using Npgsql;
using Talroria.Contracts;
using Talroria.Edge.Domain;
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

        // Null becomes empty and is rejected; for example " cash-sale " normalizes to "CASH_SALE".
        var reason = (req.Reason ?? "").Trim().ToUpperInvariant().Replace('-', '_');
        if (reason is not ("DEMAND" or "CASH_SALE"))
            return ApiErrors.Validation("reason must be DEMAND or CASH_SALE.");

        var companyId = await scope.CompanyIdAsync(ct);
        var userId = await scope.UserIdAsync(ct);
        await using var conn = await db.OpenConnectionAsync(ct);
        // A given ShiftId must match that exact shift; otherwise the terminal is used, and a blank
        // terminal becomes NULL, which matches no row because SQL never treats terminal = NULL as
        // true. The newest open shift wins.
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
        // NEVER blocks both reasons.
        if (settings.DrawerTrigger == "NEVER")
            return ApiErrors.Conflict("DRAWER_DISABLED", "Cash drawer control is disabled in Settings > POS Behaviour.");
        // A CASH_SALE kick is allowed only when the trigger is CASH; otherwise the handler returns
        // a success status with a false result instead of an error.
        if (reason == "CASH_SALE" && settings.DrawerTrigger != "CASH")
            return Results.Ok(new CashDrawerKickResultDto(false, "", "Cash-sale drawer opening is disabled by policy."));

        // A blank printer name is passed as null.
        var result = await drawer.KickAsync(
            string.IsNullOrWhiteSpace(settings.DrawerPrinterName) ? null : settings.DrawerPrinterName,
            settings.DrawerPulsePin,
            ct);
        if (!result.Succeeded)
            return ApiErrors.Conflict("DRAWER_KICK_FAILED", result.Detail);

        await audit.WriteAsync("pos.drawer.kick", "pos_shift", shiftId, new
        {
            reason,
            printer = result.Printer,
            pin = settings.DrawerPulsePin
        }, ct);
        return Results.Ok(new CashDrawerKickResultDto(true, result.Printer, result.Detail));
    }
}
