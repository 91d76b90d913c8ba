namespace Talroria.Edge.Api;

using System.Data;
using Dapper;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.HttpResults;
using Microsoft.AspNetCore.Routing;
using Npgsql;
using Talroria.Contracts;
using Talroria.Edge.Api.Garage;
using Talroria.Edge.Domain;
using Talroria.Edge.Domain.Garage;
using Talroria.Edge.Security;

/// <summary>
/// Document workflows: the customisable approval / process lifecycle.
///
/// A workflow is state + transition data, not code - the garage job
/// (received -> in progress -> done -> invoice) is just data, and a
/// customer maps their own process without a programmer.  Two directions,
/// kept apart:
///
///   manage   /workflows                 - list, save, delete.
///   execute  /docs/{id}/workflow        - where this document is + its moves
///            /docs/{id}/workflow/move   - apply one.
///
/// Save is transactional - the definition row, then its states and
/// transitions - and assigns fresh Ids: the old steps and buttons are
/// retired and the edited set inserted anew.  A uniqueness violation from
/// the database surfaces as a 409.
/// </summary>
internal static class WorkflowApi
{
    /// <summary>
    /// Create and replace share one handler. POST binds no route Id, so id is null and a new
    /// definition is inserted; PUT supplies the Id of the definition to replace.
    /// </summary>
    public static void MapTalroriaWorkflows(this IEndpointRouteBuilder api)
    {
        api.MapGet("workflows", ListAsync);
        api.MapPost("workflows", SaveAsync);
        api.MapPut("workflows/{id:guid}", SaveAsync);
        api.MapDelete("workflows/{id:guid}", DeleteAsync);

        api.MapGet("docs/{id:guid}/workflow", PositionAsync);
        api.MapPost("docs/{id:guid}/workflow/move", MoveAsync);
    }

    // ------------------------------------------------------------------
    // Execute - GET /docs/{id}/workflow
    // ------------------------------------------------------------------

    /// <summary>
    /// A document's workflow position: the state it is in and the moves
    /// available from there, each already decided server-side so a button is
    /// drawn or greyed without any guessing by the caller.
    ///
    /// The position and the moves are read in one transaction, so the state
    /// returned is the same state every move below belongs to.
    /// </summary>
    public static async Task<IResult> PositionAsync(
        Guid id, IEntitlements ent, NpgsqlDataSource db, RequestScope scope,
        IUserContextAccessor users,
        CancellationToken ct)
    {
        // Every endpoint checks the Workflows feature first and returns the gate's result before
        // touching the database.
        var gate = ApiErrors.FeatureGate(ent, Feature.Workflows);
        if (gate is not null) return gate;

        Guid companyId = await scope.CompanyIdAsync(ct);
        // The accessor may be null, and then actor stays null; the engine is handed a null actor
        // and decides what that user may do.
        TalroriaUser? actor = users is null ? null : await users.GetAsync(ct);
        await using var conn = await db.OpenConnectionAsync(ct);
        // Position and the garage check share one transaction, so the move filter below is applied
        // to the same state that was read.
        await using (var tx = await conn.BeginTransactionAsync(ct))
        {
            WorkflowPosition pos = await WorkflowEngine.PositionAsync(
                conn, tx, companyId, id, actor, ct);

            // A vehicle that has not been handed over shows only the moves
            // short of DELIVERED, so the board cannot present a button whose
            // only honest answer is GARAGE_USE_RELEASE.
            var released = await GarageRelease.NotReleasedYetAsync(
                conn, tx, companyId, id, ct);
            IReadOnlyList<WorkflowMove> moves = pos.Moves;
            // The variable holds the result of NotReleasedYetAsync. When that is true, every move
            // whose target code is exactly DELIVERED (ordinal, case-sensitive) is dropped,
            // matching the refusal MoveAsync gives for the same move.
            if (released)
                moves = moves
                    .Where(m => !string.Equals(m.ToStateCode, "DELIVERED", StringComparison.Ordinal))
                    .ToList();

            // The history is read after commit, outside the transaction, so it can include a move
            // committed after the position above was read.
            await tx.CommitAsync(ct);

            var history = await HistoryAsync(conn, id, ct);

            return Results.Ok(new WorkflowPositionDto(
                pos.HasWorkflow, pos.DefinitionName,
                pos.StateCode, pos.StateName, pos.Tone, pos.IsTerminal,
                moves.Select(m => new WorkflowMoveDto(
                    m.TransitionId, m.Code, m.Name, m.ToStateCode, m.ToStateName,
                    m.RequiresNote, m.Allowed, m.BlockedBecause)).ToList(),
                history));
        }
    }

