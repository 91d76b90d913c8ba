using Dapper;
using Microsoft.AspNetCore.Http;
using Npgsql;
using System.Text.Json;
using Talroria.Contracts;
using Talroria.Edge.Domain;
using Talroria.Edge.Security;

namespace Talroria.Edge.Api;

/// <summary>
/// Doc-form feedback for the sales order line — both GET, both <b>advisory</b> (the figures help the
/// user quote and collect; the submit policies keep their submit authority):
/// <list type="bullet">
///   <item><c>/sales-hints/credit</c> — the party's credit position (limit/outstanding/overdue) and, given a docType
///   and docTotal, whether the document would exceed the limit / sit over an aged bucket, with the per-company
///   policies that would act on it <b>now</b>.</item>
///   <item><c>/sales-hints/balances</c> — the posted balance of every customer/supplier in one grouped read, for the
///   result grid's Balance column (no per-row call).</item>
/// </list>
/// Scope: <c>/credit</c> is gated by Feature.Credit and, with the perms machinery on, by <c>sales.view</c>;
/// <c>/balances</c> by the kind's feature and <c>sales.view</c> or <c>purchase.view</c>.
/// </summary>
internal static class SalesHintsApi
{
    /// <summary>The doc types a credit policy can act on at present — gates which enforcement flags the hint reports.</summary>
    private static readonly HashSet<string> EnforcedDocTypes = new(StringComparer.Ordinal) { "SI", "SO", "DN" };

    /// <summary>Credit position of one party against a prospective document (see <see cref="CreditHintAsync"/>).</summary>
    public sealed record CreditHintDto(
        string PartyCode, string PartyName,
        decimal CreditLimit, int CreditDays,          // the party's line; 0 limit = unlimited, 0 days = payment-on-receipt
        decimal Outstanding, decimal Overdue,         // current posted exposure; overdue = the part past its due window
        decimal DocTotal, decimal Projected,          // the prospective document; Outstanding + DocTotal
        bool ExceedsLimit, bool HasOverdue,           // advisory flags ("— limit" / "overdue")
        bool Enforced,                                // docType is one a policy can act on now (SI/SO/DN)
        string LimitPolicy, string OverduePolicy,     // the per-company policies that would act at submit (WARN/BLOCK)
        IReadOnlyList<SubmitWarningDto> Findings);    // the credit advisories ("the same warnings a submit would raise")

    /// <summary>One party's posted balance (<see cref="BalancesAsync"/>) — customer: debits−credits; supplier: credits−debits.</summary>
    public sealed record PartyBalanceDto(string PartyCode, decimal Balance);

    private sealed record PartyCreditRow(Guid Id, string Code, string Name, string Kind, decimal CreditLimit, int CreditDays);

