/*
 * Gathers facts about a garage job card inside the caller's transaction and checks them with
 * JobActionRules.Evaluate, either for a named action or for a document being posted.
 * LoadFactsAsync reads the status, invoice, release and warranty flags in one query, then adds
 * per-line states, an optional balance and the edit lock. CheckAsync turns those facts into a
 * verdict, and EnsureAsync throws the Refusal exception when the verdict is a refusal.
 * ValidatePostingAsync maps each posted document type to the action it implies on its linked job
 * or jobs. Every read uses the given connection and transaction, so the checks see the same data
 * as the caller's writes.
 */
using Dapper;
using Npgsql;

namespace Talroria.Edge.Domain.Garage;

/// <summary>
/// Runs JobActionRules.Evaluate for a card by id — one ground-truth reader for the transition
/// verbs and the guard on document posting, so no path gets round the card's rules.
/// </summary>
public static class JobActionGuard
{
    public static async Task<JobRuleFacts?> LoadFactsAsync(
        NpgsqlConnection conn, NpgsqlTransaction tx, Guid companyId, Guid jobId, CancellationToken ct, bool withBalance = false)
    {
        // LiveInvoices counts the submitted or amended SI documents tied to the job, and LiveStage
        // tells whether any such STI exists. Billed and Warranty come from SQL fragments
        // interpolated with the job alias, while the ids travel only as Dapper parameters.
        var facts = await conn.QuerySingleOrDefaultAsync<FactsRow>(new CommandDefinition($"""
            SELECT d.status AS Status, d.workflow_state AS WorkflowState,
                   (SELECT count(*)::int FROM doc s
                    WHERE s.company_id = d.company_id AND s.garage_job_id = d.id AND s.doc_type = 'SI'
                      AND s.status IN ('SUBMITTED', 'AMENDED') AND NOT s.is_deleted) AS LiveInvoices,
                   EXISTS (SELECT 1 FROM doc s
                           WHERE s.company_id = d.company_id AND s.garage_job_id = d.id AND s.doc_type = 'STI'
                             AND s.status IN ('SUBMITTED', 'AMENDED') AND NOT s.is_deleted) AS LiveStage,
                   {ServiceApprovalReader.BilledPredicate("d.id")} AS Billed,
                   EXISTS (SELECT 1 FROM garage_release g WHERE g.company_id = d.company_id AND g.garage_job_id = d.id
                             AND g.kind = 'RELEASE' AND NOT g.is_deleted) AS Released,
                   COALESCE({JobComeback.WarrantySql("d")}, false) AS Warranty
            FROM doc d
            WHERE d.id = @JobId AND d.company_id = @CompanyId AND d.doc_type = 'JC' AND NOT d.is_deleted
            """, new { JobId = jobId, CompanyId = companyId }, tx, cancellationToken: ct));
        // If no undeleted JC with this id exists in the company, the result is null, and
        // CheckAsync treats that as allowed.
        if (facts is null)
            return null;

        var lines = await JobLineStates.LoadAsync(conn, tx, companyId, jobId, ct);
        var approvedWork = lines.Any(s => s.Billable);
        // The job counts as fully invoiced only if it is billed and no billable line has open
        // quantity left. For example, a billed job with one billable line at OpenQty 2 gives
        // false.
        var fullyInvoiced = facts.Billed && !lines.Any(s => s.Billable && s.OpenQty > 0);

        decimal? outstanding = null;
        // The balance query runs only when the caller asks for it and a live SI or STI exists.
        // Otherwise Outstanding stays null.
        if (withBalance && (facts.LiveInvoices > 0 || facts.LiveStage))
            (outstanding, _) = await JobMoneyQueries.JobBalancesAsync(conn, tx, companyId, jobId, ct);

        var st = await GarageJobEditLock.ReadAsync(conn, tx, companyId, jobId, ct);
        // HasLiveInvoice takes the Billed flag, not the raw invoice count. OtherInvoice marks live
        // SI documents that exist while Billed is false.
        return new JobRuleFacts(facts.Status, facts.WorkflowState,
            HasLiveInvoice: facts.Billed, FullyInvoiced: fullyInvoiced, Outstanding: outstanding,
            Locked: st.Locked,
            Released: facts.Released, ApprovedWork: approvedWork,
            OtherInvoice: facts.LiveInvoices > 0 && !facts.Billed, Warranty: facts.Warranty,
            LiveStage: facts.LiveStage);
    }