    private static async Task<List<WorkflowHistoryDto>> HistoryAsync(
        NpgsqlConnection conn, Guid docId, CancellationToken ct)
    {
        return (await conn.QueryAsync<WorkflowHistoryDto>(new CommandDefinition(
            """
            SELECT h.from_state AS FromState, h.to_state AS ToState,
                   COALESCE(NULLIF(u.full_name,''), u.username, 'Talroria') AS ActorName,
                   h.note AS Note, h.acted_at AS ActedAt
            FROM doc_workflow_history h
            LEFT JOIN app_user u ON u.id = h.actor_user_id
            WHERE h.doc_id = @DocId AND NOT h.is_deleted
            ORDER BY h.acted_at
            """,
            new { DocId = docId },
            cancellationToken: ct)))
            .AsList();
    }

    // ------------------------------------------------------------------
    // Execute - POST /docs/{id}/workflow/move
    // ------------------------------------------------------------------

    /// <summary>
    /// Apply one move to a document.  The engine checks that move names the
    /// document's current state, so pressing NEXT on a job another clerk has
    /// just moved gets a 409 rather than a surprise.
    /// </summary>
    public static async Task<IResult> MoveAsync(
        Guid id, WorkflowMoveRequest req, IEntitlements ent, NpgsqlDataSource db,
        RequestScope scope, IUserContextAccessor users, CancellationToken ct)
    {
        var gate = ApiErrors.FeatureGate(ent, Feature.Workflows);
        if (gate is not null) return gate;

        Guid companyId = await scope.CompanyIdAsync(ct);
        TalroriaUser? actor = users is null ? null : await users.GetAsync(ct);
        await using var conn = await db.OpenConnectionAsync(ct);

        (bool ok, string error, string code) applied;
        WorkflowPosition position;
        // Serializable isolation keeps the garage checks, the refusal rules and the engine's state
        // check reading the same snapshot, so two clerks pressing a button on the same document
        // cannot both succeed from the same starting state.
        await using (var tx = await conn.BeginTransactionAsync(
            IsolationLevel.Serializable, ct))
        {
            // Delivering out of the garage goes through the release handler,
            // which records the collector.  The plain button has no row to
            // say WHO took the car, so THIS path - the API - says so, by name.
            if (await GarageRelease.NotReleasedYetAsync(
                    conn, tx, companyId, id, ct)
                && await GarageRelease.MovesToDeliveredAsync(
                    conn, tx, companyId, req.TransitionId, ct))
            {
                // Every early return rolls back explicitly, so nothing read or locked so far in
                // this transaction outlives the refused request.
                await tx.RollbackAsync(ct);
                return ApiErrors.Conflict("GARAGE_USE_RELEASE",
                    "Use Release vehicle to hand the car over: it records who "
                    + "collected it and prints the gate pass.");
            }

            // The garage gates that have nothing to do with WHICH button:
            // refusal first, then the no-charge reason, which replaces the
            // note when the rules supply one.
            var refused = await GarageJobRules.MoveRefusalAsync(
                conn, tx, companyId, id, req.TransitionId, actor, ct,
                req.NothingToBill);
            if (refused is not null)
            {
                await tx.RollbackAsync(ct);
                return refused;
            }
            string? note = req.Note;
            // A note supplied by the rules replaces the caller's note; when they return null, the
            // caller's note, which may itself be null, goes to the engine unchanged.
            if (await GarageJobRules.NothingToBillNoteAsync(
                    conn, tx, companyId, id, req.TransitionId, req.Note, ct,
                    req.NothingToBill) is { } forced)
                note = forced;

            applied = await WorkflowEngine.ApplyAsync(
                conn, tx, companyId, id, req.TransitionId, actor, note, ct);
            if (!applied.ok)
            {
                await tx.RollbackAsync(ct);
                // Engine codes map to HTTP results: NOT_FOUND and NO_TRANSITION give 404,
                // FORBIDDEN gives 403, STATE_MOVED gives a 409 with WORKFLOW_STATE_MOVED, and any
                // other code is treated as a validation failure.
                return applied.code switch
                {
                    "NOT_FOUND" or "NO_TRANSITION" => ApiErrors.NotFound(applied.error),
                    "FORBIDDEN" => ApiErrors.Forbidden(applied.error),
                    "STATE_MOVED" => ApiErrors.Conflict("WORKFLOW_STATE_MOVED", applied.error),
                    _ => ApiErrors.Validation(applied.error),
                };
            }

            await tx.CommitAsync(ct);

            // What the document is in NOW, for the page to redraw its
            // buttons without a second round trip - committed earlier, so
            // this read can stay outside the transaction.
            position = await WorkflowEngine.PositionAsync(
                conn, null, companyId, id, actor, ct);
        }

        return Results.Ok(new { state = position.StateCode, stateName = position.StateName });
    }

