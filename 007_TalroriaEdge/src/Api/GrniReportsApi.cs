/*
 * Serves the GRNI listing. Once the feature gate passes, it resolves the caller's company and
 * effective branches on one open connection, loads the open items as of today, and maps each one
 * to a report row.
 */
using Microsoft.AspNetCore.Http.HttpResults;
using Npgsql;
using Talroria.Contracts;
using Talroria.Edge.Domain;

namespace Talroria.Edge.Api;

/// <summary>
/// Goods Received Not Invoiced listing report. Checks its own feature flag before running.
/// </summary>
internal static class GrniReportsApi
{
    public static async Task<IResult> GrniAsync(string? party, string? branch, IEntitlements ent,
        NpgsqlDataSource db, RequestScope scope, CancellationToken ct)
    {
        // A non-null gate is an error result and is returned unchanged, so the database is never
        // touched when the feature is off.
        var gate = ApiErrors.FeatureGate(ent, Feature.GrniReport);
        if (gate is not null) return gate;

        var companyId = await scope.CompanyIdAsync(ct);

        await using var conn = await db.OpenConnectionAsync(ct);
        // A blank or whitespace branch means no branch filter. Any branch-resolution error ends
        // the request, which is why branches is treated as non-null afterwards.
        var (branches, branchErr) = await ReportsApi.EffectiveBranchCodesAsync(
            conn, companyId, scope, string.IsNullOrWhiteSpace(branch) ? null : branch, ct);
        if (branchErr is not null) return branchErr;

        // The as-of date is the server's local calendar date, not UTC.
        var items = await GrniOpenItems.LoadAsync(
            conn, companyId, DateOnly.FromDateTime(DateTime.Today), party,
            branches!, ct);

        // Status only relabels Kind. Any kind other than ACCRUED or NOT_ACCRUED shows as Manual
        // entry, and dates are formatted as yyyy-MM-dd.
        return Results.Ok(items.Select(i => new GrniReportRowDto(
            Kind: i.Kind,
            Status: i.Kind switch
            {
                "ACCRUED"     => "Not invoiced",
                "NOT_ACCRUED" => "Before GRNI",
                _             => "Manual entry",
            },
            DocId: i.DocId,
            DocType: i.DocType,
            DocNo: i.DocNo,
            Date: i.DocDate.ToString("yyyy-MM-dd"),
            AgeDays: i.AgeDays,
            SupplierCode: i.SupplierCode,
            SupplierName: i.SupplierName,
            BranchCode: i.BranchCode,
            LineNo: i.LineNo,
            ItemCode: i.ItemCode,
            ItemName: i.ItemName,
            WarehouseCode: i.WarehouseCode,
            ReceivedQty: i.ReceivedQty,
            InvoicedQty: i.InvoicedQty,
            PendingQty: i.PendingQty,
            PendingValue: i.PendingValue,
            NotAccruedValue: i.NotAccruedValue)).ToList());
    }
}
