/*
 * Serves the approval endpoints: an inbox and a count of pending requests, a detail view, the
 * decision step, and the setup of approval rules (matrices) and delegations. Data is read and
 * written for the caller's company. Pending requests come from approval_request joined to doc, and
 * ApprovalMatrixEngine resolves who may act at a request's current level, both when listing and
 * when deciding. DecideAsync runs in one serializable transaction that locks the request row and
 * voids the request if the document's content hash has changed. Otherwise it records the action
 * through AppendAsync and then leaves the request pending, moves it to the next level, or closes
 * it as approved or rejected, notifying people through Notifier. Deleting a matrix or a delegation
 * marks its row deleted rather than removing it.
 */
using System.Data;
using System.Text;
using System.Text.Json;
using Dapper;
using Npgsql;
using Talroria.Contracts;
using Talroria.Edge.Domain;
using Talroria.Edge.Security;

namespace Talroria.Edge.Api;

/// <summary>
/// Static holder for the route mapping and the handlers it binds; each handler takes its services
/// as parameters, which the minimal API pipeline supplies per request.
/// </summary>
public static class ApprovalsApi
{
    private static readonly JsonSerializerOptions WebJson = new(JsonSerializerDefaults.Web);

    /// <summary>
    /// Route templates carry no leading slash, so they are registered relative to whatever builder
    /// is passed in and sit under any prefix that builder already has.
    /// </summary>
    public static void MapTalroriaApprovals(this IEndpointRouteBuilder api)
    {
        // ---------------------------------------------------------------- requests
        api.MapGet("approvals", InboxAsync);
        // Registered before the {id:guid} route, though the guid constraint would already keep
        // "count" from matching that route.
        api.MapGet("approvals/count", CountAsync);
        // The guid constraint means a malformed id never reaches DetailAsync; the route simply
        // does not match.
        api.MapGet("approvals/{id:guid}", DetailAsync);
        api.MapPost("approvals/{id:guid}/decide", DecideAsync);

        // ---------------------------------------------------------------- setup
        api.MapGet("approval-matrix", ListMatricesAsync);

        // What the rule builder is allowed to offer, so the client never ships its own
        // vocabulary of criteria that could drift away from the server's.
        api.MapGet("approval-matrix/catalogue", CatalogueAsync);

        // POST has no id segment, so id is bound from the query string if one is sent and is
        // otherwise null, which makes SaveMatrixAsync insert; on PUT the route segment supplies id
        // and the existing rule is replaced.
        api.MapPost("approval-matrix", (Guid? id, ApprovalMatrixSaveRequest req, IEntitlements e, NpgsqlDataSource db, RequestScope sc, IUserContextAccessor u, CancellationToken ct) => SaveMatrixAsync(id, req, e, db, sc, u, ct));
        api.MapPut("approval-matrix/{id:guid}", (Guid? id, ApprovalMatrixSaveRequest req, IEntitlements e, NpgsqlDataSource db, RequestScope sc, IUserContextAccessor u, CancellationToken ct) => SaveMatrixAsync(id, req, e, db, sc, u, ct));
        // Deletion is a soft delete; see DeleteMatrixAsync.
        api.MapDelete("approval-matrix/{id:guid}", DeleteMatrixAsync);

        // Standing delegations are listed, created and soft-deleted here; DecideAsync also writes
        // one-day delegations when an approver hands a decision on.
        api.MapGet("approval-delegations", ListDelegationsAsync);
        api.MapPost("approval-delegations", SaveDelegationAsync);
        api.MapDelete("approval-delegations/{id:guid}", DeleteDelegationAsync);
    }

    // ------------------------------------------------------------------ inbox

    public static async Task<IResult> InboxAsync(string? scopeFilter, IEntitlements ent, NpgsqlDataSource db, RequestScope scope, IUserContextAccessor users, CancellationToken ct)
    {
        // FeatureGate yields a ready error result when the feature is off and null otherwise, so
        // the property pattern returns early only when the feature is off.
        if (ApiErrors.FeatureGate(ent, Feature.WorkflowApprovals) is { } gate) return gate;

        // Every query below filters on this company id, so requests of other companies are never
        // read.
        var companyId = await scope.CompanyIdAsync(ct);
        // With no accessor or no signed-in user the actor is null, and then no row counts as the
        // actor's own.
        var actor = users is null ? null : await users.GetAsync(ct);
        await using var conn = await db.OpenConnectionAsync(ct);

        var rows = await LoadInboxAsync(conn, companyId, actor, ct);
        // The "all" view is honoured only for users holding approval.matrix.manage; anyone else
        // who asks for it (in any letter case, e.g. "ALL") silently gets just their own rows
        // instead of an error.
        var all = string.Equals(scopeFilter, "all", StringComparison.OrdinalIgnoreCase) && actor?.Has("approval.matrix.manage") == true;
        return Results.Ok(all ? rows : rows.Where(r => r.IsMine).ToList());
    }

    /// <summary>
    /// Polled for the notification bell; it uses the same inbox loader as InboxAsync so the two
    /// can't disagree about what is pending.
    /// </summary>
    public static async Task<IResult> CountAsync(IEntitlements ent, NpgsqlDataSource db, RequestScope scope, IUserContextAccessor users, CancellationToken ct)
    {
        // A missing feature is not an error for the count: the bell simply has nothing to show.
        if (!ent.Has(Feature.WorkflowApprovals)) return Results.Ok(new { count = 0 });

        // Same company scoping and optional actor as the inbox.
        var companyId = await scope.CompanyIdAsync(ct);
        var actor = users is null ? null : await users.GetAsync(ct);
        await using var conn = await db.OpenConnectionAsync(ct);

        var rows = await LoadInboxAsync(conn, companyId, actor, ct);
        // Rows the actor raised under a rule that forbids self-approval are left out, since the
        // actor cannot approve them and they would otherwise sit in the count indefinitely.
        return Results.Ok(new { count = rows.Count(r => r.IsMine && !r.SelfBlocked) });
    }