    // ------------------------------------------------------------------
    // List - GET /workflows
    // ------------------------------------------------------------------
    public static async Task<IResult> ListAsync(
        IEntitlements ent, NpgsqlDataSource db, RequestScope scope, CancellationToken ct)
    {
        var gate = ApiErrors.FeatureGate(ent, Feature.Workflows);
        if (gate is not null) return gate;
        Guid companyId = await scope.CompanyIdAsync(ct);

        await using var conn = await db.OpenConnectionAsync(ct);

        // The definitions are read first, and then two more queries run for each definition, so a
        // company with N processes costs 1 + 2N round trips.
        var defs = (await conn.QueryAsync<DefRow>(new CommandDefinition(
            """
            SELECT id AS Id, code AS Code, name AS Name, doc_type AS DocType, is_active AS IsActive
            FROM workflow_definition
            WHERE company_id = @CompanyId AND NOT is_deleted
            ORDER BY doc_type, code
            """,
            new { CompanyId = companyId },
            cancellationToken: ct))).AsList();

        var result = new List<WorkflowProcessDto>(defs.Count);
        // Steps and buttons already retired by an earlier save are filtered out, so only the
        // current set is listed.
        foreach (var d in defs)
        {
            var states = (await conn.QueryAsync<WorkflowStateDto>(new CommandDefinition(
                """
                SELECT id AS Id, code AS Code, name AS Name, sort_order AS SortOrder,
                       is_initial AS IsInitial, is_terminal AS IsTerminal, tone AS Tone
                FROM workflow_state WHERE definition_id = @Id AND NOT is_deleted
                ORDER BY sort_order, code
                """,
                new { d.Id },
                cancellationToken: ct))).AsList();
            var transitions = (await conn.QueryAsync<WorkflowTransitionDto>(new CommandDefinition(
                """
                SELECT id AS Id, code AS Code, name AS Name, from_state_id AS FromStateId,
                       to_state_id AS ToStateId, permission_key AS PermissionKey,
                       requires_note AS RequiresNote, sort_order AS SortOrder
                FROM workflow_transition WHERE definition_id = @Id AND NOT is_deleted
                ORDER BY sort_order, code
                """,
                new { d.Id },
                cancellationToken: ct))).AsList();
            result.Add(new WorkflowProcessDto(d.Id, d.Code, d.Name, d.DocType, d.IsActive, states, transitions));
        }
        return Results.Ok(result);
    }

