/*
 * Serves list, create and update endpoints for a company's payment-mode master rows, and turns
 * payment lists from other write paths into concrete tenders. Each SQL statement here filters by
 * the company id taken from the request scope, and soft-deleted rows are excluded. After a write,
 * the endpoints reread the row through the shared select, so responses have the same shape as the
 * list. Tender resolution runs on a connection and optional transaction supplied by the caller. It
 * batch-loads the referenced master codes, then walks the payments in order and stops at the first
 * bad entry. Legacy mode strings fall back to a per-entry lookup by code.
 */
using System.Text.Json;
using Dapper;
using Npgsql;
using Talroria.Contracts;
using Talroria.Edge.Api.Garage;
using Talroria.Edge.Domain;

namespace Talroria.Edge.Api;

/// <summary>
/// The tenant's PAYMENT-MODE MASTER (editable name, maps to one account,
/// open-drawer flag, and a <c>requires_ref</c> flag for modes like cheque / coupon where a ref is
/// mandatory) plus the tender resolver the Voucher + POS write paths share.
///
/// A sale / voucher payment is either master-driven (a tender sent with <c>modeCode</c>) or — for
/// backwards compatibility — a bare legacy mode string (<c>CASH</c> / <c>CARD</c> / … which simply
/// resolve to the master row of that code when one exists, else post as before).
///
/// Endpoints: <c>GET /api/v1/payment-modes</c>, <c>POST /api/v1/payment-modes</c> and
/// <c>PUT /api/v1/payment-modes/{id}</c>.
/// </summary>
public static class PaymentModesApi
{
    /// <summary>
    /// Bare mode strings accepted on the POS path when passed as legacyModes. The comparison is
    /// ordinal, so the resolver upper-cases and trims input before checking it.
    /// </summary>
    internal static readonly IReadOnlySet<string> PosLegacyModes =
        new HashSet<string>(StringComparer.Ordinal) { "CASH", "CARD" };

    /// <summary>
    /// The wider legacy set for vouchers. It adds BANK and CHEQUE, so a POS call sending "BANK"
    /// without a modeCode is rejected while a voucher call accepts it.
    /// </summary>
    internal static readonly IReadOnlySet<string> VoucherLegacyModes =
        new HashSet<string>(StringComparer.Ordinal) { "CASH", "CARD", "BANK", "CHEQUE" };

    /// <summary>
    /// Allowed kinds for a new mode. Create trims and upper-cases before this ordinal check, so "
    /// card " is stored as CARD. Update never changes the kind.
    /// </summary>
    private static readonly string[] Kinds = ["CASH", "CARD", "BANK", "CHEQUE", "COUPON", "WALLET", "OTHER"];

    /// <summary>
    /// Slim projection used only for tender resolution. Inactive rows are loaded too, so the
    /// resolver can tell an inactive master from an unknown code.
    /// </summary>
    internal sealed record PaymentModeRef(Guid Id, string Code, string Kind, bool RequiresRef,
        bool IsActive);

    /// <summary>
    /// Mode is the master's kind when a master row was used, otherwise the upper-cased legacy
    /// string. ModeId is null only in that legacy fallback. Amount is already rounded.
    /// </summary>
    internal sealed record ResolvedTender(string Mode, Guid? ModeId, decimal Amount, string? RefNo);

    /// <summary>
    /// The base query ends inside its WHERE clause, so callers append "AND ..." conditions. It
    /// exposes the account code rather than the id. Because of the inner join, a mode only appears
    /// when its account row matches.
    /// </summary>
    private const string SelectModes = """
        SELECT pm.id AS Id, pm.code AS Code, pm.name AS Name, pm.name_ar AS NameAr,
               pm.kind AS Kind, a.code AS AccountCode, pm.opens_drawer AS OpensDrawer,
               pm.requires_ref AS RequiresRef, pm.display_order AS DisplayOrder,
               pm.is_active AS IsActive
        FROM payment_mode pm
        JOIN account a ON a.id = pm.account_id
        WHERE pm.company_id = @CompanyId AND NOT pm.is_deleted
        """;