    private sealed class FactsRow
    {
        public string Status { get; set; } = "";
        public string? WorkflowState { get; set; }
        public int LiveInvoices { get; set; }
        public bool LiveStage { get; set; }
        public bool Billed { get; set; }
        public bool Released { get; set; }
        public bool Warranty { get; set; }
    }

    /// <summary>
    /// The message falls back from Message to Reason to a fixed text, and action, reason and offer
    /// go into Data for the caller.
    /// </summary>
    public static TalroriaPostingException Refusal(JobActionVerdict v)
    {
        var ex = new TalroriaPostingException("JOB_ACTION_NOT_ALLOWED", v.Message ?? v.Reason ?? "This is not allowed for this job now.");
        ex.Data["action"] = v.Action;
        ex.Data["reason"] = v.Reason;
        ex.Data["offer"] = v.Offer;
        return ex;
    }

    public static async Task<JobActionVerdict> CheckAsync(
        NpgsqlConnection conn, NpgsqlTransaction tx, Guid companyId, Guid jobId, string action, CancellationToken ct)
    {
        // The balance is loaded only for the RECEIPT action.
        var facts = await LoadFactsAsync(conn, tx, companyId, jobId, ct, withBalance: action == "RECEIPT");
        return facts is null
            ? new JobActionVerdict(action, true, null, null, null, null, null)
            : JobActionRules.Evaluate(facts, action);
    }

    public static async Task EnsureAsync(
        NpgsqlConnection conn, NpgsqlTransaction tx, Guid companyId, Guid jobId, string action, CancellationToken ct, bool deferLock = false)
    {
        var v = await CheckAsync(conn, tx, companyId, jobId, action, ct);
        // With deferLock set, a refusal whose reason is JOB_LOCKED passes, and any other refusal
        // throws.
        if (!v.Allowed && !(deferLock && v.Reason == "JOB_LOCKED"))
            throw Refusal(v);
    }

    private sealed class PostingDocRow
    {
        public Guid? JobId { get; set; }
        public bool BillsJobLines { get; set; }
        public bool IssuesStock { get; set; }
        public bool IsConsumables { get; set; }
    }

    public static async Task ValidatePostingAsync(
        NpgsqlConnection conn, NpgsqlTransaction tx, Guid companyId, Guid docId, string docType, string docStatus, CancellationToken ct)
    {
        if (docType is not ("JC" or "SI" or "PI" or "ADR" or "PFI" or "AWV" or "ADJ" or "EXP"))
            return;
        // A DRAFT status means the document is being submitted. Any other status is treated as an
        // edit of a posted document.
        var submit = docStatus == "DRAFT";
        if (docType == "JC")
        {
            // Editing a posted JC checks HEADER_EDIT with the lock deferred, while submitting a
            // draft JC goes through the estimate check instead.
            if (!submit)
                await EnsureAsync(conn, tx, companyId, docId, "HEADER_EDIT", ct, deferLock: true);
            else
                await GarageEstimateFirst.EnsureSubmittableAsync(conn, tx, docId, ct);
            return;
        }
        // BillsJobLines is true when any live line refers to a line on a JC or AWV. IssuesStock is
        // true when any live line's direction is OUT or missing.
        var doc = await conn.QuerySingleOrDefaultAsync<PostingDocRow>(new CommandDefinition(
            """
            SELECT d.garage_job_id AS JobId,
                   EXISTS (SELECT 1 FROM doc_line l
                           JOIN doc_line sl ON sl.id = l.ref_line_id
                           JOIN doc sd ON sd.id = sl.doc_id AND sd.doc_type IN ('JC', 'AWV')
                           WHERE l.doc_id = d.id AND NOT l.is_deleted) AS BillsJobLines,
                   EXISTS (SELECT 1 FROM doc_line l WHERE l.doc_id = d.id AND NOT l.is_deleted
                             AND upper(COALESCE(l.extra->>'direction', 'OUT')) = 'OUT') AS IssuesStock,
                   COALESCE(d.extra->>'garageKind', '') = 'CONSUMABLE' AS IsConsumables
            FROM doc d WHERE d.id = @Id AND d.company_id = @CompanyId
            """, new { Id = docId, CompanyId = companyId }, tx, cancellationToken: ct));
        // If the document is not found, every check is skipped.
        if (doc is null)
            return;
        switch (docType)
        {
            case "ADR":
                if (submit && doc.JobId is { } jobId)
                    await EnsureAsync(conn, tx, companyId, jobId, "ADVANCE", ct);
                break;
            case "PFI" or "SI":
                // Only invoices and proformas that bill job-card lines are checked, and only
                // through StateVerdict, so invoices already on the job do not block them.
                if (submit && doc.JobId is { } ri && doc.BillsJobLines)
                {
                    var riFacts = await LoadFactsAsync(conn, tx, companyId, ri, ct);
                    if (riFacts is null)
                        break;
                    var action = StateVerdict(riFacts, docType == "SI" ? "INVOICE" : "PROFORMA");
                    if (!action.Allowed)
                        throw Refusal(action);
                }
                break;
            case "AWV":
                // An AWV is checked on submit and on edit alike, with the lock deferred.
                if (doc.JobId is { } awvJob)
                    await EnsureAsync(conn, tx, companyId, awvJob, "EXTRA_WORK", ct, deferLock: true);
                break;
            case "ADJ":
                // A stock adjustment is checked only when it issues stock, and the consumable kind
                // selects CONSUMABLES over MATERIALS.
                if (submit && doc.JobId is { } adjJob && doc.IssuesStock)
                    await EnsureAsync(conn, tx, companyId, adjJob,
                        doc.IsConsumables ? "CONSUMABLES" : "MATERIALS", ct, deferLock: true);
                break;
            case "EXP" or "PI":
                // Every job reached through the document's job-center codes, plus its own linked
                // job, must allow PURCHASE. The first refusal throws.
                if (submit)
                    foreach (var job in await PurchaseJobsAsync(conn, tx, companyId, docId, doc.JobId, ct))
                        await EnsureAsync(conn, tx, companyId, job, "PURCHASE", ct);
                break;
        }
    }

