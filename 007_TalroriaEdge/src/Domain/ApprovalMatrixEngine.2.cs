/*
 * Gates document submission behind approval matrices stored in PostgreSQL, running every query on
 * the caller's connection and transaction. EvaluateAsync loads facts for the document and looks up
 * its newest live request. It then reuses that request's outcome, voids it when the payload hash
 * differs, or matches a matrix in priority order and raises a new PENDING request whose JSON
 * snapshot freezes the matrix's levels. Approver resolution and notification read that snapshot,
 * not the live matrix, so edits to a matrix do not change who an open request waits on. Active
 * delegations widen each resolved approver set.
 */
using System.Text.Json;
using Dapper;
using Npgsql;
using Talroria.Edge.Security;

namespace Talroria.Edge.Domain;

/// <summary>
/// Approval is not a field on documents — it is the document's LIFECYCLE. A commit only
/// PROPOSES; it cannot commit until a matching matrix's levels are all approved.
///
/// EvaluateAsync owns every decision: it reuses a live request for the same payload,
/// voids one whose payload changed, and otherwise matches a matrix and raises a new
/// request, notifying level 1.
/// </summary>
public static class ApprovalMatrixEngine
{
    // Document types that never go through approval.
    private static readonly HashSet<string> NeverGated = new(StringComparer.Ordinal)
    { "POS", "IMR", "WRJ" };

    /// <summary>
    /// Dapper binds these positional records by matching the SQL aliases to constructor parameter
    /// names, so renaming a property means renaming its alias too.
    /// </summary>
    sealed record MatrixRow(
        Guid Id, string Code, string Name, string DocType, Guid? BranchId,
        int Priority, bool ForbidSelfApproval, string OnNoApprover);
    /// <summary>
    /// Value arrives as the column cast to text, so ApprovalCriteria.TryEvaluate always receives a
    /// string whatever the stored type.
    /// </summary>
    sealed record CriterionRow(string CriterionKey, string Op, string Value);
    /// <summary>
    /// Both null means no matrix applies. Error set means a criterion could not be evaluated.
    /// Matrix set means the document is gated by it.
    /// </summary>
    sealed record MatchResult(MatrixRow? Matrix, string? Error);
    /// <summary>
    /// Raw per-document row; LoadFactsAsync derives the discount and credit percentages from it
    /// before building ApprovalFacts.
    /// </summary>
    sealed record FactRow(
        string DocType, decimal GrandTotal, decimal Subtotal, decimal DocDiscount,
        // The discount AFTER tax counts toward the discount rules too: the amounts are added,
        // and the percentage sums both shares.
        decimal DiscountAfterTax, string Currency,
        int PaymentTermsDays, Guid? PartyId, Guid? BranchId, int LineCount,
        decimal MaxLineDiscountPct, decimal CreditLimit);
    /// <summary>
    /// Public because SnapshotLevel returns it. It is both the database shape read by LevelsAsync
    /// and the shape rebuilt from a request snapshot.
    /// </summary>
    public sealed record LevelRow(
        int LevelNo, string ApproverKind, Guid? ApproverUserId, Guid? ApproverRoleId,
        int MinApprovals, int? SlaHours, int? EscalateToLevel);
    /// <summary>
    /// Snapshot is the matrix_snapshot jsonb cast to text, ready for the snapshot readers.
    /// </summary>
    sealed record RequestRow(
        Guid Id, string State, int CurrentLevel, string PayloadHash, Guid MatrixId, string Snapshot);

    // ------------------------------------------------------------ the decision