    // ------------------------------------------------------------------
    // Save - POST /workflows (create) and PUT /workflows/{id} (replace)
    //
    // One transaction: the definition row, then its whole current state +
    // transition set.  Edits to a process are whole-document - the editor
    // holds the full graph.
    // ------------------------------------------------------------------
    public static async Task<IResult> SaveAsync(
        Guid? id, WorkflowSaveRequest req, IEntitlements ent, NpgsqlDataSource db,
        RequestScope scope, IUserContextAccessor users, CancellationToken ct)
    {
        var gate = ApiErrors.FeatureGate(ent, Feature.Workflows);
        if (gate is not null) return gate;

        // The draft is checked before any connection is opened, so a malformed request never
        // reaches the database.
        var problem = ValidateSave(req);
        if (problem is not null) return problem;

        Guid companyId = await scope.CompanyIdAsync(ct);
        TalroriaUser? actor = users is null ? null : await users.GetAsync(ct);
        await using var conn = await db.OpenConnectionAsync(ct);
        // The using transaction commits only inside SaveWithinAsync. Any validation or not-found
        // return from there leaves it uncommitted, and it is discarded on dispose.
        await using var tx = await conn.BeginTransactionAsync(ct);

        try
        {
            return await SaveWithinAsync(conn, tx, id, req, companyId, actor, ct);
        }
        catch (Npgsql.PostgresException ex) when (ex.SqlState == "23505")
        {
            // A second process with the same name or code, or a step code
            // the definition already has.
            return ApiErrors.Conflict("WORKFLOW_CONFLICT",
                "A process with that name or code already exists in this company.");
        }
    }

