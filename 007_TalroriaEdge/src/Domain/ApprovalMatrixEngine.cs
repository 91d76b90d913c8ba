/*
 * Gates document submission on approval, inside the caller's open transaction. EvaluateAsync loads
 * a fact set for the document. If the newest live approval request still has the same payload
 * hash, it reuses that request; otherwise it voids it and tests the active rules in priority order
 * until one has all its criteria hold. A matching rule with levels is frozen into a JSON snapshot
 * on a new PENDING request, the doc row is marked PENDING, and the level 1 approvers are notified.
 * Level configuration and the self-approval flag for an open request are then read back from that
 * snapshot, so later rule edits leave the request unchanged.
 */
using System.Text.Json;
using Dapper;
using Npgsql;
using Talroria.Edge.Security;
using Talroria.Edge.Support;

namespace Talroria.Edge.Domain;

/// <summary>
/// Approval Matrix evaluation at the submit gate, so a document can never be posted without
/// a decision recorded here.
///
/// Exceptions never silently allow: an unresolvable criterion or a rule without usable levels
/// comes back as Misconfigured instead of letting the document through.
/// </summary>
public static class ApprovalMatrixEngine
{
    // JC (job card) and AWV deliberately NOT here: an all-types rule never claims them, but a
    // rule scoped FOR doc_type JC/AWV still gates (see MatchAsync).
    private static readonly HashSet<string> NeverGated =
        new(StringComparer.Ordinal) { "POS", "IMR", "WRJ" };

    /// <summary>Top level assumed when the snapshot lists no levels.</summary>
    private const int DefaultTopLevel = 1;