    public static async Task<ApprovalDecision> EvaluateAsync(
        NpgsqlConnection conn, NpgsqlTransaction tx,
        Guid companyId, Guid docId, TalroriaUser? actor, string payloadHash,
        CancellationToken ct)
    {
        // Facts come first because the exemption check and the matching below both need the
        // document type.
        var facts = await LoadFactsAsync(conn, tx, companyId, docId, ct);
        if (facts is null)
            return new ApprovalDecision(ApprovalOutcome.Proceed);   // no such document: nothing to gate
        // Exempt types return before any request lookup, so an existing request for such a
        // document is neither reused nor voided.
        if (NeverGated.Contains(facts.DocType))
            return new ApprovalDecision(ApprovalOutcome.Proceed);

        // 1. A decision already exists for this transition?
        var live = await conn.QuerySingleOrDefaultAsync<RequestRow>(new CommandDefinition(
            """
            SELECT id AS Id, state AS State, current_level AS CurrentLevel,
                   payload_hash AS PayloadHash, matrix_id AS MatrixId, matrix_snapshot::text AS Snapshot
            FROM approval_request
            WHERE company_id = @CompanyId AND doc_id = @DocId AND NOT is_deleted
              AND state IN ('PENDING','APPROVED','REJECTED')
            ORDER BY requested_at DESC
            LIMIT 1
            """, new { CompanyId = companyId, DocId = docId }, transaction: tx, cancellationToken: ct));

        // The query above ignores VOID rows and takes only the newest PENDING, APPROVED or
        // REJECTED request, so a voided request never blocks a new one.
        if (live is not null)
        {
            // The document changed since this decision: void it and fall through to a fresh request.
            if (!string.Equals(live.PayloadHash, payloadHash, StringComparison.Ordinal))
            {
                // The hash comparison is ordinal, so any difference counts as a change. Voiding
                // resets the document's approval_state to NONE. Execution then continues to step
                // 2, where RaiseAsync sets it back to PENDING if a matrix still matches.
                await VoidAsync(conn, tx, companyId, live.Id, actor?.UserId,
                    "the document changed after this decision", ct);
            }
            else switch (live.State)
            {
                // An approval holds only for the exact payload hash it was given under; its id is
                // handed back so the caller can link the commit to it.
                case "APPROVED":
                    return new ApprovalDecision(ApprovalOutcome.Proceed,
                        ApprovalRequestId: live.Id);
                // Rejection is final for this payload; only a different hash voids it and opens a
                // fresh request.
                case "REJECTED":
                    return new ApprovalDecision(ApprovalOutcome.Rejected,
                        "This document was rejected and cannot be submitted. " +
                        "Amend it to request approval again.", ApprovalRequestId: live.Id);
                // Names come from the request's current level in its snapshot. The matrix name is
                // not stored on the request row, so it is passed as null.
                case "PENDING":
                    var approvers = await ApproverNamesAsync(conn, tx, companyId,
                        live.Id, live.CurrentLevel, ct);
                    return new ApprovalDecision(ApprovalOutcome.Required,
                        "This document is waiting for approval.", ApprovalRequestId: live.Id,
                        MatrixName: null, AtLevel: live.CurrentLevel, ApproverNames: approvers);
            }
        }

        // 2. Match against the matrices active right now.
        var match = await MatchAsync(conn, tx, companyId, facts, ct);
        // An unevaluable criterion stops the decision as Misconfigured instead of falling through
        // to lower-priority matrices.
        if (match.Error is not null)
            return new ApprovalDecision(ApprovalOutcome.Misconfigured, match.Error);
        // No matching matrix means the document is not gated.
        if (match.Matrix is null)
            return new ApprovalDecision(ApprovalOutcome.Proceed);

        // Levels are read live here and then frozen into the request snapshot by RaiseAsync.
        var levels = await LevelsAsync(conn, tx, match.Matrix.Id, ct);
        // A matrix with no levels would produce a request nobody could approve. It is reported
        // here before anything is written.
        if (levels.Count == 0)
            return new ApprovalDecision(ApprovalOutcome.Misconfigured,
                $"Approval rule '{match.Matrix.Name}' matches this document but has no " +
                "approval levels configured.");

        // 3. Raise it, then notify level 1.
        var requestId = await RaiseAsync(conn, tx, companyId, docId, facts, match.Matrix,
                                         levels, actor?.UserId, payloadHash, ct);
        // NotifyLevelAsync resolves approvers from the snapshot just inserted, so it must run
        // after RaiseAsync in the same transaction. It sends nothing when level 1 resolves to
        // nobody.
        await NotifyLevelAsync(conn, tx, companyId, requestId, docId, facts, match.Matrix.Name, 1, ct);

        // Resolution runs again here to get display names for the decision message; it reads the
        // same snapshot as the notification step.
        var names = await ApproverNamesAsync(conn, tx, companyId, requestId, 1, ct);
        // Only the BLOCK setting turns an empty level 1 into Misconfigured; any other OnNoApprover
        // value returns Required with an empty name list. The request row already exists in the
        // transaction at this point, and the decision carries its id.
        if (names.Count == 0 && match.Matrix.OnNoApprover == "BLOCK")
            return new ApprovalDecision(ApprovalOutcome.Misconfigured,
                $"Approval rule '{match.Matrix.Name}' matches this document but level 1 resolves " +
                "to nobody. Assign an approver, or set the rule to escalate to the owner.",
                ApprovalRequestId: requestId, MatrixName: match.Matrix.Name, AtLevel: 1);

        return new ApprovalDecision(ApprovalOutcome.Required,
            $"This document needs approval under '{match.Matrix.Name}'.",
            ApprovalRequestId: requestId, MatrixName: match.Matrix.Name, AtLevel: 1,
            ApproverNames: names);
    }