    /// <summary>Pending requests with document context, flattened for the screen to render directly.</summary>
    static async Task<List<ApprovalInboxRowDto>> LoadInboxAsync(NpgsqlConnection conn, Guid companyId, TalroriaUser? actor, CancellationToken ct)
    {
        // The inner join to doc drops requests whose document row is missing, while party and
        // requester are left-joined so a missing one just yields null. The requester name falls
        // back to the username when full_name is empty. Oldest requests come first.
        const string Sql = """
            SELECT r.id AS RequestId, r.doc_id AS DocId, r.doc_type AS DocType,
                   d.doc_no AS DocNo, d.doc_date AS DocDate, p.name AS PartyName,
                   COALESCE(d.grand_total,0) AS GrandTotal, d.currency AS Currency,
                   r.matrix_snapshot::text AS Snapshot, r.current_level AS Level,
                   r.requested_by AS RequestedBy,
                   COALESCE(NULLIF(u.full_name,''), u.username) AS RequestedByName,
                   r.requested_at AS RequestedAt
            FROM approval_request r
            JOIN doc d ON d.id = r.doc_id
            LEFT JOIN party p ON p.id = d.party_id
            LEFT JOIN app_user u ON u.id = r.requested_by
            WHERE r.company_id = @CompanyId AND r.state = 'PENDING' AND NOT r.is_deleted
            ORDER BY r.requested_at
            """;
        // AsList gives a concrete list so the loop below can run its own awaited queries on the
        // same connection after the reader is done.
        var heads = (await conn.QueryAsync<InboxRow>(Sql, new { CompanyId = companyId }, cancellationToken: ct)).AsList();

        // Pre-sized to the number of pending rows, since each row maps to exactly one output row.
        var result = new List<ApprovalInboxRowDto>(heads.Count);
        foreach (var row in heads)
        {
            // Who can act at the request's current level, resolved for every row so the screen
            // can tell the actor's own requests from those waiting on someone else.
            var approvers = await ApprovalMatrixEngine.ApproverIdsAsync(conn, null, companyId, row.RequestId, row.Level, ct);
            // Membership in the resolved approver set is what makes a row "mine"; an admin who is
            // not in the set does not see the row as their own here, even though DecideAsync would
            // let them act.
            var mine = actor is not null && approvers.Contains(actor.UserId);
            // Self-blocking can only apply to a row that is already the actor's, and only when the
            // actor also raised it and the stored snapshot forbids self-approval.
            var selfBlocked = mine && actor is not null && row.RequestedBy == actor.UserId && ApprovalMatrixEngine.SnapshotForbidsSelfApproval(row.Snapshot);

            // The rule name is taken from the snapshot saved when the request was raised, so
            // renaming the live rule later does not change what the inbox shows.
            var matrixName = MatrixName(row.Snapshot);
            // Whole hours waiting, truncated and never negative: a request raised 5.9 hours ago
            // shows 5, and a timestamp slightly in the future shows 0.
            var hours = (int)Math.Max(0, (DateTime.UtcNow - row.RequestedAt).TotalHours);
            // The document date becomes a DateOnly, and a null party or requester name becomes an
            // empty string, so the screen never has to handle nulls in these fields.
            result.Add(new ApprovalInboxRowDto(row.RequestId, row.DocId, row.DocType, row.DocNo,
                DateOnly.FromDateTime(row.DocDate), row.PartyName ?? "", row.GrandTotal, row.Currency,
                matrixName, row.Level, ApprovalMatrixEngine.SnapshotTopLevel(row.Snapshot),
                row.RequestedByName ?? "", row.RequestedAt, hours, mine, selfBlocked));
        }
        // Returned in the query's order, oldest request first.
        return result;
    }

    // ------------------------------------------------------------------ detail

    public static async Task<IResult> DetailAsync(Guid id, IEntitlements ent, NpgsqlDataSource db, RequestScope scope, IUserContextAccessor users, CancellationToken ct)
    {
        // Same feature gate as the inbox; a missing feature returns the gate's error rather than
        // an empty detail.
        if (ApiErrors.FeatureGate(ent, Feature.WorkflowApprovals) is { } gate) return gate;

        // The company scope also guards the lookup by id, so an id belonging to another company
        // reads as not found.
        var companyId = await scope.CompanyIdAsync(ct);
        await using var conn = await db.OpenConnectionAsync(ct);

        // Unlike the inbox query there is no state filter, so decided and voided requests can
        // still be opened, and RequestedBy here is the display name rather than a user id.
        const string HeadSql = """
            SELECT r.id AS RequestId, r.doc_id AS DocId, r.doc_type AS DocType, r.state AS State,
                   r.current_level AS Level, r.matrix_snapshot::text AS Snapshot,
                   COALESCE(NULLIF(u.full_name,''), u.username) AS RequestedBy,
                   r.requested_at AS RequestedAt
            FROM approval_request r
            LEFT JOIN app_user u ON u.id = r.requested_by
            WHERE r.id = @Id AND r.company_id = @CompanyId AND NOT r.is_deleted
            """;
        // Null when the id does not exist, belongs to another company, or is soft-deleted, which
        // all map to the same 404.
        var head = await conn.QuerySingleOrDefaultAsync<DetailRow>(HeadSql, new { Id = id, CompanyId = companyId }, cancellationToken: ct);
        if (head is null) return ApiErrors.NotFound("Approval request not found.");

        // The full audit trail in time order; an action whose actor matches no user row
        // (AppendAsync accepts a null actor) is shown as Talroria.
        const string ActsSql = """
            SELECT a.level_no AS LevelNo, a.action AS Action,
                   COALESCE(NULLIF(u.full_name,''), u.username, 'Talroria') AS ActorName,
                   a.note AS Note, a.acted_at AS ActedAt
            FROM approval_action a
            LEFT JOIN app_user u ON u.id = a.actor_user_id
            WHERE a.request_id = @Id
            ORDER BY a.acted_at
            """;
        // Each row maps straight onto the DTO by the column aliases.
        var actions = (await conn.QueryAsync<ApprovalActionDto>(ActsSql, new { Id = id }, cancellationToken: ct)).AsList();

        // Approvers are resolved for the request's current level even when it is already decided,
        // so the list shows who could act at the level it stopped on.
        var approverIds = await ApprovalMatrixEngine.ApproverIdsAsync(conn, null, companyId, id, head.Level, ct);
        // An empty id set skips the lookup. Otherwise names are fetched with ANY over the id
        // array, deleted users are left out, and names are sorted alphabetically, so this list can
        // be shorter than the resolved id set.
        var approvers = approverIds.Count == 0
            ? new List<string>()
            : (await conn.QueryAsync<string>("""
                SELECT COALESCE(NULLIF(full_name,''), username) FROM app_user
                WHERE id = ANY(@Ids) AND NOT is_deleted ORDER BY 1
                """, new { Ids = approverIds.ToArray() }, cancellationToken: ct)).AsList();

        // The detail combines the request head, the top level from the snapshot, the rule name,
        // the approver names and the action history in one response.
        return Results.Ok(new ApprovalRequestDetailDto(head.RequestId, head.DocId, head.DocType, head.State, head.Level,
            ApprovalMatrixEngine.SnapshotTopLevel(head.Snapshot), MatrixName(head.Snapshot), head.RequestedBy ?? "",
            head.RequestedAt, approvers, actions));
    }

