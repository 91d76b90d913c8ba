using Dapper;
using Npgsql;
using Talroria.Contracts;
using Talroria.Edge.Domain.Garage;
using Talroria.Edge.Security;

namespace Talroria.Edge.Api.Garage;

/// <summary>
/// Every check here returns null to mean "no objection from these rules"; a non-null result is the
/// response the handler should send as is.
/// </summary>
internal static class GarageJobRules
{
    // The two narrow rights that allow undoing 'Work finished'.
    internal const string ReopenKey = "garage.release.override";
    internal const string WorkshopManageKey = "garage.workshop.manage";

    // The warranty close's own refusal reason.
    internal const string WarrantyPartsNotIssued = "WARRANTY_PARTS_NOT_ISSUED";

    // The close notes for jobs closed without an invoice.
    internal const string NothingToBillNote = "Nothing to bill — closed without an invoice";
    internal const string WarrantyNote = "Warranty comeback — the garage pays, closed without an invoice";

    // ── The refusal channel (409) ───────────────────────────────────────────
    internal static IResult Refusal(JobActionVerdict v) => Results.Json(
        new JobActionRefusal("JOB_ACTION_NOT_ALLOWED",
            v.Message ?? v.Reason ?? "This is not allowed for this job now.",
            v.Action, v.Reason, v.Offer),
        contentType: null, statusCode: StatusCodes.Status409Conflict);

    // ── The checks ──────────────────────────────────────────────────────────

    /// <summary>Evaluates the action; null when allowed (or only locked while the lock is deferred), else the refusal.</summary>
    internal static async Task<IResult?> CheckAsync(NpgsqlConnection conn, NpgsqlTransaction tx,
        Guid companyId, Guid jobId, string action, CancellationToken ct, bool deferLock = false)
    {
        var v = await JobActionGuard.CheckAsync(conn, tx, companyId, jobId, action, ct);
        // With deferLock a JOB_LOCKED refusal is ignored so the caller can take the lock itself
        // later; any other refusal still returns.
        if (v.Allowed || (deferLock && v.Reason == "JOB_LOCKED")) return null;
        return Refusal(v);
    }