    /// <summary>First ACTIVE, non-deleted matrix for the doc type whose criteria all hold.
    /// Priority order; a criterion that cannot be evaluated is a configuration error, not
    /// a match — guessing would gate a doc on a matrix that never meant it.</summary>
    private static async Task<MatchResult> MatchAsync(
        NpgsqlConnection conn, NpgsqlTransaction tx, Guid companyId, ApprovalFacts facts,
        CancellationToken ct)
    {
        // A null doc_type matches every type except JC and AWV, and a null branch_id matches every
        // branch. When the document has no branch, branch_id = NULL is never true, so only
        // branch-less matrices qualify. Ascending priority means the lowest number is tried first,
        // and code breaks ties deterministically.
        var matrices = (await conn.QueryAsync<MatrixRow>(new CommandDefinition(
            """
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
            """,
            new { CompanyId = companyId, DocType = facts.DocType, BranchId = facts.BranchId },
            transaction: tx, cancellationToken: ct))).AsList();

        // First match wins. Criteria are loaded per candidate matrix, so this is one query per
        // matrix until one matches.
        foreach (var matrix in matrices)
        {
            // Ordering by key makes evaluation, and which error is reported first, the same on
            // every run.
            var criteria = (await conn.QueryAsync<CriterionRow>(new CommandDefinition(
                """
                SELECT criterion_key AS CriterionKey, op AS Op, value::text AS Value
                FROM approval_criterion
                WHERE matrix_id = @MatrixId AND NOT is_deleted
                ORDER BY criterion_key
                """, new { MatrixId = matrix.Id }, transaction: tx, cancellationToken: ct))).AsList();

            // A matrix with no criteria keeps every true and matches unconditionally, acting as a
            // catch-all for its type and branch.
            var every = true;
            foreach (var c in criteria)
            {
                // A failure here aborts matching of all remaining matrices, not just this one.
                if (!ApprovalCriteria.TryEvaluate(c.CriterionKey, c.Op, c.Value, facts,
                        out var holds, out var error))
                {
                    return new MatchResult(null,
                        $"Approval rule '{matrix.Name}' cannot be evaluated: {error}.");
                }
                // The break skips the remaining criteria, so an unevaluable criterion after a
                // false one is never reported.
                if (!holds) { every = false; break; }
            }
            if (every) return new MatchResult(matrix, null);
        }
        // Reached when no candidate matched: no error and no gate.
        return new MatchResult(null, null);
    }

