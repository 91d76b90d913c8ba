using Dapper;
using Npgsql;
using Talroria.Edge.Security;

namespace Talroria.Edge.Domain;

/// <summary>
/// Moves a document from step to step, along the company's own workflow.
/// <para>
/// A workflow is a list of *steps* (states) joined by *moves*
/// (transitions). Asking "what can I do with this document?" is just:
/// find the step it is on, read the moves that leave it, and drop the
/// ones the signed‑in person is not allowed to make.
/// </para>
/// <para>
/// Documents that have no step yet, or whose step no longer exists, are
/// placed on the workflow's *start* step the first time it is asked. That
/// one move is recorded in the history like any other.
/// </para>
/// </summary>
public static class WorkflowEngine
{
    // --------------------------------------------------------------- types

    private sealed record DocRow(string DocType, string? WorkflowState);

    private sealed record DefinitionRow(Guid Id, string Name);

    private sealed record StateRow(Guid Id, string Code, string Name,
        string? Tone, bool IsInitial, bool IsTerminal);

    private sealed record TransitionRow(Guid Id, string Code, string Name,
        Guid? FromStateId, Guid ToStateId, string? PermissionKey,
        bool RequiresNote);

    /// <summary>
    /// The move being applied, joined with its workflow and its steps —
    /// enough to apply and to judge it in one read.
    /// </summary>
    private sealed record ApplyRow(Guid Id, Guid DefinitionId, string Name,
        Guid? FromStateId, string? PermissionKey, bool RequiresNote,
        string? FromStateCode, string ToStateCode, string ToStateName,
        string DocType, bool DefinitionActive);

    private static readonly WorkflowPosition Empty =
        new(false, null, null, null, "info", false, Array.Empty<WorkflowMove>());

    // --------------------------------------------------------------- public calls

    /// <summary>
    /// Where in the workflow a document is, and the moves that can be made.
    /// The reads share the caller's <paramref name="tx"/>.
    /// </summary>
    public static async Task<WorkflowPosition> PositionAsync(
        NpgsqlConnection conn, NpgsqlTransaction? tx,
        Guid companyId, Guid docId, TalroriaUser? actor, CancellationToken ct)
    {
        // Reading a position can write. A document that is not yet placed is put on the start
        // step, and the history is recorded in tx.
        var (def, states, current) = await PlaceIfNeededAsync(
            conn, tx, companyId, docId, actor?.UserId, ct);
        // The document is missing, or it has no active workflow or no steps. The caller gets a
        // position with "has workflow" set to false and no moves.
        if (def is null || current is null) return Empty;

        const string movesSql = """
SELECT t.id AS Id, t.code AS Code, t.name AS Name, t.from_state_id AS FromStateId,
       t.to_state_id AS ToStateId, t.permission_key AS PermissionKey,
       t.requires_note AS RequiresNote
FROM workflow_transition t
WHERE t.definition_id = @DefinitionId AND NOT t.is_deleted
  AND (t.from_state_id IS NULL OR t.from_state_id = @FromStateId)
ORDER BY t.sort_order, t.code
""";
        var transitions = (await conn.QueryAsync<TransitionRow>(
            new CommandDefinition(movesSql, new { DefinitionId = def.Id,
                FromStateId = current.Id }, tx, cancellationToken: ct))).AsList();

        var moves = new List<WorkflowMove>(transitions.Count);
        foreach (var t in transitions)
        {
            var to = states.FirstOrDefault(s => s.Id == t.ToStateId);
            // A move whose target step was soft-deleted is dropped from the list instead of being
            // offered.
            if (to is null) continue;
            // A move with no permission key is open to everyone. With no signed-in person, any
            // move that needs a permission is shown but marked as not allowed, with the reason.
            var allowed = t.PermissionKey is null || (actor?.Has(t.PermissionKey) ?? false);
            moves.Add(new WorkflowMove(t.Id, t.Code, t.Name, to.Code, to.Name,
                t.RequiresNote, allowed,
                allowed ? null : $"needs the '{t.PermissionKey}' permission"));
        }

        return new WorkflowPosition(true, def.Name, current.Code, current.Name,
            current.Tone, current.IsTerminal, moves);
    }

    /// <summary>
    /// Places a document at its workflow's start step, if it has no
    /// position yet. Called before anything else so the first move out is
    /// recorded from a known starting point.
    /// </summary>
    public static async Task EnsurePlacedAsync(
        NpgsqlConnection conn, NpgsqlTransaction? tx, Guid companyId, Guid docId,
        Guid? actorUserId, CancellationToken ct)
        => await PlaceIfNeededAsync(conn, tx, companyId, docId, actorUserId, ct);