    // ------------------------------------------------------------------ decide

    public static async Task<IResult> DecideAsync(Guid id, ApprovalDecisionRequest req, IEntitlements ent, NpgsqlDataSource db, RequestScope scope, IUserContextAccessor users, CancellationToken ct)
    {
        // Same feature gate as the other request endpoints.
        if (ApiErrors.FeatureGate(ent, Feature.WorkflowApprovals) is { } gate) return gate;

        var companyId = await scope.CompanyIdAsync(ct);
        var actor = users is null ? null : await users.GetAsync(ct);
        // Every decision is recorded against a user id, so an anonymous call is refused before
        // anything is opened.
        if (actor is null) return ApiErrors.Forbidden("A signed-in user is required to approve.");

        // Normalised before matching, so " approve " becomes "APPROVE" and a null action becomes
        // "", which then fails validation.
        var action = (req.Action ?? "").Trim().ToUpperInvariant();
        if (action is not ("APPROVE" or "REJECT" or "DELEGATE" or "COMMENT"))
            return ApiErrors.Validation("action must be APPROVE, REJECT, DELEGATE or COMMENT.");

        await using var conn = await db.OpenConnectionAsync(ct);
        // Serializable isolation together with FOR UPDATE below makes two people deciding the same
        // request take turns. In PostgreSQL the one that waits is aborted with a serialization
        // failure rather than acting on the old state, and that abort surfaces here as an
        // exception.
        await using var tx = await conn.BeginTransactionAsync(IsolationLevel.Serializable, ct);

        const string GetSql = """
            SELECT id AS Id, doc_id AS DocId, state AS State, current_level AS Level,
                   matrix_snapshot::text AS Snapshot, payload_hash AS PayloadHash,
                   requested_by AS RequestedBy
            FROM approval_request
            WHERE id = @Id AND company_id = @CompanyId AND NOT is_deleted
            FOR UPDATE
            """;
        // Any early return from here on leaves the transaction uncommitted, and disposing it rolls
        // back, so validation failures write nothing.
        var row = await conn.QuerySingleOrDefaultAsync<DecideRow>(GetSql, new { Id = id, CompanyId = companyId }, tx, cancellationToken: ct);
        if (row is null) return ApiErrors.NotFound("Approval request not found.");
        // State is echoed in lower case, e.g. "This request is already approved."
        if (row.State != "PENDING") return ApiErrors.Conflict("DECIDED", $"This request is already {row.State.ToLowerInvariant()}.");

        // The document can still change after it was raised for approval if it was not locked
        // before being raised, and gating on a hash the signer never saw would approve the wrong
        // document in substance if not in reference. This check has to happen here, in the write
        // transaction, and not only when the flow is raised - by the time someone clicks Approve
        // minutes later, the document may already be edited again.
        var nowHash = await DocContentHash.ComputeAsync(conn, tx, companyId, row.DocId, ct);
        // Ordinal comparison: the hashes must match exactly, byte for byte, with no culture or
        // case folding.
        if (!string.Equals(nowHash, row.PayloadHash, StringComparison.Ordinal))
        {
            // Voiding stamps decided_at and records the caller as the last updater, even though no
            // approve or reject decision was made.
            await conn.ExecuteAsync("UPDATE approval_request SET state = 'VOID', decided_at = now(), updated_by = @Actor WHERE id = @Id", new { Id = id, Actor = actor.UserId }, tx, cancellationToken: ct);
            // The VOID entry is logged at the level the request was on, with no delegation target.
            await AppendAsync(conn, tx, companyId, id, row.Level, actor.UserId, "VOID", "the document changed while this request was open", null, ct);
            // Clear the flag the same way every other terminal path does, so a document that was
            // voided here does not come back as PENDING forever and wedge the reference lock.
            await conn.ExecuteAsync("UPDATE doc SET approval_state = 'NONE' WHERE id = @DocId AND company_id = @CompanyId", new { DocId = row.DocId, CompanyId = companyId }, tx, cancellationToken: ct);
            // Committed even though the caller gets an error, so the void, its audit row and the
            // cleared document flag all persist.
            await tx.CommitAsync(ct);
            return ApiErrors.Conflict("APPROVAL_VOID", "This document changed after the approval was requested, so the request was cancelled. Submit it again to raise a fresh approval.");
        }

        // Resolved inside the transaction so the check sees the same state as the writes that
        // follow.
        var approvers = await ApprovalMatrixEngine.ApproverIdsAsync(conn, tx, companyId, id, row.Level, ct);
        // Admins may act without being in the resolved approver set for this level.
        if (!approvers.Contains(actor.UserId) && !actor.IsAdmin)
            return ApiErrors.Forbidden("You are not an approver for this document at this level.");

        // Re-checked at decision time, not only at submit time: a change to the matrix since then
        // must not quietly allow an approval the policy now forbids.
        if (action == "APPROVE" && row.RequestedBy == actor.UserId && ApprovalMatrixEngine.SnapshotForbidsSelfApproval(row.Snapshot))
            return ApiErrors.Forbidden("You raised this document, so you cannot approve it. Another approver must act.");

        // A comment leaves state and level untouched; only the audit row is written.
        if (action == "COMMENT")
        {
            await AppendAsync(conn, tx, companyId, id, row.Level, actor.UserId, "COMMENT", req.Note ?? "", null, ct);
            await tx.CommitAsync(ct);
            return Results.Ok(new { state = "PENDING", level = row.Level });
        }

        if (action == "DELEGATE")
        {
            // DelegateTo is optional on the request but required for this action.
            if (req.DelegateTo is not { } target) return ApiErrors.Validation("delegateTo is required to delegate.");
            // Delegating to oneself would change nothing, so it is refused.
            if (target == actor.UserId) return ApiErrors.Validation("You cannot delegate a decision to yourself.");

            // The request stays PENDING at the same level; only the action row and the one-day
            // delegation row below are written.
            await AppendAsync(conn, tx, companyId, id, row.Level, actor.UserId, "DELEGATE", req.Note ?? "", target, ct);

            // Recorded as a delegation that starts and ends today, so it lapses on its own
            // instead of becoming a standing arrangement.
            await conn.ExecuteAsync("""
                INSERT INTO approval_delegation
                    (company_id, from_user_id, to_user_id, from_date, to_date, updated_by)
                VALUES (@CompanyId, @From, @To, talroria_local_today(), talroria_local_today(), @Actor)
                """, new { CompanyId = companyId, From = actor.UserId, To = target, Actor = actor.UserId }, tx, cancellationToken: ct);
            // Both the audit row and the delegation are committed together.
            await tx.CommitAsync(ct);
            return Results.Ok(new { state = "PENDING", level = row.Level });
        }

        // A single rejection ends the request at any level; no threshold applies to rejections.
        if (action == "REJECT")
        {
            // The audit row is written first, so the rejection is recorded along with the state
            // change in the same transaction.
            await AppendAsync(conn, tx, companyId, id, row.Level, actor.UserId, "REJECT", req.Note ?? "", null, ct);
            await conn.ExecuteAsync("UPDATE approval_request SET state = 'REJECTED', decided_at = now(), updated_by = @Actor WHERE id = @Id",
                new { Id = id, Actor = actor.UserId }, tx, cancellationToken: ct);
            // The document's own approval flag mirrors the request's terminal state.
            await conn.ExecuteAsync("UPDATE doc SET approval_state = 'REJECTED' WHERE id = @DocId AND company_id = @CompanyId",
                new { DocId = row.DocId, CompanyId = companyId }, tx, cancellationToken: ct);
            // The outcome notice is written with the same transaction as the rejection itself.
            await NotifyOutcomeAsync(conn, tx, companyId, row, actor, "was rejected", req.Note, ct);
            await tx.CommitAsync(ct);
            return Results.Ok(new { state = "REJECTED", level = row.Level });
        }

        // APPROVE
        await AppendAsync(conn, tx, companyId, id, row.Level, actor.UserId, "APPROVE", req.Note ?? "", null, ct);

        // Two-of-three and similar thresholds resolve across more than one person acting on the
        // same level, so the level only clears once the recorded distinct approvals reach the
        // configured minimum - not merely because someone approved.
        var level = ApprovalMatrixEngine.SnapshotLevel(row.Snapshot, row.Level);
        // At least one approval is always required, even if the snapshot has no entry for this
        // level or stores a minimum of zero.
        var need = Math.Max(1, level?.MinApprovals ?? 1);
        // Counting distinct actors means the same person approving twice counts once. The approval
        // appended above is in the same transaction, so it is already included: with a minimum of
        // 2, the first approver sees have = 1 and the request stays pending.
        var have = await conn.ExecuteScalarAsync<int>("""
            SELECT COUNT(DISTINCT actor_user_id) FROM approval_action
            WHERE request_id = @Id AND level_no = @Level AND action = 'APPROVE'
            """, new { Id = id, Level = row.Level }, tx, cancellationToken: ct);
        // Below the threshold the request keeps its level and the response reports progress, e.g.
        // approvedSoFar 1 and required 2.
        if (have < need)
        {
            // Committed so the recorded approval counts toward the threshold next time.
            await tx.CommitAsync(ct);
            return Results.Ok(new { state = "PENDING", level = row.Level, approvedSoFar = have, required = need });
        }

        // The highest level number in the snapshot; clearing that level, or any level at or above
        // it, completes the request.
        var maxLevel = ApprovalMatrixEngine.SnapshotTopLevel(row.Snapshot);
        if (row.Level >= maxLevel)
        {
            // Final approval marks both the request and the document, with the approver and note
            // copied onto the document.
            await conn.ExecuteAsync("UPDATE approval_request SET state = 'APPROVED', decided_at = now(), updated_by = @Actor WHERE id = @Id",
                new { Id = id, Actor = actor.UserId }, tx, cancellationToken: ct);
            await conn.ExecuteAsync("""
                UPDATE doc SET approval_state = 'APPROVED', approved_by = @Actor, approved_at = now(),
                               approval_note = @Note
                WHERE id = @DocId AND company_id = @CompanyId
                """, new { DocId = row.DocId, CompanyId = companyId, Actor = actor.UserId, Note = req.Note ?? "" }, tx, cancellationToken: ct);
            // Only the requester is told about the final outcome, and this runs before the commit
            // so it shares the transaction.
            await NotifyOutcomeAsync(conn, tx, companyId, row, actor, "is approved and can be submitted", req.Note, ct);
            await tx.CommitAsync(ct);
            return Results.Ok(new { state = "APPROVED", level = row.Level });
        }

        // Level numbers need only be unique, so the request moves to the next level the snapshot holds.
        var nextLevel = Enumerable.Range(row.Level + 1, maxLevel - row.Level).First(n => ApprovalMatrixEngine.SnapshotLevel(row.Snapshot, n) is not null);
        // Only current_level moves; the state stays PENDING and approvals already recorded at the
        // old level stay in the trail.
        await conn.ExecuteAsync("UPDATE approval_request SET current_level = @Next, updated_by = @Actor WHERE id = @Id",
            new { Id = id, Next = nextLevel, Actor = actor.UserId }, tx, cancellationToken: ct);
        // The new level's approvers are notified in the same transaction as the level change.
        await NotifyNextLevelAsync(conn, tx, companyId, id, row, nextLevel, actor, ct);
        await tx.CommitAsync(ct);
        // The response reports the level the request moved to, not the one just cleared.
        return Results.Ok(new { state = "PENDING", level = nextLevel });
    }

