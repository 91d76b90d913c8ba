using Dapper;
using Microsoft.AspNetCore.Http;
using Npgsql;
using Talroria.Contracts;
using Talroria.Edge.Api;

namespace Talroria.Edge.Security.Model;

/// <summary>
/// Enforces a user's data scope (<see cref="DataScopeSet" />) on the document API. It acts on three
/// surfaces — whether a screen can be opened at all, who may act on one document by number, and what
/// a submitted body would put in the database.
/// </summary>
/// <remarks>
/// <para>
/// <b>Working with one document.</b> A document route that carries the document id on its URL is
/// checked against the user's read scope, and for a mutating request also against the write scope.
/// A document outside the user is refused with <see cref="OutOfScopeCode" />.
/// </para>
/// <para>
/// <b>Creating and revising documents</b>, which carry the document's own fields in the body: a
/// voucher must not be savable into a branch or warehouse the user is not entitled to. Parties are
/// checked against the allowed groups, and accounting lines against the posting dimensions and the
/// amount ceiling.
/// </para>
/// <para>
/// <b>Company-wide figures.</b> Screens that foot to a company total cannot honour a restricting
/// scope. A user whose data access is limited only by branch or warehouse may still open them,
/// unless <c>security.strictCompanyWide = true</c> is set for the company; any other restriction
/// closes them.
/// </para>
/// Administrators and unrestricted users pass straight through.
/// </remarks>
public sealed class ScopeGuardFilter : IEndpointFilter
{
    public const string Code = "SCOPE_UNSUPPORTED";
    public const string OutOfScopeCode = "OUT_OF_SCOPE";

    private readonly IUserContextAccessor _users;
    private readonly NpgsqlDataSource _db;
    private readonly RequestScope _scope;

    public ScopeGuardFilter(IUserContextAccessor users, NpgsqlDataSource db, RequestScope scope)
    {
        _users = users;
        _db = db;
        _scope = scope;
    }

    public async ValueTask<object?> InvokeAsync(EndpointFilterInvocationContext ctx, EndpointFilterDelegate next)
    {
        var http = ctx.HttpContext;
        var ct = http.RequestAborted;
        var path = http.Request.Path.Value ?? "/";
        var segs = PermissionCatalog.NormalizedSegments(path);
        // Authentication routes and the root always pass, since no scope can apply before sign-in.
        if (segs.Length == 0 || segs[0] == "auth")
            return await next(ctx);

        var user = await _users.GetAsync(ct);
        // Without a resolved user there is no scope to enforce, so the request passes.
        if (user is null || user.IsAdmin)
            return await next(ctx);

        var scope = user.EffectiveScope;
        if (scope.IsUnrestricted)
            return await next(ctx);

        var method = http.Request.Method;
        var coverage = ScopeCoverage.Classify(method, path);

        // Neutral, reference and fully scoped screens always open. Branch-scoped screens open only
        // when no restriction beyond branch or warehouse is set.
        var ok = coverage switch
        {
            ScopeClass.Neutral or ScopeClass.Reference or ScopeClass.FullyScoped => true,
            // Screens that apply branch and warehouse scope, but no further restriction.
            ScopeClass.BranchScoped => !scope.HasAdvanced,
            _ => false,
        };
        if (!ok)
        {
            // A user limited only by branch or warehouse may still open company-wide figures,
            // unless the company has turned on security.strictCompanyWide.
            var fallback = coverage == ScopeClass.CompanyWide && scope.LegacyOnly;
            // The company setting is only queried when the fallback could apply. Other refusals
            // never need it.
            if (fallback && !await StrictAsync(ct))
                ok = true;
        }

        if (!ok)
        {
            // A dimension restricted for both reading and writing is named only once in the
            // message.
            var why = string.Join(", ",
                scope.Read.RestrictedDimensions().Concat(scope.Write.RestrictedDimensions()).Distinct());
            return FilterSupport.Deny(http, Code, coverage == ScopeClass.CompanyWide
                ? $"This screen shows company-wide figures and is not available to users whose data access is limited ({why}). Ask an administrator."
                : $"This screen cannot yet apply your data-access rules ({why}), so it is closed to you. Ask an administrator.", null);
        }

        // By-number access, then the submitted body for a create or revise.
        if (segs[0] == "docs" && segs.Length >= 2 && segs[1] == "*" &&
            Guid.TryParse(RawSegment(path, 1), out var docId))
        {
            var write = FilterSupport.IsMutating(method);
            var facts = await LoadFactsAsync(docId, ct);
            // A document id that matches no row in this company yields null facts and is not
            // refused here; the request continues to the endpoint.
            if (facts is not null && (!scope.Read.Allows(facts) || (write && !scope.Write.Allows(facts))))
                return FilterSupport.Deny(http, OutOfScopeCode, "This document is outside your data access.", null);
        }
        // The body check runs only when write scope is restricted. It applies to creates, which
        // carry no id, as well as to revisions of a document already checked by number.
        if (segs[0] == "docs" && FilterSupport.IsMutating(method) && !scope.Write.IsUnrestricted)
        {
            // Only a DocSubmitRequest argument is inspected. Mutating document calls without one
            // pass on to the endpoint.
            var body = ctx.Arguments.OfType<DocSubmitRequest>().FirstOrDefault();
            if (body is not null)
            {
                var reason = await CheckBodyAsync(body, scope.Write, ct);
                if (reason is not null)
                    return FilterSupport.Deny(http, OutOfScopeCode, reason, null);
            }
        }

        return await next(ctx);
    }