    /// <summary>
    /// Evaluate the submit gate for a document, inside the caller's open transaction.
    /// </summary>
    public static async Task<ApprovalDecision> EvaluateAsync(
        NpgsqlConnection conn, NpgsqlTransaction tx,
        Guid companyId, Guid docId, TalroriaUser? actor, string payloadHash, CancellationToken ct)
    {
        // A null result means no undeleted document with this id exists in this company; the gate
        // then proceeds with no request raised.
        var facts = await LoadFactsAsync(conn, tx, companyId, docId, ct);
        if (facts is null)
            return new ApprovalDecision(ApprovalOutcome.Proceed, "");

        // This runs before any existing request is looked at, so POS, IMR and WRJ documents
        // proceed even when an older request is on record.
        if (NeverGated.Contains(facts.DocType))
            return new ApprovalDecision(ApprovalOutcome.Proceed, "");

        // ---- an approval already raised for this document ----------------------------------
        const string liveSql = """
SELECT id AS Id, state AS State, current_level AS CurrentLevel,
       payload_hash AS PayloadHash, matrix_id AS MatrixId, matrix_snapshot::text AS Snapshot
FROM approval_request
WHERE company_id = @CompanyId AND doc_id = @DocId AND NOT is_deleted
  AND state IN ('PENDING','APPROVED','REJECTED')
ORDER BY requested_at DESC
LIMIT 1
""";
        // Only the newest request counts. The state filter excludes VOID requests, so a voided
        // request is never reused and a new one is raised in its place.
        var live = await conn.QuerySingleOrDefaultAsync<RequestRow>(
            new CommandDefinition(liveSql, new { CompanyId = companyId, DocId = docId },
                transaction: tx, cancellationToken: ct));

        if (live is not null)
        {
            // The comparison is ordinal and exact. Any change in the caller-supplied hash voids
            // the request whatever its state, and control falls through to rule matching, which
            // raises a fresh request at level 1.
            if (!string.Equals(live.PayloadHash, payloadHash, StringComparison.Ordinal))
            {
                // The document changed after the decision — the decision no longer describes
                // what is being posted. Void it; this one is superseded.
                await VoidAsync(conn, tx, companyId, live.Id, actor?.UserId,
                    "the document changed after this decision", ct);
            }
            else
            {
                // This is reached only when the hash matches. Each of the three states the query
                // selects returns here, so a matching live request never reaches rule matching
                // again.
                switch (live.State)
                {
                    case "APPROVED":
                        return new ApprovalDecision(ApprovalOutcome.Proceed, "", live.Id);
                    case "REJECTED":
                        return new ApprovalDecision(ApprovalOutcome.Rejected,
                            "This document was rejected and cannot be submitted. Amend it to request approval again.",
                            live.Id);
                    // The names come from the request's current level, resolved from its snapshot
                    // at this moment, so a role change or a new delegation shows on the next
                    // submit.
                    case "PENDING":
                        var names = await ApproverNamesAsync(conn, tx, companyId, live.Id,
                            live.CurrentLevel, ct);
                        return new ApprovalDecision(ApprovalOutcome.Required,
                            "This document is waiting for approval.", live.Id, null,
                            live.CurrentLevel, names);
                }
            }
        }

        // ---- find the matching matrix -------------------------------------------------------
        var match = await MatchAsync(conn, tx, companyId, facts, ct);
        // A criterion that cannot be evaluated stops evaluation here, before any request is
        // written.
        if (match.Error is not null)
            return new ApprovalDecision(ApprovalOutcome.Misconfigured, match.Error);

        // Example: the document carries two workflow exceptions and the only matching rule checks
        // grand total. MatchAsync returns that rule with WorkflowRuleMatched false, so this branch
        // returns Misconfigured instead of raising under the amount rule. The same happens when no
        // rule matches at all.
        if (facts.Workflow is { ExceptionCount: > 0 } wf && !match.WorkflowRuleMatched)
        {
            // The engine raised exceptions no rule names, so none of them can be decided. Owner
            // decision 2026-11-07: say so and fail closed, instead of posting as if clean.
            return new ApprovalDecision(ApprovalOutcome.Misconfigured,
                "This document needs a manager's approval ("
                + string.Join(", ", WorkflowExceptionNames(facts.Workflow))
                + "), but no approval rule covers it. Add an approval rule on the criterion "
                + "\"Workflow exception\" (wf.exception_count greater than 0) in Settings > "
                + "Approval Rules.");
        }

        // Only reachable without workflow exceptions, because the branch above handles every case
        // with exceptions and no workflow rule.
        if (match.Matrix is null)
            return new ApprovalDecision(ApprovalOutcome.Proceed, ""); // below every threshold — no gate

        // ---- raise the first level ----------------------------------------------------------
        var levels = await LevelsAsync(conn, tx, match.Matrix.Id, ct);
        // Levels are read from the live tables only here, at raise time. A matched rule with none
        // is reported instead of raising a request nobody could advance.
        if (levels.Count == 0)
            return new ApprovalDecision(ApprovalOutcome.Misconfigured,
                $"Approval rule '{match.Matrix.Name}' matches this document but has no approval levels configured.");

        // Writes the request with its frozen snapshot and flips the doc row to PENDING. From here
        // on, every level lookup for this request reads the snapshot.
        var requestId = await RaiseAsync(conn, tx, companyId, docId, facts, match.Matrix,
            levels, actor?.UserId, payloadHash, ct);

        // Notification runs before the approver check below, so it happens on both return paths
        // that follow. When nobody resolves, it sends nothing.
        await NotifyLevelAsync(conn, tx, companyId, requestId, docId, facts,
            match.Matrix.Name, 1, ct);

        // Under any OnNoApprover value other than BLOCK, an empty level still returns Required
        // with an empty name list, and the request stays PENDING.
        var firstNames = await ApproverNamesAsync(conn, tx, companyId, requestId, 1, ct);
        // Nobody can clear a level that resolves to nobody — under BLOCK it would be a posting
        // the caller can never make.
        if (firstNames.Count == 0 && match.Matrix.OnNoApprover == "BLOCK")
            return new ApprovalDecision(ApprovalOutcome.Misconfigured,
                $"Approval rule '{match.Matrix.Name}' matches this document but level 1 resolves to nobody."
                + " Assign an approver, or set the rule to escalate to the owner.",
                requestId, match.Matrix.Name, 1);

        return new ApprovalDecision(ApprovalOutcome.Required,
            $"This document needs approval under '{match.Matrix.Name}'.",
            requestId, match.Matrix.Name, 1, firstNames);
    }

    /// <summary>
    /// Each flag is yielded when its total is above zero, in this fixed order, which is the order
    /// the names appear in the Misconfigured message.
    /// </summary>
    private static IEnumerable<string> WorkflowExceptionNames(WorkflowFacts w)
    {
        // Plain names for the flags raised, so the owner can match them to the rules he writes.
        if (w.OverQtyPct > 0) yield return "more than the open quantity";
        if (w.PriceVariancePct > 0) yield return "price difference";
        if (w.DiscountVariancePct > 0) yield return "discount difference";
        if (w.MatchVariancePct > 0) yield return "bill does not match the order or receipt";
        if (w.ReturnDaysOver > 0) yield return "return after the return window";
        if (w.SkippedStep > 0) yield return "a required step was skipped";
    }

    /// <summary>
    /// Dapper fills these parameters from the column aliases in matrixSql, so names must match.
    /// EvaluateAsync compares OnNoApprover against the literal "BLOCK".
    /// </summary>
    private sealed record MatrixRow(
        Guid Id, string Code, string Name, string DocType, Guid? BranchId,
        int Priority, bool ForbidSelfApproval, string OnNoApprover);

    /// <summary>
    /// Value is the stored criterion value cast to text in SQL. ApprovalCriteria.TryEvaluate
    /// interprets it together with Op.
    /// </summary>
    private sealed record CriterionRow(string CriterionKey, string Op, string Value);