    // -------------------------------------------------------------- notification

    /// <summary>
    /// Tells the person who raised the request how the decision went, and who decided it, so the
    /// recipient knows who to talk to when the answer is a rejection.
    /// </summary>
    static async Task NotifyOutcomeAsync(NpgsqlConnection conn, NpgsqlTransaction tx, Guid companyId, DecideRow row, TalroriaUser actor, string what, string? note, CancellationToken ct)
    {
        // Any pending notices for the document are cleared first, since the request is now closed.
        await Notifier.ClearPendingAsync(conn, tx, companyId, row.DocId, ct);

        // Only the type and number are needed for the title; the lookup is not company-filtered,
        // but the id comes from a request already scoped to the company.
        var docInfo = await conn.QuerySingleOrDefaultAsync<(string DocType, string DocNo)>(
            "SELECT doc_type AS DocType, doc_no AS DocNo FROM doc WHERE id = @DocId",
            new { DocId = row.DocId }, tx, cancellationToken: ct);

        // The requester alone is notified. The body quotes the decider's note when there is one
        // and otherwise just names the decider.
        await Notifier.NotifyAsync(conn, tx, companyId, new[] { row.RequestedBy },
            "approval.decided",
            $"{docInfo.DocType} {docInfo.DocNo} {what}",
            string.IsNullOrWhiteSpace(note) ? $"Decided by {actor.Username}." : $"{actor.Username}: {note}",
            "/approvals", row.DocId, ct);
    }