    /// <summary>
    /// The {id:guid} constraint means a non-guid id never reaches UpdateAsync and simply matches no
    /// route.
    /// </summary>
    public static void MapTalroriaPaymentModes(this IEndpointRouteBuilder api)
    {
        api.MapGet("payment-modes", ListAsync);
        api.MapPost("payment-modes", CreateAsync);
        api.MapPut("payment-modes/{id:guid}", UpdateAsync);
    }

    // ------------------------------------------------------------------ endpoints
    public static async Task<IResult> ListAsync(NpgsqlDataSource db, RequestScope scope, CancellationToken ct,
        string? status = null)
    {
        // The status filter defaults to "ALL". An unparseable status is returned as an error
        // before any database work.
        var (statusFilter, badStatus) = MasterActive.ParseStatus(status, "ALL");
        if (badStatus is not null) return badStatus;
        var companyId = await scope.CompanyIdAsync(ct);
        await using var conn = await db.OpenConnectionAsync(ct);
        // Status is passed as a parameter for the appended status clause. Active rows sort first,
        // then by display order, with code as the final tie-breaker.
        var rows = await conn.QueryAsync<PaymentModeDto>(new CommandDefinition(
            SelectModes + "\n  AND " + MasterActive.Clause("pm.is_active") + "\nORDER BY pm.is_active DESC, pm.display_order, pm.code",
            new { CompanyId = companyId, Status = statusFilter }, cancellationToken: ct));
        return Results.Ok(rows.AsList());
    }

    public static async Task<IResult> CreateAsync(CreatePaymentModeRequest req, IEntitlements ent, NpgsqlDataSource db,
        RequestScope scope, CancellationToken ct)
    {
        // The feature gate runs before any validation, so an unentitled tenant gets the denial
        // even when the body is invalid.
        if (ApiErrors.FeatureGate(ent, Feature.Auto) is { } denied) return denied;

        if (string.IsNullOrWhiteSpace(req.Code)) return ApiErrors.Validation("code is required.");
        if (string.IsNullOrWhiteSpace(req.Name)) return ApiErrors.Validation("name is required.");
        var kind = req.Kind?.Trim().ToUpperInvariant();
        if (kind is null || !Kinds.Contains(kind, StringComparer.Ordinal))
            return ApiErrors.Validation($"kind must be one of: {string.Join(", ", Kinds)}.");
        if (string.IsNullOrWhiteSpace(req.AccountCode)) return ApiErrors.Validation("accountCode is required.");
        if (req.DisplayOrder < 0) return ApiErrors.Validation("displayOrder cannot be negative.");
        // Codes are stored upper-cased and trimmed, e.g. " upi " becomes "UPI". This matches the
        // form that the duplicate check and the tender resolvers look up.
        var code = req.Code.Trim().ToUpperInvariant();

        var companyId = await scope.CompanyIdAsync(ct);
        var userId = await scope.UserIdAsync(ct);
        await using var conn = await db.OpenConnectionAsync(ct);

        // This pre-check only sees non-deleted rows, so a code held by a soft-deleted row passes
        // here.
        var dupe = await conn.ExecuteScalarAsync<bool>(new CommandDefinition("""
            SELECT EXISTS (SELECT 1 FROM payment_mode WHERE company_id = @CompanyId AND code = @Code AND NOT is_deleted)
            """, new { CompanyId = companyId, Code = code }, cancellationToken: ct));
        if (dupe) return ApiErrors.Validation($"payment mode code '{code}' already exists in this company.");

        // The account must be an active, non-group, non-deleted account of the same company.
        // Otherwise nothing is inserted.
        var accountId = await ResolveAccountAsync(conn, companyId, req.AccountCode.Trim(), ct);
        if (accountId is null) return ApiErrors.Validation($"accountCode '{req.AccountCode.Trim()}' is not an active posting (non-group) account in this company.");

        Guid id;
        try
        {
            // New rows always start active, and updated_by records the creating user.
            id = await conn.ExecuteScalarAsync<Guid>(new CommandDefinition("""
                INSERT INTO payment_mode
                  (company_id, code, name, name_ar, kind, account_id, opens_drawer, requires_ref,
                   display_order, is_active, updated_by)
                VALUES
                  (@CompanyId, @Code, @Name, @NameAr, @Kind, @AccountId, @OpensDrawer, @RequiresRef,
                   @DisplayOrder, true, @UserId)
                RETURNING id
                """, new
                {
                    CompanyId = companyId,
                    Code = code,
                    Name = req.Name.Trim(),
                    NameAr = req.NameAr,
                    Kind = kind,
                    AccountId = accountId,
                    req.OpensDrawer,
                    req.RequiresRef,
                    req.DisplayOrder,
                    UserId = userId
                }, cancellationToken: ct));
        }
        catch (PostgresException pex) when (pex.SqlState == PostgresErrorCodes.UniqueViolation)
        {
            return ApiErrors.DeletedCodeConflict("payment mode", code);
        }

        // Reread through the shared select so the response carries the account code instead of the
        // account id.
        var created = await GetByIdAsync(conn, companyId, id, ct);
        return Results.Created($"/api/v1/payment-modes/{id}", created);
    }

