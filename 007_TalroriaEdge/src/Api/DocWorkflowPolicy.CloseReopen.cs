/*
 * Serves the hand-driven close and reopen endpoints and the query behind the "Close the rest?"
 * prompt. CloseAsync and ReopenAsync both go through CloseOrReopenAsync. That method loads the
 * document with its party and branch codes, then checks, in order: existence, the feature, a
 * closable type, the actor's permission, branch access and status. It then resolves the effective
 * per-type rules through DocFlowResolver. A close writes the wf marker with MarkClosedAsync, and a
 * reopen strips the close keys from extra.wf. BackorderAsync lists the still-open source documents
 * of a submitted document whose effective backorder rule is ASK.
 */
using Dapper;
using Microsoft.AspNetCore.Http;
using Npgsql;
using Talroria.Contracts;
using Talroria.Edge.Domain;
using Talroria.Edge.Security;

namespace Talroria.Edge.Api;

/// <summary>
/// Close and reopen.
/// </summary>
public static partial class DocWorkflowPolicy
{
    /// <summary>
    /// Mode is matched case-insensitively against "BACKORDER"; null or any other value means a
    /// short close.
    /// </summary>
    public record CloseRequest(string? Reason, string? Mode = null);

    /// <summary>
    /// Close, with a reason and a mode. Reopen is the mirror. Both need Close / Reopen on the
    /// document type and write only the document's own wf keys; stock, a line's quantity and
    /// anything already posted are never touched.
    /// </summary>
    public static Task<IResult> CloseAsync(
        Guid id, CloseRequest? req, IEntitlements ent, NpgsqlDataSource db, RequestScope scope, IUserContextAccessor users, CancellationToken ct) =>
        CloseOrReopenAsync(id, req, close: true, ent, db, scope, users, ct);

    public static Task<IResult> ReopenAsync(
        Guid id, IEntitlements ent, NpgsqlDataSource db, RequestScope scope, IUserContextAccessor users, CancellationToken ct) =>
        CloseOrReopenAsync(id, null, close: false, ent, db, scope, users, ct);