    /// <summary>
    /// Asks the people who can act at the level the approval just reached, so an approval does not
    /// leave them to find out on their next login that something had been waiting on them.
    /// </summary>
    static async Task NotifyNextLevelAsync(NpgsqlConnection conn, NpgsqlTransaction tx, Guid companyId, Guid requestId, DecideRow row, int nextLevel, TalroriaUser actor, CancellationToken ct)
    {
        // The current level has been approved, so the task for it is finished rather than
        // abandoned - close it out before opening the one for the level the request moved to.
        await Notifier.ClearPendingAsync(conn, tx, companyId, row.DocId, ct);

        // The currency and the amount are what someone deciding at the next level wants to see
        // before opening the document, so they are folded into the body.
        const string DocSql = """
            SELECT d.doc_type AS DocType, d.doc_no AS DocNo, d.currency AS Currency,
                   COALESCE(d.grand_total, 0) AS GrandTotal
            FROM doc d WHERE d.id = @DocId
            """;
        // Read inside the transaction so the amount matches what was just approved.
        var doc = await conn.QuerySingleOrDefaultAsync<NextLevelDoc>(DocSql, new { DocId = row.DocId }, tx, cancellationToken: ct);
        // If the document row is gone, the pending notices have already been cleared but nobody is
        // asked to act.
        if (doc is null) return;

        // Recipients are resolved for the new level, not the one just cleared.
        var approvers = await ApprovalMatrixEngine.ApproverIdsAsync(conn, tx, companyId, requestId, nextLevel, ct);
        // The body reads like "Step 3 · USD 1,250.00 · approved at step 1 by" the actor's
        // username. The amount uses N2, so it gets two decimals and group separators in the
        // current culture.
        await Notifier.NotifyAsync(conn, tx, companyId, approvers,
            "approval.pending",
            $"{doc.DocType} {doc.DocNo} needs your approval",
            $"Step {nextLevel} · {doc.Currency} {doc.GrandTotal:N2} · approved at step {row.Level} by {actor.Username}",
            "/approvals", row.DocId, ct);
    }

    // ------------------------------------------------------------------ audit trail

    /// <summary>
    /// Appends one row to the approval audit trail.
    /// </summary>
    internal static Task AppendAsync(NpgsqlConnection conn, NpgsqlTransaction tx, Guid companyId, Guid requestId, int levelNo, Guid? actorId, string action, string note, Guid? delegatedTo, CancellationToken ct) =>
        conn.ExecuteAsync("""
            INSERT INTO approval_action
                (company_id, request_id, level_no, actor_user_id, action, delegated_to, note, updated_by)
            VALUES (@CompanyId, @RequestId, @LevelNo, @ActorId, @Action, @DelegatedTo, @Note, @ActorId)
            """, new { CompanyId = companyId, RequestId = requestId, LevelNo = levelNo, ActorId = actorId, Action = action, DelegatedTo = delegatedTo, Note = note ?? "" }, tx, cancellationToken: ct);

    /// <summary>
    /// Reads the rule name from a stored snapshot, yielding "" when the JSON cannot be parsed, has
    /// no name property, or holds a null name, so display code never fails on an odd snapshot.
    /// </summary>
    private static string MatrixName(string snapshotJson)
    {
        try
        {
            // The parsed document is disposed at the end of the try, after the string has been
            // copied out of it.
            using var doc = JsonDocument.Parse(snapshotJson);
            return doc.RootElement.TryGetProperty("name", out var n) ? n.GetString() ?? "" : "";
        }
        catch (JsonException) { return ""; }
    }

    // -------------------------------------------------------- criterion catalogue

    /// <summary>
    /// The field catalogue the rule builder renders from. Returned as a list of objects rather
    /// than a dictionary so the client does not have to special-case a keyed shape.
    /// </summary>
    public static IResult CatalogueAsync() =>
        Results.Ok(ApprovalCriteria.Catalogue.Select(kv => new ApprovalCriterionCatalogDto(kv.Key, kv.Value.ToString(), Label(kv.Key))).ToList());

    /// <summary>
    /// Human labels for the catalogue, kept here rather than in the criterion library so the
    /// evaluator has no opinion about presentation.
    /// </summary>
    static string Label(string key) => key switch
    {
        "doc.grand_total" => "Document total",
        "doc.subtotal" => "Subtotal before tax",
        "doc.discount_amount" => "Document discount amount",
        "doc.discount_pct" => "Document discount %",
        "line.max_discount_pct" => "Largest line discount %",
        "doc.currency" => "Currency",
        "doc.payment_terms_days" => "Payment terms (days)",
        "doc.line_count" => "Number of lines",
        "doc.party" => "Customer or supplier",
        "doc.branch" => "Branch",
        "party.credit_exposure_pct" => "Credit exposure % of limit",
        _ => key,
    };

    // -------------------------------------------------------- approval matrix CRUD