    /// <summary>
    /// The generic move gate. null → let the handler's own checks run.
    /// </summary>
    internal static async Task<IResult?> MoveRefusalAsync(NpgsqlConnection conn, NpgsqlTransaction tx,
        Guid companyId, Guid docId, Guid transitionId, TalroriaUser? actor, CancellationToken ct,
        bool nothingToBill = false)
    {
        // A job qualifies by its document type.
        var row = await conn.QuerySingleOrDefaultAsync<MoveRow>(new CommandDefinition(
            @"SELECT d.doc_type AS DocType, d.workflow_state AS CurrentState, fs.code AS FromState, ts.code AS ToState
FROM doc d
JOIN workflow_transition t ON t.id = @TransitionId AND t.company_id = d.company_id AND NOT t.is_deleted
JOIN workflow_state ts ON ts.id = t.to_state_id
LEFT JOIN workflow_state fs ON fs.id = t.from_state_id
WHERE d.id = @DocId AND d.company_id = @CompanyId AND NOT d.is_deleted",
            new { DocId = docId, CompanyId = companyId, TransitionId = transitionId }, transaction: tx, cancellationToken: ct));
        // Any non-job document, a missing or deleted document, or a transition of another company
        // yields null, so this gate never blocks moves it does not govern.
        if (row == null || row.DocType != "JC") return null;

        // A transition with no from-state applies from any state, so the document's current state
        // stands in; with neither the action is decided by the to-state alone.
        var action = JobActionRules.ActionOfMove(row.FromState ?? row.CurrentState, row.ToState);
        if (action == null) return null;

        var facts = await JobActionGuard.LoadFactsAsync(conn, tx, companyId, docId, ct);
        if (facts == null) return null;

        // The invoice move needs the job fully invoiced.
        if (action == "INVOICE")
            return facts.FullyInvoiced ? null : Refusal(new JobActionVerdict(action, false, "INVOICE_FIRST",
                JobActionRules.Sentence("INVOICE_FIRST")));

        // NothingToBill is overridden from the caller, so the loaded facts decide everything
        // except whether this close is the explicit nothing-to-bill path.
        var v = JobActionRules.Evaluate(facts with { NothingToBill = nothingToBill }, action);
        if (!v.Allowed) return Refusal(v);

        // The warranty close: the parts the decision owns must be issued (buy-back path only).
        if (action == "FINISH_WORK" && facts.Warranty && !nothingToBill)
        {
            // Checked only after the generic rules pass; the refusal offers NOTHING_TO_BILL so the
            // client can retry the close without an invoice.
            var gaps = await JobWarrantyParts.GapsAsync(conn, tx, companyId, docId, ct);
            if (gaps is { Count: > 0 })
                return Refusal(new JobActionVerdict(action, false, WarrantyPartsNotIssued,
                    JobWarrantyParts.Sentence(gaps), Offer: "NOTHING_TO_BILL"));
        }

        // The narrow rights: reopening needs one of the two.
        if (action == "REOPEN" && actor != null && !actor.Has(ReopenKey) && !actor.Has(WorkshopManageKey))
            return ApiErrors.Forbidden(
                "Missing permission garage.workshop.manage (or garage.release.override): only the workshop manager or the owner can undo Work finished.");

        // CANCEL on a job carrying a live bill is refused too, with the cancel-job advice.
        if (action == "CANCEL" && await conn.ExecuteScalarAsync<bool>(new CommandDefinition(
                "SELECT EXISTS (SELECT 1 FROM doc WHERE company_id = @CompanyId AND garage_job_id = @JobId AND doc_type <> 'JC'\r\n                 AND status IN ('SUBMITTED', 'AMENDED') AND NOT is_deleted)",
                new { CompanyId = companyId, JobId = docId }, transaction: tx, cancellationToken: ct)))
            return Refusal(new JobActionVerdict(action, false, "USE_CANCEL_JOB",
                JobActionRules.Sentence("USE_CANCEL_JOB")));
        // Null here means every rule passed or did not apply; the handler's own checks still run.
        return null;
    }

    /// <summary>
    /// The close note for a 'Work finished' move: warranty cause → the WARRANTY NOTE (plus the
    /// warrantyNoPartsNeeded stamp on an explicit close); unbilled work + explicit close → the
    /// NOTHING-TO-BILL NOTE; otherwise no note.
    /// </summary>
    internal static async Task<string?> NothingToBillNoteAsync(NpgsqlConnection conn, NpgsqlTransaction tx,
        Guid companyId, Guid docId, Guid transitionId, string? note, CancellationToken ct, bool explicitClose = true)
    {
        var row = await conn.QuerySingleOrDefaultAsync<MoveRow>(new CommandDefinition(
            @"SELECT d.doc_type AS DocType, d.workflow_state AS CurrentState, fs.code AS FromState, ts.code AS ToState
FROM doc d
JOIN workflow_transition t ON t.id = @TransitionId AND t.company_id = d.company_id AND NOT t.is_deleted
JOIN workflow_state ts ON ts.id = t.to_state_id
LEFT JOIN workflow_state fs ON fs.id = t.from_state_id
WHERE d.id = @DocId AND d.company_id = @CompanyId AND NOT d.is_deleted",
            new { DocId = docId, CompanyId = companyId, TransitionId = transitionId }, transaction: tx, cancellationToken: ct));
        // Only a 'Work finished' move on a job gets a close note; every other move returns null
        // and writes nothing.
        if (row == null || row.DocType != "JC" || JobActionRules.ActionOfMove(row.FromState ?? row.CurrentState, row.ToState) != "FINISH_WORK")
            return null;

        var facts = await JobActionGuard.LoadFactsAsync(conn, tx, companyId, docId, ct);
        if (facts == null) return null;
        if (facts.Warranty)
        {
            // The stamp is written inside the caller's transaction, so it persists only if the
            // move itself commits. jsonb_set with create=true adds the key when missing, and
            // COALESCE keeps a null extra from making the whole value null.
            if (explicitClose)
                await conn.ExecuteAsync(new CommandDefinition(
                    "UPDATE doc SET extra = jsonb_set(COALESCE(extra, '{}'::jsonb), ARRAY[@Key], 'true'::jsonb, true) WHERE id = @DocId AND company_id = @CompanyId",
                    new { Key = "warrantyNoPartsNeeded", DocId = docId, CompanyId = companyId }, transaction: tx,
                    cancellationToken: ct));
            // A caller note is appended after the fixed text, e.g. note " bay 3 " gives
            // "<WarrantyNote> — bay 3"; a blank or whitespace note gives the fixed text alone.
            return string.IsNullOrWhiteSpace(note) ? WarrantyNote : $"{WarrantyNote} — {note.Trim()}";
        }
        // Non-warranty jobs get a note only on an explicit close of a job with no approved work.
        if (!explicitClose || facts.ApprovedWork) return null;
        return string.IsNullOrWhiteSpace(note) ? NothingToBillNote : $"{NothingToBillNote} — {note.Trim()}";
    }