    /// <summary>
    /// Returns the result of the first gate that fails, so a caller sees only one error even when
    /// several conditions would fail.
    /// </summary>
    static async Task<IResult> CloseOrReopenAsync(
        Guid id, CloseRequest? req, bool close, IEntitlements ent, NpgsqlDataSource db,
        RequestScope scope, IUserContextAccessor users, CancellationToken ct)
    {
        var companyId = await scope.CompanyIdAsync(ct);
        var userId = await scope.UserIdAsync(ct);
        var actor = await users.GetAsync(ct);
        await using var conn = await db.OpenConnectionAsync(ct);
        // Closed reads as false when extra.wf.closed is missing. A document of another company
        // matches no row and is reported as not found.
        var row = await conn.QuerySingleOrDefaultAsync<(string DocType, string Status, string DocNo, Guid? BranchId, string? PartyCode, string? PartyType, string? BranchCode, bool Closed)?>(new CommandDefinition(
            "SELECT d.doc_type, d.status, d.doc_no, d.branch_id, p.code, p.type, b.code,\r\n" +
            "       COALESCE((d.extra->'wf'->>'closed')::boolean, false)\r\n" +
            "FROM doc d LEFT JOIN party p ON p.id = d.party_id LEFT JOIN branch b ON b.id = d.branch_id\r\n" +
            "WHERE d.id = @Id AND d.company_id = @CompanyId AND NOT d.is_deleted",
            new { Id = id, CompanyId = companyId }, cancellationToken: ct));
        if (row is null)
        {
            return ApiErrors.NotFound($"Document {id} not found.");
        }
        if (ApiErrors.FeatureGate(ent, DocsApi.FeatureFor(row.Value.DocType)) is { } gate) { return gate; }
        if (!ClosableTypes.Contains(row.Value.DocType))
        {
            return ApiErrors.Validation($"{DocFlowResolver.TypeName(row.Value.DocType)} cannot be closed; only quotations, orders, purchase orders, delivery notes and goods receipts can.");
        }
        // The permission name is used only for the 403 message; the check itself is CanDoc. A
        // caller with no resolved user context is refused as well.
        string need = PermissionCatalog.DocPermission(row.Value.DocType, close ? "close" : "reopen");
        if (actor is null || !actor.CanDoc(row.Value.DocType, close ? "close" : "reopen"))
        {
            return Results.Json(new ApiError("FORBIDDEN", $"Missing permission {need}."), statusCode: 403);
        }
        if (DocsApi.RequireBranchAccess(actor, row.Value.BranchId) is { } noBranch) { return noBranch; }
        if (row.Value.Status is not ("SUBMITTED" or "AMENDED"))
        {
            return ApiErrors.Validation($"{row.Value.DocNo} is {row.Value.Status}; only a submitted document can be closed or reopened.");
        }
        // When no policy is stored, or it is switched off, the resolver runs on
        // DocFlowPolicyDto.Defaults, so close rules still apply; the engine flag is read again for
        // reopen below.
        var stored = await LoadStoredAsync(conn, null, companyId, ct);
        bool engine = stored is not null && stored.Enabled;
        var r = new DocFlowResolver(engine ? stored! : DocFlowPolicyDto.Defaults, row.Value.PartyCode, row.Value.PartyType, row.Value.BranchCode);
        var dt = r.DocType(row.Value.DocType);
        if (close)
        {
            if (row.Value.Closed)
            {
                return ApiErrors.Conflict("DOC_STATE", $"{row.Value.DocNo} is already closed.");
            }
            bool backorder = string.Equals(req?.Mode, "BACKORDER", StringComparison.OrdinalIgnoreCase);
            if (backorder)
            {
                // A backorder close is allowed under ASK or CLOSE_REMAINDER. Any other mode needs
                // ShortCloseAllowed instead.
                if (dt.Backorder is not ("ASK" or "CLOSE_REMAINDER"))
                {
                    return ApiErrors.Conflict("WF_CLOSE_NOT_ALLOWED",
                        $"Closing the rest after a partial delivery is not switched on for {DocFlowResolver.TypeName(row.Value.DocType)}. " +
                        "Choose \"Ask me\" under \"After a partial delivery or receipt\" in Settings > Document Workflow.");
                }
            }
            else if (!dt.ShortCloseAllowed)
            {
                return ApiErrors.Conflict("WF_CLOSE_NOT_ALLOWED",
                    $"Closing a {DocFlowResolver.TypeName(row.Value.DocType)} with quantity still open is not switched on. " +
                    "Turn on \"Allow closing with open quantity\" in Settings > Document Workflow.");
            }
            // The reason is trimmed, so a reason of only spaces counts as empty when
            // CloseReasonRequired is set.
            string reason = (req?.Reason ?? "").Trim();
            if (!backorder && dt.CloseReasonRequired && reason.Length == 0)
            {
                return ApiErrors.Validation("A reason is required to close this document.");
            }
            // With onlyIfOpenBalance set, the write matches no row when every line is used up. For
            // example, a line with qty 10 and consumed_qty 10 leaves 0, which is not above 0.0001.
            // It also matches no row when the document was closed between the read above and this
            // write. Either way the result is false and the validation error is returned.
            if (!await MarkClosedAsync(conn, null, id, userId, backorder ? "BACKORDER" : "SHORT",
                    reason.Length == 0 ? (backorder ? "backorder not kept" : "closed") : reason,
                    ct, onlyIfOpenBalance: true))
            {
                return ApiErrors.Validation($"{row.Value.DocNo} has nothing left open to close.");
            }
        }
        else
        {
            if (!row.Value.Closed)
            {
                return ApiErrors.Conflict("DOC_STATE", $"{row.Value.DocNo} is not closed.");
            }
            // Reopen is refused only under an enabled stored policy; with defaults it always
            // proceeds.
            if (engine && !dt.ReopenAllowed)
            {
                return ApiErrors.Conflict("WF_CLOSE_NOT_ALLOWED",
                    "Reopening is not switched on. Turn on \"Allow reopening\" in Settings > Document Workflow.");
            }
            // Removes the five close keys from wf and drops wf entirely when nothing else is left
            // in it. Any close mode is reopened here, not only BACKORDER.
            await conn.ExecuteAsync(new CommandDefinition(
                "UPDATE doc\r\n" +
                "SET extra = CASE WHEN (extra->'wf') - ARRAY['closed','closedAt','closedBy','reason','mode'] = '{}'::jsonb THEN extra - 'wf'\r\n" +
                "                 ELSE jsonb_set(extra, '{wf}', (extra->'wf') - ARRAY['closed','closedAt','closedBy','reason','mode']) END,\r\n" +
                "    updated_by = @UserId\r\nWHERE id = @Id",
                new { Id = id, UserId = userId }, cancellationToken: ct));
        }
        // Closed in the answer echoes the requested action, so it is true after a close and false
        // after a reopen.
        return Results.Ok(new { Id = id, Closed = close });
    }
}