    public static async Task<IResult> ListMatricesAsync(IEntitlements ent, NpgsqlDataSource db, RequestScope scope, CancellationToken ct)
    {
        // Matrix setup uses the same feature gate as the request endpoints.
        if (ApiErrors.FeatureGate(ent, Feature.WorkflowApprovals) is { } gate) return gate;

        // Only this company's rules are listed.
        var companyId = await scope.CompanyIdAsync(ct);
        await using var conn = await db.OpenConnectionAsync(ct);

        // Soft-deleted rules are excluded but inactive ones are kept, so the screen can show and
        // re-enable them. Rules are ordered by priority, then code.
        const string HeadSql = """
            SELECT id AS Id, code AS Code, name AS Name, doc_type AS DocType, branch_id AS BranchId,
                   priority AS Priority, forbid_self_approval AS ForbidSelfApproval,
                   on_no_approver AS OnNoApprover, is_active AS IsActive
            FROM approval_matrix
            WHERE company_id = @CompanyId AND NOT is_deleted
            ORDER BY priority, code
            """;
        // Matrix heads are fetched first; their criteria and levels are then loaded one head at a
        // time.
        var heads = (await conn.QueryAsync<MatrixHead>(HeadSql, new { CompanyId = companyId }, cancellationToken: ct)).AsList();

        // The jsonb value is returned as text, so the client receives the same JSON text that
        // SaveMatrixAsync validated and stored.
        const string CritSql = """
            SELECT id AS Id, criterion_key AS CriterionKey, op AS Op, value::text AS Value
            FROM approval_criterion WHERE matrix_id = @Id AND NOT is_deleted ORDER BY criterion_key
            """;
        // Levels come back in level-number order, which need not be consecutive.
        const string LevelSql = """
            SELECT id AS Id, level_no AS LevelNo, approver_kind AS ApproverKind,
                   approver_user_id AS ApproverUserId, approver_role_id AS ApproverRoleId,
                   min_approvals AS MinApprovals, sla_hours AS SlaHours,
                   escalate_to_level AS EscalateToLevel
            FROM approval_level WHERE matrix_id = @Id AND NOT is_deleted ORDER BY level_no
            """;

        // Pre-sized to the number of heads, one DTO per rule.
        var result = new List<ApprovalMatrixDto>(heads.Count);
        // Two child queries per rule, so the number of round trips grows with the number of rules.
        foreach (var head in heads)
        {
            // Soft-deleted criteria, e.g. those replaced by an earlier save, are excluded.
            var criteria = (await conn.QueryAsync<ApprovalCriterionDto>(CritSql, new { Id = head.Id }, cancellationToken: ct)).AsList();
            // Likewise only the live levels are returned.
            var levels = (await conn.QueryAsync<ApprovalLevelDto>(LevelSql, new { Id = head.Id }, cancellationToken: ct)).AsList();
            result.Add(new ApprovalMatrixDto(head.Id, head.Code, head.Name, head.DocType, head.BranchId,
                head.Priority, head.ForbidSelfApproval, head.OnNoApprover, head.IsActive, criteria, levels));
        }
        // Rules keep the priority-then-code order of the head query.
        return Results.Ok(result);
    }