    /// <summary>
    /// Returns null when the document is missing, deleted, or belongs to another company;
    /// EvaluateAsync then lets it proceed.
    /// </summary>
    private static async Task<ApprovalFacts?> LoadFactsAsync(
        NpgsqlConnection conn, NpgsqlTransaction tx, Guid companyId, Guid docId, CancellationToken ct)
    {
        // For SI or PFI invoices to an insurer with a claim on the same job, the claim's
        // excess_net is taken off the document discount, floored at zero. For example, a discount
        // of 300 with an excess of 250 gives 50, and an excess of 400 gives 0. An empty
        // discountAfterTax string in extra counts as 0. The LEFT JOIN keeps documents without a
        // party, whose credit limit becomes 0.
        var row = await conn.QuerySingleOrDefaultAsync<FactRow>(new CommandDefinition(
            """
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
                   COALESCE(p.credit_limit, 0) AS CreditLimit
            FROM doc d
            LEFT JOIN party p ON p.id = d.party_id
            WHERE d.id = @DocId AND d.company_id = @CompanyId AND NOT d.is_deleted
            """, new { DocId = docId, CompanyId = companyId }, transaction: tx, cancellationToken: ct));
        if (row is null) return null;

        // The two shares are summed, each guarded against division by zero. Example: subtotal 1000
        // with discount 50 gives 5%. Grand total 900 with after-tax discount 100 gives 100 / (900
        // + 100) = 10%. The result is 15%. The after-tax share is measured against the total
        // before that discount was taken.
        var discountPct = (row.Subtotal == 0m ? 0m : row.DocDiscount / row.Subtotal * 100m)
                        + (row.GrandTotal + row.DiscountAfterTax == 0m ? 0m
                           : row.DiscountAfterTax / (row.GrandTotal + row.DiscountAfterTax) * 100m);

        var creditUsedPct = 0m;
        // Credit use is computed only for a party with a positive limit. Otherwise it stays 0, so
        // credit-based criteria see 0%.
        if (row.CreditLimit > 0m && row.PartyId is not null)
        {
            // Exposure is the party's net balance (debit minus credit) on non-group Receivable
            // accounts, summed across all of its documents in this company.
            var exposure = await conn.ExecuteScalarAsync<decimal>(new CommandDefinition(
                """
                SELECT COALESCE(SUM(g.debit - g.credit), 0)
                FROM gl_entry g
                JOIN doc d ON d.id = g.doc_id
                JOIN account a ON a.id = g.account_id
                WHERE g.company_id = @CompanyId AND NOT g.is_deleted
                  AND a.account_type = 'Receivable' AND NOT a.is_group
                  AND d.party_id = @PartyId
                """, new { CompanyId = companyId, PartyId = row.PartyId },
                transaction: tx, cancellationToken: ct));
            // This document's total is added to the existing exposure. Example: exposure 4000 plus
            // grand total 1000 against a limit of 10000 gives 50%. The value can exceed 100.
            creditUsedPct = (exposure + row.GrandTotal) / row.CreditLimit * 100m;
        }

        // The discount amount passed on combines the before-tax and after-tax discounts, so amount
        // rules see the full discount given.
        return new ApprovalFacts(
            row.DocType, row.GrandTotal, row.Subtotal, row.DocDiscount + row.DiscountAfterTax,
            discountPct, row.MaxLineDiscountPct,
            row.Currency, row.PaymentTermsDays, row.LineCount, row.PartyId, row.BranchId, creditUsedPct);
    }

    /// <summary>
    /// Levels come back in ascending level_no. Gaps in numbering are kept as stored; EvaluateAsync
    /// only checks whether any exist.
    /// </summary>
    private static async Task<List<LevelRow>> LevelsAsync(
        NpgsqlConnection conn, NpgsqlTransaction tx, Guid matrixId, CancellationToken ct)
        => (await conn.QueryAsync<LevelRow>(new CommandDefinition(
            """
            SELECT level_no AS LevelNo, approver_kind AS ApproverKind,
                   approver_user_id AS ApproverUserId, approver_role_id AS ApproverRoleId,
                   min_approvals AS MinApprovals, sla_hours AS SlaHours,
                   escalate_to_level AS EscalateToLevel
            FROM approval_level
            WHERE matrix_id = @MatrixId AND NOT is_deleted
            ORDER BY level_no
            """, new { MatrixId = matrixId }, transaction: tx, cancellationToken: ct))).AsList();

    // ------------------------------------------------------------ resolution + notifications