    /// <summary>The card rules against the card's state alone, with its invoices set aside — only
    /// the on-hold, delivered and warranty refusals stand.</summary>
    public static JobActionVerdict StateVerdict(JobRuleFacts facts, string action)
    {
        // Clearing both invoice flags stops any refusal that depends on them from arising.
        var v = JobActionRules.Evaluate(facts with
        {
            HasLiveInvoice = false,
            FullyInvoiced = false,
        }, action);
        // A refusal for any other reason is replaced by a plain allowed verdict.
        if (v.Allowed || v.Reason is "ON_HOLD" or "JOB_DELIVERED" or "WARRANTY_NO_BILL")
            return v;
        return new JobActionVerdict(action, true);
    }

    private static async Task<IReadOnlyList<Guid>> PurchaseJobsAsync(
        NpgsqlConnection conn, NpgsqlTransaction tx, Guid companyId, Guid docId, Guid? linkedJob, CancellationToken ct)
    {
        // Codes are collected from the header extra, from each live line's extra, and from each
        // element of a JSON lines array in the header extra, where a non-array becomes an empty
        // array. Empty codes become null and are dropped.
        var jobs = (await conn.QueryAsync<Guid>(new CommandDefinition(
            """
            WITH codes AS (
              SELECT NULLIF(d.extra->>'jobCenterCode', '') AS code FROM doc d WHERE d.id = @DocId
              UNION SELECT NULLIF(l.extra->>'jobCenterCode', '') FROM doc_line l WHERE l.doc_id = @DocId AND NOT l.is_deleted
              UNION SELECT NULLIF(e->>'jobCenterCode', '') FROM doc d
                    CROSS JOIN LATERAL jsonb_array_elements(CASE WHEN jsonb_typeof(d.extra->'lines') = 'array'
                                                                 THEN d.extra->'lines' ELSE '[]'::jsonb END) e
                    WHERE d.id = @DocId)
            SELECT DISTINCT c.garage_job_id FROM job_center c
            WHERE c.company_id = @CompanyId AND c.garage_job_id IS NOT NULL AND NOT c.is_deleted
              AND c.code IN (SELECT code FROM codes WHERE code IS NOT NULL)
            """, new { DocId = docId, CompanyId = companyId }, tx, cancellationToken: ct))).ToList();
        // The linked job is placed first if the codes did not already return it. For example,
        // codes mapping to jobs A and B with linked job C give C, A, B.
        if (linkedJob is { } lj && !jobs.Contains(lj))
            jobs.Insert(0, lj);
        return jobs;
    }
}
