/*
 * Serves a paged, filtered list of bills on GET /garage/quick-invoices. Each request passes the
 * access gate, then validates paging, the from/to dates and the status filter, returning the first
 * error result it meets. It then resolves the company, the user's price visibility and branch
 * scope. One connection serves both the report scope (currency and as-at) and the invoice reader.
 * The money and payment fields of each row are masked according to price visibility.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using Npgsql;
using Talroria.Contracts;
using Talroria.Edge.Domain.Garage;
using Talroria.Edge.Security;

namespace Talroria.Edge.Api.Garage;

/// <summary>
/// The Quick Invoice register: every bill, filterable by date range, search
/// text, status or a single document, and paged. A read-only report; prices
/// and payment state are masked for users who may not see prices.
/// </summary>
public static class GarageQuickInvoiceApi
{
    /// <summary>
    /// Canonical upper-case values; a requested status is trimmed and upper-cased before it is
    /// matched against this list.
    /// </summary>
    private static readonly string[] Statuses = ["DRAFT", "SUBMITTED", "AMENDED", "CANCELLED"];

    private const int DefaultPageSize = 25;
    private const int MaxPageSize = 100;

    public static void Map(IEndpointRouteBuilder api)
    {
        api.MapGet("/garage/quick-invoices", ListAsync);
    }

    public static async Task<IResult> ListAsync(
        string? from,
        string? to,
        string? q,
        string? status,
        Guid? docId,
        bool? includeCancelled,
        int? page,
        int? size,
        IEntitlements ent,
        NpgsqlDataSource db,
        RequestScope scope,
        CancellationToken ct)
    {
        // A non-null result is an error response, returned before any parsing or database work.
        IResult? gate = GarageAccess.Gate(ent);
        if (gate is not null) return gate;

        (int pg, int pgSize, IResult? bad) = GarageAccess.Paging(page, size, DefaultPageSize, MaxPageSize);
        if (bad is not null) return bad;

        (DateOnly? fromDay, IResult? badFrom) = GarageReportParams.Date(from, "from");
        if (badFrom is not null) return badFrom;
        (DateOnly? toDay, IResult? badTo) = GarageReportParams.Date(to, "to");
        if (badTo is not null) return badTo;

        // A named status wins over includeCancelled.
        string[] statuses;
        if (!string.IsNullOrWhiteSpace(status))
        {
            // For example, " submitted " becomes "SUBMITTED", which is accepted; "PAID" returns
            // STATUS_INVALID.
            string s = status!.Trim().ToUpperInvariant();
            if (!Statuses.Contains(s)) return GarageErrors.Validation("STATUS_INVALID", "status must be DRAFT, SUBMITTED, AMENDED or CANCELLED.");
            statuses = [s];
        }
        else
        {
            // ?? binds tighter than ?:, so a null includeCancelled counts as false and CANCELLED
            // is left out.
            statuses = includeCancelled ?? false ? Statuses : ["DRAFT", "SUBMITTED", "AMENDED"];
        }

        Guid companyId = await scope.CompanyIdAsync(ct);
        TalroriaUser user = await scope.UserAsync(ct);
        bool canSee = GarageAccess.CanSeePrices(user);
        (bool allBranches, Guid[] allowed) = await GarageAccess.BranchScopeAsync(scope, ct);

        // Disposed when the method returns; the report scope and the reader both run on this one
        // connection.
        await using NpgsqlConnection conn = await db.OpenConnectionAsync(ct);
        var reportScope = await GarageReportScope.CreateAsync(conn, null, companyId, default(ReportAsOf), null, default(bool?), ct);
        (IReadOnlyList<QuickInvoiceFact> rows, int total) = await QuickInvoiceReader.ListAsync(
            conn,
            null,
            companyId,
            new QuickInvoiceFilter(fromDay, toDay, GarageReportParams.Q(q), statuses, docId, null, pg, pgSize),
            allBranches,
            allowed,
            ct);

        List<QuickInvoiceRowDto> outRows = [.. rows.Select(r => new QuickInvoiceRowDto(
            r.DocId, r.DocNo, r.Date, r.Status, r.PartyId, r.PartyName, r.AssetId,
            r.PlateDisplay, r.Make, r.Model, r.OdometerIn, r.Complaint, r.AdvisorName,
            r.PhotoCount, GarageReportsApi.Mask(r.GrandTotal, canSee),
            GarageReportsApi.Mask(r.Outstanding, canSee), GarageReportsApi.MaskWord(r.PaymentStatus, canSee)))];

        // The third argument tells the client the money fields were masked, since it is true
        // exactly when canSee is false.
        return Results.Ok(new QuickInvoiceListDto(
            new PagedResult<QuickInvoiceRowDto>(outRows, total, pg, pgSize),
            reportScope.Currency,
            !canSee,
            reportScope.AsAtIso));
    }
}
