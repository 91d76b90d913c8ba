/*
 * Serves the point-of-sale counter with three endpoints: one lists the users who may work the
 * till, one checks a cashier's PIN and returns a cashier token, and one adds a customer from the
 * till search. It also holds a check for selling on account. Each endpoint first passes the Pos
 * feature gate, then reads the company and user from the request scope and opens its own
 * connection. Customers created here get a createdAtTill marker and a zero credit limit. The
 * on-account check reads both back to refuse the sale or to ask for a manager's PIN. PIN attempts
 * go through PosPinGuard, which loads the lock state, records misses and hits, and issues the
 * token.
 */
using System.Data;
using System.Data.Common;
using System.Security.Cryptography;
using Dapper;
using Npgsql;
using Talroria.Contracts;
using Talroria.Edge.Auth;

namespace Talroria.Edge.Api;

internal static class PosCounterApi
{
    internal static void MapTalroriaPosCounter(this IEndpointRouteBuilder api)
    {
        api.MapGet("pos/cashiers", ListCashiersAsync);
        api.MapPost("pos/cashiers/verify", VerifyCashierAsync);
        api.MapPost("pos/customers", CreateCustomerAsync);
    }

    /// <summary>
    /// Returns null when the sale may go on account, or else an error result. Example: a party
    /// marked createdAtTill with no credit limit, BlockTillCustomerCredit on and
    /// TillCustomerCreditPin off gets the 422 TILL_CUSTOMER_CREDIT_BLOCKED error.
    /// </summary>
    internal static async Task<IResult?> TillCustomerCreditRefusalAsync(
        NpgsqlConnection conn, Guid companyId, Guid partyId, string? approverUsername, string? approverPin, CancellationToken ct)
    {
        // A customer added at the till carries the createdAtTill marker with no credit limit — refused on
        // account until approved by a manager (PIN). Pay-now is not refused.
        var marker = await conn.QuerySingleAsync<(string Name, decimal CreditLimit, bool AtTill)>(
            new CommandDefinition("SELECT name, COALESCE(credit_limit, 0), COALESCE(extra->>'createdAtTill', '') = 'true' FROM party WHERE id = @Id", new { Id = partyId }, cancellationToken: ct));
        // COALESCE reads a null credit limit as 0. A party without the marker, or with any
        // positive limit, passes before the settings are loaded.
        if (!marker.AtTill || marker.CreditLimit > 0)
        {
            return null;
        }

        var settings = await PosSaleExtrasApi.LoadSettingsAsync(conn, companyId, ct);
        if (!settings.BlockTillCustomerCredit)
        {
            return null;
        }

        // When PIN approval is off the refusal is final. When it is on, the caller must send
        // approver credentials.
        if (!settings.TillCustomerCreditPin)
        {
            return Results.Json(new ApiError("TILL_CUSTOMER_CREDIT_BLOCKED", $"{marker.Name} was added at the till and has no credit limit yet, so this cannot be sold on account. Set a credit limit on the customer (Customers), or take payment now."), statusCode: StatusCodes.Status422UnprocessableEntity);
        }

        // The username counts as missing when it is blank after whitespace, but the PIN only when
        // it is empty.
        if (string.IsNullOrWhiteSpace(approverUsername) || string.IsNullOrEmpty(approverPin))
        {
            return Results.Json(new ApiError("TILL_CUSTOMER_CREDIT_APPROVAL_REQUIRED", $"{marker.Name} was added at the till and has no credit limit yet. A manager must approve this sale on account with their POS PIN."), statusCode: StatusCodes.Status422UnprocessableEntity);
        }

        // The supervisor check runs against pos.override. The user it returns is ignored, and its
        // error result is passed back as it is, so a null there lets the sale through.
        var (_, approverError) = await PosApi.VerifySupervisorPinAsync(conn, companyId, approverUsername!, approverPin!, "pos.override", ct);
        return approverError;
    }

    /// <summary>
    /// HasPin is true when the user has a stored pos_pin_hash.
    /// </summary>
    public sealed record PosCashierDto(string Username, string Name, bool HasPin);