    /// <summary>OK means matched: no error and a row.</summary>
    /// <param name="WorkflowRuleMatched">A matched rule names the criterion
    /// wf.exception_count. ONLY that marks workflow exceptions handled — a rule without that
    /// criterion does not.</param>
    private sealed record MatchResult(MatrixRow? Matrix, string? Error, bool WorkflowRuleMatched = false);

    /// <summary>
    /// Filled from the aliases in LoadFactsAsync. WfExceptions holds the raw JSON text of
    /// extra.wf.exceptions, or null when that path is absent.
    /// </summary>
    private sealed record FactRow(
        string DocType, decimal GrandTotal, decimal Subtotal, decimal DocDiscount,
        decimal DiscountAfterTax,
        string Currency, int PaymentTermsDays, Guid? PartyId, Guid? BranchId, int LineCount,
        decimal MaxLineDiscountPct, decimal CreditLimit, string? WfExceptions);

    /// <summary>
    /// SlaHours and EscalateToLevel are null when the snapshot stores them as JSON null or leaves
    /// them out.
    /// </summary>
    public sealed record LevelRow(
        int LevelNo, string ApproverKind, Guid? ApproverUserId, Guid? ApproverRoleId,
        int MinApprovals, int? SlaHours, int? EscalateToLevel);

    /// <summary>
    /// Snapshot is the jsonb column cast to text so it can be parsed with JsonDocument.
    /// </summary>
    private sealed record RequestRow(
        Guid Id, string State, int CurrentLevel, string PayloadHash, Guid MatrixId, string Snapshot);

    /// <summary>
    /// Candidates are scoped to the company, the document type (or all types) and the branch (or
    /// all branches), sorted by priority then code. Example with workflow exceptions: rule A at
    /// priority 1 checks only amount and matches; rule B at priority 2 names wf.exception_count and
    /// matches. A is kept as firstMatch but the loop continues, and B becomes firstWorkflowMatch
    /// and is returned with WorkflowRuleMatched true.
    /// </summary>
    private static async Task<MatchResult> MatchAsync(
        NpgsqlConnection conn, NpgsqlTransaction tx, Guid companyId, ApprovalFacts facts, CancellationToken ct)
    {
        const string matrixSql = """
SELECT id AS Id, code AS Code, name AS Name, doc_type AS DocType, branch_id AS BranchId,
       priority AS Priority, forbid_self_approval AS ForbidSelfApproval,
       on_no_approver AS OnNoApprover
FROM approval_matrix
WHERE company_id = @CompanyId AND is_active AND NOT is_deleted
  -- Talroria Garage (TASK-1003 review L4): an all-types rule (doc_type NULL) never claims a
  -- non-posting JC/AWV — owner decision 2026-10-04, no AWV amount threshold. A rule written
  -- FOR doc_type 'JC'/'AWV' still applies. Every other type matches exactly as before.
  AND ((doc_type IS NULL AND @DocType NOT IN ('JC','AWV')) OR doc_type = @DocType)
  AND (branch_id IS NULL OR branch_id = @BranchId)
ORDER BY priority, code
""";
        // A document with no branch only sees rules whose branch is null, because branch_id = NULL
        // is never true in SQL.
        var matrices = (await conn.QueryAsync<MatrixRow>(
            new CommandDefinition(matrixSql,
                new { CompanyId = companyId, facts.DocType, facts.BranchId },
                transaction: tx, cancellationToken: ct))).AsList();

        // FIRST matching MATRIX wins, and only IT is raised — chained rules never double-raise.
        // An unresolvable criterion is a fail-closed error, not a skip.
        MatrixRow? firstMatch = null;
        // First matching rule CARRYING a wf.exception_count criterion — the only kind allowed
        // to consume workflow exceptions.
        MatrixRow? firstWorkflowMatch = null;
        var workflowMatched = false;
        foreach (var matrix in matrices)
        {
            const string critSql = """
SELECT criterion_key AS CriterionKey, op AS Op, value::text AS Value
FROM approval_criterion
WHERE matrix_id = @MatrixId AND NOT is_deleted
ORDER BY criterion_key
""";
            // Criteria are fetched per rule inside the loop, ordered by key, so the criterion that
            // short-circuits a failed rule is always the same one.
            var criteria = (await conn.QueryAsync<CriterionRow>(
                new CommandDefinition(critSql, new { MatrixId = matrix.Id }, transaction: tx, cancellationToken: ct))).AsList();

            var allMatched = true;
            foreach (var c in criteria)
            {
                // Because of this early return, a rule that cannot be evaluated fails the whole
                // submit, even when an earlier rule already matched and the loop kept going for
                // workflow exceptions. Without exceptions the loop stops at the first match, and
                // later rules are never evaluated.
                if (!ApprovalCriteria.TryEvaluate(c.CriterionKey, c.Op, c.Value, facts, out var matched, out var err))
                    return new MatchResult(null,
                        $"Approval rule '{matrix.Name}' cannot be evaluated: {err}.");
                // A rule with no criteria leaves allMatched true, so it matches every document in
                // its scope.
                if (!matched) { allMatched = false; break; }
            }

            if (!allMatched) continue;

            // The ??= keeps only the earliest match; later matches never replace it.
            firstMatch ??= matrix;

            // Track the first rule that actually NAMES wf.exception_count — fail-closed needs
            // a rule that can decide.
            if (criteria.Any(c => ApprovalCriteria.IsWorkflowKey(c.CriterionKey)))
            {
                // This flag is set exactly when firstWorkflowMatch is, so it is true only if some
                // matching rule names the workflow key.
                workflowMatched = true;
                firstWorkflowMatch ??= matrix;
            }
            // Without workflow exceptions the first match wins; with them, keep looking so a
            // workflow rule stacked BELOW a plain one is still found.
            if (facts.Workflow is not { ExceptionCount: > 0 })
                return new MatchResult(matrix, null);
        }
        // When exceptions exist, the first match that CONSUMES them — otherwise the plain
        // match. Never mix two rules' levels.
        var match = facts.Workflow is { ExceptionCount: > 0 }
            ? firstWorkflowMatch ?? firstMatch   // first rule that both matches AND names the wf flag
            : firstMatch;
        // Without exceptions, reaching this line means nothing matched, because any match returned
        // inside the loop, so the result is null. With exceptions but no workflow rule, firstMatch
        // comes back with the flag false, which EvaluateAsync turns into Misconfigured.
        return new MatchResult(match, null, workflowMatched);
    }

