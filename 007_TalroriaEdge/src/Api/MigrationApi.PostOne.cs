using System.Text.Json;
using System.Text.Json.Nodes;
using Dapper;
using Microsoft.AspNetCore.Http.HttpResults;
using Npgsql;
using Talroria.Contracts;

namespace Talroria.Edge.Api;

internal static partial class MigrationApi
{
    /// <summary>
    /// Post one item through the ordinary document screen, then record the outcome. A correction
    /// Talroria cannot post is reported and left queued.
    /// </summary>
    static async Task<PostOutcome> PostOneAsync(
        Guid id,
        NpgsqlDataSource db,
        Guid companyId,
        Guid userId,
        IEntitlements ent,
        RequestScope scope,
        Talroria.Edge.Domain.IPostingEngine posting,
        Talroria.Edge.Security.IUserContextAccessor users,
        CancellationToken ct)
    {
        await using var conn = await db.OpenConnectionAsync(ct);
        var found = await conn.QuerySingleOrDefaultAsync<(
            string Status,
            string? DocType,
            string? CorrectedPayload,
            string? OriginalPayload,
            int Attempts)?>(new CommandDefinition(@"SELECT status, doc_type, corrected_payload::text, original_payload::text, attempt_count
FROM migration_exception WHERE id = @Id AND company_id = @CompanyId AND NOT is_deleted",
            new { Id = id, CompanyId = companyId }, cancellationToken: ct));
        if (found is not { } row)
            return new PostOutcome(ApiErrors.NotFound($"Migration item {id} not found."), false, "not found");
        // Closed items are refused before any attempt is counted or anything is submitted.
        if (row.Status is "POSTED" or "SKIPPED" or "WRITTEN_OFF")
            return new PostOutcome(ApiErrors.Conflict("MIGRATION_ITEM_CLOSED", $"This item is already {row.Status}."),
                false, "closed");
        if (row.DocType == "PARTY")
            return new PostOutcome(ApiErrors.Conflict("MIGRATION_PARTY_ITEM",
                "A customer or supplier that lost its TRN is fixed on its own master screen "
                + "(Sales > Customers or Purchase > Suppliers); come back here and mark "
                + "this item reviewed with a reason."), false, "party item");

        // The body to post: the correction when there is one, otherwise the untouched original.
        JsonElement? body = null;
        // A corrected payload wins over the original; the original is used only through its
        // "request" property.
        if (!string.IsNullOrWhiteSpace(row.CorrectedPayload))
        {
            // Clone detaches the element so it outlives the parsed document.
            using var correctedDoc = JsonDocument.Parse(row.CorrectedPayload);
            body = correctedDoc.RootElement.Clone();
        }
        if (body == null)
        {
            var original = ParseJson(row.OriginalPayload);
            if (original?["request"] is { } originalRequest)
            {
                using var originalDoc = JsonDocument.Parse(originalRequest.ToJsonString());
                body = originalDoc.RootElement.Clone();
            }
        }
        if (body == null)
            return new PostOutcome(ApiErrors.Validation("There is no document to post: correct the item first."),
                false, "no payload");

        var request = ParseRequest(body.Value, out var parseError);
        if (request == null) return new PostOutcome(ApiErrors.Validation(parseError!), false, parseError!);

        if (string.IsNullOrWhiteSpace(row.DocType))
            return new PostOutcome(ApiErrors.Validation("The item has no document type."), false, "no doc type");

        // Every post is a fresh submission under its own idempotency key.
        var attempt = row.Attempts + 1;
        // The counter is bumped before submitting and outside any transaction, so a refused or
        // crashed post still consumes its attempt number and the next post gets a fresh key.
        await conn.ExecuteAsync(new CommandDefinition(
            "UPDATE migration_exception SET attempt_count = @A WHERE id = @Id",
            new { A = attempt, Id = id }, cancellationToken: ct));

        // The key includes the attempt number, so a retry after a refusal is never deduplicated
        // against the earlier submission; e.g. the third attempt on an item sends "mig-<id>-3".
        var idKey = $"mig-{id:N}-{attempt}";
        var submit = request with
        {
            IdempotencyKey = idKey,
            ClientRef = null,
            // The warning has already been reviewed by choosing to post.
            ConfirmWarnings = true,
        };

        IResult result;
        if (row.DocType == "PDC")
        {
            // A PDC correction carries the clearance, not the cheque: it runs through the Cheques
            // screen's own rules.
            var actionPath = ParseJson(row.OriginalPayload)?["action"]?["path"]?.ToString() ?? "";
            var seg = actionPath.Split('/');
            // The action path must read exactly pdc/<guid>/clear or pdc/<guid>/bounce; anything
            // else means there is no cheque to act on.
            if (seg.Length != 3 || seg[0] != "pdc" || !Guid.TryParse(seg[1], out var pdcId)
                || seg[2] is not ("clear" or "bounce"))
                return new PostOutcome(ApiErrors.Validation(
                    "The cheque this clearance refers to is not in Talroria, so there is nothing to clear."),
                    false, "no cheque");

            // The Cheques path checks accounting.submit here itself before clearing or bouncing.
            var accounting = await DocsApiAccess.HasAccountingSubmitAsync(users, ct);
            if (!accounting)
                return new PostOutcome(ApiErrors.Forbidden("Missing permission accounting.submit."), false, "forbidden");

            // Only date, bank account and notes carry over from the corrected request into the
            // clearance.
            var pdcRequest = new PdcActionRequest(submit.Date, submit.BankAccountCode, null, submit.Notes);
            result = seg[2] == "clear"
                ? await PdcApi.ClearAsync(pdcId, pdcRequest, ent, db, scope, posting, ct)
                : await PdcApi.BounceAsync(pdcId, pdcRequest, ent, db, scope, posting, ct);
        }
        else
        {
            result = await DocsApi.SubmitAsync(row.DocType, submit, ent, db, scope, posting, ct, users);
        }

        var (status, response) = await ResultCapture.RunAsync(result, ct);
        // Any 2xx from the screen counts as posted, and docId may be absent, in which case the map
        // and status are written with a null document.
        if (status >= 200 && status < 300)
        {
            var docId = FindGuid(response, "docId");
            // Marking posted, writing the legacy map and the audit row share one transaction, so
            // the item is never left POSTED without its mapping.
            await using var tx = await conn.BeginTransactionAsync(ct);

            await conn.ExecuteAsync(new CommandDefinition(@"UPDATE migration_exception SET status = 'POSTED', posted_doc_id = @DocId, resolved_by = @UserId, resolved_at = now(), last_error = '',
       updated_by = @UserId, updated_at = now()
WHERE id = @Id", new { Id = id, DocId = docId, UserId = userId }, tx, cancellationToken: ct));

            var (sourceSystem, sourceTable, sourceId) = await conn.QuerySingleAsync<(string, string, string)>(
                new CommandDefinition(
                    "SELECT source_system, source_table, source_id FROM migration_exception WHERE id = @Id",
                    new { Id = id }, tx, cancellationToken: ct));

            // An earlier live mapping for the same source row is overwritten rather than
            // duplicated, so re-posting an item points the map at the newest document.
            await conn.ExecuteAsync(new CommandDefinition(@"INSERT INTO legacy_map (company_id, source_system, source_table, source_id, entity_type, entity_id, status, batch_ref, message, updated_by)
VALUES (@CompanyId, @System, @Table, @Sid, 'doc', @DocId, 'CREATED', 'review', 'posted from Migration Review', @UserId)
ON CONFLICT (company_id, source_system, source_table, source_id) WHERE NOT is_deleted DO UPDATE SET
  entity_type = 'doc', entity_id = EXCLUDED.entity_id, status = 'CREATED', batch_ref = 'review', message = EXCLUDED.message, updated_at = now()",
                new { CompanyId = companyId, System = sourceSystem, Table = sourceTable, Sid = sourceId, DocId = docId, UserId = userId },
                tx, cancellationToken: ct));

            await AuditAsync(conn, tx, companyId, userId, "migration.exception.posted", id,
                new { docId, idempotencyKey = idKey }, ct);
            await tx.CommitAsync(ct);

            // A bill-discount journal that travels with the document is posted after it.
            string? followUpNote = null;
            // The follow-up runs only after the commit, so a refused or unreadable journal never
            // undoes the posted document; its outcome is only audited and returned as a note.
            var followUp = ParseJson(row.OriginalPayload)?["followUp"];
            if (followUp != null && docId.HasValue)
            {
                var parentDoc = docId.Value;
                try
                {
                    var journal = JsonSerializer.Deserialize<DocSubmitRequest>(followUp.ToJsonString(), WebJson);
                    if (journal?.Lines != null)
                    {
                        journal = journal with
                        {
                            IdempotencyKey = idKey + "-disc",
                            ConfirmWarnings = true,
                            Lines = journal.Lines.Select(line => line with { ParentDocId = parentDoc }).ToList(),
                        };
                        var journalResult = await DocsApi.SubmitAsync("JV", journal, ent, db, scope, posting, ct, users);
                        var (journalStatus, journalBody) = await ResultCapture.RunAsync(journalResult, ct);
                        followUpNote = journalStatus < 200 || journalStatus >= 300
                            ? "The document was posted, but its bill-discount journal was refused: "
                              + (FindString(journalBody, "message") ?? journalStatus.ToString())
                            : "The bill-discount journal was posted too.";
                    }
                }
                catch (JsonException)
                {
                    followUpNote = "The bill-discount journal could not be read.";
                }

                if (followUpNote != null)
                    await AuditAsync(conn, null, companyId, userId, "migration.exception.followup", id,
                        new { note = followUpNote }, ct);
            }

            return new PostOutcome(Results.Ok(new
            {
                id,
                status = "POSTED",
                docId,
                docNo = FindString(response, "docNo"),
                followUp = followUpNote,
            }), true, null!);
        }

        var message = FindString(response, "message") ?? $"The document was refused (HTTP {status}).";
        var code = FindString(response, "code") ?? "";
        // Refusal path: a draft left under this attempt's key is retired before the error is
        // recorded, so it cannot linger beside a later attempt.
        await RetireOrphanDraftAsync(conn, null, companyId, idKey, ct);
        await conn.ExecuteAsync(new CommandDefinition(
            "UPDATE migration_exception SET last_error = @Err, updated_by = @UserId, updated_at = now() WHERE id = @Id",
            new { Id = id, Err = Trunc((code.Length > 0 ? code + ": " : "") + message, 800), UserId = userId },
            cancellationToken: ct));
        await AuditAsync(conn, null, companyId, userId, "migration.exception.post_refused", id,
            new { code, message }, ct);

        var error = new ApiError("MIGRATION_POST_REFUSED", message, code, null);
        return new PostOutcome(
            Results.Json(error, statusCode: status >= 400 && status < 500 ? status : 422),
            false, message);
    }
}
