/*
 * Turns a sales enquiry into a Quotation (SQ) draft. After the entitlement and visibility checks,
 * it loads the enquiry with its party and salesman codes and refuses the request in four cases: a
 * prospect with no party, a locked status, a live existing quotation, or lines without items. It
 * then builds a DocSubmitRequest and hands it to DocsApi.CreateDraftAsync. Only once a draft comes
 * back does it open a transaction on its own connection. In that transaction it tags the document
 * with the enquiry, links the enquiry to the document, may advance the enquiry's status, and logs
 * an event.
 */
using System.Security.Claims;
using Dapper;
using Microsoft.AspNetCore.Http;
using Npgsql;
using Talroria.Contracts;
using Talroria.Edge.Api;
using Talroria.Edge.Security;

namespace Talroria.Edge.Api;

public static partial class SalesActivityApi
{
    /// <summary>Raises a Quotation (SQ) draft from an enquiry, copying its description and lines.</summary>
    private static async Task<IResult> RaiseQuotationAsync(Guid id, IEntitlements ent, NpgsqlDataSource db, RequestScope scope, IUserContextAccessor users, CancellationToken ct)
    {
        // Gate returns a result only when the caller must be refused, and that result is sent back
        // unchanged.
        if (Gate(ent) is { } deny) return deny;
        var coId = await scope.CompanyIdAsync(ct); var me = await scope.UserIdAsync(ct);
        await using var conn = await db.OpenConnectionAsync(ct);
        // The visibility filter is applied at the not-found check, so an enquiry whose salesman
        // the caller cannot see is reported as missing rather than forbidden.
        var (vis, problem) = await VisAsync(conn, coId, users, ct);
        if (problem is not null) return problem;
        var enq = await conn.QuerySingleOrDefaultAsync<(Guid Salesman, string Status, string No, Guid? PartyId, string? PartyCode, string SalesmanCode, string Description, string? Location, DateOnly? Expected, Guid? QuoteDoc)?>(new CommandDefinition(
            """
            SELECT q.salesman_id AS Salesman, q.status AS Status, q.enquiry_no AS No, q.party_id AS PartyId, p.code AS PartyCode, em.code AS SalesmanCode,
                   q.description AS Description, q.delivery_location AS Location, q.expected_date AS Expected, q.quotation_doc_id AS QuoteDoc
            FROM sa_enquiry q LEFT JOIN party p ON p.id = q.party_id JOIN employee em ON em.id = q.salesman_id
            WHERE q.id = @Id AND q.company_id = @C AND NOT q.is_deleted
            """, new { Id = id, C = coId }, cancellationToken: ct));
        if (enq is null || !vis.CanSee(enq.Value.Salesman)) return ApiErrors.NotFound("enquiry not found.");
        if (enq.Value.PartyId is null) return ApiErrors.Conflict("PROSPECT_NOT_CUSTOMER", "This enquiry is for a prospect. Link the prospect to a customer record first, then raise the quotation.");
        if (enq.Value.Status is "LOST" or "CLOSED" or "WON") return ApiErrors.Conflict("ENQUIRY_LOCKED", $"The enquiry is {enq.Value.Status}; reopen it before raising a quotation.");
        // A linked quotation that was deleted or cancelled does not block a new one, and its id is
        // then overwritten when the enquiry is updated below.
        if (enq.Value.QuoteDoc is { } existingQuoteDocId)
        {
            var existing = await conn.QuerySingleOrDefaultAsync<(string DocNo, string Status)?>(new CommandDefinition(
                "SELECT doc_no, status FROM doc WHERE id = @D AND NOT is_deleted AND status <> 'CANCELLED'", new { D = existingQuoteDocId }, cancellationToken: ct));
            if (existing is not null) return Results.Json(new ApiError("QUOTATION_EXISTS", $"Quotation {existing.Value.DocNo} was already raised from this enquiry. Open it and use Revise for a new version."), statusCode: 409);
        }
        var lines = (await conn.QueryAsync<(string? Code, string Description, decimal Qty, string? Unit)>(new CommandDefinition(
            """
            SELECT i.code, l.description, l.qty, l.unit FROM sa_enquiry_line l LEFT JOIN item i ON i.id = l.item_id
            WHERE l.enquiry_id = @Id AND NOT l.is_deleted ORDER BY l.line_no
            """, new { Id = id }, cancellationToken: ct))).ToList();
        // This check is what allows the null-forgiving Code! below, since every line that reaches
        // it has an item code.
        if (lines.Count == 0 || lines.Any(l => l.Code is null)) return ApiErrors.Conflict("ENQUIRY_ITEMS_MISSING", "Pick the item for every enquiry line first, so the quotation can copy them.");
        // A zero quantity is sent as 1. The expected date becomes ValidUntil in invariant
        // yyyy-MM-dd form, for example 2025-03-07, and the remarks carry the enquiry number.
        var req = new DocSubmitRequest(Lines: lines.Select(l => new DocSubmitLine(l.Code!, l.Description, l.Qty == 0 ? 1 : l.Qty)).ToList(), PartyCode: enq.Value.PartyCode, SalespersonCode: enq.Value.SalesmanCode,
            Date: Today().ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture), Remarks: $"Enquiry {enq.Value.No}", Location: enq.Value.Location,
            ValidUntil: enq.Value.Expected is { } e ? e.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture) : null);
        var draft = await DocsApi.CreateDraftAsync("SQ", req, ent, db, scope, users, ct);
        // The draft's Value property is read by reflection. If it holds no DocDraftResult, as with
        // an error result, that result is returned and the enquiry is left unchanged.
        var dres = draft.GetType().GetProperty("Value")?.GetValue(draft) as DocDraftResult;
        if (dres is null) return draft;
        // The draft is created outside this transaction, which covers only the linking steps that
        // follow.
        await using var tx = await conn.BeginTransactionAsync(ct);
        // COALESCE gives a null extra an empty object, and || merges in enquiryId and enquiryNo
        // while keeping any other keys.
        await conn.ExecuteAsync(new CommandDefinition("UPDATE doc SET extra = COALESCE(extra, '{}'::jsonb) || jsonb_build_object('enquiryId', @E::text, 'enquiryNo', @No) WHERE id = @D",
            new { D = dres.Id, E = id, No = enq.Value.No }, tx, cancellationToken: ct));
        // Only NEW or UNDER_REVIEW move to QUOTATION_REQUESTED and get a new status_changed_at.
        // Any other status, such as QUOTATION_REQUESTED itself, keeps both values.
        await conn.ExecuteAsync(new CommandDefinition(
            "UPDATE sa_enquiry SET quotation_doc_id = @D, updated_by = @U," +
            "\r\n  status = CASE WHEN status IN ('NEW','UNDER_REVIEW') THEN 'QUOTATION_REQUESTED' ELSE status END," +
            "\r\n  status_changed_at = CASE WHEN status IN ('NEW','UNDER_REVIEW') THEN now() ELSE status_changed_at END WHERE id = @E",
            new { D = dres.Id, E = id, U = me }, tx, cancellationToken: ct));
        // The event records the new document's id and number against the enquiry.
        await AddEventAsync(conn, tx, coId, id, "QUOTATION", null, null, $"Quotation draft {dres.DocNo} created from this enquiry", dres.Id, me, ct);
        await tx.CommitAsync(ct);
        return Results.Ok(new { id = dres.Id, docNo = dres.DocNo, docType = "SQ" });
    }
}