    public static async Task<IResult> UpdateAsync(Guid id, UpdatePaymentModeRequest req, IEntitlements ent,
        NpgsqlDataSource db, RequestScope scope, CancellationToken ct)
    {
        if (ApiErrors.FeatureGate(ent, Feature.Auto) is { } denied) return denied;
        // A null name means "keep the current one", but an explicitly blank name is rejected.
        // Display order is checked only when it is supplied.
        if (req.Name is not null && string.IsNullOrWhiteSpace(req.Name)) return ApiErrors.Validation("name cannot be blank.");
        if (req.DisplayOrder is { } ord && ord < 0) return ApiErrors.Validation("displayOrder cannot be negative.");

        var companyId = await scope.CompanyIdAsync(ct);
        var userId = await scope.UserIdAsync(ct);
        await using var conn = await db.OpenConnectionAsync(ct);

        // This lookup is also the existence check scoped to the company. The current account id
        // becomes the default when no new accountCode is sent.
        var currentAccountId = await conn.ExecuteScalarAsync<Guid?>(new CommandDefinition(
            "SELECT account_id FROM payment_mode WHERE id = @Id AND company_id = @CompanyId AND NOT is_deleted",
            new { Id = id, CompanyId = companyId }, cancellationToken: ct));
        if (currentAccountId is null) return ApiErrors.NotFound($"payment mode {id} not found.");

        // The guard receives the requested IsActive and no transaction. Any result it returns
        // stops the update before anything is written.
        if (await MasterActive.GuardUpdateAsync(conn, null, companyId, userId,
                "payment-mode", id, req.IsActive, ct) is { } guard) return guard;

        var accountId = currentAccountId.Value;
        // A blank or missing accountCode keeps the current account rather than failing validation.
        if (!string.IsNullOrWhiteSpace(req.AccountCode))
        {
            var resolved = await ResolveAccountAsync(conn, companyId, req.AccountCode.Trim(), ct);
            if (resolved is null) return ApiErrors.Validation($"accountCode '{req.AccountCode.Trim()}' is not an active posting (non-group) account in this company.");
            accountId = resolved.Value;
        }

        // COALESCE keeps a column unchanged when its parameter is null, so name_ar cannot be
        // cleared to null here. account_id is always written because it was resolved above. Code
        // and kind are never updated.
        await conn.ExecuteAsync(new CommandDefinition("""
            UPDATE payment_mode
            SET name          = COALESCE(@Name, name),
                name_ar       = COALESCE(@NameAr, name_ar),
                account_id    = @AccountId,
                opens_drawer  = COALESCE(@OpensDrawer, opens_drawer),
                requires_ref  = COALESCE(@RequiresRef, requires_ref),
                display_order = COALESCE(@DisplayOrder, display_order),
                is_active     = COALESCE(@IsActive, is_active),
                updated_by    = @UserId
            WHERE id = @Id AND company_id = @CompanyId AND NOT is_deleted
            """, new
        {
            Id = id,
            CompanyId = companyId,
            Name = req.Name?.Trim(),
            req.NameAr,
            AccountId = accountId,
            req.OpensDrawer,
            req.RequiresRef,
            req.DisplayOrder,
            req.IsActive,
            UserId = userId
        }, cancellationToken: ct));

        // Reread so the response reflects COALESCE results and the account code.
        var updated = await GetByIdAsync(conn, companyId, id, ct);
        return Results.Ok(updated);
    }