    public static async Task<IResult> CreditHintAsync(
        string? code, string? docType, decimal? docTotal,
        IEntitlements ent, NpgsqlDataSource db, RequestScope scope, IUserContextAccessor users, SecuritySchema schema, CancellationToken ct)
    {
        // The feature gate runs before the permission check and any database work, so a company
        // without credit control never reaches the perms catalogue.
        var gate = ApiErrors.FeatureGate(ent, Feature.Credit);
        if (gate is not null) return gate;

        // with the perms machinery on, sales-side standing needs 'sales.view'. With the machinery off there is no
        // per-user perms, so the read is open like every other read then. Unknown identity refused in the server.
        if (await schema.HasPermCatalogAsync(ct))
        {
            var me = await users.GetAsync(ct);
            // With the perms catalogue on, a null user counts as lacking the permission and gets a
            // 403.
            if (me?.Has("sales.view") != true)
                return Results.Json(new ApiError("PERMISSION_DENIED", "Permission 'sales.view' is required to see a customer's credit position."), statusCode: 403);
        }

        // Only a supplied negative total is refused. A null total passes here and is treated as 0
        // below, so the hint then shows the current position with nothing added.
        if (docTotal is < 0) return ApiErrors.Validation("docTotal cannot be negative.");

        var companyId = await scope.CompanyIdAsync(ct);
        await using var conn = await db.OpenConnectionAsync(ct);

        // The code is matched case-insensitively by upper-casing both sides. A null or blank code
        // becomes an empty string, which simply finds no party and ends in not-found.
        var party = await conn.QuerySingleOrDefaultAsync<PartyCreditRow>(new CommandDefinition("""
SELECT id AS Id, code AS Code, name AS Name, kind AS Kind,
       COALESCE(credit_limit, 0) AS CreditLimit, COALESCE(credit_days, 0) AS CreditDays
FROM party
WHERE company_id = @CompanyId AND upper(code) = @Code AND NOT is_deleted
""",
            new { CompanyId = companyId, Code = (code ?? string.Empty).Trim().ToUpperInvariant() }, cancellationToken: ct));
        if (party is null) return ApiErrors.NotFound($"Party '{code}' not found.");

        var settings = (await AppSettingsApi.LoadCreditControlAsync(conn, companyId, ct)).Normalized();
        // With no docTotal, the projected exposure equals the outstanding balance.
        var dt = docTotal ?? 0m;
        var doc = (docType ?? string.Empty).Trim().ToUpperInvariant();
        // The doc type is trimmed and upper-cased before the ordinal lookup, so " so " matches SO.
        // An empty or unknown type leaves enforcement off.
        var enforced = EnforcedDocTypes.Contains(doc);

        // The hint applies the same per-scope policy effect the submit guard will (a party override carries its scope)
        var ps = await DocWorkflowPolicy.ResolveCreditScopeForPartyAsync(conn, null, companyId, party.Code, ct);
        // The scope flags can only narrow the doc-type check, never widen it: a type outside
        // SI/SO/DN stays unenforced whatever the scope says, and any enforced type other than SO
        // or DN falls to the invoice flag.
        if (ps is not null && enforced)
            enforced = doc switch { "SO" => ps.AtOrder, "DN" => ps.AtDelivery, _ => ps.AtInvoice };

        // suppliers carry no receivables position (debit balance = a prepayment, not exposure) — show limits/terms only
        var position = party.Kind == "SUPPLIER"
            ? null
            : await SubmitPolicyGuard.PositionAsync(conn, null, companyId, party.Id, party.CreditLimit, party.CreditDays,
                wantOutstanding: true, wantOverdue: true, ct);
        // When the party is a supplier, or the position lookup returns nothing, the hint still
        // reports the party's own limit and days, with zero outstanding and zero overdue.
        position ??= new SubmitPolicyGuard.CreditPosition(party.CreditLimit, party.CreditDays, 0m, 0m);
        // PDC-in-hand counts as exposure when in scope — the customer advances that already sit in the
        // register, not yet deposited
        if (ps?.PdcInExposure == true && party.Kind != "SUPPLIER" && party.CreditLimit > 0m)
        {
            // Keep the posted-only position so the cheque total is added once to the posted
            // outstanding, and not to a figure that already includes it.
            var postedOnly = position;
            position = position with
            {
                Outstanding = postedOnly.Outstanding + await conn.ExecuteScalarAsync<decimal>(new CommandDefinition("""
SELECT COALESCE(SUM(amount), 0) FROM pdc WHERE company_id = @CompanyId AND party_id = @PartyId AND direction = 'RECEIVED' AND status IN ('REGISTERED', 'DEPOSITED') AND NOT is_deleted
""", new { CompanyId = companyId, PartyId = party.Id }, cancellationToken: ct)),
            };
        }

        var user = await scope.UserAsync(ct);
        // Findings only come back when a policy would act on this doc type now; suppliers and
        // unenforced types get an empty list, while the limit and overdue flags are still computed
        // for display.
        var findings = enforced && party.Kind != "SUPPLIER"
            ? SubmitPolicyGuard.Judge(party.Name, position, dt, settings, user)
            : Array.Empty<SubmitWarningDto>();

        // A blank company policy is reported as WARN, so the form always gets a policy name to
        // display.
        return Results.Ok(new CreditHintDto(
            party.Code, party.Name, position.CreditLimit, position.CreditDays, position.Outstanding, position.Overdue, dt, position.Projected(dt),
            position.ExceedsLimit(dt), position.Overdue > 0.005m, enforced,
            string.IsNullOrWhiteSpace(settings.CreditLimitPolicy) ? "WARN" : settings.CreditLimitPolicy,
            string.IsNullOrWhiteSpace(settings.OverduePolicy) ? "WARN" : settings.OverduePolicy,
            findings));
    }