    /// <summary>
    /// Creates a rule when <paramref name="id"/> is null, otherwise replaces it wholesale.
    /// The criteria and levels are replaced rather than patched row by row: the screen always
    /// sends the whole rule, so reconciling two row sets by id would only add failure modes.
    /// </summary>
    public static async Task<IResult> SaveMatrixAsync(Guid? id, ApprovalMatrixSaveRequest req, IEntitlements ent, NpgsqlDataSource db, RequestScope scope, IUserContextAccessor users, CancellationToken ct)
    {
        // Saving a rule is behind the same feature gate.
        if (ApiErrors.FeatureGate(ent, Feature.WorkflowApprovals) is { } gate) return gate;

        var companyId = await scope.CompanyIdAsync(ct);
        // The actor is optional here; without one, updated_by is written as null.
        var actor = users is null ? null : await users.GetAsync(ct);

        // Validation runs before any connection is opened, so a rejected save costs no database
        // work.
        if (string.IsNullOrWhiteSpace(req.Code)) return ApiErrors.Validation("code is required.");
        if (string.IsNullOrWhiteSpace(req.Name)) return ApiErrors.Validation("name is required.");
        // A rule with no levels has nobody to approve at any step.
        if (req.Levels is null || req.Levels.Count == 0) return ApiErrors.Validation("An approval rule needs at least one level, or it can never be satisfied.");
        // Only these two literal values are accepted; null or a differently cased value fails.
        if (req.OnNoApprover is not ("BLOCK" or "ESCALATE_OWNER"))
            return ApiErrors.Validation("onNoApprover must be BLOCK or ESCALATE_OWNER.");

        // Each criterion must name a known field and operator, and carry a value that is valid JSON.
        foreach (var c in req.Criteria ?? Array.Empty<ApprovalCriterionSaveDto>())
        {
            // A criterion key must be in the catalogue the rule builder is given, so rules can
            // only test fields the evaluator knows.
            if (!ApprovalCriteria.Catalogue.ContainsKey(c.CriterionKey))
                return ApiErrors.Validation($"Unknown approval criterion '{c.CriterionKey}'.");
            // The operator must be one of the library's known operators.
            if (!ApprovalCriteria.Operators.Contains(c.Op))
                return ApiErrors.Validation($"Unknown operator '{c.Op}'.");
            // Parsed only to prove it is JSON: "5000" and "\"EUR\"" pass, while a bare abc fails.
            // The parsed document is discarded at once.
            try { using var _ = JsonDocument.Parse(c.Value); }
            catch (JsonException) { return ApiErrors.Validation($"Value for '{c.CriterionKey}' is not valid JSON."); }
        }

        // Level numbers may have gaps; they only need to be unique, which DecideAsync relies on
        // when it searches for the next level.
        var levelNos = req.Levels.Select(l => l.LevelNo).ToList();
        // For levels [1, 2, 2] there are two distinct numbers against three entries, so the save
        // is refused.
        if (levelNos.Distinct().Count() != levelNos.Count)
            return ApiErrors.Validation("Approval levels must be numbered uniquely.");
        // Each level that names a user or a role must carry the matching id.
        foreach (var lv in req.Levels)
        {
            // Only USER and ROLE are checked; other approver kinds pass through unchanged.
            if (lv.ApproverKind == "USER" && lv.ApproverUserId is null)
                return ApiErrors.Validation($"Level {lv.LevelNo} names a user but no user is selected.");
            if (lv.ApproverKind == "ROLE" && lv.ApproverRoleId is null)
                return ApiErrors.Validation($"Level {lv.LevelNo} names a role but no role is selected.");
        }

        // All the writes below share one connection and transaction, so a rule is never left
        // half-saved.
        await using var conn = await db.OpenConnectionAsync(ct);
        // Default isolation is used here, unlike the serializable transaction used for decisions.
        await using var tx = await conn.BeginTransactionAsync(ct);

        Guid matrixId;
        if (id is not null)
        {
            const string GetSql = "SELECT id FROM approval_matrix WHERE id=@Id AND company_id=@CompanyId AND NOT is_deleted";
            // The existence check is scoped to the company, so an id from another company or an
            // already-deleted rule is reported as not found, and the open transaction rolls back
            // unused.
            var existing = await conn.ExecuteScalarAsync<Guid?>(GetSql, new { Id = id.Value, CompanyId = companyId }, tx, cancellationToken: ct);
            if (existing is null) return ApiErrors.NotFound("Approval rule not found.");
            // The caller's id is kept for the child rows once it is known to exist.
            matrixId = id.Value;

            const string UpdSql = """
                UPDATE approval_matrix
                SET code = @Code, name = @Name, doc_type = @DocType, branch_id = @BranchId,
                    priority = @Priority, forbid_self_approval = @Forbid, on_no_approver = @OnNone,
                    is_active = @IsActive, updated_by = @Actor
                WHERE id = @Id AND company_id = @CompanyId
                """;
            // Every header column is overwritten from the request; nothing of the old header is
            // merged in.
            await conn.ExecuteAsync(UpdSql, new { Id = matrixId, CompanyId = companyId, req.Code, req.Name, req.DocType, req.BranchId, req.Priority, Forbid = req.ForbidSelfApproval, OnNone = req.OnNoApprover, req.IsActive, Actor = actor?.UserId }, tx, cancellationToken: ct);

            // Children are soft-deleted and re-inserted rather than diffed against the edited
            // rows, so the live rule always reflects exactly what the screen submitted.
            await conn.ExecuteAsync("UPDATE approval_criterion SET is_deleted = true WHERE matrix_id = @Id", new { Id = matrixId }, tx, cancellationToken: ct);
            // Old levels are soft-deleted in the same way, before the new set is inserted.
            await conn.ExecuteAsync("UPDATE approval_level SET is_deleted = true WHERE matrix_id = @Id", new { Id = matrixId }, tx, cancellationToken: ct);
        }
        else
        {
            // RETURNING id hands back the generated key, so the children can be linked in the same
            // transaction.
            const string InsSql = """
                INSERT INTO approval_matrix
                    (company_id, code, name, doc_type, branch_id, priority, forbid_self_approval,
                     on_no_approver, is_active, updated_by)
                VALUES (@CompanyId, @Code, @Name, @DocType, @BranchId, @Priority, @Forbid,
                        @OnNone, @IsActive, @Actor)
                RETURNING id
                """;
            // The new id is read as a scalar from the RETURNING clause.
            matrixId = await conn.ExecuteScalarAsync<Guid>(InsSql,
                new { CompanyId = companyId, req.Code, req.Name, req.DocType, req.BranchId, req.Priority, Forbid = req.ForbidSelfApproval, OnNone = req.OnNoApprover, req.IsActive, Actor = actor?.UserId }, tx, cancellationToken: ct);
        }

        // The value is cast to jsonb, which is why it was checked as valid JSON beforehand.
        const string CritSql = """
            INSERT INTO approval_criterion
                (company_id, matrix_id, criterion_key, op, value, updated_by)
            VALUES (@CompanyId, @MatrixId, @Key, @Op, @Value::jsonb, @Actor)
            """;
        // A null criteria list inserts nothing, which leaves a rule with no criteria.
        foreach (var c in req.Criteria ?? Array.Empty<ApprovalCriterionSaveDto>())
            await conn.ExecuteAsync(CritSql, new { CompanyId = companyId, MatrixId = matrixId, Key = c.CriterionKey, Op = c.Op, Value = c.Value, Actor = actor?.UserId }, tx, cancellationToken: ct);

        // One insert per level; the column list matches the fields LevelSql reads back in
        // ListMatricesAsync.
        const string LvlSql = """
            INSERT INTO approval_level
                (company_id, matrix_id, level_no, approver_kind, approver_user_id,
                 approver_role_id, min_approvals, sla_hours, escalate_to_level, updated_by)
            VALUES (@CompanyId, @MatrixId, @LevelNo, @Kind, @UserId, @RoleId, @Min, @Sla, @Esc, @Actor)
            """;
        // A minimum of 0 or below is stored as 1, matching the floor DecideAsync applies when it
        // reads the snapshot.
        foreach (var lv in req.Levels)
            await conn.ExecuteAsync(LvlSql, new { CompanyId = companyId, MatrixId = matrixId, LevelNo = lv.LevelNo, Kind = lv.ApproverKind, UserId = lv.ApproverUserId, RoleId = lv.ApproverRoleId, Min = Math.Max(1, lv.MinApprovals), Sla = lv.SlaHours, Esc = lv.EscalateToLevel, Actor = actor?.UserId }, tx, cancellationToken: ct);

        // The header and all child rows become visible together.
        await tx.CommitAsync(ct);
        // The response gives the id for both create and update, so the client can continue with
        // either.
        return Results.Ok(new { id = matrixId });
    }

    /// <summary>
    /// Soft-deletes a rule; its criteria and level rows are left as they are.
    /// </summary>
    public static async Task<IResult> DeleteMatrixAsync(Guid id, IEntitlements ent, NpgsqlDataSource db, RequestScope scope, IUserContextAccessor users, CancellationToken ct)
    {
        // Deleting a rule is behind the same feature gate.
        if (ApiErrors.FeatureGate(ent, Feature.WorkflowApprovals) is { } gate) return gate;

        var companyId = await scope.CompanyIdAsync(ct);
        // The actor is recorded as updated_by when known, and null otherwise.
        var actor = users is null ? null : await users.GetAsync(ct);
        await using var conn = await db.OpenConnectionAsync(ct);

        // The rule is also deactivated. The NOT is_deleted condition means a second delete matches
        // no row and returns 404.
        const string Sql = "UPDATE approval_matrix SET is_deleted = true, is_active = false, updated_by = @Actor WHERE id = @Id AND company_id = @CompanyId AND NOT is_deleted";
        // The affected row count is the only check that the rule existed in this company.
        var affected = await conn.ExecuteAsync(Sql, new { Id = id, CompanyId = companyId, Actor = actor?.UserId }, cancellationToken: ct);
        return affected == 0 ? ApiErrors.NotFound("Approval rule not found.") : Results.Ok(new { id });
    }

