using Dapper;
using Microsoft.AspNetCore.Http;
using Npgsql;
using System.Text.Json;
using System.Text.Json.Nodes;
using Talroria.Contracts;
using Talroria.Edge.Security;

namespace Talroria.Edge.Api.Garage;


/// <summary>
/// The person at the front counter may take the money over the desk, but only job money. What
/// taking it may stand in for, on receipts and advances, is fixed here.
/// </summary>
internal static class GarageCollect
{
    internal const string Key = "garage.collect";

    internal const string NotForJob = "Your role can take money only for a job: a payment against the job's invoice, or an advance on the job. Ask your accountant for anything else.";
    internal const string AdvanceNotForJob = "Your role can take an advance only on a job, for the job's own customer. Open the job and press Receive advance.";
    internal const string ReceiptNotForJob = "Your role can take a payment only against this customer's job invoice or Quick Invoice. If nothing is owed yet, take it as an advance on the job.";
    internal const string NoDiscount = "A discount on a receipt needs your accountant. Take the payment without a discount.";

    /// <summary>
    /// Whether this key, on this document, with this way of acting, stands in for the accountant's
    /// office feature.
    /// </summary>
    internal static bool MayStandIn(TalroriaUser? user, string docType, string action)
    {
        // Only RV and ADR, matched case- and space-insensitively, with create, submit or view; any
        // other action, such as cancel, needs the accountant's own feature.
        if (user is not null && user.Has(Key)
            && (docType ?? "").Trim().ToUpperInvariant() is "RV" or "ADR"
            && action is "create" or "submit" or "view")
            return true;
        return false;
    }

    internal static IResult Refused(string message) =>
        Results.Json(new ApiError("PERMISSION_DENIED", message), statusCode: 403);

    /// <summary>
    /// The receipting rule. The test fails closed: anything not definitely job money is refused.
    /// </summary>
    internal static async Task<string?> WhyNotJobMoneyAsync(NpgsqlConnection conn, NpgsqlTransaction tx, Guid companyId, Guid docId, CancellationToken ct)
    {
        var doc = await conn.QuerySingleOrDefaultAsync<CollectDocRow>(new CommandDefinition(
            """
            SELECT d.doc_type AS DocType, d.party_id AS PartyId, d.garage_job_id AS JobId,
                   COALESCE(d.doc_discount, 0) AS Discount, (d.extra -> 'allocations')::text AS Allocations
            FROM doc d
            WHERE d.id = @Id AND d.company_id = @CompanyId AND NOT d.is_deleted
            """,
            new { Id = docId, CompanyId = companyId }, tx, cancellationToken: ct));
        // A missing, deleted or other-company doc also arrives here as null and is refused.
        if (doc?.PartyId is null) return NotForJob;   // a bearer receipt settles nobody

        switch (doc.DocType)
        {
            case "ADR":
                if (doc.JobId is null) return AdvanceNotForJob;   // a staff advance is payroll's business
                // The job must be a live JC of this company; a missing job yields null, which
                // never equals a non-null PartyId, so the advance is refused.
                var customerId = await conn.ExecuteScalarAsync<Guid?>(new CommandDefinition(
                    """
                    SELECT party_id FROM doc
                    WHERE id = @Id AND company_id = @CompanyId AND doc_type = 'JC' AND NOT is_deleted
                    """,
                    new { Id = doc.JobId, CompanyId = companyId }, tx, cancellationToken: ct));
                return customerId == doc.PartyId ? null : AdvanceNotForJob;

            case "RV":
                // Any non-zero doc_discount refuses, negative amounts included; a null column
                // reads as 0 through COALESCE.
                if (doc.Discount != 0) return NoDiscount;
                break;

            default:
                return NotForJob;
        }

        var ids = AllocationDocIds(doc.Allocations);
        // Null (unreadable) and empty both refuse: a receipt allocated to nothing is not job
        // money, and the message points to taking an advance instead.
        if (ids is null || ids.Length == 0) return ReceiptNotForJob;

        // Every allocated id must be a live SI of this same customer that passes
        // GarageSql.GarageSiLink; one foreign or stale invoice among them leaves the count short
        // and refuses the whole receipt.
        var account = await conn.ExecuteScalarAsync<int>(new CommandDefinition(
            $"""
            SELECT count(*)::int FROM doc s
            WHERE s.id = ANY(@Ids) AND s.company_id = @CompanyId AND NOT s.is_deleted
              AND s.doc_type = 'SI' AND s.party_id = @PartyId
              AND {GarageSql.GarageSiLink("s")}
            """,
            new { Ids = ids, CompanyId = companyId, PartyId = doc.PartyId }, tx, cancellationToken: ct));
        return account == ids.Length ? null : ReceiptNotForJob;
    }

    /// <summary>
    /// The allocation list of a receipt, as an array of doc ids; empty when there is none, null when
    /// it does not read as that.
    /// </summary>
    private static Guid[]? AllocationDocIds(string? json)
    {
        // A null or blank allocations column means no allocations, not an unreadable one.
        if (string.IsNullOrWhiteSpace(json)) return Array.Empty<Guid>();
        JsonNode? node;
        try { node = JsonNode.Parse(json); }
        catch (JsonException) { return null; }
        if (node is not JsonArray arr) return null;
        // A set, so an invoice listed twice counts once; the SQL count of distinct matches is then
        // compared with this length.
        var ids = new HashSet<Guid>();
        foreach (var entry in arr)
        {
            // An entry that is not an object with a docId string parsing as a Guid makes the whole
            // list unreadable (null), so a receipt cannot slip past on entries skipped here.
            if ((entry as JsonObject)?["docId"] is not JsonValue v || !v.TryGetValue<string>(out var s) || !Guid.TryParse(s, out var id))
                return null;
            ids.Add(id);
        }
        return ids.ToArray();
    }

    private sealed class CollectDocRow
    {
        public string DocType { get; set; } = "";
        public Guid? PartyId { get; set; }
        public Guid? JobId { get; set; }
        public decimal Discount { get; set; }
        public string? Allocations { get; set; }
    }
}