    /// <summary>
    /// One query gathers document totals, line statistics and the party's credit limit; a second
    /// query runs only for parties with a credit limit. The result is null when the document is
    /// missing, deleted or belongs to another company.
    /// </summary>
    private static async Task<ApprovalFacts?> LoadFactsAsync(
        NpgsqlConnection conn, NpgsqlTransaction tx, Guid companyId, Guid docId, CancellationToken ct)
    {
        // Example of the DocDiscount case: an insurer invoice with doc_discount 300 and a claim
        // excess_net of 200 gives 100, while an excess of 400 gives GREATEST(-100, 0) = 0. A blank
        // discountAfterTax reads as 0. A document without lines gets 0 for both LineCount and
        // MaxLineDiscountPct.
        const string sql = """
SELECT d.doc_type AS DocType, COALESCE(d.grand_total,0) AS GrandTotal,
       COALESCE(d.subtotal,0) AS Subtotal,
       -- Talroria Garage (TASK-1006b): the excess an insurer invoice deducts is not a commercial discount, so the
       -- doc.discount_amount / doc.discount_pct rules never see it (every other document: unchanged).
       CASE WHEN d.doc_type IN ('SI','PFI') AND EXISTS (
                SELECT 1 FROM garage_insurance_claim c
                WHERE c.company_id = d.company_id AND c.garage_job_id = d.garage_job_id
                  AND c.insurer_party_id = d.party_id AND NOT c.is_deleted)
            THEN GREATEST(COALESCE(d.doc_discount,0) - (
                SELECT c.excess_net FROM garage_insurance_claim c
                WHERE c.company_id = d.company_id AND c.garage_job_id = d.garage_job_id
                  AND c.insurer_party_id = d.party_id AND NOT c.is_deleted), 0)
            ELSE COALESCE(d.doc_discount,0) END AS DocDiscount,
       -- Owner 2026-10-21 (docs/garage-discounts.md): the discount AFTER tax counts toward the same discount rules.
       COALESCE(NULLIF(d.extra->>'discountAfterTax', ''), '0')::numeric AS DiscountAfterTax,
       d.currency AS Currency, d.payment_terms_days AS PaymentTermsDays,
       d.party_id AS PartyId, d.branch_id AS BranchId,
       -- ::int deliberately: COUNT(*) is bigint, and Dapper will not materialise a
       -- bigint into an int field — it fails the whole submit rather than narrowing.
       (SELECT COUNT(*) FROM doc_line l WHERE l.doc_id = d.id AND NOT l.is_deleted)::int AS LineCount,
       COALESCE((SELECT MAX(l.disc_pct) FROM doc_line l
                 WHERE l.doc_id = d.id AND NOT l.is_deleted), 0) AS MaxLineDiscountPct,
       COALESCE(p.credit_limit, 0) AS CreditLimit,
       (d.extra->'wf'->'exceptions')::text AS WfExceptions
FROM doc d
LEFT JOIN party p ON p.id = d.party_id
WHERE d.id = @DocId AND d.company_id = @CompanyId AND NOT d.is_deleted
""";
        var row = await conn.QuerySingleOrDefaultAsync<FactRow>(
            new CommandDefinition(sql, new { DocId = docId, CompanyId = companyId }, transaction: tx, cancellationToken: ct));
        if (row is null) return null;

        // Two percentages on different bases are added together. Example: subtotal 1000 with a
        // document discount of 50 gives 5; grand total 1100 with 100 discounted after tax gives
        // 100 / 1200 × 100 ≈ 8.33; so discountPct ≈ 13.33. A zero base contributes 0 instead of
        // dividing by zero.
        decimal discountPct = (row.Subtotal == 0 ? 0 : row.DocDiscount / row.Subtotal * 100m)
            + ((row.GrandTotal + row.DiscountAfterTax) == 0 ? 0 : row.DiscountAfterTax / (row.GrandTotal + row.DiscountAfterTax) * 100m);

        decimal creditUsedPct = 0;
        // Documents with no party, and parties without a positive limit, keep creditUsedPct at 0.
        if (row.CreditLimit > 0 && row.PartyId is { } partyId)
        {
            // Exposure = open receivable of the party (AR debit - credit) plus this document.
            const string arSql = """
SELECT COALESCE(SUM(g.debit - g.credit), 0)
FROM gl_entry g
JOIN doc d ON d.id = g.doc_id
JOIN account a ON a.id = g.account_id
WHERE g.company_id = @CompanyId AND NOT g.is_deleted
  AND a.account_type = 'Receivable' AND NOT a.is_group
  AND d.party_id = @PartyId
""";
            // Outstanding is debits minus credits on non-group receivable accounts, summed across
            // every document of the party.
            var outstanding = await conn.ExecuteScalarAsync<decimal>(
                new CommandDefinition(arSql, new { CompanyId = companyId, PartyId = partyId }, transaction: tx, cancellationToken: ct));
            var exposure = outstanding + row.GrandTotal;
            // Example: a limit of 10000, 6000 outstanding and this document at 2500 give an
            // exposure of 8500 and a creditUsedPct of 85. A value above 100 means the limit would
            // be exceeded.
            creditUsedPct = exposure / row.CreditLimit * 100m;
        }

        // The discount amount passed on is the document discount plus the after-tax discount, the
        // same two parts that were summed into discountPct.
        return new ApprovalFacts(row.DocType, row.GrandTotal, row.Subtotal,
            row.DocDiscount + row.DiscountAfterTax, discountPct, row.MaxLineDiscountPct, row.Currency,
            row.PaymentTermsDays, row.LineCount, row.PartyId, row.BranchId,
            creditUsedPct, ParseWorkflowFacts(row.WfExceptions));
    }

