/*
 * Runs the credit-note VAT repair for the caller's company and user, previewing unless asked to
 * apply, and audits only applied runs.
 */
using System.Text.Json.Nodes;
using Dapper;
using Talroria.Contracts;
using Talroria.Edge.Domain;
using Talroria.Edge.Security;

namespace Talroria.Edge.Api;

internal static class RepairApi
{
    public static async Task<IResult> CreditNoteVatAsync(
        bool? apply, IEntitlements ent, Npgsql.NpgsqlDataSource db,
        RequestScope scope, IAuditWriter audit, CancellationToken ct)
    {
        // Leaves early when the ERP feature gate returns a result, before any scope lookup or
        // connection.
        if (ApiErrors.FeatureGate(ent, Feature.Erp) is { } gate) return gate;
        var companyId = await scope.CompanyIdAsync(ct);
        var userId    = await scope.UserIdAsync(ct);
        await using var conn = await db.OpenConnectionAsync(ct);
        // A missing apply value becomes false, so such a request only previews.
        var result = await CreditNoteVatRepair.RunAsync(
            conn, companyId, userId, apply ?? false, ct);
        // The audit entry passes null as its third argument and records the corrected and filed
        // documents.
        if (result.Applied)
            await audit.WriteAsync("repair.credit-note-vat", "vat_entry",
                null, new { result.CorrectedDocuments, result.FiledDocuments }, ct);
        return Results.Ok(result);
    }
}