    /// <summary>The posted balance of every customer or supplier (<see cref="PartyBalanceDto"/>) in one grouped read,
    /// for the result grid's Balance column.</summary>
    public static async Task<IResult> BalancesAsync(string? kind, IEntitlements ent, NpgsqlDataSource db, RequestScope scope, IUserContextAccessor users, SecuritySchema schema, CancellationToken ct)
    {
        // the grid's Balance column serves the party's native kind — customers on sales-order, suppliers on purchase-order
        var k = (kind ?? string.Empty).Trim().ToUpperInvariant();
        // A missing or blank kind fails validation here, so the feature gate below always sees a
        // definite kind.
        if (k is not ("CUSTOMER" or "SUPPLIER")) return ApiErrors.Validation("kind must be 'CUSTOMER' or 'SUPPLIER'.");
        var customer = k == "CUSTOMER";

        var gate = ApiErrors.FeatureGate(ent, customer ? Feature.Credit : Feature.PurchaseOrder);
        if (gate is not null) return gate;

        // the credit/balance data readable only where the doctype is used (no data leak via the
        // balances read); with the machinery off no per-user perms exist, so the read stays open like every other read.
        var perm = customer ? "sales.view" : "purchase.view";
        if (await schema.HasPermCatalogAsync(ct))
        {
            // This is the same identity rule as in the credit hint: an unknown user is refused
            // with a 403.
            var me = await users.GetAsync(ct);
            if (me?.Has(perm) != true)
                return Results.Json(new ApiError("PERMISSION_DENIED", $"Permission '{perm}' is required to see {(customer ? "customer" : "supplier")} balances."), statusCode: 403);
        }

        var companyId = await scope.CompanyIdAsync(ct);
        await using var conn = await db.OpenConnectionAsync(ct);

        // one grouped read — the page renders the balance per row without N lookups. All posted dr−cr on the kind's
        // account types (leaf accounts, submitted/amended documents).
        var sql = """
SELECT p.code AS PartyCode,
       CASE WHEN @Customer THEN SUM(g.debit - g.credit) ELSE SUM(g.credit - g.debit) END AS Balance
FROM gl_entry g
JOIN account a ON a.id = g.account_id
JOIN doc d ON d.id = g.doc_id
JOIN party p ON p.id = g.party_id
WHERE g.company_id = @CompanyId AND NOT g.is_deleted AND NOT a.is_group AND NOT d.is_deleted
  AND d.status IN ('SUBMITTED', 'AMENDED')
  AND a.account_type = ANY(@Types)
  AND p.company_id = @CompanyId AND NOT p.is_deleted
GROUP BY p.code
HAVING abs(SUM(g.debit - g.credit)) > 0.004
""";
        // The HAVING filter works on debit minus credit in either direction, so parties whose
        // balance rounds to zero are dropped and the grid shows no row for them. For example, a
        // net of 0.003 is omitted.
        var rows = await conn.QueryAsync<PartyBalanceDto>(new CommandDefinition(sql,
            new { CompanyId = companyId, Customer = customer, Types = PartyLedgerSql.BalanceTypes(customer) }, cancellationToken: ct));
        // The result is materialised before returning, so the connection can be disposed once the
        // response is built.
        return Results.Ok(rows.AsList());
    }
}