    /// <summary>Parse the persisted wf exception-flag totals. Null when there are no flags
    /// (or none can be read).</summary>
    private static WorkflowFacts? ParseWorkflowFacts(string? json)
    {
        // A missing path arrives here as null. A stored JSON null arrives as the text null and is
        // rejected by the object check below.
        if (string.IsNullOrWhiteSpace(json)) return null;
        try
        {
            using var doc = JsonDocument.Parse(json);
            // N returns 0 for a missing key, a non-number, or a number outside decimal range, so
            // absent flags read as not raised.
            decimal N(string name)
                => doc.RootElement.TryGetProperty(name, out var v)
                   && v.ValueKind == JsonValueKind.Number && v.TryGetDecimal(out var d)
                    ? d : 0;
            if (doc.RootElement.ValueKind != JsonValueKind.Object) return null;
            // The cast truncates toward zero: a count of 2.9 becomes 2, and 0.5 becomes 0, which
            // returns null as if no exceptions were raised.
            var count = (int)N("count");
            return count <= 0 ? null : new WorkflowFacts(
                count,
                N("overQtyPct"), N("priceVariancePct"), N("discountVariancePct"),
                N("matchVariancePct"), N("returnDaysOver"), (int)N("skippedStep"));
        }
        catch (JsonException)
        {
            return null; // unparseable blob — treated as no flags
        }
    }

    /// <summary>
    /// Levels come back in ascending level_no order, which is the order RaiseAsync writes into the
    /// snapshot array.
    /// </summary>
    private static async Task<List<LevelRow>> LevelsAsync(
        NpgsqlConnection conn, NpgsqlTransaction tx, Guid matrixId, CancellationToken ct)
    {
        const string sql = """
SELECT level_no AS LevelNo, approver_kind AS ApproverKind,
       approver_user_id AS ApproverUserId, approver_role_id AS ApproverRoleId,
       min_approvals AS MinApprovals, sla_hours AS SlaHours,
       escalate_to_level AS EscalateToLevel
FROM approval_level
WHERE matrix_id = @MatrixId AND NOT is_deleted
ORDER BY level_no
""";
        var rows = await conn.QueryAsync<LevelRow>(
            new CommandDefinition(sql, new { MatrixId = matrixId }, transaction: tx, cancellationToken: ct));
        return rows.AsList();
    }

