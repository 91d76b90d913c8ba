using System.Security.Claims;
using Microsoft.AspNetCore.Http;
using Talroria.Contracts;
using Talroria.Edge.Security;

namespace Talroria.Edge.Api.Garage;

/// <summary>Shared access rules for the garage job-card screen — single source of
/// truth, so a list and its detail can never disagree about who sees what.</summary>
internal static class GarageAccess
{
    /// <summary>Permission for customer details on the garage screens.</summary>
    internal const string CustomersViewKey = "garage.customers.view";

    /// Feature gate for the garage job-card routes.
    internal static IResult Gate(IEntitlements ent) =>
        ApiErrors.FeatureGate(ent, Feature.GarageJobCards);

    /// Prices: billing + anything that feeds it (parts inventory / issue).
    internal static bool CanSeePrices(TalroriaUser? user) =>
        user is null || user.Has("garage.prices.view");

    /// Contact details: only users holding the customers-view permission.
    internal static bool CanSeeContacts(TalroriaUser? user) =>
        user is null || user.Has(CustomersViewKey);

    /// <summary>
    /// Returns the 403 that pairs with CanSeeContacts failing, naming the missing permission key in
    /// the message.
    /// </summary>
    internal static IResult CustomersForbidden() =>
        ApiErrors.Forbidden($"Missing permission {CustomersViewKey}: customer details are for the people who open jobs.");

    /// Costs (parts + labour): separately gated through EffectiveCanSeeCost rather
    /// than a bare Has().
    internal static bool CanSeeCost(TalroriaUser? user) => user is null || user.EffectiveCanSeeCost;

    /// Insurance claims — insurance.view, and deliberately NOT through the
    /// customers gate.
    internal static bool CanSeeInsurance(TalroriaUser? user) =>
        user is null || user.Has("garage.insurance.view");

    /// (all branches, allowed ids) for a client list: a user without all-branch
    /// access is limited to their allowed branches.
    internal static async ValueTask<(bool branchScoped, Guid[] ids)> BranchScopeAsync(
        RequestScope scope, CancellationToken ct)
    {
        // A null user means no signed-in principal; it is treated as unscoped, like the null-user
        // passes in the Can* checks above.
        var u = await scope.UserAsync(ct);
        var scoped = u is not null && !u.EffectiveAllBranches;
        // The id list is only filled when scoped; unscoped callers get an empty array, so the SQL
        // relies on @AllBranches being true to ignore it.
        return (!scoped, scoped ? u!.AllowedBranchIds.ToArray() : Array.Empty<Guid>());
    }

    /// A code compared in upper case: trimmed, upper-cased, "" for none.
    internal static string Norm(string? value) => (value ?? "").Trim().ToUpperInvariant();

    /// (lower-cased trimmed term with wildcards escaped, ILIKE needed).
    internal static string LikeTerm(string value) =>
        value.Trim().ToLowerInvariant()
            .Replace("\\", "\\\\", StringComparison.Ordinal)
            .Replace("%", "\\%", StringComparison.Ordinal)
            .Replace("_", "\\_", StringComparison.Ordinal);

    /// Escape-only (no case fold) — for license-plate suggestions.
    internal static string LikeEscape(string value) =>
        value.Replace("\\", "\\\\", StringComparison.Ordinal)
             .Replace("%", "\\%", StringComparison.Ordinal)
             .Replace("_", "\\_", StringComparison.Ordinal);

    /// <summary>
    /// Missing page defaults to 1 and missing size to defaultSize; zero or negative values are
    /// rejected with a 422 rather than clamped, while an oversized size is silently capped, e.g.
    /// size 500 with maxSize 100 gives 100.
    /// </summary>
    internal static (int p, int s, IResult? err) Paging(int? page, int? size, int defaultSize, int maxSize)
    {
        var p = page ?? 1;
        var s = size ?? defaultSize;
        // On error the returned page and size are 0, so callers must check err before using them.
        if (p < 1 || s < 1)
            return (0, 0, GarageErrors.Validation("PAGING_INVALID", "page and size must be 1 or more."));
        return (p, Math.Min(s, maxSize), null);
    }

    /// <summary>
    /// SpecifyKind relabels without converting, so an Unspecified or Local value is emitted with a
    /// Z suffix as though it were already UTC; e.g. 2:30 local prints as 02:30:00.0000000Z.
    /// </summary>
    internal static string Iso(DateTime utc) => DateTime.SpecifyKind(utc, DateTimeKind.Utc).ToString("o");
}

