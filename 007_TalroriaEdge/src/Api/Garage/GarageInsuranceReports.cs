/*
 * Serves three garage insurance reports: claim status, insurer invoice ageing and excess invoices.
 * Each public endpoint packs its query strings into a record and hands it to an internal Core
 * method with no report options. Each Core method follows the same order: entitlement gate,
 * parameter validation, opening a report context for the branch and as-of day, then one
 * StatusesAsync pass that loads claims and their job money. The rows are then filtered and
 * projected into DTOs, the context's transaction is committed, and the rows are returned in the
 * context's envelope with shared notes.
 */
using Microsoft.AspNetCore.Http;
using Npgsql;
using Talroria.Contracts;
using Talroria.Edge.Domain.Garage;

namespace Talroria.Edge.Api.Garage;

/// <summary>
/// Holds no state, so every request builds its own context and nothing is shared between calls.
/// </summary>
public static class GarageInsuranceReports
{
    // ==================================================================
    // [A] CLAIMS STATUS  GET /api/edge/garage/reports/claims
    // ==================================================================

    public static Task<IResult> ClaimsAsync(
        string? from, string? to, string? insurer, string? status, string? branch,
        string? q, string? asOf, IEntitlements ent, NpgsqlDataSource db,
        RequestScope scope, CancellationToken ct) =>
        ClaimsCoreAsync(new ClaimsQuery(from, to, insurer, status, branch, q, asOf),
            ent, db, scope, null, ct);

    /// <summary>
    /// Builds the claim status rows. Optional options are passed straight to OpenAsync, so internal
    /// callers can shape the context while the public endpoint passes null.
    /// </summary>
    internal static async Task<IResult> ClaimsCoreAsync(
        ClaimsQuery query, IEntitlements ent, NpgsqlDataSource db,
        RequestScope scope, GarageReportsApi.ReportOptions? options, CancellationToken ct)
    {
        // Gate runs before any parsing, so a caller without entitlement gets the gate result even
        // when the parameters are also invalid.
        if (GarageAccess.Gate(ent) is { } gated) return gated;

        var (fromDay, e0) = GarageReportParams.Date(query.From, "from");
        if (e0 != null) return e0;
        var (toDay, e1) = GarageReportParams.Date(query.To, "to");
        if (e1 != null) return e1;
        // The range is checked only when both bounds parsed. A lone from or lone to is accepted as
        // an open-ended filter.
        if (fromDay is { } f && toDay is { } t && GarageReportParams.Range(f, t) is { } eR) return eR;
        var (asOf, eA) = GarageReportParams.AsOf(query.AsOf);
        if (eA != null) return eA;

        // Blank or missing status becomes ALL. Otherwise it is trimmed and upper-cased, so " open
        // " is accepted as OPEN.
        var status = string.IsNullOrWhiteSpace(query.Status)
            ? "ALL" : query.Status!.Trim().ToUpperInvariant();
        if (status is not ("ALL" or "OPEN" or "CLOSED"))
            return GarageErrors.Validation("STATUS_INVALID", "status must be ALL, OPEN or CLOSED.");

        // Validation finishes before this call, so malformed input never opens a context or a
        // transaction. OpenAsync returns either a context or an error, never relies on both.
        var opened = await GarageReportsApi.OpenAsync("I", null, query.Branch, asOf, db, scope, options, ct);
        if (opened.Context is null) return opened.Error!;
        // await using disposes the context on every return path after this line.
        await using var ctx = opened.Context;

        var statuses = await StatusesAsync(ctx, fromDay, toDay, query.Insurer,
            GarageReportParams.Q(query.Q), ct);

        var seeCost = ctx.CanSeePrices;
        // OPEN keeps every claim whose state is anything other than PAID, so unknown states also
        // count as open. CLOSED keeps only PAID claims.
        var rows = statuses
            .Where(c => status switch
            {
                "OPEN" => c.ClaimState != "PAID",
                "CLOSED" => c.ClaimState == "PAID",
                _ => true,
            })
            .Select(c => new ClaimRowDto(
                c.Claim.ClaimId, c.Claim.JobId, "JC", c.Claim.JobNo,
                GarageReportScope.Day(c.Claim.JobDate),
                c.Claim.ClaimNo, c.Claim.PolicyNo, c.Claim.LpoNo, c.Claim.InsurerName,
                c.Claim.PartyName, c.Claim.Plate,
                GarageReportMath.VehicleText(c.Claim.Make, c.Claim.Model, c.Claim.Year),
                c.Claim.AccidentOn is { } ad ? GarageReportScope.Day(ad) : null,
                c.Claim.ExcessMode,
                GarageReportsApi.Mask(c.Claim.ExcessGross, seeCost),
                c.ExcessInvoice?.DocNo,
                GarageReportsApi.Mask(c.ExcessInvoice?.Outstanding, seeCost),
                c.PrimaryInsurerInvoice?.DocNo,
                GarageReportsApi.Mask(c.PrimaryInsurerInvoice is null ? null : c.InsurerInvoiced, seeCost),
                GarageReportsApi.Mask(c.PrimaryInsurerInvoice is null ? null : c.InsurerOwes, seeCost),
                c.ClaimState,
                GarageReportMath.DaysBetween(c.Claim.JobDate, ctx.Scope.Today)))
            .ToList();

        // The commit happens after projection. Every read above runs inside the context's
        // transaction.
        await ctx.Tx.CommitAsync(ct);
        return Results.Ok(ctx.Envelope(rows, notes: Notes(ctx)));
    }

