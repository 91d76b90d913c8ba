using Dapper;
using Npgsql;

namespace Talroria.Edge.Domain.Garage;

/// <summary>
/// The job workflow's server-side controlled-action layer: <see cref="CheckAsync"/> answers
/// "may this action run now?" from the job's current facts; <see cref="EnsureAsync"/> turns a
/// refusal into a <see cref="TalroriaPostingException"/> (code <c>JOB_ACTION_NOT_ALLOWED</c>) carrying
/// action / reason / offer. <see cref="ValidatePostingAsync"/> enforces it at document-posting time
/// for the job-bound types. The reads run on the caller's transaction so the verdict and the
/// posting see the same facts.
/// </summary>
public static class JobActionGuard
{
    /// <summary>
    /// Load the facts of a customer job from the document tables, or <c>null</c> when the job does
    /// not exist. The state and status come off the header columns; the invoice and release facts
    /// are read live.
    /// </summary>
    public static async Task<JobRuleFacts?> LoadFactsAsync(
        NpgsqlConnection conn, NpgsqlTransaction tx, Guid companyId, Guid jobId, CancellationToken ct,
        bool withBalance = false)
    {
        var factsSql = $"""
            SELECT d.status AS Status, d.workflow_state AS WorkflowState,
                   (SELECT count(*)::int FROM doc s
                    WHERE s.company_id = d.company_id AND s.garage_job_id = d.id AND s.doc_type = 'SI'
                      AND s.status IN ('SUBMITTED', 'AMENDED') AND NOT s.is_deleted) AS LiveInvoices,
                   {ServiceApprovalReader.BilledPredicate("d.id")} AS Billed,
                   EXISTS (SELECT 1 FROM garage_release g WHERE g.company_id = d.company_id AND g.garage_job_id = d.id
                             AND g.kind = 'RELEASE' AND NOT g.is_deleted) AS Released,
                   COALESCE({JobComeback.WarrantySql("d")}, false) AS Warranty
            FROM doc d
            WHERE d.id = @JobId AND d.company_id = @CompanyId AND d.doc_type = 'JC' AND NOT d.is_deleted
            """;
        var row = await conn.QuerySingleOrDefaultAsync<FactsRow>(new CommandDefinition(factsSql,
            new { CompanyId = companyId, JobId = jobId }, tx, cancellationToken: ct));
        if (row is null)
            return null;

        var states = await JobLineStates.LoadAsync(conn, tx, companyId, jobId, ct);
        var approvedWork = states.Any(s => s.Billable);
        // FullyInvoiced needs both the billed predicate and no billable line with open quantity.
        // If a job has billed work and one billable line with OpenQty 2, it is not fully invoiced.
        var fullyInvoiced = row.Billed
                            && !states.Any(s => s.Billable && s.OpenQty > 0);

        // The outstanding balance is only read when asked for, and only when a live invoice
        // exists; everywhere else it stays null.
        decimal? outstanding = null;
        // The balance query runs only for a receipt check that has at least one live invoice. In
        // every other case Outstanding stays null, so the rules cannot tell "nothing owed" apart
        // from "not read".
        if (withBalance && row.LiveInvoices > 0)
        {
            var (outstandingAmount, _) = await JobMoneyQueries.JobBalancesAsync(conn, tx, companyId, jobId, ct);
            outstanding = outstandingAmount;
        }
        var editLock = await GarageJobEditLock.ReadAsync(conn, tx, companyId, jobId, ct);
        // WorkflowState is taken to be non-null for an existing job. PendingAnswers is passed as
        // null and NothingToBill as false, so any rule that reads them sees "unknown" or
        // "something to bill".
        return new JobRuleFacts(row.Status, row.WorkflowState!, row.Billed, fullyInvoiced, outstanding, editLock.Locked,
            null, row.Released, approvedWork, row.LiveInvoices > 0 && !row.Billed, false, row.Warranty);
    }