    /// <summary>Lists the active users who may work the till: the caller, plus users whose role in this company is Admin or allows <c>pos.submit</c>.</summary>
    public static async Task<IResult> ListCashiersAsync(
        IEntitlements ent, NpgsqlDataSource db, RequestScope scope, CancellationToken ct)
    {
        if (ApiErrors.FeatureGate(ent, Feature.Pos) is { } denied)
        {
            return denied;
        }

        var companyId = await scope.CompanyIdAsync(ct);
        var me = await scope.UserIdAsync(ct);
        await using var conn = await db.OpenConnectionAsync(ct);
        // The caller is always included, even without a role. Other users need a live role in this
        // company that is named Admin or has an allowed pos.submit permission, which the LEFT JOIN
        // tests through rp.id IS NOT NULL. Name falls back to the username when full_name is
        // blank. ORDER BY 2, 1 sorts by display name, then by username.
        var cashiers = await conn.QueryAsync<PosCashierDto>(new CommandDefinition("""
            SELECT u.username AS Username, COALESCE(NULLIF(btrim(u.full_name), ''), u.username) AS Name,
                   (u.pos_pin_hash IS NOT NULL) AS HasPin
            FROM app_user u
            WHERE u.is_active AND NOT u.is_deleted AND NOT u.is_locked
              AND (u.id = @Me OR EXISTS (
                    SELECT 1 FROM user_role ur
                    JOIN role r ON r.id = ur.role_id AND NOT r.is_deleted
                    LEFT JOIN role_permission rp ON rp.role_id = r.id AND rp.perm_key = 'pos.submit' AND rp.allowed AND NOT rp.is_deleted
                    WHERE ur.user_id = u.id AND ur.company_id = @CompanyId AND NOT ur.is_deleted
                      AND (r.name = 'Admin' OR rp.id IS NOT NULL)))
            ORDER BY 2, 1
            """, new { Me = me, CompanyId = companyId }, cancellationToken: ct));
        return Results.Ok(cashiers.AsList());
    }

    public sealed record PosCashierVerifyRequest(string? Username, string? Pin);

    public sealed record PosCashierVerifyResult(bool Ok, string? Username = null, string? Name = null, string? Token = null);

    /// <summary>Confirms a cashier's POS PIN and returns a cashier-scoped token (so a till never uses the owner's login).</summary>
    public static async Task<IResult> VerifyCashierAsync(
        PosCashierVerifyRequest req, IEntitlements ent, NpgsqlDataSource db, RequestScope scope, JwtKeys keys, CancellationToken ct)
    {
        if (ApiErrors.FeatureGate(ent, Feature.Pos) is { } denied)
        {
            return denied;
        }

        // The username is trimmed, but the PIN is compared exactly as sent.
        var username = req.Username?.Trim() ?? "";
        if (username.Length == 0 || string.IsNullOrEmpty(req.Pin))
        {
            return ApiErrors.Validation("username and pin are required.");
        }

        var me = await scope.UserIdAsync(ct);
        await using var conn = await db.OpenConnectionAsync(ct);

        // The lock is checked before the PIN, so a locked account gets the lock answer even when
        // the PIN is right.
        var (user, locked) = await PosPinGuard.LoadAsync(conn, username, ct);
        if (locked)
        {
            return PosPinGuard.LockedAnswer();
        }

        // An unknown username and a wrong PIN take the same path and get the same refusal.
        // RecordMissAsync receives a null user plus the typed username in the first case.
        if (user is null || !PosPinGuard.VerifyPin(user, req.Pin))
        {
            await PosPinGuard.RecordMissAsync(conn, user, username, ct);
            return PosPinGuard.Refuse(matched: false);
        }

        await PosPinGuard.RecordHitAsync(conn, user, ct);
        var name = string.IsNullOrWhiteSpace(user.FullName) ? user.Username : user.FullName.Trim();
        // The token is issued for the cashier's username together with the id of the logged-in
        // user.
        return Results.Ok(new PosCashierVerifyResult(true, user.Username, name, PosPinGuard.IssueCashierToken(keys, user.Username, me)));
    }