    /// <summary>
    /// Checks run in a fixed order and the first failure is returned. Null means the body is within
    /// scope.
    /// </summary>
    private async Task<string?> CheckBodyAsync(DocSubmitRequest body, DataScopeSet w, CancellationToken ct)
    {
        var companyId = await _scope.CompanyIdAsync(ct);
        await using var conn = await _db.OpenConnectionAsync(ct);

        async Task<Guid?> Resolve(string table, string? code)
        {
            // A blank or missing code returns null, so that dimension's check is skipped.
            if (string.IsNullOrWhiteSpace(code)) return null;
            return await conn.ExecuteScalarAsync<Guid?>(
                new CommandDefinition(
                    $"SELECT id FROM {table} WHERE company_id = @C AND upper(code) = upper(@Code) AND NOT is_deleted",
                    new { C = companyId, Code = code.Trim() }, cancellationToken: ct));
        }

        if (w.Branches is not null && !string.IsNullOrWhiteSpace(body.BranchCode))
        {
            var id = await Resolve("branch", body.BranchCode);
            // A branch code that resolves to no row is not refused here. Only a known branch
            // outside the scope is refused.
            if (id is not null && !w.Branches.Contains(id.Value))
                return "You may not create or change vouchers for that branch.";
        }
        if (w.Warehouses is not null)
        {
            // Header and line warehouses are checked together. Codes are deduplicated ignoring
            // case, which matches the upper() comparison in Resolve, so each warehouse is looked
            // up once.
            foreach (var code in new[] { body.WarehouseCode }
                                 .Concat((body.Lines ?? []).Select(l => l.WarehouseCode))
                                 .Where(c => !string.IsNullOrWhiteSpace(c))
                                 .Distinct(StringComparer.OrdinalIgnoreCase))
            {
                var id = await Resolve("warehouse", code);
                if (id is not null && !w.Warehouses.Contains(id.Value))
                    return "You may not create or change vouchers for that warehouse.";
            }
        }
        if (w.PartyGroups is not null)
        {
            Guid? territory = null;
            if (body.PartyId is { } pid)
                territory = await conn.ExecuteScalarAsync<Guid?>(new CommandDefinition(
                    "SELECT territory_id FROM party WHERE id = @Id AND company_id = @C",
                    new { Id = pid, C = companyId }, cancellationToken: ct));
            else if (!string.IsNullOrWhiteSpace(body.PartyCode))
                territory = await conn.ExecuteScalarAsync<Guid?>(new CommandDefinition(
                    "SELECT territory_id FROM party WHERE upper(code) = upper(@Code) AND company_id = @C AND NOT is_deleted",
                    new { Code = body.PartyCode.Trim(), C = companyId }, cancellationToken: ct));
            // A party that is named but not found, or that has no territory, leaves territory null
            // and is refused. This is stricter than the branch, warehouse and centre checks, which
            // let unknown codes through.
            if ((body.PartyId is not null || !string.IsNullOrWhiteSpace(body.PartyCode)) &&
                (territory is not { } t || !w.PartyGroups.Contains(t)))
                return "That customer or supplier is outside the groups you may work with.";
        }
        // Each centre check runs only when that dimension is restricted and the code resolves. An
        // unknown code passes.
        if (w.CostCenters is not null && await Resolve("cost_center", body.CostCenterCode) is { } cc
            && !w.CostCenters.Contains(cc))
            return "You may not post to that cost centre.";
        if (w.JobCenters is not null && await Resolve("job_center", body.JobCenterCode) is { } jc
            && !w.JobCenters.Contains(jc))
            return "You may not post to that job centre.";
        if (w.ProjectCenters is not null && await Resolve("project_center", body.ProjectCenterCode) is { } pc
            && !w.ProjectCenters.Contains(pc))
            return "You may not post to that project centre.";

        if (w.MaxAmount is { } ceiling)
        {
            var lines = body.Lines ?? [];
            // Net is the line value after the percentage discount. With Qty 10, Rate 5 and DiscPct
            // 20, this gives 10 × 5 × 0.8 = 40. Missing values count as 0.
            var net = lines.Sum(l => l.Qty * (l.Rate ?? 0) * (1 - (l.DiscPct ?? 0) / 100m));
            // Posted takes the larger of the debit and credit totals, so one-sided lines still
            // count. With debits 50 and credits 30, posted is 50.
            var posted = Math.Max(lines.Sum(l => l.Debit ?? 0), lines.Sum(l => l.Credit ?? 0));
            // The ceiling is tested against the largest of the three figures. With net 40, posted
            // 50 and Amount 45, the value is 50.
            var value = new[] { net, posted, body.Amount ?? 0 }.Max();
            if (value > ceiling)
                return $"This voucher ({value:N2}) is above the most you may handle ({ceiling:N2}).";
        }
        return null;
    }