    // ── The hub view ────────────────────────────────────────────────────────

    internal static JobActionDto ToDto(JobActionVerdict v) =>
        new(v.Allowed, v.Reason, v.Message, v.Offer, v.Warning, v.Confirm);

    /// <summary>
    /// Adapts a built hub view to the guard's fact set. <paramref name="locked"/> and
    /// <paramref name="billed"/> are the extra scalars.
    /// </summary>
    internal static JobRuleFacts FactsOf(JobHubDto hub, bool locked, bool billed) => new(
        DocStatus: hub.Status,
        State: hub.Status == "CANCELLED" ? "CANCELLED" : hub.StateCode,
        HasLiveInvoice: billed,
        FullyInvoiced: billed && hub.Facts.UnbilledLineCount == 0,
        Outstanding: hub.Facts.Outstanding,
        Locked: locked,
        PendingAnswers: hub.Facts.PendingLineCount,
        Released: hub.Facts.Released,
        ApprovedWork: hub.Facts.LineCount > 0,
        OtherInvoice: hub.Facts.LiveInvoiceCount > 0 && !billed,
        Warranty: hub.Comeback?.Covered == "WARRANTY");

    internal static async Task<Dictionary<string, JobActionDto>> ForHubAsync(NpgsqlConnection conn,
        NpgsqlTransaction tx, Guid companyId, JobHubDto hub, CancellationToken ct)
    {
        // The billed predicate text is spliced into the SQL and binds @JobId and, as supplied
        // here, @CompanyId.
        var billed = await conn.ExecuteScalarAsync<bool>(new CommandDefinition(
            $"SELECT {ServiceApprovalReader.BilledPredicate("@JobId")}",
            new { JobId = hub.JobId, CompanyId = companyId }, transaction: tx, cancellationToken: ct));
        // A lock already on the hub view is reused; only when absent is it read from the database.
        var locked = hub.Lock is { } l ? l.Locked
            : (await GarageJobEditLock.ReadAsync(conn, tx, companyId, hub.JobId, ct)).Locked;
        // Keys are compared ordinally, so action names must match case exactly.
        return JobActionRules.All(FactsOf(hub, locked, billed))
            .ToDictionary(kv => kv.Key, kv => ToDto(kv.Value), StringComparer.Ordinal);
    }

    // ── Internals ───────────────────────────────────────────────────────────

    private sealed class MoveRow
    {
        /// <summary>
        /// Defaults to empty so a null doc_type simply fails the "JC" test.
        /// </summary>
        public string DocType { get; set; } = "";
        public string? CurrentState { get; set; }
        public string? FromState { get; set; }
        public string? ToState { get; set; }
    }
}