/// <summary>The backorder prompt.</summary>
public static partial class DocWorkflowPolicy
{
    /// <summary>
    /// The source documents of a submitted document that still have an open balance and are set to
    /// ask about it, for the "Close the rest?" prompt.
    /// </summary>
    public static async Task<IResult> BackorderAsync(
        Guid id, NpgsqlDataSource db, RequestScope scope, IUserContextAccessor users, CancellationToken ct)
    {
        var companyId = await scope.CompanyIdAsync(ct);
        var actor = await users.GetAsync(ct);
        await using var conn = await db.OpenConnectionAsync(ct);
        var row = await conn.QuerySingleOrDefaultAsync<(string DocType, string Status, Guid? BranchId)?>(new CommandDefinition(
            "SELECT doc_type, status, branch_id FROM doc WHERE id = @Id AND company_id = @CompanyId AND NOT is_deleted",
            new { Id = id, CompanyId = companyId }, cancellationToken: ct));
        if (row is null)
        {
            return ApiErrors.NotFound($"Document {id} not found.");
        }
        // Branch access is checked before the view permission, so a document in a branch the actor
        // cannot reach is refused for that reason first.
        if (DocsApi.RequireBranchAccess(actor, row.Value.BranchId) is { } noBranch) { return noBranch; }
        if (actor is not null && !actor.CanDoc(row.Value.DocType, "view"))
        {
            return Results.Json(new ApiError("FORBIDDEN", $"Missing permission {PermissionCatalog.DocPermission(row.Value.DocType, "view")}."), statusCode: 403);
        }
        // The same empty answer covers a missing or disabled policy and a document that is not
        // submitted or amended.
        var noBackorder = Results.Ok(new { HasOpen = false, Items = Array.Empty<object>() });
        var policy = await LoadStoredAsync(conn, null, companyId, ct);
        if (policy is null || !policy.Enabled || row.Value.Status is not ("SUBMITTED" or "AMENDED"))
        {
            return noBackorder;
        }
        var sources = (await conn.QueryAsync<(Guid Id, string DocNo, string DocType, string? PartyCode, string? PartyType, string? BranchCode, decimal Remaining)>(new CommandDefinition(
            "SELECT sd.id, sd.doc_no, sd.doc_type, p.code, p.type, b.code,\r\n" +
            "       (SELECT COALESCE(SUM(GREATEST(l.qty - l.consumed_qty, 0)), 0) FROM doc_line l WHERE l.doc_id = sd.id AND NOT l.is_deleted)\r\n" +
            "FROM doc_source_link k\r\n" +
            "JOIN doc sd ON sd.id = k.source_doc_id AND NOT sd.is_deleted AND sd.status IN ('SUBMITTED','AMENDED')\r\n" +
            "LEFT JOIN party p ON p.id = sd.party_id\r\n" +
            "LEFT JOIN branch b ON b.id = sd.branch_id\r\n" +
            "WHERE k.doc_id = @DocId AND NOT k.is_deleted\r\n" +
            "  AND NOT COALESCE((sd.extra->'wf'->>'closed')::boolean, false)",
            new { DocId = id }, cancellationToken: ct))).AsList();
        // The 0.0001 tolerance matches the SQL tests. Sources set to CLOSE_REMAINDER are left out,
        // because AfterSubmitAsync closes those without asking.
        var items = sources.Where(s => ClosableTypes.Contains(s.DocType) && s.Remaining > 0.0001m &&
            new DocFlowResolver(policy, s.PartyCode, s.PartyType, s.BranchCode).DocType(s.DocType).Backorder == "ASK")
            .Select(s => new { DocId = s.Id, s.DocNo, s.DocType, s.Remaining }).ToList();
        // HasOpen is true exactly when at least one source passed the filter.
        return Results.Ok(new { HasOpen = items.Count > 0, Items = items });
    }
}
