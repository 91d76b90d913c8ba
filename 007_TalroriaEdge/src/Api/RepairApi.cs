/*
 * Checks the multi-company feature gate, resolves the caller's company and user, then runs the
 * credit-note VAT repair on one open connection, auditing only runs that report they applied
 * changes.
 */
using Microsoft.AspNetCore.Http;
using Npgsql;
using Talroria.Contracts;
using Talroria.Edge.Domain;
using Talroria.Edge.Security;

namespace Talroria.Edge.Api;

/// <summary>
/// Endpoint di riparazione per dati pregressi.
/// </summary>
internal static class RepairApi
{
    /// <summary>
    /// CORREZIONE VAT – ND non soggette con imponibile nullo. Dry-run di default
    /// (?apply=true per scrivere). Richiede licenza MultiCompany; agisce sulla company della richiesta.
    /// </summary>
    public static async Task<IResult> CreditNoteVatAsync(bool? apply, IEntitlements ent, NpgsqlDataSource db, RequestScope scope, IAuditWriter audit, CancellationToken ct)
    {
        // A non-null result means the feature is not licensed; returning it stops the request
        // before any database work.
        var denied = ApiErrors.FeatureGate(ent, Feature.MultiCompany);
        if (denied is not null) { return denied; }
        var companyId = await scope.CompanyIdAsync(ct);
        var userId = await scope.UserIdAsync(ct);
        await using var conn = await db.OpenConnectionAsync(ct);
        // apply == true turns a missing (null) or false query value into a dry run.
        var r = await CreditNoteVatRepair.RunAsync(conn, companyId, userId, apply == true, ct);
        if (r.Applied) { await audit.WriteAsync("repair.credit-note-vat", "vat_entry", null, new { corrected = r.CorrectedDocuments, filedSkipped = r.FiledDocuments }, ct); }
        // The repair result is returned in both modes, so a dry run still shows what would change.
        return Results.Ok(r);
    }
}