    private static async Task<(DefinitionRow? Def, List<StateRow> States, StateRow? Current)>
        PlaceIfNeededAsync(NpgsqlConnection conn, NpgsqlTransaction? tx,
            Guid companyId, Guid docId, Guid? actorId, CancellationToken ct)
    {
        // An empty result is used whenever there is nothing to place against.
        var none = ((DefinitionRow?)null, new List<StateRow>(), (StateRow?)null);

        var doc = await conn.QuerySingleOrDefaultAsync<DocRow>(new CommandDefinition("""
SELECT doc_type AS DocType, workflow_state AS WorkflowState
FROM doc WHERE id = @DocId AND company_id = @CompanyId AND NOT is_deleted
""", new { DocId = docId, CompanyId = companyId }, tx, cancellationToken: ct));
        if (doc is null) return none;

        // At most one active workflow is read per document type. If several are active, LIMIT 1
        // without ORDER BY takes any one of them.
        var definition = await conn.QuerySingleOrDefaultAsync<DefinitionRow>(new CommandDefinition("""
SELECT id AS Id, name AS Name FROM workflow_definition
WHERE company_id = @CompanyId AND doc_type = @DocType AND is_active AND NOT is_deleted
LIMIT 1
""", new { CompanyId = companyId, DocType = doc.DocType }, tx, cancellationToken: ct));
        if (definition is null) return none;

        var states = (await conn.QueryAsync<StateRow>(new CommandDefinition("""
SELECT id AS Id, code AS Code, name AS Name, tone AS Tone,
       is_initial AS IsInitial, is_terminal AS IsTerminal
FROM workflow_state
WHERE definition_id = @DefinitionId AND NOT is_deleted
ORDER BY sort_order, code
""", new { DefinitionId = definition.Id }, tx, cancellationToken: ct))).AsList();
        // A workflow with no steps is treated as no workflow, so that states[0] below cannot fail.
        if (states.Count == 0) return none;

        var current = doc.WorkflowState is null
            ? null
            : states.FirstOrDefault(s => string.Equals(s.Code, doc.WorkflowState, StringComparison.Ordinal));
        if (current is null)
        {
            // If no step is marked as the start, the first step in sort_order, then code, is used.
            // A document whose stored step was deleted therefore falls back to the start and is
            // not left stranded.
            current = states.FirstOrDefault(s => s.IsInitial) ?? states[0];
            await PlaceAsync(conn, tx, companyId, docId, definition.Id,
                doc.WorkflowState, current.Code, actorId,
                doc.WorkflowState is null ? "" : "state no longer exists; reset to the start",
                ct);
        }
        return (definition, states, current);
    }

    // --------------------------------------------------------------- apply

    /// <summary>
    /// Makes a move: checks the move (right workflow, right document type,
    /// current step, permission, note), updates the document's position and
    /// records the step in the document's history.
    /// </summary>
    /// <returns>Ok, or a clean error message with the code the UI branches on.</returns>
    public static async Task<(bool Ok, string? Error, string? Code)> ApplyAsync(
        NpgsqlConnection conn, NpgsqlTransaction? tx,
        Guid companyId, Guid docId, Guid transitionId,
        TalroriaUser? actor, string? note, CancellationToken ct,
        bool systemMove = false)
    {
        // The document row stays locked until the caller's transaction ends, so two people
        // applying moves at once are handled one after the other. The second then sees the new
        // step and gets STATE_MOVED instead of overwriting the first.
        var doc = await conn.QuerySingleOrDefaultAsync<DocRow>(new CommandDefinition("""
SELECT doc_type AS DocType, workflow_state AS WorkflowState
FROM doc WHERE id = @DocId AND company_id = @CompanyId AND NOT is_deleted
FOR UPDATE
""", new { DocId = docId, CompanyId = companyId }, tx, cancellationToken: ct));
        if (doc is null) return (false, "Document not found.", "NOT_FOUND");

        var t = await conn.QuerySingleOrDefaultAsync<ApplyRow>(new CommandDefinition("""
SELECT t.id AS Id, t.definition_id AS DefinitionId, t.name AS Name,
       t.from_state_id AS FromStateId, t.permission_key AS PermissionKey,
       t.requires_note AS RequiresNote,
       fs.code AS FromStateCode, ts.code AS ToStateCode, ts.name AS ToStateName,
       d.doc_type AS DocType, d.is_active AS DefinitionActive
FROM workflow_transition t
JOIN workflow_definition d ON d.id = t.definition_id AND NOT d.is_deleted
JOIN workflow_state ts ON ts.id = t.to_state_id AND NOT ts.is_deleted
LEFT JOIN workflow_state fs ON fs.id = t.from_state_id AND NOT fs.is_deleted
WHERE t.id = @TransitionId AND t.company_id = @CompanyId AND NOT t.is_deleted
""", new { TransitionId = transitionId, CompanyId = companyId }, tx, cancellationToken: ct));
        if (t is null) return (false, "That step is not part of any workflow.", "NO_TRANSITION");
        if (!t.DefinitionActive) return (false, "That workflow is switched off.", "WORKFLOW_OFF");
        if (!string.Equals(t.DocType, doc.DocType, StringComparison.Ordinal))
            return (false, "That step belongs to a different document type.", "WRONG_TYPE");
        // A move with no from-step can leave any step. Its from-step code is null when that
        // step has been soft-deleted, because the left join then finds no row, and such a move
        // fails this check.
        if (t.FromStateId is not null && (t.FromStateCode is null || !string.Equals(t.FromStateCode, doc.WorkflowState, StringComparison.Ordinal)))
            return (false, $"This document is no longer in the step '{t.FromStateCode}', so '{t.Name}' cannot run.", "STATE_MOVED");
        // A system move skips only the permission check. The workflow, the document type, the
        // current step and the note are still checked.
        if (!systemMove && t.PermissionKey is not null && !(actor?.Has(t.PermissionKey) ?? false))
            return (false, "You do not have the '" + t.PermissionKey + "' permission.", "FORBIDDEN");
        if (t.RequiresNote && string.IsNullOrWhiteSpace(note))
            return (false, "'" + t.Name + "' needs a note explaining why.", "NOTE_REQUIRED");

        await PlaceAsync(conn, tx, companyId, docId, t.DefinitionId,
            doc.WorkflowState, t.ToStateCode, actor?.UserId, note ?? "", ct, transitionId);
        return (true, null, null);
    }