    // ==================================================================
    // A1. INSURER AGEING  GET /api/edge/garage/reports/insurer-ageing
    // ==================================================================

    public static Task<IResult> InsurerAgeingAsync(
        string? insurer, string? branch, string? asOf, IEntitlements ent,
        NpgsqlDataSource db, RequestScope scope, CancellationToken ct) =>
        InsurerAgeingCoreAsync(new InsurerAgeingQuery(insurer, branch, asOf), ent, db, scope, null, ct);

    /// <summary>
    /// Lists insurer sales invoices bucketed by age for the as-of day, limited to one insurer when
    /// given.
    /// </summary>
    internal static async Task<IResult> InsurerAgeingCoreAsync(
        InsurerAgeingQuery query, IEntitlements ent, NpgsqlDataSource db,
        RequestScope scope, GarageReportsApi.ReportOptions? options, CancellationToken ct)
    {
        if (GarageAccess.Gate(ent) is { } gated) return gated;
        var (asOf, e0) = GarageReportParams.AsOf(query.AsOf);
        if (e0 != null) return e0;

        var opened = await GarageReportsApi.OpenAsync("I", null, query.Branch, asOf, db, scope, options, ct);
        if (opened.Context is null) return opened.Error!;
        await using var ctx = opened.Context;

        // An extra class check is made here that the other two reports do not make. Because the
        // context already exists, returning here relies on the await using disposal without a
        // commit.
        if (await GarageReportsApi.ClassErrorAsync("M", ctx.User, scope, ct) is { } accessErr)
            return accessErr;

        // Dates and search text are null, so ageing covers every claim of the insurer in scope,
        // whatever its job date.
        var statuses = await StatusesAsync(ctx, null, null, query.Insurer, null, ct);
        // Ages against ctx.Scope.Today, so the as-of day given to OpenAsync drives the
        // days-since-invoice and bucket values.
        var items = GarageInsuranceAgeing.Items(statuses, ctx.Scope.Today);

        var seeCost = ctx.CanSeePrices;
        // Each money value passes through Mask with CanSeePrices, while document numbers, dates
        // and buckets are left as they are.
        var rows = items
            .Select(i => new InsurerAgeingRowDto(
                i.DocId, "SI", i.DocNo, GarageReportScope.Day(i.Date),
                i.InsurerName, i.Claim.ClaimNo, i.Claim.LpoNo, i.Claim.JobNo, i.Claim.Plate,
                i.DaysSinceInvoice, i.Bucket,
                GarageReportsApi.Mask(i.Total, seeCost),
                GarageReportsApi.Mask(i.Outstanding, seeCost)))
            .ToList();

        await ctx.Tx.CommitAsync(ct);
        return Results.Ok(ctx.Envelope(rows, notes: Notes(ctx)));
    }

    // ==================================================================
    // C. EXCESS INVOICES  GET /api/edge/garage/reports/excess-invoices
    // ==================================================================

    public static Task<IResult> ExcessInvoicesAsync(
        string? from, string? to, string? status, string? branch, string? q, string? asOf,
        IEntitlements ent, NpgsqlDataSource db, RequestScope scope, CancellationToken ct) =>
        ExcessInvoicesCoreAsync(
            new ExcessInvoicesQuery(from, to, status, branch, q, asOf),
            ent, db, scope, null, ct);

