using Dapper;
using Npgsql;

namespace Talroria.Edge.Api;

/// <summary>
/// Auto-linking of document workflow to a sales enquiry.
/// After a doc is submitted, a sales document (SQ / SO / DN / SI) chains its enquiry id. When a <b>Sales Quotation</b> (SQ)
/// is raised, the lead moves to QUOTED; a Sales Order (SO) marks it WON; delivery notes and invoices add a timeline note.
/// </summary>
public static class SalesActivityLinker
{
    public static async Task AfterSubmitAsync(NpgsqlDataSource db, Guid companyId, Guid docId, Guid userId, CancellationToken ct)
    {
        // Any failure other than cancellation is swallowed, so the caller's submit never sees an
        // error from linking.
        try
        {
            await using var conn = await db.OpenConnectionAsync(ct);
            var doc = await conn.QuerySingleOrDefaultAsync<(string? Type, string? No, string? Extra)?>(
                new CommandDefinition("SELECT doc_type, doc_no, extra->>'enquiryId' FROM doc WHERE id = @Id AND company_id = @C", new { Id = docId, C = companyId }, cancellationToken: ct));
            if (doc == null) return;
            // A missing or malformed enquiryId in extra is treated as no enquiry.
            Guid? enquiryId = Guid.TryParse(doc.Value.Extra, out var e) ? e : null;

            // Quotations never climb the chain; they link only through their own enquiryId.
            if (enquiryId == null && doc.Value.Type is "SO" or "DN" or "SI")
            {
                // Climb the submitted-source chain (SI←DN, DN←SO, SO←SQ) to reach the enquiry an earlier doc carried.
                const string SourceChainSql = @"WITH RECURSIVE up AS (
  SELECT l.source_doc_id AS id, 1 AS depth FROM doc_source_link l WHERE l.doc_id = @Id AND NOT l.is_deleted
  UNION
  SELECT l.source_doc_id, u.depth + 1 FROM up u JOIN doc_source_link l ON l.doc_id = u.id AND NOT l.is_deleted WHERE u.depth < 8
)
SELECT d.extra->>'enquiryId' FROM up JOIN doc d ON d.id = up.id WHERE d.extra->>'enquiryId' IS NOT NULL LIMIT 1";
                // The climb stops at depth 8, and UNION drops repeated rows so a cycle in the
                // links cannot loop forever.
                var found = await conn.ExecuteScalarAsync<string?>(new CommandDefinition(SourceChainSql, new { Id = docId }, cancellationToken: ct));
                if (Guid.TryParse(found, out var eid)) enquiryId = eid;
            }
            if (enquiryId == null) return;

            // The enquiry must belong to the same company and not be deleted, or nothing is
            // linked.
            var enq = await conn.QuerySingleOrDefaultAsync<(string Status, bool X)?>(new CommandDefinition(
                "SELECT status, true FROM sa_enquiry WHERE id = @E AND company_id = @C AND NOT is_deleted", new { E = enquiryId, C = companyId }, cancellationToken: ct));
            if (enq == null) return;

            // The status update and its timeline event commit together; returning without commit
            // leaves the transaction to roll back on dispose.
            var tx = await conn.BeginTransactionAsync(ct);
            try
            {
                var from = enq.Value.Status;
                if (doc.Value.Type == "SQ")
                {
                    // QUOTED is included so a second quotation refreshes quotation_doc_id and logs
                    // again, while the CASE keeps the original status_changed_at.
                    if (from is "NEW" or "UNDER_REVIEW" or "QUOTATION_REQUESTED" or "UNDER_NEGOTIATION" or "QUOTED")
                    {
                        // first_quoted_at is set only by the first quotation and kept on later
                        // ones.
                        await conn.ExecuteAsync(new CommandDefinition(@"UPDATE sa_enquiry SET status = 'QUOTED', status_changed_at = CASE WHEN status = 'QUOTED' THEN status_changed_at ELSE now() END,
  first_quoted_at = COALESCE(first_quoted_at, now()), quotation_doc_id = @D, updated_by = @U WHERE id = @E",
                            new { E = enquiryId, D = docId, U = userId }, transaction: tx, cancellationToken: ct));
                        await SalesActivityApi.AddEventAsync(conn, tx, companyId, enquiryId.Value, "STATUS", from, "QUOTED", "Quotation " + doc.Value.No + " issued", docId, userId, ct);
                    }
                    else
                    {
                        // The enquiry is past the quoting stage: record the quotation event without changing its status.
                        await SalesActivityApi.AddEventAsync(conn, tx, companyId, enquiryId.Value, "QUOTATION", null, null,
                            "Quotation " + doc.Value.No + " issued after the enquiry was " + from, docId, userId, ct);
                    }
                }
                else if (doc.Value.Type == "SO")
                {
                    // An order marks the enquiry WON from any status and clears the lost reason,
                    // note and closed time, so a lost enquiry is reopened as won.
                    await conn.ExecuteAsync(new CommandDefinition(@"UPDATE sa_enquiry SET status = 'WON', status_changed_at = CASE WHEN status = 'WON' THEN status_changed_at ELSE now() END, order_doc_id = @D,
  lost_reason_code = NULL, lost_note = NULL, closed_at = NULL, updated_by = @U WHERE id = @E",
                        new { E = enquiryId, D = docId, U = userId }, transaction: tx, cancellationToken: ct));
                    await SalesActivityApi.AddEventAsync(conn, tx, companyId, enquiryId.Value, "ORDER", from, "WON", "Sales order " + doc.Value.No + " raised", docId, userId, ct);
                }
                else if (doc.Value.Type is "DN" or "SI")
                {
                    await SalesActivityApi.AddEventAsync(conn, tx, companyId, enquiryId.Value, "NOTE", null, null,
                        (doc.Value.Type == "DN" ? "Delivery note " : "Invoice ") + doc.Value.No, docId, userId, ct);
                }
                else return;
                await tx.CommitAsync(ct);
            }
            finally { await tx.DisposeAsync(); }
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Fire-and-forget: a failed link must never fail the already-committed document post.
        }
    }
}