    // ------------------------------------------------------------------ tender resolution (Voucher / POS share)

    /// <summary>
    /// Resolves a voucher / sale payments list to concrete tenders. Each entry carries either a
    /// <c>modeCode</c> (a payment-mode master code — resolved to kind + mode id, with its requires_ref
    /// rule enforced) or a bare legacy mode string. A legacy mode resolves to the active master row of
    /// that code when one exists (its kind and mode id are used), otherwise it posts as before.
    /// </summary>
    internal static async Task<(List<ResolvedTender>? Tenders, IResult? Error)> ResolveTendersAsync(
        NpgsqlConnection conn, NpgsqlTransaction? tx, Guid companyId,
        IReadOnlyList<(string? Mode, string? ModeCode, decimal Amount, string? RefNo)> payments,
        IReadOnlySet<string> legacyModes, CancellationToken ct,
        int decimals = 2)
    {
        // Load every referenced payment_mode master in one round trip.
        var codes = payments.Where(p => !string.IsNullOrWhiteSpace(p.ModeCode))
            .Select(p => p.ModeCode!.Trim().ToUpperInvariant()).Distinct(StringComparer.Ordinal).ToArray();
        // When no entry carries a modeCode, the dictionary stays empty and the query is skipped.
        var modes = new Dictionary<string, PaymentModeRef>(StringComparer.Ordinal);
        if (codes.Length > 0)
        {
            var found = await conn.QueryAsync<PaymentModeRef>(new CommandDefinition("""
                SELECT id AS Id, code AS Code, kind AS Kind, requires_ref AS RequiresRef, is_active AS IsActive
                FROM payment_mode
                WHERE company_id = @CompanyId AND code = ANY(@Codes) AND NOT is_deleted
                """, new { CompanyId = companyId, Codes = codes }, tx, cancellationToken: ct));
            // Keys are the stored codes, which create stores upper-cased, so the upper-cased
            // lookups below match them.
            modes = found.ToDictionary(m => m.Code, StringComparer.Ordinal);
        }

        var result = new List<ResolvedTender>(payments.Count);
        for (var i = 0; i < payments.Count; i++)
        {
            var (mode, modeCode, amount, refNo) = payments[i];
            // Amounts must be positive. The first failing entry aborts the whole list and returns
            // no tenders, e.g. payments[1].amount = 0 fails even if payments[0] was valid.
            if (amount <= 0) return (null, ApiErrors.Validation($"payments[{i}].amount must be greater than zero."));
            // A whitespace-only ref is normalised to null, so it counts as missing for the
            // requires_ref rule.
            var ref2 = string.IsNullOrWhiteSpace(refNo) ? null : refNo.Trim();

            // When both modeCode and mode are sent, modeCode wins and the legacy string is
            // ignored.
            if (!string.IsNullOrWhiteSpace(modeCode))
            {
                var code = modeCode!.Trim().ToUpperInvariant();
                // A code that exists but is inactive gets MASTER_INACTIVE, which is distinct from
                // an unknown code.
                if (modes.TryGetValue(code, out var deleted) && !deleted.IsActive)
                    return (null,
                        Unprocessable("MASTER_INACTIVE",
                            GarageInactiveRefusal.Words("Payment mode", code)));
                // Since inactive rows were already handled above, this only fires for codes with
                // no non-deleted row in the company.
                if (!modes.TryGetValue(code, out var pm) || !pm.IsActive)
                    return (null, Unprocessable("UNKNOWN_MODE",
                        $"payments[{i}].modeCode '{code}' is not an active payment mode in this company."));
                if (pm.RequiresRef && ref2 is null)
                    return (null, Unprocessable("REF_REQUIRED",
                        $"payments[{i}]: payment mode '{code}' requires a ref (card auth / transfer ref / cheque or coupon no)."));
                // The tender carries the master's kind, not its code. For example, modeCode "visa"
                // on a CARD-kind row yields ("CARD", id, amount rounded to decimals places, ref).
                result.Add(new ResolvedTender(pm.Kind, pm.Id, MoneyMath.Round(amount, decimals), ref2));
                continue;
            }

            // The legacy string is trimmed and upper-cased before the check against the caller's
            // set, so " cash " passes as CASH.
            var legacy = mode?.Trim().ToUpperInvariant();
            if (legacy is null || !legacyModes.Contains(legacy))
                return (null, ApiErrors.Validation(
                    $"payments[{i}]: modeCode (a payment-mode master code) or a legacy mode " +
                    $"({string.Join("|", legacyModes.OrderBy(x => x, StringComparer.Ordinal))}) is required."));
            // Legacy entries are looked up one query per entry rather than batched, and
            // requires_ref is not enforced on this path.
            result.Add(await ResolveLegacyTenderAsync(conn, tx, companyId, legacy, amount, ref2, ct, decimals));
        }
        return (result, null);
    }