    /// <summary>Who a level is currently waiting on, read from the request's snapshot.
    ///
    /// MANAGER_OF_CREATOR and BRANCH_MANAGER both resolve to every active holder of the
    /// Admin role, so the level still gates.</summary>
    public static async Task<List<Guid>> ApproverIdsAsync(
        NpgsqlConnection conn, NpgsqlTransaction tx, Guid companyId, Guid requestId, int levelNo,
        CancellationToken ct)
    {
        // The company filter means a request id belonging to another company yields no snapshot
        // and therefore no approvers.
        var snapshot = await conn.ExecuteScalarAsync<string?>(new CommandDefinition(
            """
            SELECT matrix_snapshot::text FROM approval_request
            WHERE id = @Id AND company_id = @CompanyId AND NOT is_deleted
            """, new { Id = requestId, CompanyId = companyId }, transaction: tx, cancellationToken: ct));
        // A missing or blank snapshot resolves to nobody, the same as an empty level.
        if (string.IsNullOrWhiteSpace(snapshot)) return new List<Guid>();

        // A level number absent from the snapshot also resolves to nobody.
        var level = SnapshotLevel(snapshot, levelNo);
        if (level is null) return new List<Guid>();

        var ids = new List<Guid>();
        // Any other approver kind adds no ids, and the delegation lookup below is then skipped.
        switch (level.ApproverKind)
        {
            case "USER":
                // A USER level without a user id resolves to nobody.
                if (level.ApproverUserId is { } userId) ids.Add(userId);
                break;

            case "ROLE":
                // Role members count only within this company, and only if the user is active and
                // not deleted.
                if (level.ApproverRoleId is { } roleId)
                    ids.AddRange(await conn.QueryAsync<Guid>(new CommandDefinition(
                        """
                        SELECT DISTINCT ur.user_id
                        FROM user_role ur
                        JOIN app_user u ON u.id = ur.user_id
                        WHERE ur.role_id = @RoleId AND ur.company_id = @CompanyId
                          AND NOT ur.is_deleted AND NOT u.is_deleted AND u.is_active
                        """, new { RoleId = roleId, CompanyId = companyId },
                        transaction: tx, cancellationToken: ct)));
                break;

            case "MANAGER_OF_CREATOR":
            case "BRANCH_MANAGER":
                // Both kinds look up the role by its name, Admin, in this company.
                ids.AddRange(await conn.QueryAsync<Guid>(new CommandDefinition(
                    """
                    SELECT DISTINCT ur.user_id
                    FROM user_role ur
                    JOIN role r ON r.id = ur.role_id
                    JOIN app_user u ON u.id = ur.user_id
                    WHERE r.name = 'Admin' AND ur.company_id = @CompanyId
                      AND NOT ur.is_deleted AND NOT r.is_deleted AND NOT u.is_deleted AND u.is_active
                    """, new { CompanyId = companyId }, transaction: tx, cancellationToken: ct)));
                break;
        }

        // Active delegations: whoever acts today for a resolved approver is added too.
        if (ids.Count > 0)
        {
            // Delegation windows are inclusive at both dates and use the database's
            // talroria_local_today(). Only one hop is followed: delegates of delegates are not
            // added.
            var delegates = await conn.QueryAsync<Guid>(new CommandDefinition(
                """
                SELECT DISTINCT d.to_user_id
                FROM approval_delegation d
                WHERE d.company_id = @CompanyId AND d.is_active AND NOT d.is_deleted
                  AND d.from_user_id = ANY(@Ids)
                  AND talroria_local_today() BETWEEN d.from_date AND d.to_date
                """, new { CompanyId = companyId, Ids = ids.ToArray() },
                transaction: tx, cancellationToken: ct));
            // Delegates are added alongside the original approvers; they do not replace them.
            ids.AddRange(delegates);
        }

        // Distinct drops users reached both directly and through delegation, keeping first-seen
        // order.
        return ids.Distinct().ToList();
    }

    /// <summary>
    /// Public, so level advancement elsewhere can notify a later level the same way level 1 is
    /// notified here.
    /// </summary>
    public static async Task NotifyLevelAsync(
        NpgsqlConnection conn, NpgsqlTransaction tx, Guid companyId, Guid requestId,
        Guid docId, ApprovalFacts facts, string matrixName, int levelNo, CancellationToken ct)
    {
        // An empty approver set sends nothing and is not an error here; EvaluateAsync decides
        // separately whether emptiness blocks.
        var approvers = await ApproverIdsAsync(conn, tx, companyId, requestId, levelNo, ct);
        if (approvers.Count == 0) return;

        // A missing doc_no becomes an empty string, so the title is still built.
        var docNo = await conn.ExecuteScalarAsync<string?>(new CommandDefinition(
            "SELECT doc_no FROM doc WHERE id = @DocId", new { DocId = docId },
            transaction: tx, cancellationToken: ct)) ?? "";

        // The amount is formatted with N2 under the current culture, which sets the separators.
        await Notifier.NotifyAsync(conn, tx, companyId, approvers,
            "approval.pending", $"{facts.DocType} {docNo} needs your approval",
            $"{matrixName} · {facts.Currency} {facts.GrandTotal:N2}", "/approvals", docId, ct);
    }