    private static async Task<IResult> SaveWithinAsync(
        NpgsqlConnection conn, NpgsqlTransaction tx, Guid? id, WorkflowSaveRequest req,
        Guid companyId, TalroriaUser? actor, CancellationToken ct)
    {
        Guid definitionId;
        if (id is { } existing)
        {
            var owned = await conn.ExecuteScalarAsync<Guid?>(new CommandDefinition(
                """
                SELECT id FROM workflow_definition
                WHERE id = @Id AND company_id = @CompanyId AND NOT is_deleted
                """,
                new { Id = existing, CompanyId = companyId },
                tx, cancellationToken: ct));
            // An Id from another company or an already deleted definition is reported as not
            // found, so nothing shows that the Id exists.
            if (owned is null)
                return ApiErrors.NotFound("Workflow not found.");
            definitionId = existing;

            await conn.ExecuteAsync(new CommandDefinition(
                """
                UPDATE workflow_definition
                SET code = @Code, name = @Name, doc_type = @DocType, is_active = @IsActive,
                    updated_by = @Actor
                WHERE id = @Id AND company_id = @CompanyId
                """,
                new
                {
                    Id = definitionId,
                    CompanyId = companyId,
                    Code = req.Code.Trim(),
                    Name = req.Name.Trim(),
                    DocType = req.DocType.Trim().ToUpperInvariant(),
                    req.IsActive,
                    Actor = actor?.UserId,
                },
                tx, cancellationToken: ct));

            // The edited set lands by retiring the old rows and inserting
            // fresh ones.
            await conn.ExecuteAsync(new CommandDefinition(
                "UPDATE workflow_transition SET is_deleted = true WHERE definition_id = @Id",
                new { Id = definitionId }, tx, cancellationToken: ct));
            await conn.ExecuteAsync(new CommandDefinition(
                "UPDATE workflow_state SET is_deleted = true WHERE definition_id = @Id",
                new { Id = definitionId }, tx, cancellationToken: ct));
        }
        else
        {
            // A create has no Id to check; the database issues one and the new steps and buttons
            // hang from it.
            definitionId = await conn.ExecuteScalarAsync<Guid>(new CommandDefinition(
                """
                INSERT INTO workflow_definition (company_id, code, name, doc_type, is_active, updated_by)
                VALUES (@CompanyId, @Code, @Name, @DocType, @IsActive, @Actor)
                RETURNING id
                """,
                new
                {
                    CompanyId = companyId,
                    Code = req.Code.Trim(),
                    Name = req.Name.Trim(),
                    DocType = req.DocType.Trim().ToUpperInvariant(),
                    req.IsActive,
                    Actor = actor?.UserId,
                },
                tx, cancellationToken: ct));
        }

        // States first, so transitions can point at real ids.
        var stateIds = new Dictionary<string, Guid>(StringComparer.Ordinal);
        int order = 0;
        foreach (var s in req.States)
        {
            var insertedId = await conn.ExecuteScalarAsync<Guid>(new CommandDefinition(
                """
                INSERT INTO workflow_state
                    (company_id, definition_id, code, name, sort_order, is_initial, is_terminal, tone, updated_by)
                VALUES (@CompanyId, @DefinitionId, @Code, @Name, @SortOrder, @IsInitial, @IsTerminal, @Tone, @Actor)
                RETURNING id
                """,
                new
                {
                    CompanyId = companyId,
                    DefinitionId = definitionId,
                    Code = s.Code.Trim(),
                    Name = string.IsNullOrWhiteSpace(s.Name) ? s.Code.Trim() : s.Name.Trim(),
                    SortOrder = order++,
                    s.IsInitial,
                    s.IsTerminal,
                    Tone = string.IsNullOrWhiteSpace(s.Tone) ? "info" : s.Tone.Trim().ToLowerInvariant(),
                    Actor = actor?.UserId,
                },
                tx, cancellationToken: ct));
            stateIds[s.Code.Trim()] = insertedId;
        }

        // Button order restarts at 0 and follows the request order, like the step order.
        order = 0;
        foreach (var t in req.Transitions ?? [])
        {
            // This repeats the checks ValidateSave made against the stored Ids, so a validation
            // return here happens before the commit, and the open transaction is then disposed
            // without being committed.
            if (string.IsNullOrWhiteSpace(t.ToStateCode) || !stateIds.TryGetValue(t.ToStateCode.Trim(), out var toId))
                return ApiErrors.Validation($"Transition '{t.Code}' points at a step that is not in this workflow.");

            // A blank start step stores a null from_state_id, which marks a button that is not
            // tied to one starting step.
            Guid? fromId = null;
            if (!string.IsNullOrWhiteSpace(t.FromStateCode))
            {
                if (!stateIds.TryGetValue(t.FromStateCode.Trim(), out var resolved))
                    return ApiErrors.Validation($"Transition '{t.Code}' starts from a step that is not in this workflow.");
                fromId = resolved;
            }
            // A null fromId never equals a real Id, so only a button that names the same step at
            // both ends is refused here.
            if (fromId == toId)
                return ApiErrors.Validation($"Transition '{t.Code}' would move a document to the step it is already in.");

            await conn.ExecuteAsync(new CommandDefinition(
                """
                INSERT INTO workflow_transition
                    (company_id, definition_id, code, name, from_state_id, to_state_id,
                     permission_key, requires_note, sort_order, updated_by)
                VALUES (@CompanyId, @DefinitionId, @Code, @Name, @FromId, @ToId,
                        @PermissionKey, @RequiresNote, @SortOrder, @Actor)
                """,
                new
                {
                    CompanyId = companyId,
                    DefinitionId = definitionId,
                    Code = (t.Code ?? "").Trim(),
                    Name = string.IsNullOrWhiteSpace(t.Name) ? (t.Code ?? "").Trim() : t.Name.Trim(),
                    FromId = fromId,
                    ToId = toId,
                    PermissionKey = string.IsNullOrWhiteSpace(t.PermissionKey) ? null : t.PermissionKey.Trim(),
                    t.RequiresNote,
                    SortOrder = order++,
                    Actor = actor?.UserId,
                },
                tx, cancellationToken: ct));
        }

        await tx.CommitAsync(ct);
        return Results.Ok(new { id = definitionId });
    }