    /// <summary>
    /// A bare legacy mode (<c>CASH</c> / <c>CARD</c> / …): post to its master row when an active one
    /// exists (kind + mode id), otherwise post as before with no master involvement.
    /// </summary>
    internal static async Task<ResolvedTender> ResolveLegacyTenderAsync(NpgsqlConnection conn,
        NpgsqlTransaction? tx, Guid companyId, string legacyMode, decimal amount, string? refNo,
        CancellationToken ct, int decimals = 2)
    {
        // Normalised again so direct callers may pass untrimmed or lower-case modes.
        var mode = legacyMode.Trim().ToUpperInvariant();
        var pm = await FindByCodeAsync(conn, tx, companyId, mode, ct);
        var moneyAmount = MoneyMath.Round(amount, decimals);
        // A missing or inactive master falls back to the plain legacy string with no mode id. For
        // example, CASH with an active CASH master yields ("CASH", id, …). Without an active
        // master it yields ("CASH", null, …).
        return pm is not null && pm.IsActive
            ? new ResolvedTender(pm.Kind, pm.Id, moneyAmount, refNo)
            : new ResolvedTender(mode, null, moneyAmount, refNo);
    }

    /// <summary>
    /// Returns null when no non-deleted row has the code. Inactive rows are returned, so callers
    /// must check IsActive themselves.
    /// </summary>
    internal static Task<PaymentModeRef?> FindByCodeAsync(NpgsqlConnection conn, NpgsqlTransaction? tx,
        Guid companyId, string code, CancellationToken ct) =>
        conn.QuerySingleOrDefaultAsync<PaymentModeRef>(new CommandDefinition("""
            SELECT id AS Id, code AS Code, kind AS Kind, requires_ref AS RequiresRef, is_active AS IsActive
            FROM payment_mode
            WHERE company_id = @CompanyId AND code = @Code AND NOT is_deleted
            """, new { CompanyId = companyId, Code = code }, tx, cancellationToken: ct));

    /// <summary>
    /// Returns a 422 response with a machine-readable code. This is used for business-rule
    /// refusals, while shape problems go through ApiErrors.Validation.
    /// </summary>
    internal static IResult Unprocessable(string code, string message) =>
        Results.Json(new ApiError(code, message), statusCode: StatusCodes.Status422UnprocessableEntity);

    // ------------------------------------------------------------------ internals
    private static Task<Guid?> ResolveAccountAsync(NpgsqlConnection conn, Guid companyId, string accountCode,
        CancellationToken ct) =>
        conn.ExecuteScalarAsync<Guid?>(new CommandDefinition("""
            SELECT id FROM account
            WHERE company_id = @CompanyId AND code = @Code
              AND NOT is_group AND is_active AND NOT is_deleted
            """, new { CompanyId = companyId, Code = accountCode }, cancellationToken: ct));

    /// <summary>
    /// QuerySingleAsync expects exactly one row. Both callers use it right after writing or
    /// locating that row on the same connection.
    /// </summary>
    private static Task<PaymentModeDto> GetByIdAsync(NpgsqlConnection conn, Guid companyId, Guid id, CancellationToken ct) =>
        conn.QuerySingleAsync<PaymentModeDto>(new CommandDefinition(SelectModes + "\n  AND pm.id = @Id",
            new { CompanyId = companyId, Id = id }, cancellationToken: ct));
}