/// <summary>SQL fragments and JSON reads shared by the garage handlers.</summary>
internal static class GarageSql
{
    /// The marker object a quick vehicle-service invoice carries; matched with
    /// exact-equality @> on the whole object.
    internal const string QuickMarkerJson = @"{""garageQuick"": true}";

    /// A visit: a live job card, or a sales invoice not linked to any job card,
    /// within the caller's branch scope (alias d).
    internal const string VisitDoc =
        "NOT d.is_deleted AND d.status IN ('SUBMITTED','AMENDED') AND (d.doc_type = 'JC' OR (d.doc_type = 'SI' AND d.garage_job_id IS NULL AND " +
        NoJobLink + ")) AND (@AllBranches OR d.branch_id = ANY(@AllowedBranchIds))";

    /// No live job card is a source of doc d.
    private const string NoJobLink =
        "NOT EXISTS (SELECT 1 FROM doc_source_link bl JOIN doc jl ON jl.id = bl.source_doc_id AND jl.doc_type = 'JC' AND NOT jl.is_deleted WHERE bl.doc_id = d.id AND NOT bl.is_deleted)";

    /// Quick-bay classifier: the doc carries the quick marker.
    internal static string QuickMarked(string alias) =>
        $"({alias}.extra @> '{QuickMarkerJson}'::jsonb)";

    /// The doc is a sales invoice or sales return.
    internal static string ReportedSiLink(string alias) =>
        $"({alias}.doc_type IN ('SI', 'SR'))";

    /// Garage link of a doc: a job stamp, a vehicle stamp, or the quick marker.
    internal static string GarageSiLink(string alias) =>
        $"({alias}.garage_job_id IS NOT NULL OR {alias}.garage_vehicle_id IS NOT NULL OR {QuickMarked(alias)})";

    /// A vehicle reading that is not void or deleted, has no void correcting
    /// reading, and whose doc is not cancelled.
    internal static string LiveReading(string alias) =>
        $"NOT {alias}.is_void AND NOT {alias}.is_deleted AND NOT EXISTS (" +
        $"SELECT 1 FROM garage_vehicle_reading v " +
        $"WHERE v.corrects_id = {alias}.id AND v.is_void AND NOT v.is_deleted)" +
        $" AND NOT EXISTS (SELECT 1 FROM doc cx WHERE cx.id = {alias}.doc_id " +
        $"AND cx.status = 'CANCELLED')";

    /// The vehicle's active job card: submitted or amended, not in a terminal
    /// workflow state, optionally limited to the caller's branches; newest first.
    internal static string OpenJob(string vehicleExpr, bool branchScoped) =>
        "SELECT j.id, j.doc_no, j.workflow_state FROM doc j\r\n" +
        "LEFT JOIN workflow_definition wd ON wd.company_id = j.company_id AND wd.doc_type = 'JC' AND wd.is_active AND NOT wd.is_deleted\r\n" +
        "LEFT JOIN workflow_state ws ON ws.definition_id = wd.id AND ws.code = j.workflow_state AND NOT ws.is_deleted\r\n" +
        $"WHERE j.company_id = @CompanyId AND j.garage_vehicle_id = {vehicleExpr} AND j.doc_type = 'JC' AND NOT j.is_deleted\r\n" +
        "  AND j.status IN ('SUBMITTED','AMENDED') AND NOT COALESCE(ws.is_terminal, false)\r\n" +
        $"  {(branchScoped ? "AND (@AllBranches OR j.branch_id = ANY(@AllowedBranchIds))" : "")}\r\n" +
        "ORDER BY j.doc_date DESC, j.row_version DESC LIMIT 1";

    /// The live job card a sales invoice is sourced from, via its source links.
    /// Always a single scalar.
    internal static string SiJobLink(string alias) =>
        $"(SELECT bl.source_doc_id FROM doc_source_link bl JOIN doc jl ON jl.id = bl.source_doc_id AND jl.doc_type = 'JC' AND NOT jl.is_deleted WHERE bl.doc_id = {alias}.id AND NOT bl.is_deleted ORDER BY bl.source_doc_id LIMIT 1)";
}

/// <summary>
/// Validation failures use 422, so they stay distinct from the 403 permission and feature-gate
/// responses.
/// </summary>
internal static class GarageErrors
{
    /// 422 — caller input fails validation.
    internal static IResult Validation(string code, string message) =>
        Results.Json(new ApiError(code, message, null, null), statusCode: 422);
}