    // ------------------------------------------------------------- delegations

    public static async Task<IResult> ListDelegationsAsync(IEntitlements ent, NpgsqlDataSource db, RequestScope scope, CancellationToken ct)
    {
        // Listing delegations is behind the same feature gate.
        if (ApiErrors.FeatureGate(ent, Feature.WorkflowApprovals) is { } gate) return gate;

        // Only delegations of this company are listed.
        var companyId = await scope.CompanyIdAsync(ct);
        await using var conn = await db.OpenConnectionAsync(ct);

        // Both users are inner-joined, so a delegation whose from or to user row is missing drops
        // out. Newest start dates come first, and inactive but undeleted delegations are included.
        const string Sql = """
            SELECT d.id AS Id, d.from_user_id AS FromUserId,
                   COALESCE(NULLIF(f.full_name,''), f.username) AS FromUserName,
                   d.to_user_id AS ToUserId,
                   COALESCE(NULLIF(t.full_name,''), t.username) AS ToUserName,
                   d.doc_type AS DocType, d.from_date AS FromDate, d.to_date AS ToDate,
                   d.is_active AS IsActive
            FROM approval_delegation d
            JOIN app_user f ON f.id = d.from_user_id
            JOIN app_user t ON t.id = d.to_user_id
            WHERE d.company_id = @CompanyId AND NOT d.is_deleted
            ORDER BY d.from_date DESC
            """;
        // Rows map onto the DTO by the column aliases.
        var rows = (await conn.QueryAsync<ApprovalDelegationDto>(Sql, new { CompanyId = companyId }, cancellationToken: ct)).AsList();
        return Results.Ok(rows);
    }

    public static async Task<IResult> SaveDelegationAsync(ApprovalDelegationSaveRequest req, IEntitlements ent, NpgsqlDataSource db, RequestScope scope, IUserContextAccessor users, CancellationToken ct)
    {
        // Creating a delegation is behind the same feature gate.
        if (ApiErrors.FeatureGate(ent, Feature.WorkflowApprovals) is { } gate) return gate;

        // Checked before any database work; a one-person delegation would have no effect.
        if (req.FromUserId == req.ToUserId) return ApiErrors.Validation("A delegation needs two different people.");
        // Equal dates are allowed, giving a single-day delegation like the ones DecideAsync
        // writes.
        if (req.ToDate < req.FromDate) return ApiErrors.Validation("The delegation cannot end before it starts.");

        var companyId = await scope.CompanyIdAsync(ct);
        // The actor is recorded as updated_by when known.
        var actor = users is null ? null : await users.GetAsync(ct);
        await using var conn = await db.OpenConnectionAsync(ct);

        const string Sql = """
            INSERT INTO approval_delegation
                (company_id, from_user_id, to_user_id, doc_type, from_date, to_date, is_active, updated_by)
            VALUES (@CompanyId, @From, @To, @DocType, @FromDate, @ToDate, @IsActive, @Actor)
            RETURNING id
            """;
        // Dates are sent as midnight DateTime values, and RETURNING gives the new id for the
        // response.
        var id = await conn.ExecuteScalarAsync<Guid>(Sql, new { CompanyId = companyId, From = req.FromUserId, To = req.ToUserId, req.DocType, FromDate = req.FromDate.ToDateTime(TimeOnly.MinValue), ToDate = req.ToDate.ToDateTime(TimeOnly.MinValue), req.IsActive, Actor = actor?.UserId }, cancellationToken: ct);
        return Results.Ok(new { id });
    }

    /// <summary>
    /// Soft-deletes a delegation.
    /// </summary>
    public static async Task<IResult> DeleteDelegationAsync(Guid id, IEntitlements ent, NpgsqlDataSource db, RequestScope scope, IUserContextAccessor users, CancellationToken ct)
    {
        // Deleting a delegation is behind the same feature gate.
        if (ApiErrors.FeatureGate(ent, Feature.WorkflowApprovals) is { } gate) return gate;

        var companyId = await scope.CompanyIdAsync(ct);
        // The actor is recorded as updated_by when known.
        var actor = users is null ? null : await users.GetAsync(ct);
        await using var conn = await db.OpenConnectionAsync(ct);

        // Like a matrix delete, this both marks the row deleted and deactivates it, and a second
        // delete matches nothing.
        const string Sql = "UPDATE approval_delegation SET is_deleted = true, is_active = false, updated_by = @Actor WHERE id = @Id AND company_id = @CompanyId AND NOT is_deleted";
        // Zero affected rows means the id is unknown, belongs to another company, or is already
        // deleted.
        var affected = await conn.ExecuteAsync(Sql, new { Id = id, CompanyId = companyId, Actor = actor?.UserId }, cancellationToken: ct);
        return affected == 0 ? ApiErrors.NotFound("Delegation not found.") : Results.Ok(new { id });
    }

    // ------------------------------------------------------------------- rows

    private sealed record InboxRow(Guid RequestId, Guid DocId, string DocType, string DocNo, DateTime DocDate, string? PartyName, decimal GrandTotal, string Currency, string Snapshot, int Level, Guid RequestedBy, string? RequestedByName, DateTime RequestedAt);
    /// <summary>
    /// Here RequestedBy holds the requester's display name, unlike DecideRow, where it holds the
    /// user id.
    /// </summary>
    private sealed record DetailRow(Guid RequestId, Guid DocId, string DocType, string State, int Level, string Snapshot, string? RequestedBy, DateTime RequestedAt);
    /// <summary>
    /// Carries exactly what the decision needs: current state and level, the snapshot, the stored
    /// hash to compare, and the requester id for the self-approval check.
    /// </summary>
    private sealed record DecideRow(Guid Id, Guid DocId, string State, int Level, string Snapshot, string PayloadHash, Guid RequestedBy);
    /// <summary>
    /// The document fields folded into the next-level notification.
    /// </summary>
    private sealed record NextLevelDoc(string DocType, string DocNo, string Currency, decimal GrandTotal);
    /// <summary>
    /// DocType and BranchId are nullable, so a rule can apply without restricting either.
    /// </summary>
    private sealed record MatrixHead(Guid Id, string Code, string Name, string? DocType, Guid? BranchId, int Priority, bool ForbidSelfApproval, string OnNoApprover, bool IsActive);
}