    /// <summary>
    /// Resolve the users who can act at a level, right now. Reads the level from the request's
    /// snapshot, so editing the matrix afterwards never changes who an open request is waiting on.
    /// Independent of who is logged in. Recompute always; never persist a count.
    /// </summary>
    public static async Task<List<Guid>> ApproverIdsAsync(
        NpgsqlConnection conn, NpgsqlTransaction tx, Guid companyId, Guid requestId, int levelNo,
        CancellationToken ct)
    {
        // The query filters by company, so a request id from another company resolves to no
        // approvers.
        const string snapSql = """
SELECT matrix_snapshot::text FROM approval_request
WHERE id = @Id AND company_id = @CompanyId AND NOT is_deleted
""";
        var snapshot = await conn.ExecuteScalarAsync<string>(
            new CommandDefinition(snapSql, new { Id = requestId, CompanyId = companyId },
                transaction: tx, cancellationToken: ct));
        // A request that is missing, deleted or has no snapshot resolves to nobody instead of
        // throwing.
        if (string.IsNullOrWhiteSpace(snapshot)) return [];

        // A level number the snapshot does not list also resolves to nobody.
        var level = SnapshotLevel(snapshot, levelNo);
        if (level is null) return [];

        var ids = new List<Guid>();
        // An approver kind with no case here, or a USER or ROLE level without its id, leaves the
        // list empty, and delegation is then skipped.
        switch (level.ApproverKind)
        {
            case "USER" when level.ApproverUserId is { } userId:
                ids.Add(userId);
                break;
            // A role member counts only while the membership row and the user are undeleted and
            // the user is active. Membership is read live, not from the snapshot.
            case "ROLE" when level.ApproverRoleId is { } roleId:
            {
                const string roleSql = """
SELECT DISTINCT ur.user_id
FROM user_role ur
JOIN app_user u ON u.id = ur.user_id
WHERE ur.role_id = @RoleId AND ur.company_id = @CompanyId
  AND NOT ur.is_deleted AND NOT u.is_deleted AND u.is_active
""";
                ids.AddRange(await conn.QueryAsync<Guid>(
                    new CommandDefinition(roleSql, new { RoleId = roleId, CompanyId = companyId },
                        transaction: tx, cancellationToken: ct)));
                break;
            }
            case "MANAGER_OF_CREATOR":
            case "BRANCH_MANAGER":
                // No scoped-manager model: these resolve to the company's active Admin users.
            {
                // The role is found by the exact name Admin. In a company without such a role,
                // these kinds resolve to nobody.
                const string adminSql = """
SELECT DISTINCT ur.user_id
FROM user_role ur
JOIN role r ON r.id = ur.role_id
JOIN app_user u ON u.id = ur.user_id
WHERE r.name = 'Admin' AND ur.company_id = @CompanyId
  AND NOT ur.is_deleted AND NOT r.is_deleted AND NOT u.is_deleted AND u.is_active
""";
                ids.AddRange(await conn.QueryAsync<Guid>(
                    new CommandDefinition(adminSql, new { CompanyId = companyId },
                        transaction: tx, cancellationToken: ct)));
                break;
            }
        }

        // Delegation: whoever an approver has delegated to, for a period covering today, can
        // act at this level too.
        if (ids.Count > 0)
        {
            // Delegation is expanded one step only: delegates of the level's own approvers are
            // added, but delegates of those delegates are not. Both date bounds are inclusive, and
            // today is taken from the company-local date function.
            const string delegateSql = """
SELECT DISTINCT d.to_user_id
FROM approval_delegation d
WHERE d.company_id = @CompanyId AND d.is_active AND NOT d.is_deleted
  AND d.from_user_id = ANY(@Ids)
  AND talroria_local_today(@CompanyId) BETWEEN d.from_date AND d.to_date
""";
            ids.AddRange(await conn.QueryAsync<Guid>(
                new CommandDefinition(delegateSql, new { CompanyId = companyId, Ids = ids.ToArray() },
                    transaction: tx, cancellationToken: ct)));
        }

        // Distinct drops duplicates, such as an approver who is also another approver's delegate,
        // or a delegate named by two approvers.
        return ids.Distinct().ToList();
    }