    /// <summary>
    /// Builds one row per claim describing its excess and excess invoice. Its parameter handling
    /// matches ClaimsCoreAsync but has a wider status list.
    /// </summary>
    internal static async Task<IResult> ExcessInvoicesCoreAsync(
        ExcessInvoicesQuery query, IEntitlements ent, NpgsqlDataSource db,
        RequestScope scope, GarageReportsApi.ReportOptions? options, CancellationToken ct)
    {
        if (GarageAccess.Gate(ent) is { } gated) return gated;

        var (fromDay, e0) = GarageReportParams.Date(query.From, "from");
        if (e0 != null) return e0;
        var (toDay, e1) = GarageReportParams.Date(query.To, "to");
        if (e1 != null) return e1;
        if (fromDay is { } f && toDay is { } t && GarageReportParams.Range(f, t) is { } eR) return eR;
        var (asOf, eA) = GarageReportParams.AsOf(query.AsOf);
        if (eA != null) return eA;

        var status = string.IsNullOrWhiteSpace(query.Status)
            ? "ALL" : query.Status!.Trim().ToUpperInvariant();
        // The five accepted values map directly to the filter cases below. Any other value is
        // rejected before the context is opened.
        if (status is not ("ALL" or "NOT_INVOICED" or "NO_INSURER_INVOICE" or "UNPAID" or "PAID"))
            return GarageErrors.Validation("STATUS_INVALID",
                "status must be ALL, NOT_INVOICED, NO_INSURER_INVOICE, UNPAID or PAID.");

        var opened = await GarageReportsApi.OpenAsync("I", null, query.Branch, asOf, db, scope, options, ct);
        if (opened.Context is null) return opened.Error!;
        await using var ctx = opened.Context;

        // No insurer filter applies here, so excess rows span all insurers within the date range,
        // search text and branch.
        var statuses = await StatusesAsync(ctx, fromDay, toDay, null,
            GarageReportParams.Q(query.Q), ct);

        var seeCost = ctx.CanSeePrices;
        // UNPAID and PAID both require an excess invoice, so claims with no excess invoice drop
        // out of either filter and appear only under ALL or the flag-based filters.
        var rows = statuses
            .Where(c => status switch
            {
                "NOT_INVOICED" => c.ExcessFlag == "EXCESS_NOT_INVOICED",
                "NO_INSURER_INVOICE" => c.ExcessFlag == "NO_INSURER_INVOICE",
                // unpaid: invoiced, still owed;  paid: invoiced, nothing owed
                "UNPAID" => c.ExcessInvoice is not null && GarageAgeing.IsOwed(c.ExcessInvoice.Outstanding),
                "PAID" => c.ExcessInvoice is not null && !GarageAgeing.IsOwed(c.ExcessInvoice.Outstanding),
                _ => true,
            })
            .Select(c => new ExcessRowDto(
                c.Claim.ClaimId, c.Claim.JobId, "JC", c.Claim.JobNo,
                c.Claim.ClaimNo, c.Claim.InsurerName, c.Claim.PartyName, c.Claim.Plate,
                c.Claim.ExcessMode,
                GarageReportsApi.Mask(c.Claim.ExcessAmount, seeCost),
                GarageReportsApi.Mask(c.Claim.ExcessNet, seeCost),
                GarageReportsApi.Mask(c.Claim.ExcessVat, seeCost),
                GarageReportsApi.Mask(c.Claim.ExcessGross, seeCost),
                c.ExcessInvoice?.DocNo, c.ExcessInvoice?.Date,
                c.ExcessInvoice is null ? null : GarageReportsApi.MaskWord(
                    JobMoneyQueries.PaymentStatus("SUBMITTED", c.ExcessInvoice.Outstanding,
                        c.ExcessInvoice.HasSettlement), seeCost),
                GarageReportsApi.Mask(c.ExcessInvoice?.Outstanding, seeCost),
                c.PrimaryInsurerInvoice?.DocNo,
                c.ExcessFlag))
            .ToList();

        // This mirrors the other reports: commit, then wrap the rows with the same Notes.
        await ctx.Tx.CommitAsync(ct);
        return Results.Ok(ctx.Envelope(rows, notes: Notes(ctx)));
    }

    // ==================================================================
    // Shared  (rows + ageing run ONE statuses pass)
    // ==================================================================

    private static async Task<IReadOnlyList<ClaimStatus>> StatusesAsync(
        GarageReportsApi.ReportContext ctx, DateOnly? from, DateOnly? to,
        string? insurer, string? q, CancellationToken ct)
    {
        // Without insurance installed in scope, every report returns an empty row list rather than
        // an error.
        if (!ctx.Scope.InsuranceInstalled) return Array.Empty<ClaimStatus>();

        var claims = await GarageInsuranceAgeing.LoadClaimsAsync(
            ctx.Conn, ctx.Tx, ctx.CompanyId, from, to, insurer, q, ctx.AllBranches,
            ctx.AllowedBranchIds, ct);
        // Job ids are de-duplicated, so claims on the same job share one entry in a single batched
        // money query, limited by the same branch scope as the claims.
        var money = await JobMoneyQueries.JobMoneyFactsManyAsync(
            ctx.Conn, ctx.Tx, ctx.CompanyId, claims.Select(c => c.JobId).Distinct().ToArray(), ct,
            allBranches: ctx.AllBranches, allowedBranchIds: ctx.AllowedBranchIds);
        // Each claim is paired with its job's money facts by JobId. Every claim's job id was
        // included in the batch above.
        return claims.Select(c => GarageInsuranceAgeing.Status(c, money[c.JobId])).ToList();
    }

    /// <summary>
    /// All three reports share these fixed note arguments, so changing them changes the notes on
    /// each report.
    /// </summary>
    private static List<string> Notes(GarageReportsApi.ReportContext ctx) => ctx.Notes(0, true);
}