    public sealed record PosCustomerDto(string? Code, string Name, string? Phone, string? Trn);

    public sealed record PosCustomerCreateRequest(string? Name, string? Phone, string? Trn);

    /// <summary>Creates a walk-in customer from the till search. The create runs Serializable. It's tagged <c>createdAtTill</c> with no credit limit so it can't be sold on account until a manager approves or one is set. Needs <c>pos.submit</c>, or the <c>pos.override</c> a manager uses to create one in-line during any sale.</summary>
    public static async Task<IResult> CreateCustomerAsync(
        PosCustomerCreateRequest req, IEntitlements ent, NpgsqlDataSource db, RequestScope scope, CancellationToken ct)
    {
        if (ApiErrors.FeatureGate(ent, Feature.Pos) is { } denied)
        {
            return denied;
        }

        var name = req.Name?.Trim();
        if (string.IsNullOrEmpty(name))
        {
            return ApiErrors.Validation("Customer name is required.");
        }

        // A blank phone or TRN is stored as NULL, not as an empty string.
        var phone = req.Phone?.Trim();
        if (phone == "") phone = null;
        var trn = req.Trn?.Trim();
        if (trn == "") trn = null;

        var companyId = await scope.CompanyIdAsync(ct);
        await using var conn = await db.OpenConnectionAsync(ct);
        var access = await PosApi.LoadPosAccessAsync(conn, companyId, ct);
        // The creator is allowed with the pos.submit permission, or when their id is in the
        // company's override list.
        var allowed = await scope.PermissionAsync("pos.submit", ct) || access.OverrideIds.Contains(await scope.UserIdAsync(ct));
        if (!allowed)
        {
            return Results.Forbid();
        }

        // Makes up to five attempts. A serialization failure (SQLSTATE 40001) starts a fresh
        // Serializable transaction with a new id. After five failures the caller gets the
        // TILL_BUSY conflict.
        for (var attempt = 0; attempt < 5; attempt++)
        {
            // Disposing the transaction at the end of each pass rolls back any work that was not
            // committed before the retry.
            await using var tx = await conn.BeginTransactionAsync(System.Data.IsolationLevel.Serializable, ct);
            try
            {
                var id = Guid.NewGuid();
                // walk_in FALSE, credit_limit 0 and the createdAtTill flag in extra are the values
                // that TillCustomerCreditRefusalAsync later reads.
                await Dapper.SqlMapper.ExecuteAsync(conn, new CommandDefinition(
                    "INSERT INTO party (id, company_id, name, is_customer, is_active, phone, trn, walk_in, credit_limit, extra, created_at, created_by, is_dirty, is_deleted) VALUES (@Id, @CompanyId, @Name, TRUE, TRUE, @Phone, @Trn, FALSE, 0, '{\"createdAtTill\":true}'::jsonb, now(), @Me, TRUE, FALSE)",
                    new { Id = id, CompanyId = companyId, Name = name, Phone = phone, Trn = trn, Me = await scope.UserIdAsync(ct) }, transaction: tx, cancellationToken: ct));
                // The cleanup entry is queued in the same transaction, so it commits or rolls back
                // together with the insert.
                await PartyCleanupQueue.QueueDirectAsync(conn, tx, id, ct);
                // The insert does not supply a code, so it is read back inside the transaction to
                // get the value the database filled in.
                var code = await conn.QuerySingleAsync<string>(new CommandDefinition(
                    "SELECT code FROM party WHERE id = @Id", new { Id = id }, transaction: tx, cancellationToken: ct));
                await tx.CommitAsync(ct);
                return Results.Ok(new OkWithId(id, Guid.Empty, new
                {
                    code,
                    name,
                    phone,
                    trn,
                }));
            }
            catch (PostgresException ex) when (ex.SqlState == "40001")
            {
                // Only serialization failures are retried. Any other exception leaves the method.
                continue;
            }
        }

        return ApiErrors.Conflict("TILL_BUSY", "The till was busy. Try again.");
    }
}