    /// <summary>Recipient NAMES for a level, resolved in the caller's own transaction from
    /// the request's sealed snapshot. Every id from ApproverIdsAsync is already filtered
    /// company + not-deleted + active.</summary>
    static async Task<List<string>> ApproverNamesAsync(
        NpgsqlConnection conn, NpgsqlTransaction tx, Guid companyId, Guid requestId,
        int levelNo, CancellationToken ct)
    {
        // Reuses ApproverIdsAsync so the names always match the recipients NotifyLevelAsync uses.
        var ids = await ApproverIdsAsync(conn, tx, companyId, requestId, levelNo, ct);
        if (ids.Count == 0) return new List<string>();

        // An empty full_name falls back to username. Results are sorted by display name, and
        // deleted users are excluded, so the list can be shorter than the id list.
        return (await conn.QueryAsync<string>(new CommandDefinition(
            """
            SELECT COALESCE(NULLIF(full_name,''), username) FROM app_user
            WHERE id = ANY(@Ids) AND NOT is_deleted
            ORDER BY 1
            """, new { Ids = ids.ToArray() }, transaction: tx, cancellationToken: ct))).AsList();
    }

    // ------------------------------------------------------------ snapshot readers

    /// <summary>Pure helpers over the snapshot jsonb — unit-testable without a database.</summary>
    public static LevelRow? SnapshotLevel(string snapshotJson, int levelNo)
    {
        // Malformed JSON throws a JsonException; the using disposes the document's pooled buffers.
        using var doc = JsonDocument.Parse(snapshotJson);
        if (!doc.RootElement.TryGetProperty("levels", out var levels)) return null;

        foreach (var l in levels.EnumerateArray())
        {
            // Entries without levelNo are skipped. A levelNo that is not a number makes GetInt32
            // throw.
            if (!l.TryGetProperty("levelNo", out var no) || no.GetInt32() != levelNo) continue;
            // approverKind must be present, since GetProperty throws otherwise, and a JSON null
            // there becomes ROLE. Ids that are absent, null or unparsable become null.
            // minApprovals defaults to 1. slaHours and escalateToLevel are null unless numeric,
            // which covers the JSON nulls RaiseAsync writes for unset values.
            return new LevelRow(
                levelNo,
                l.GetProperty("approverKind").GetString() ?? "ROLE",
                Guid.TryParse(l.TryGetProperty("approverUserId", out var u) ? u.GetString() : null, out var uid) ? uid : null,
                Guid.TryParse(l.TryGetProperty("approverRoleId", out var r) ? r.GetString() : null, out var rid) ? rid : null,
                l.TryGetProperty("minApprovals", out var m) ? m.GetInt32() : 1,
                l.TryGetProperty("slaHours", out var s) && s.ValueKind == JsonValueKind.Number ? s.GetInt32() : null,
                l.TryGetProperty("escalateToLevel", out var e) && e.ValueKind == JsonValueKind.Number ? e.GetInt32() : null);
        }
        return null;
    }

    /// <summary>
    /// Returns the highest levelNo in the snapshot, and never less than 1, even for a snapshot
    /// without levels.
    /// </summary>
    public static int SnapshotTopLevel(string snapshotJson)
    {
        using var doc = JsonDocument.Parse(snapshotJson);
        if (!doc.RootElement.TryGetProperty("levels", out var levels)) return 1;
        // Starting at 1 means a snapshot whose levels are all numbered below 1 still reports 1.
        var top = 1;
        foreach (var l in levels.EnumerateArray())
            if (l.TryGetProperty("levelNo", out var no)) top = Math.Max(top, no.GetInt32());
        return top;
    }

    public static bool SnapshotForbidsSelfApproval(string snapshotJson)
    {
        using var doc = JsonDocument.Parse(snapshotJson);
        // Self-approval is forbidden by default: only a literal JSON false allows it, and a
        // missing property or any other value yields true.
        return !doc.RootElement.TryGetProperty("forbidSelfApproval", out var f) || f.ValueKind != JsonValueKind.False;
    }

    // ------------------------------------------------------------ persistence