    /// <summary>
    /// Tell the reviewers at a level that a document is waiting on them.
    /// </summary>
    public static async Task NotifyLevelAsync(
        NpgsqlConnection conn, NpgsqlTransaction tx, Guid companyId, Guid requestId, Guid docId,
        ApprovalFacts facts, string matrixName, int levelNo, CancellationToken ct)
    {
        // This resolves the same set that ApproverNamesAsync shows, delegates included, so
        // everyone listed as able to act is notified.
        var approvers = await ApproverIdsAsync(conn, tx, companyId, requestId, levelNo, ct);
        if (approvers.Count == 0) return;

        const string docNoSql = "SELECT doc_no FROM doc WHERE id = @DocId";
        // doc_no is read only for the message title. A null value interpolates as empty text.
        var docNo = await conn.ExecuteScalarAsync<string>(
            new CommandDefinition(docNoSql, new { DocId = docId },
                transaction: tx, cancellationToken: ct));

        // Example body: a rule named Large orders, currency EUR and a total of 1234.5 render as
        // "Large orders · EUR 1,234.50" under a culture with comma grouping. The link points at
        // /approvals together with the doc id.
        await Notifier.NotifyAsync(conn, tx, companyId, approvers,
            "approval.pending",
            $"{facts.DocType} {docNo} needs your approval",
            $"{matrixName} · {facts.Currency} {facts.GrandTotal:N2}", "/approvals", docId, ct);
    }

    /// <summary>
    /// The display name falls back to username when full_name is null or empty, and names are
    /// sorted alphabetically. Ids of deleted users are dropped, so the list can be shorter than the
    /// id list.
    /// </summary>
    private static async Task<List<string>> ApproverNamesAsync(
        NpgsqlConnection conn, NpgsqlTransaction tx, Guid companyId, Guid requestId, int levelNo,
        CancellationToken ct)
    {
        var ids = await ApproverIdsAsync(conn, tx, companyId, requestId, levelNo, ct);
        if (ids.Count == 0) return [];
        const string sql = """
SELECT COALESCE(NULLIF(full_name,''), username) FROM app_user
WHERE id = ANY(@Ids) AND NOT is_deleted
ORDER BY 1
""";
        return (await conn.QueryAsync<string>(
            new CommandDefinition(sql, new { Ids = ids.ToArray() }, transaction: tx, cancellationToken: ct))).AsList();
    }

    /// <summary>The level configuration the request was raised under, taken from its snapshot.</summary>
    public static LevelRow? SnapshotLevel(string snapshotJson, int levelNo)
    {
        // Parse errors are not caught here. ApproverIdsAsync only calls this after ruling out a
        // blank snapshot.
        using var doc = JsonDocument.Parse(snapshotJson);
        if (!doc.RootElement.TryGetProperty("levels", out var levels)) return null;
        foreach (var l in levels.EnumerateArray())
        {
            // The first entry with a matching levelNo wins; entries without levelNo are skipped.
            if (!l.TryGetProperty("levelNo", out var no) || no.GetInt32() != levelNo) continue;
            // An approverKind stored as JSON null becomes ROLE, and a missing minApprovals becomes
            // 1. RaiseAsync writes absent Guids as JSON null, whose GetString is null, so
            // Guid.TryParse fails and the field comes back null.
            return new LevelRow(levelNo,
                l.GetProperty("approverKind").GetString() ?? "ROLE",
                l.TryGetProperty("approverUserId", out var u) && Guid.TryParse(u.GetString(), out var uid) ? uid : null,
                l.TryGetProperty("approverRoleId", out var r) && Guid.TryParse(r.GetString(), out var rid) ? rid : null,
                l.TryGetProperty("minApprovals", out var m) ? m.GetInt32() : 1,
                l.TryGetProperty("slaHours", out var s) && s.ValueKind == JsonValueKind.Number ? s.GetInt32() : null,
                l.TryGetProperty("escalateToLevel", out var e) && e.ValueKind == JsonValueKind.Number ? e.GetInt32() : null);
        }
        return null;
    }

    /// <summary>The highest level number in the snapshot; DefaultTopLevel when it lists none.</summary>
    public static int SnapshotTopLevel(string snapshotJson)
    {
        // Starting from DefaultTopLevel keeps the result at 1 or above: levels 2 and 3 give 3, and
        // an empty array gives 1.
        using var doc = JsonDocument.Parse(snapshotJson);
        if (!doc.RootElement.TryGetProperty("levels", out var levels)) return DefaultTopLevel;
        var top = DefaultTopLevel;
        foreach (var l in levels.EnumerateArray())
            if (l.TryGetProperty("levelNo", out var no)) top = Math.Max(top, no.GetInt32());
        return top;
    }

    /// <summary>True unless the snapshot explicitly sets forbidSelfApproval to false; a missing
    /// key fails CLOSED (forbidden).</summary>
    public static bool SnapshotForbidsSelfApproval(string snapshotJson)
    {
        using var doc = JsonDocument.Parse(snapshotJson);
        // Example: {"forbidSelfApproval": false} gives false, while true, a missing key or the
        // string "false" all give true.
        return !doc.RootElement.TryGetProperty("forbidSelfApproval", out var f)
               || f.ValueKind != JsonValueKind.False;
    }