    // ------------------------------------------------------------------
    // Delete - DELETE /workflows/{id}
    //
    // A soft delete: the definition is retired and deactivated, so it is
    // gone from every normal read.
    // ------------------------------------------------------------------
    public static async Task<IResult> DeleteAsync(
        Guid id, IEntitlements ent, NpgsqlDataSource db, RequestScope scope,
        IUserContextAccessor users, CancellationToken ct)
    {
        var gate = ApiErrors.FeatureGate(ent, Feature.Workflows);
        if (gate is not null) return gate;
        Guid companyId = await scope.CompanyIdAsync(ct);
        TalroriaUser? actor = users is null ? null : await users.GetAsync(ct);

        await using var conn = await db.OpenConnectionAsync(ct);
        // The delete marks only the definition row; its steps and buttons keep their own flags. A
        // second delete of the same Id touches 0 rows and returns not found.
        int affected = await conn.ExecuteAsync(new CommandDefinition(
            """
            UPDATE workflow_definition SET is_deleted = true, is_active = false, updated_by = @Actor
            WHERE id = @Id AND company_id = @CompanyId AND NOT is_deleted
            """,
            new { Id = id, CompanyId = companyId, Actor = actor?.UserId },
            cancellationToken: ct));
        return affected == 0 ? ApiErrors.NotFound("Workflow not found.") : Results.Ok(new { id });
    }

    // ------------------------------------------------------------------
    // Static draft checks - constructibility, so the engine can trust what
    // is stored: exactly one initial step, no duplicate codes, no button
    // that leaves a terminal step.
    // ------------------------------------------------------------------
    private static IResult? ValidateSave(WorkflowSaveRequest req)
    {
        if (string.IsNullOrWhiteSpace(req.Code) || string.IsNullOrWhiteSpace(req.Name)
            || string.IsNullOrWhiteSpace(req.DocType))
            return ApiErrors.Validation("A workflow needs a code, a name and the document type it is for.");
        if (req.States is null || req.States.Count == 0)
            return ApiErrors.Validation("A workflow needs at least one step.");

        // Missing codes become "" so a blank one is caught below.
        var codes = req.States.Select(s => (s.Code ?? "").Trim()).ToList();
        if (codes.Any(string.IsNullOrEmpty))
            return ApiErrors.Validation("Every step needs a code.");
        if (codes.Distinct(StringComparer.Ordinal).Count() != codes.Count)
            return ApiErrors.Validation("Step codes must be unique within the workflow.");

        // Exactly one step must be initial: zero or two are both rejected, which gives the engine
        // a single start point.
        int initials = req.States.Count(s => s.IsInitial);
        if (initials != 1)
            return ApiErrors.Validation("A workflow needs exactly one starting step.");

        // Terminal steps are collected by trimmed code so that a button starting from one is
        // refused below; buttons may still lead into a terminal step.
        var terminals = req.States
            .Where(s => s.IsTerminal)
            .Select(s => (s.Code ?? "").Trim())
            .ToHashSet(StringComparer.Ordinal);

        foreach (var t in req.Transitions ?? [])
        {
            if (string.IsNullOrWhiteSpace(t.Code))
                return ApiErrors.Validation("Every button needs a code.");
            if (string.IsNullOrWhiteSpace(t.ToStateCode) || !codes.Contains(t.ToStateCode.Trim(), StringComparer.Ordinal))
                return ApiErrors.Validation($"Button '{t.Code}' points at a step that does not exist.");
            // A button without a start step skips the same-step and terminal checks, because there
            // is no start step to compare.
            if (!string.IsNullOrWhiteSpace(t.FromStateCode))
            {
                var from = t.FromStateCode.Trim();
                if (!codes.Contains(from, StringComparer.Ordinal))
                    return ApiErrors.Validation($"Button '{t.Code}' starts from a step that does not exist.");
                if (from == t.ToStateCode.Trim())
                    return ApiErrors.Validation($"Button '{t.Code}' would move a document to the step it is already in.");
                if (terminals.Contains(from))
                    return ApiErrors.Validation($"Button '{t.Code}' leaves a step marked as the end of the process.");
            }
        }
        return null;
    }

    private sealed record DefRow(Guid Id, string Code, string Name, string DocType, bool IsActive);
}