    /// <summary>
    /// Moves a document when the system — an expiring reservation, a
    /// finished quality hold — asks, rather than a person. A no‑op when the
    /// document is not on the state it is expected to be on, so a person
    /// who got there first is never overridden.
    /// </summary>
    public static async Task<bool> SystemPlaceAsync(NpgsqlConnection conn, NpgsqlTransaction? tx,
        Guid companyId, Guid docId, string fromState, string toState, string note,
        CancellationToken ct)
    {
        // Lock the document row first so a concurrent move is seen before the step is read.
        await conn.ExecuteAsync(new CommandDefinition(
            "SELECT 1 FROM doc WHERE id = @DocId AND company_id = @CompanyId FOR UPDATE",
            new { DocId = docId, CompanyId = companyId }, tx, cancellationToken: ct));
        var (def, states, current) = await PlaceIfNeededAsync(conn, tx, companyId, docId, null, ct);
        // The call only proceeds if the document is still on the expected step. Because
        // PlaceIfNeededAsync runs first, a document with no step yet counts as being on the start
        // step.
        if (def is null || current is null || !string.Equals(current.Code, fromState, StringComparison.Ordinal)) return false;
        // A target step code the workflow does not define is ignored, so that no document is left
        // on a step that does not exist.
        if (!states.Any(s => string.Equals(s.Code, toState, StringComparison.Ordinal))) return false;
        await PlaceAsync(conn, tx, companyId, docId, def.Id, fromState, toState, null, note, ct);
        return true;
    }

    // --------------------------------------------------------------- place

    private static async Task PlaceAsync(NpgsqlConnection conn, NpgsqlTransaction? tx,
        Guid companyId, Guid docId, Guid definitionId,
        string? fromState, string toState, Guid? actorId, string? note,
        CancellationToken ct, Guid? transitionId = null)
    {
        // The step is a code, not an id. This is why renaming or deleting a step code puts
        // documents back at the start the next time they are read.
        await conn.ExecuteAsync(new CommandDefinition("""
UPDATE doc SET workflow_state = @ToState, updated_by = @ActorId
WHERE id = @DocId AND company_id = @CompanyId
""", new { DocId = docId, CompanyId = companyId, ToState = toState, ActorId = actorId }, tx, cancellationToken: ct));
        // Every placement writes one history row, including first placements and resets. Those
        // rows have no transition_id and an empty note. The note is never null.
        await conn.ExecuteAsync(new CommandDefinition("""
INSERT INTO doc_workflow_history
    (company_id, doc_id, definition_id, transition_id, from_state, to_state,
     actor_user_id, note, updated_by)
VALUES (@CompanyId, @DocId, @DefinitionId, @TransitionId, @FromState, @ToState,
        @ActorId, @Note, @ActorId)
""", new { CompanyId = companyId, DocId = docId, DefinitionId = definitionId,
           TransitionId = transitionId, FromState = fromState, ToState = toState,
           ActorId = actorId, Note = note ?? "" }, tx, cancellationToken: ct));
        // Tell the garage folks when a job reaches a step they are waiting on.
        if (!string.Equals(fromState, toState, StringComparison.Ordinal))
        {
            // Only a real change of step raises a notice; a placement that lands on the step the
            // document already holds stays silent. The step codes are compared exactly, so a
            // workflow whose codes differ only in case raises nothing.
            if (toState == "WORK_DONE")
                await Garage.GarageNotify.RaiseAsync(conn, tx, companyId, docId, actorId,
                    "garage.work_finished", null, null, ct);
            else if (toState == "ON_HOLD")
                await Garage.GarageNotify.RaiseAsync(conn, tx, companyId, docId, actorId,
                    "garage.on_hold", null, note, ct);
        }
    }
}