    /// <summary>The refusal exception carrying the structured body the API serializes.</summary>
    public static TalroriaPostingException Refusal(JobActionVerdict v)
    {
        // The message falls back to the reason, then to a generic sentence. Action, reason and
        // offer are attached to Data for the API body.
        var ex = new TalroriaPostingException("JOB_ACTION_NOT_ALLOWED",
            v.Message ?? v.Reason ?? "This is not allowed for this job now.");
        ex.Data["action"] = v.Action;
        ex.Data["reason"] = v.Reason;
        ex.Data["offer"] = v.Offer;
        return ex;
    }

    /// <summary>The verdict for an action on a customer job, read from live facts.</summary>
    public static async Task<JobActionVerdict> CheckAsync(NpgsqlConnection conn, NpgsqlTransaction tx,
                                                          Guid companyId, Guid jobId, string action, CancellationToken ct)
    {
        // A receipt check reads the outstanding balance as part of its facts.
        var facts = await LoadFactsAsync(conn, tx, companyId, jobId, ct, withBalance: action == "RECEIPT");
        // When no job is found, including a job that is deleted or not of type JC, the verdict is
        // allowed. The guard therefore never blocks an action on a job it cannot see.
        return facts is null
            ? new JobActionVerdict(action, true)
            : JobActionRules.Evaluate(facts, action);
    }

    /// <summary>
    /// Throw the refusal unless the action is allowed now. <paramref name="deferLock"/> lets a
    /// lock-only refusal through.
    /// </summary>
    public static async Task EnsureAsync(NpgsqlConnection conn, NpgsqlTransaction tx,
                                         Guid companyId, Guid jobId, string action, CancellationToken ct,
                                         bool deferLock = false)
    {
        var verdict = await CheckAsync(conn, tx, companyId, jobId, action, ct);
        // With deferLock, a refusal is let through only when its reason is exactly JOB_LOCKED. Any
        // other reason still throws, even when the job is also locked.
        if (!verdict.Allowed && !(deferLock && verdict.Reason == "JOB_LOCKED"))
            throw Refusal(verdict);
    }

