using System.Threading.Tasks;
using Dapper;
using Microsoft.AspNetCore.Http;
using Npgsql;
using Talroria.Edge.Domain;
using Talroria.Edge.Security;

namespace Talroria.Edge.Api;

internal static partial class DocsApi
{

    // A submit that links a service order or a vehicle, or asks for a quick invoice, needs the Garage feature.
    private static IResult? GarageLinkGate(Talroria.Contracts.DocSubmitRequest req, Talroria.Contracts.IEntitlements ent)
        => req.ServiceOrderId != null || req.AssetId != null || req.QuickInvoice == true
            ? ApiErrors.FeatureGate(ent, Talroria.Contracts.Feature.Garage)
            : null;

    /// <summary>RequireDocPermission + RequireBranchAccess as one gate: the permission says what
    /// the user MAY do (the doctype's own verbs), the branch says in WHICH branch. Read and write
    /// are the same rule here, so a viewer cannot open another branch's document by knowing
    /// its id.</summary>
    internal static IResult? RequireDocAccess(TalroriaUser? user, string docType, string action, Guid? branchId)
    {
        // A null user skips the permission check, and RequireBranchAccess also returns null for a
        // null user, so a null user passes this whole gate.
        if (user is not null)
        {
            var denied = RequireDocPermission(user, docType, action);
            if (denied is not null) return denied;
        }
        return RequireBranchAccess(user, branchId);
    }

    /// <summary>True when the caller is branch-restricted: every doc query filters by ANY(@AllowedBranchIds).
    /// The id array always rides the parameter, NEVER an interpolated GUID literal.</summary>
    internal static bool BranchRestricted(TalroriaUser? user) => user is not null && !user.EffectiveAllBranches;

    /// <summary>
    /// This is empty when unrestricted. It pairs with BranchScopeSql, which adds no filter in that
    /// case, so the empty array is never used to filter.
    /// </summary>
    private static Guid[] AllowedBranchIds(Talroria.Edge.Security.TalroriaUser? user)
        => BranchRestricted(user) ? user!.AllowedBranchIds.ToArray() : [];

    private static bool DocTypeRestricted(Talroria.Edge.Security.TalroriaUser? user)
        => user is not null && !user.IsAdmin;

    private static async Task<string> DraftDocNoAsync(NpgsqlDataSource db, Guid docId, CancellationToken ct)
    {
        await using var conn = await db.OpenConnectionAsync(ct);
        // This uses its own connection without a transaction, so it sees only committed rows. A
        // missing document gives "".
        return await conn.ExecuteScalarAsync<string>(new CommandDefinition(
            "SELECT doc_no FROM doc WHERE id = @DocId", new { DocId = docId }, cancellationToken: ct)) ?? "";
    }

    private static string DocNoun(string docType) => docType switch
    {
        "SQ" => "quote",
        "SO" or "PO" => "order",
        "DN" => "delivery note",
        "GRN" => "GRN",
        "SI" or "PI" => "invoice",
        "SR" or "PR" => "return",
        "RV" or "PV" => "payment",
        "JC" => "job card",
        "AWV" => "additional work voucher",
        _ => "child document",
    };
}
