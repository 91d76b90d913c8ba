/*
 * Cancels one submitted or amended document for the current company. A single connection loads the
 * document's type, status and branch, then runs the not-found, status, feature, permission and
 * branch refusals, plus a locked-cheque check for receipt and payment vouchers. That connection is
 * closed before the posting engine reverses the document, and voucher cheque rows are cancelled
 * after the reversal.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Dapper;
using Microsoft.AspNetCore.Http;
using Npgsql;
using Talroria.Contracts;
using Talroria.Edge.Api.Garage;
using Talroria.Edge.Domain;
using Talroria.Edge.Domain.Garage;
using Talroria.Edge.Security;

namespace Talroria.Edge.Api;

internal static partial class DocsApi
{

    public static async Task<IResult> CancelAsync(
        Guid id, IEntitlements ent, NpgsqlDataSource db, RequestScope scope,
        IUserContextAccessor users, IPostingEngine posting, CancellationToken ct)
    {
        var companyId = await scope.CompanyIdAsync(ct);
        var userId = await scope.UserIdAsync(ct);
        var actor = await users.GetAsync(ct);
        // Declared outside the connection block so the type is still available for the steps after
        // that connection is disposed.
        string docType;
        await using (var conn = await db.OpenConnectionAsync(ct))
        {
            // The query filters by company and skips deleted rows, so a missing id, a deleted
            // document and another company's document all come back as null.
            var row = await conn.QuerySingleOrDefaultAsync<(string Type, string Status, Guid? BranchId)?>(
                new CommandDefinition("SELECT doc_type AS Type, status AS Status, branch_id AS BranchId FROM doc WHERE id = @Id AND company_id = @CompanyId AND NOT is_deleted",
                new { Id = id, CompanyId = companyId }, cancellationToken: ct));
            if (row is null)
                return ApiErrors.NotFound($"Document {id} not found.");
            docType = row.Value.Type;

            // Any other status is refused, and the message echoes the stored value.
            if (row.Value.Status is not ("SUBMITTED" or "AMENDED"))
                return ApiErrors.Validation($"doc is {row.Value.Status}; only submitted/amended documents can be cancelled.");
            var featureGate = ApiErrors.FeatureGate(ent, FeatureFor(docType));
            if (featureGate is not null) return featureGate;
            var permGuard = RequireDocPermission(actor, docType, "cancel");
            if (permGuard is not null) return permGuard;
            var branchGuard = RequireBranchAccess(actor, row.Value.BranchId);
            if (branchGuard is not null) return branchGuard;
            // For receipt and payment vouchers (RV and PV), post-dated cheque rows that are locked
            // block the cancel before posting is touched.
            if (docType is "RV" or "PV")
            {
                var pdcBlocked = await RejectLockedPdcRowsAsync(conn, null, companyId, id, ct);
                if (pdcBlocked is not null) return pdcBlocked;
            }
        }
        // Only the reversal and the cheque follow-up sit in this try block; the guards above have
        // already returned or passed.
        try
        {
            await posting.CancelAsync(id, userId, ct);
            // PDC rows are cancelled after the posting cancel, outside its transaction; if the
            // posting cancel throws, they stay as they are.
            if (docType is "RV" or "PV")
                await CancelRegisteredPdcRowsAsync(db, companyId, id, userId, ct);
            return TypedResults.Ok(new { cancelled = true });
        }
        catch (TalroriaPostingException ex)
        {
            // Only posting exceptions become an error response here; any other exception
            // propagates to the caller.
            return ApiErrors.FromPosting(ex);
        }
    }
}