    /// <summary>
    /// Post-time enforcement of the controlled actions: a job-bound document is checked against the
    /// same facts as the controller gate and refused with the same structured body. Document types
    /// with no bound action pass through untouched.
    /// </summary>
    public static async Task ValidatePostingAsync(NpgsqlConnection conn, NpgsqlTransaction tx,
                                                  Guid companyId, Guid docId, string docType,
                                                  string docStatus, CancellationToken ct)
    {
        switch (docType)
        {
            // These are the job-bound document types. Every other type returns at once without
            // reading anything.
            case "JC" or "SI" or "PI" or "ADR"
              or "PFI" or "AWV" or "ADJ" or "EXP":
                break;
            default:
                return;
        }

        // A posting that arrives with DRAFT status is treated as the submit. Any other status
        // counts as an edit of a document that is already posted.
        var submit = docStatus == "DRAFT";
        if (docType == "JC")
        {
            // Saving a draft is never locked; only an edit of a posted job needs the lock.
            if (!submit)
                await EnsureAsync(conn, tx, companyId, docId, "HEADER_EDIT", ct, deferLock: true);
            return;
        }

        // This query does not filter on is_deleted. A document that is not found for the company
        // skips every check.
        var doc = await conn.QuerySingleOrDefaultAsync<PostingDocRow>(new CommandDefinition("""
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
        if (doc is null)
            return;

        switch (docType)
        {
            case "ADR" when submit && doc.JobId is { } job:
                await EnsureAsync(conn, tx, companyId, job, "ADVANCE", ct);
                break;
            // The `when` clause applies to both PFI and SI. A bound PFI or SI posting that bills
            // no job lines is not gated.
            case "PFI" or "SI" when submit && doc.JobId is { } invocingJob && doc.BillsJobLines:
            {
                // A bound quote/invoice posting is the billing action itself. The doc's own draft
                // is not counted as a live invoice, by its status.
                if (await LoadFactsAsync(conn, tx, companyId, invocingJob, ct) is { } invoicingFacts)
                {
                    var verdict = StateVerdict(invoicingFacts, docType == "SI"
                        ? "INVOICE" : "PROFORMA");
                    if (!verdict.Allowed)
                        throw Refusal(verdict);
                }
                break;
            }
            // AWV has no submit condition, so a draft save is gated too.
            case "AWV":
                // Checked on every save, not only on submit; a lock-only refusal is let through.
                if (doc.JobId is { } workJob)
                    await EnsureAsync(conn, tx, companyId, workJob, "EXTRA_WORK", ct, deferLock: true);
                break;
            // Only stock adjustments that issue stock are gated. A line with no direction counts
            // as OUT.
            case "ADJ" when submit && doc.JobId is { } adjustJob && doc.IssuesStock:
            {
                var stockAction = doc.IsConsumables ? "CONSUMABLES" : "MATERIALS";
                await EnsureAsync(conn, tx, companyId, adjustJob, stockAction, ct, deferLock: true);
                break;
            }
            case "EXP" or "PI" when submit:
                // A purchase can land on several jobs at once (job centers on lines); each bound
                // job is gated.
                foreach (var purchaseJob in await PurchaseJobsAsync(conn, tx, companyId, docId, doc.JobId, ct))
                    await EnsureAsync(conn, tx, companyId, purchaseJob, "PURCHASE", ct);
                break;
        }
    }

    /// <summary>
    /// The verdict for an action with the live-invoice facts cleared; an on-hold, job-delivered or
    /// warranty-no-bill refusal is let through as allowed.
    /// </summary>
    public static JobActionVerdict StateVerdict(JobRuleFacts facts, string action)
    {
        // Clearing HasLiveInvoice and FullyInvoiced keeps the invoice being posted, or an earlier
        // one, from refusing its own billing action. Only ON_HOLD, JOB_DELIVERED and
        // WARRANTY_NO_BILL refusals are turned into an allow here; every other refusal is returned
        // as it is.
        var verdict = JobActionRules.Evaluate(facts with { HasLiveInvoice = false, FullyInvoiced = false }, action);
        if (verdict.Allowed
            || verdict.Reason is not ("ON_HOLD" or "JOB_DELIVERED" or "WARRANTY_NO_BILL"))
            return verdict;
        return new JobActionVerdict(action, true);
    }

    /// <summary>
    /// The jobs a purchase document lands on: every non-deleted job center the doc or its lines name,
    /// resolved to its linked job, plus the header's linked job — a purchase tied by neither code nor
    /// explicit job stays unchecked.
    /// </summary>
    private static async Task<IReadOnlyList<Guid>> PurchaseJobsAsync(NpgsqlConnection conn, NpgsqlTransaction tx,
                                                                     Guid companyId, Guid docId, Guid? linkedJob,
                                                                     CancellationToken ct)
    {
        var codeSql = """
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
            """;
        var jobs = (await conn.QueryAsync<Guid>(new CommandDefinition(codeSql,
            new { DocId = docId, CompanyId = companyId }, tx, cancellationToken: ct))).ToList();
        // The header's linked job goes first when it is not already in the list, so a job is never
        // gated twice. With no codes and no linked job, the list is empty and the purchase passes.
        if (linkedJob is { } explicitJob && !jobs.Contains(explicitJob))
            jobs.Insert(0, explicitJob);
        return jobs;
    }

    /// <summary>The header state of a job document.</summary>
    private sealed class FactsRow
    {
        public string Status { get; set; } = "";
        public string? WorkflowState { get; set; }
        public int LiveInvoices { get; set; }
        public bool Billed { get; set; }
        public bool Released { get; set; }
        public bool Warranty { get; set; }
    }

    /// <summary>The linked job plus what the posting does with stock lines.</summary>
    private sealed class PostingDocRow
    {
        public Guid? JobId { get; set; }
        public bool BillsJobLines { get; set; }
        public bool IssuesStock { get; set; }
        public bool IsConsumables { get; set; }
    }
}