    /// <summary>True when <c>security.strictCompanyWide</c> is on for the company: company-wide figures
    /// are then refused even to a user whose data access is limited only by branch or warehouse.</summary>
    private async Task<bool> StrictAsync(CancellationToken ct)
    {
        await using var conn = await _db.OpenConnectionAsync(ct);
        var companyId = await _scope.CompanyIdAsync(ct);
        var raw = await conn.ExecuteScalarAsync<string?>(new CommandDefinition(
            "SELECT value::text FROM app_setting WHERE company_id = @C AND key = 'security.strictCompanyWide' AND NOT is_deleted",
            new { C = companyId }, cancellationToken: ct));
        // Surrounding double quotes are trimmed so that both a bare true and a quoted "true" count
        // as on. Any other value, or no row, means off.
        return raw is not null && raw.Trim('"').Equals("true", StringComparison.OrdinalIgnoreCase);
    }

    // ------------------------------------------------------------------ helpers

    /// <summary>Reads a path segment verbatim from the path string, after a leading <c>api/…</c> prefix,
    /// rather than from a normalized route segment.</summary>
    private static string? RawSegment(string path, int index)
    {
        // The query string is cut off first so it cannot end up inside the last segment.
        var q = path.IndexOf('?');
        if (q >= 0) path = path[..q];
        var parts = path.Split('/', StringSplitOptions.RemoveEmptyEntries);
        // When the path starts with "api", the first two segments are skipped. For
        // "/api/v1/docs/3f…" the parts are [api, v1, docs, 3f…], the offset is 2, and index 1
        // returns "3f…".
        var offset = parts.Length >= 2 && parts[0].Equals("api", StringComparison.OrdinalIgnoreCase) ? 2 : 0;
        return parts.Length > offset + index ? parts[offset + index] : null;
    }

    private async Task<DataScopeSet.DocFacts?> LoadFactsAsync(Guid docId, CancellationToken ct)
    {
        // The company filter keeps a document id from another company from being loaded; it then
        // behaves as not found.
        var companyId = await _scope.CompanyIdAsync(ct);
        await using var conn = await _db.OpenConnectionAsync(ct);
        var row = await conn.QuerySingleOrDefaultAsync<FactsRow>(new CommandDefinition(
            @"SELECT d.branch_id AS BranchId, d.warehouse_id AS WarehouseId, d.created_by AS CreatedBy,
       d.status AS Status, d.grand_total AS GrandTotal, d.party_id IS NOT NULL AS HasParty,
       p.territory_id AS PartyTerritoryId
FROM doc d LEFT JOIN party p ON p.id = d.party_id
WHERE d.id = @Id AND d.company_id = @CompanyId",
            new { Id = docId, CompanyId = companyId }, cancellationToken: ct));
        if (row is null)
            return null;

        // Dimensions come from the ledger entries of the document, so a document with no entries
        // yields three empty lists.
        var dims = (await conn.QueryAsync<(Guid? Cost, Guid? Job, Guid? Project)>(new CommandDefinition(
            @"SELECT DISTINCT cost_center_id, job_center_id, project_center_id
FROM gl_entry WHERE doc_id = @Id AND NOT is_deleted",
            new { Id = docId }, cancellationToken: ct))).AsList();

        // Each dimension list is deduplicated separately, because DISTINCT in SQL only removes
        // duplicate triples.
        return new DataScopeSet.DocFacts(row.BranchId, row.WarehouseId, row.CreatedBy, row.Status,
            row.GrandTotal, row.PartyTerritoryId, row.HasParty,
            [.. dims.Where(c => c.Cost is not null).Select(c => c.Cost!.Value).Distinct()],
            [.. dims.Where(c => c.Job is not null).Select(c => c.Job!.Value).Distinct()],
            [.. dims.Where(c => c.Project is not null).Select(c => c.Project!.Value).Distinct()]);
    }

    private sealed class FactsRow
    {
        public Guid? BranchId { get; set; }
        public Guid? WarehouseId { get; set; }
        public Guid? CreatedBy { get; set; }
        public string Status { get; set; } = "";
        public decimal GrandTotal { get; set; }
        public bool HasParty { get; set; }
        public Guid? PartyTerritoryId { get; set; }
    }
}