    private static async Task<Guid> RaiseAsync(
        NpgsqlConnection conn, NpgsqlTransaction tx, Guid companyId, Guid docId,
        ApprovalFacts facts, MatrixRow matrix, List<LevelRow> levels,
        Guid? requestedBy, string payloadHash, CancellationToken ct)
    {
        // These property names must stay equal to the keys that SnapshotLevel, SnapshotTopLevel
        // and SnapshotForbidsSelfApproval read, because an open request's levels and self-approval
        // flag come back only from this JSON.
        var snapshot = JsonSerializer.Serialize(new
        {
            code = matrix.Code,
            name = matrix.Name,
            forbidSelfApproval = matrix.ForbidSelfApproval,
            onNoApprover = matrix.OnNoApprover,
            levels = levels.Select(l => new
            {
                levelNo = l.LevelNo,
                approverKind = l.ApproverKind,
                approverUserId = l.ApproverUserId?.ToString(),
                approverRoleId = l.ApproverRoleId?.ToString(),
                minApprovals = l.MinApprovals,
                slaHours = l.SlaHours,
                escalateToLevel = l.EscalateToLevel
            }).ToArray()
        });

        // Every request starts PENDING at level 1. requested_by and updated_by are null when no
        // actor is supplied.
        const string sql = """
INSERT INTO approval_request
    (company_id, doc_id, doc_type, matrix_id, matrix_snapshot, payload_hash,
     state, current_level, requested_by, updated_by)
VALUES (@CompanyId, @DocId, @DocType, @MatrixId, @Snapshot::jsonb, @PayloadHash,
        'PENDING', 1, @RequestedBy, @RequestedBy)
RETURNING id
""";
        var id = await conn.ExecuteScalarAsync<Guid>(
            new CommandDefinition(sql, new
            {
                CompanyId = companyId, DocId = docId, facts.DocType, MatrixId = matrix.Id,
                Snapshot = snapshot, PayloadHash = payloadHash, RequestedBy = requestedBy
            }, transaction: tx, cancellationToken: ct));

        // Mark the document itself as pending approval.
        const string docSql = "UPDATE doc SET approval_state = 'PENDING' " +
                              "WHERE id = @DocId AND company_id = @CompanyId";
        // The update is restricted by company as well as id, so a mismatched pair updates no row.
        await conn.ExecuteAsync(
            new CommandDefinition(docSql, new { DocId = docId, CompanyId = companyId },
                transaction: tx, cancellationToken: ct));
        return id;
    }

    private static async Task VoidAsync(
        NpgsqlConnection conn, NpgsqlTransaction tx, Guid companyId, Guid requestId,
        Guid? actorId, string why, CancellationToken ct)
    {
        // No state condition applies, so APPROVED and REJECTED are overwritten too; EvaluateAsync
        // voids on a hash change whatever the state. decided_at records the void time.
        const string voidSql = """
UPDATE approval_request
SET state = 'VOID', decided_at = now(), updated_by = @ActorId
WHERE id = @Id AND company_id = @CompanyId
""";
        await conn.ExecuteAsync(new CommandDefinition(voidSql,
            new { Id = requestId, CompanyId = companyId, ActorId = actorId },
            transaction: tx, cancellationToken: ct));

        // The trail keeps the original decisions; VOID records why they no longer stand.
        const string actSql = """
INSERT INTO approval_action
    (company_id, request_id, level_no, actor_user_id, action, note, updated_by)
SELECT @CompanyId, @Id, current_level, @ActorId, 'VOID', @Note, @ActorId
FROM approval_request WHERE id = @Id
""";
        // The action row takes the level the request had reached, read from the request row
        // itself, which the update above leaves unchanged.
        await conn.ExecuteAsync(new CommandDefinition(actSql,
            new { CompanyId = companyId, Id = requestId, ActorId = actorId, Note = why },
            transaction: tx, cancellationToken: ct));

        const string docSql = """
UPDATE doc SET approval_state = 'NONE'
WHERE company_id = @CompanyId AND approval_state <> 'NONE'
  AND id = (SELECT doc_id FROM approval_request WHERE id = @Id)
""";
        // The document is found through the voided request's doc_id, and the <> 'NONE' condition
        // leaves already-clear documents untouched. EvaluateAsync may set it back to PENDING in
        // the same transaction when a rule still matches.
        await conn.ExecuteAsync(new CommandDefinition(docSql,
            new { CompanyId = companyId, Id = requestId }, transaction: tx, cancellationToken: ct));
    }
}