    private static async Task<Guid> RaiseAsync(
        NpgsqlConnection conn, NpgsqlTransaction tx, Guid companyId, Guid docId,
        ApprovalFacts facts, MatrixRow matrix, List<LevelRow> levels,
        Guid? requestedBy, string payloadHash, CancellationToken ct)
    {
        // The camelCase names of this anonymous type are exactly the keys the snapshot readers
        // look up, so renaming one breaks them. Guids are written as strings because SnapshotLevel
        // reads them back with Guid.TryParse.
        var snapshot = JsonSerializer.Serialize(new
        {
            code = matrix.Code,
            name = matrix.Name,
            forbidSelfApproval = matrix.ForbidSelfApproval,
            onNoApprover = matrix.OnNoApprover,
            levels = levels.Select(l => new
            {
                levelNo = l.LevelNo, approverKind = l.ApproverKind,
                approverUserId = (string?)l.ApproverUserId?.ToString(),
                approverRoleId = (string?)l.ApproverRoleId?.ToString(),
                minApprovals = l.MinApprovals, slaHours = l.SlaHours, escalateToLevel = l.EscalateToLevel
            }).ToArray()
        });

        // Every new request starts PENDING at level 1. requestedBy may be null when there is no
        // actor, and it is also written as updated_by.
        var id = await conn.ExecuteScalarAsync<Guid>(new CommandDefinition(
            """
            INSERT INTO approval_request
                (company_id, doc_id, doc_type, matrix_id, matrix_snapshot, payload_hash,
                 state, current_level, requested_by, updated_by)
            VALUES (@CompanyId, @DocId, @DocType, @MatrixId, @Snapshot::jsonb, @PayloadHash,
                    'PENDING', 1, @RequestedBy, @RequestedBy)
            RETURNING id
            """, new
        {
            CompanyId = companyId, DocId = docId, DocType = facts.DocType,
            MatrixId = matrix.Id, Snapshot = snapshot, PayloadHash = payloadHash,
            RequestedBy = requestedBy
        }, transaction: tx, cancellationToken: ct));

        // The Document Center can show "pending approval" without joining two tables.
        await conn.ExecuteAsync(new CommandDefinition(
            """
            UPDATE doc SET approval_state = 'PENDING'
            WHERE id = @DocId AND company_id = @CompanyId
            """, new { DocId = docId, CompanyId = companyId }, transaction: tx, cancellationToken: ct));

        // The returned id is what NotifyLevelAsync and ApproverNamesAsync use to find the
        // snapshot.
        return id;
    }

    /// <summary>
    /// Runs three statements in order: mark the request VOID, log the action, then clear the
    /// document's approval flag. Each later step finds its row through the request id.
    /// </summary>
    private static async Task VoidAsync(
        NpgsqlConnection conn, NpgsqlTransaction tx, Guid companyId, Guid requestId,
        Guid? actorId, string why, CancellationToken ct)
    {
        await conn.ExecuteAsync(new CommandDefinition(
            """
            UPDATE approval_request
            SET state = 'VOID', decided_at = now(), updated_by = @ActorId
            WHERE id = @Id AND company_id = @CompanyId
            """, new { Id = requestId, CompanyId = companyId, ActorId = actorId },
            transaction: tx, cancellationToken: ct));

        // INSERT ... SELECT copies current_level from the request row, so the log records the
        // level the request was voided at.
        await conn.ExecuteAsync(new CommandDefinition(
            """
            INSERT INTO approval_action
                (company_id, request_id, level_no, actor_user_id, action, note, updated_by)
            SELECT @CompanyId, @Id, current_level, @ActorId, 'VOID', @Note, @ActorId
            FROM approval_request WHERE id = @Id
            """, new { CompanyId = companyId, Id = requestId, ActorId = actorId, Note = why },
            transaction: tx, cancellationToken: ct));

        // The document is found through the request's doc_id. Rows already at NONE are left
        // untouched.
        await conn.ExecuteAsync(new CommandDefinition(
            """
            UPDATE doc SET approval_state = 'NONE'
            WHERE company_id = @CompanyId AND approval_state <> 'NONE'
              AND id = (SELECT doc_id FROM approval_request WHERE id = @Id)
            """, new { CompanyId = companyId, Id = requestId }, transaction: tx, cancellationToken: ct));
    }
}
