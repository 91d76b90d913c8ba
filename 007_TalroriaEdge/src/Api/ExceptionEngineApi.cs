/*
 * Finds business exceptions for a company by running one SQL query per active rule, stores each
 * finding as an exception_instance, and serves endpoints to list those instances and change their
 * status. RunAsync loads the company's active rules and skips any whose expression key has no
 * binding. For each remaining rule it asks EvaluateAsync for findings, picks an owner through
 * ResolveOwnerAsync, and then inserts or refreshes the instance under a dedupe key made of the
 * rule code and the finding's suffix. ListAsync and SetStatusAsync read and update those stored
 * rows. DetectAsync runs the same bindings with a built rule and returns the findings without
 * storing them. RunAsync, ListAsync and SetStatusAsync each check the ExceptionEngine feature
 * first and return its error before any database work.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Dapper;
using Npgsql;
using Talroria.Contracts;
using Talroria.Edge.Domain;
using Talroria.Edge.Security;

namespace Talroria.Edge.Api;

/// <summary>
/// Exception Engine — rule catalogue, run and working queue. A rule's quantitative
/// <c>expression_key</c> is bound to SQL below and resolved by the <b>declarative owner
/// matrix</b> (same module). Every result is re-checkable.
/// </summary>
internal static class ExceptionEngineApi
{
    /// <summary>
    /// Expression keys that have a case in EvaluateAsync's switch, compared case-insensitively to
    /// match the lowercasing there. RunAsync reports a rule whose key is missing here as skipped,
    /// so it never reaches the switch's default branch, which raises nothing. A new binding needs
    /// both a switch case and an entry here.
    /// </summary>
    private static readonly HashSet<string> Implemented = new(StringComparer.OrdinalIgnoreCase)
    {
        "sale_below_cost", "discount_over_cap", "credit_limit", "dead_stock",
        "customer_silent", "overdue_ar", "negative_stock", "below_min_price",
        "cash_in_transit", "batch_expiring",
        "margin_decline", "cost_up_price_flat", "rcm_expiring", "amort_due"
    };

    // ------------------------------------------------------------- run & list

    public static async Task<IResult> RunAsync(ExceptionRunRequest req, IEntitlements ent,
        NpgsqlDataSource db, RequestScope scope, IAuditWriter audit, CancellationToken ct)
    {
        // The pattern returns the gate's error result unchanged when the feature is not granted.
        // Otherwise execution continues to the scope lookups.
        if (ApiErrors.FeatureGate(ent, Feature.ExceptionEngine) is { } g) return g;

        var sw = Stopwatch.StartNew();
        var companyId = await scope.CompanyIdAsync(ct);
        var userId = await scope.UserIdAsync(ct);
        // Only an exact yyyy-MM-dd string is accepted. A null, blank or differently formatted
        // value silently falls back to today's UTC date instead of failing validation.
        var asOf = TryDate(req.AsOf, out var d) ? d : DateOnly.FromDateTime(DateTime.UtcNow);

        // Rule loading, evaluation, owner lookup and the upserts all share this single connection.
        // No transaction is opened, so each upsert commits on its own, and a failure partway
        // through keeps the findings already written.
        await using var conn = await db.OpenConnectionAsync(ct);

        // Ordering by code keeps the evaluation order and the skipped list stable between runs.
        // The threshold is cast to text so that ParseThreshold receives the raw JSON.
        var rules = (await conn.QueryAsync<RuleRow>(new CommandDefinition(
            """
            SELECT id AS Id, code AS Code, name AS Name, category AS Category,
                   expression_key AS ExpressionKey, threshold::text AS Threshold, severity AS Severity
            FROM exception_rule
            WHERE company_id = @CompanyId AND is_active AND NOT is_deleted
            ORDER BY code
            """, new { CompanyId = companyId }, cancellationToken: ct))).AsList();

        // Counts rows affected by the upsert: fresh inserts plus conflict updates that passed the
        // status filter. A finding that collides with a RESOLVED or MUTED instance affects 0 rows,
        // so it is neither changed nor counted.
        var raised = 0;
        var skipped = new List<string>();
        foreach (var rule in rules)
        {
            // A null expression key becomes "", which is never in the set, so such a rule is
            // skipped.
            if (!Implemented.Contains(rule.ExpressionKey ?? ""))
            {
                // Rules without a SQL binding are reported as skipped.
                skipped.Add(rule.Code ?? rule.ExpressionKey ?? "?");
                // The skipped label falls back from code to expression key to "?", so every
                // skipped rule still has an entry and the skipped count stays accurate.
                continue;
            }

            foreach (var f in await EvaluateAsync(conn, companyId, rule, asOf, ct))
            {
                // An owner is resolved for every finding, even when the instance already exists.
                // On conflict, the COALESCE below keeps an existing owner, so this value only
                // fills an empty one.
                var ownerId = await ResolveOwnerAsync(conn, companyId, rule.Category, f, ct);
                // Upserts on (company_id, dedupe_key). With rule code AR90 and a finding suffix
                // equal to a doc id, the key is "AR90:" followed by that id. A conflicting OPEN or
                // ACKNOWLEDGED row gets a fresh amount, detail, label and detected_at but keeps
                // its status. A resolved or muted row stays frozen, so a recurring finding does
                // not reopen it. The amount goes through MoneyMath.Round2, and the detail text is
                // cast to jsonb.
                raised += await conn.ExecuteAsync(new CommandDefinition(
                    """
                    INSERT INTO exception_instance
                      (company_id, rule_id, entity_type, entity_id, entity_label,
                       amount_at_stake, detail, dedupe_key, owner_user_id, updated_by)
                    VALUES
                      (@CompanyId, @RuleId, @EntityType, @EntityId, @EntityLabel,
                       @Amount, @Detail::jsonb, @DedupeKey, @OwnerId, @UserId)
                    ON CONFLICT (company_id, dedupe_key) DO UPDATE
                      SET amount_at_stake = EXCLUDED.amount_at_stake,
                          detail = EXCLUDED.detail,
                          entity_label = EXCLUDED.entity_label,
                          owner_user_id = COALESCE(exception_instance.owner_user_id, EXCLUDED.owner_user_id),
                          detected_at = now(),
                          updated_by = EXCLUDED.updated_by
                      WHERE exception_instance.status IN ('OPEN','ACKNOWLEDGED')
                    """, new
                    {
                        CompanyId = companyId,
                        RuleId = rule.Id,
                        f.EntityType,
                        f.EntityId,
                        f.EntityLabel,
                        Amount = MoneyMath.Round2(f.Amount),
                        f.Detail,
                        DedupeKey = rule.Code + ":" + f.DedupeSuffix,
                        OwnerId = ownerId,
                        UserId = userId
                    }, cancellationToken: ct));
            }
        }

        // The stopwatch stops before the audit write, so the reported milliseconds cover only rule
        // loading, evaluation and upserts.
        sw.Stop();
        // The audit entity id is null because one run touches many instances. The payload carries
        // the summary counts instead.
        await audit.WriteAsync("exceptions.run", "exception_instance", null,
            new { raised, rules = rules.Count, skipped = skipped.Count, ms = sw.ElapsedMilliseconds }, ct);

        // The evaluated count is derived as total rules minus skipped ones, because every
        // non-skipped rule went through EvaluateAsync.
        return Results.Ok(new ExceptionRunResult(rules.Count, rules.Count - skipped.Count,
            raised, skipped.ToArray(), sw.ElapsedMilliseconds));
    }

    /// <summary>
    /// Returns up to 200 stored instances with per-category totals, filtered by status (default
    /// OPEN) and an optional category.
    /// </summary>
    public static async Task<IResult> ListAsync(string? status, string? category,
        IEntitlements ent, NpgsqlDataSource db, RequestScope scope, CancellationToken ct)
    {
        if (ApiErrors.FeatureGate(ent, Feature.ExceptionEngine) is { } g) return g;
        var companyId = await scope.CompanyIdAsync(ct);

        // Input is trimmed and uppercased, so " acknowledged " is accepted. ALL switches the SQL
        // status filter off.
        var st = string.IsNullOrWhiteSpace(status) ? "OPEN" : status.Trim().ToUpperInvariant();
        if (st is not ("OPEN" or "ACKNOWLEDGED" or "RESOLVED" or "MUTED" or "ALL"))
            return ApiErrors.Validation("status must be OPEN, ACKNOWLEDGED, RESOLVED, MUTED or ALL.");
        // A blank category means all categories. Otherwise the uppercased input must equal the
        // stored category exactly.
        var cat = string.IsNullOrWhiteSpace(category) ? null : category.Trim().ToUpperInvariant();

        await using var conn = await db.OpenConnectionAsync(ct);
        // Rows come back largest amount first, then newest, and are capped at 200. The category
        // totals, grand total and count below are computed from these capped rows, not from every
        // matching instance. detected_at is formatted to a date string in SQL.
        var rows = (await conn.QueryAsync<ExceptionRow>(new CommandDefinition(
            """
            SELECT i.id AS Id, r.code AS Code, r.name AS Name, r.category AS Category,
                   r.severity AS Severity, i.entity_type AS EntityType, i.entity_id AS EntityId,
                   COALESCE(i.entity_label, '') AS EntityLabel,
                   i.amount_at_stake AS AmountAtStake, i.status AS Status,
                   to_char(i.detected_at, 'YYYY-MM-DD') AS DetectedAt,
                   COALESCE(ou.full_name, '') AS Owner,
                   COALESCE(i.note, '') AS Note, i.detail::text AS Detail
            FROM exception_instance i
            JOIN exception_rule r ON r.id = i.rule_id
            LEFT JOIN app_user ou ON ou.id = i.owner_user_id
            WHERE i.company_id = @CompanyId AND NOT i.is_deleted
              AND (@Status = 'ALL' OR i.status = @Status)
              AND (@Category IS NULL OR r.category = @Category)
            ORDER BY i.amount_at_stake DESC, i.detected_at DESC
            LIMIT 200
            """, new { CompanyId = companyId, Status = st, Category = cat }, cancellationToken: ct)))
            .AsList();

        // Instances whose category is null are grouped under "—". Categories are ordered by total
        // amount, largest first.
        var byCategory = rows.GroupBy(r => r.Category ?? "—")
            .Select(g => new ExceptionCategoryTotal(g.Key, g.Count(),
                MoneyMath.Round2(g.Sum(x => x.AmountAtStake))))
            .OrderByDescending(c => c.AmountAtStake).ToArray();

        // Null fields get defaults: severity becomes "warn", status becomes "OPEN", and text
        // fields become "".
        return Results.Ok(new ExceptionListResult(
            rows.Select(r => new ExceptionDto(r.Id, r.Code ?? "", r.Name ?? "", r.Category ?? "",
                r.Severity ?? "warn", r.EntityType, r.EntityId, r.EntityLabel ?? "",
                MoneyMath.Round2(r.AmountAtStake), r.Status ?? "OPEN", r.DetectedAt ?? "",
                r.Note ?? "", r.Owner ?? "")).ToArray(),
            byCategory, MoneyMath.Round2(rows.Sum(r => r.AmountAtStake)), rows.Count));
    }

    /// <summary>
    /// Moves one instance of the caller's company to a new status, requiring a note when muting,
    /// and audits the change.
    /// </summary>
    public static async Task<IResult> SetStatusAsync(Guid id, ExceptionStatusRequest req,
        IEntitlements ent, NpgsqlDataSource db, RequestScope scope, IAuditWriter audit, CancellationToken ct)
    {
        if (ApiErrors.FeatureGate(ent, Feature.ExceptionEngine) is { } g) return g;

        // A missing status becomes "", which fails the check that follows.
        var status = (req.Status ?? "").Trim().ToUpperInvariant();
        if (status is not ("OPEN" or "ACKNOWLEDGED" or "RESOLVED" or "MUTED"))
            return ApiErrors.Validation("status must be OPEN, ACKNOWLEDGED, RESOLVED or MUTED.");
        // Only MUTED needs a reason. A blank note is rejected here, so a muted instance always has
        // a fresh note.
        if (status == "MUTED" && string.IsNullOrWhiteSpace(req.Note))
            return ApiErrors.Validation("a reason is required when muting an exception.");

        var companyId = await scope.CompanyIdAsync(ct);
        var userId = await scope.UserIdAsync(ct);

        await using var conn = await db.OpenConnectionAsync(ct);
        // Any status can move to any other, with no check on the current state. RESOLVED and MUTED
        // stamp resolved_at and resolved_by with the current time and user. Moving back to OPEN or
        // ACKNOWLEDGED clears both. A blank note turns into null through NullIfBlank, so COALESCE
        // keeps the stored note.
        var n = await conn.ExecuteAsync(new CommandDefinition(
            """
            UPDATE exception_instance
            SET status = @Status, note = COALESCE(@Note, note), updated_by = @UserId,
                resolved_at = CASE WHEN @Status IN ('RESOLVED','MUTED') THEN now() ELSE NULL END,
                resolved_by = CASE WHEN @Status IN ('RESOLVED','MUTED') THEN @UserId ELSE NULL END
            WHERE id = @Id AND company_id = @CompanyId AND NOT is_deleted
            """, new { Id = id, CompanyId = companyId, Status = status, Note = NullIfBlank(req.Note), UserId = userId },
            cancellationToken: ct));
        // Zero rows covers an unknown id, a deleted instance and an id that belongs to another
        // company. All three are answered as not found.
        if (n == 0) return ApiErrors.NotFound("Exception not found.");

        await audit.WriteAsync("exceptions.status", "exception_instance", id,
            new { status, note = NullIfBlank(req.Note) }, ct);
        return Results.Ok(new { id, status });
    }

    // ------------------------------------------------------------- owner matrix

    private sealed class OwnerRuleRow
    {
        /// <summary>
        /// The fixed owner for the category. It is null when the category only routes to salesmen,
        /// and then an unmatched salesman leaves the instance unowned.
        /// </summary>
        public Guid? OwnerUserId { get; set; }
        /// <summary>
        /// When true, ResolveOwnerAsync first tries the salesman linked to the finding's entity
        /// before using OwnerUserId.
        /// </summary>
        public bool RouteToSalesman { get; set; }
    }

    /// <summary>
    /// Picks the owner for a finding from the company's owner rule for the rule's category. It
    /// returns null when no such rule exists.
    /// </summary>
    private static async Task<Guid?> ResolveOwnerAsync(NpgsqlConnection conn, Guid companyId,
        string? category, Finding f, CancellationToken ct)
    {
        // QuerySingleOrDefaultAsync expects at most one live row per company and category, and
        // Dapper throws if more match. A null category is searched as "", so it matches only a
        // rule stored with an empty category.
        var rule = await conn.QuerySingleOrDefaultAsync<OwnerRuleRow>(new CommandDefinition(
            """
            SELECT owner_user_id AS OwnerUserId, route_to_salesman AS RouteToSalesman
            FROM exception_owner_rule
            WHERE company_id = @CompanyId AND category = @Category AND NOT is_deleted
            """, new { CompanyId = companyId, Category = category ?? "" }, cancellationToken: ct));
        // With no owner rule the instance is stored without an owner. A later run may fill the
        // owner through the upsert's COALESCE.
        if (rule is null) return null;

        // Routing needs an entity id. The id is looked up as a party first and as a doc second.
        // For item or other entities neither subquery finds a row, so the query returns nothing
        // and the fixed owner is used.
        if (rule.RouteToSalesman && f.EntityId is { } entity)
        {
            // The entity's salesman (from the party, else from the doc), linked
            // to its app_user through the shared employee name.
            var salesmanUser = await conn.ExecuteScalarAsync<Guid?>(new CommandDefinition(
                """
                SELECT u.id
                FROM app_user u
                JOIN employee e ON lower(e.name) = lower(u.full_name) AND NOT e.is_deleted
                WHERE u.is_active AND NOT u.is_deleted
                  AND e.id = COALESCE(
                        (SELECT p.salesman_id FROM party p WHERE p.id = @Entity),
                        (SELECT d.salesman_id FROM doc d WHERE d.id = @Entity))
                LIMIT 1
                """, new { Entity = entity }, cancellationToken: ct));
            // LIMIT 1 with no ORDER BY means that, if several active users share the employee's
            // name, any one of them may be chosen.
            if (salesmanUser is not null) return salesmanUser;
        }
        return rule.OwnerUserId;
    }

    // ------------------------------------------------------------- evaluation

    private sealed record Finding(string EntityType, Guid? EntityId, string? EntityLabel,
        decimal Amount, string Detail, string DedupeSuffix);

    /// <summary>
    /// The per-rule quantitative bindings. Each returns rows that ALREADY EXCEED the rule's
    /// threshold — the run does not re-filter. Each binding is a plain query over the
    /// ledger/sales data with no judgement inside.
    /// </summary>
    private static async Task<List<Finding>> EvaluateAsync(NpgsqlConnection conn, Guid companyId,
        RuleRow rule, DateOnly asOf, CancellationToken ct)
    {
        // Numeric keys from the rule's threshold JSON. A missing or malformed threshold yields an
        // empty dictionary.
        var thr = ParseThreshold(rule.Threshold);
        // The cast truncates a fractional value, so 7.9 becomes 7. Rules without "days" get 0,
        // which makes the cutoff asOf itself.
        var days = (int)thr.GetValueOrDefault("days", 0m);
        var minAed = thr.GetValueOrDefault("minAed", 0m);
        // AsOf is sent as ISO text and cast with ::date in every query. Most cases share this
        // object, but margin_decline and cost_up_price_flat build their own to substitute
        // defaults.
        var p = new { CompanyId = companyId, AsOf = Iso(asOf), Days = days, MinAed = minAed };

        // A null key reaches the default branch and returns no findings.
        switch (rule.ExpressionKey?.ToLowerInvariant())
        {
            // Works per doc and item among non-return lines flagged below cost. Amount negates the
            // summed gross profit, so lines at -30 and -20 give 50. The HAVING drops groups whose
            // net profit is not negative. A line without an item gets an empty item part in its
            // suffix.
            case "sale_below_cost":
                return await Q(conn, ct,
                    """
                    SELECT 'doc' AS EntityType, f.doc_id AS EntityId,
                           concat_ws(' · ', dc.doc_no, i.name) AS EntityLabel,
                           -SUM(f.gross_profit) AS Amount,
                           json_build_object('docNo', dc.doc_no, 'item', i.name)::text AS Detail,
                           f.doc_id::text || ':' || COALESCE(f.item_id::text, '') AS DedupeSuffix
                    FROM fact_sales_line f
                    JOIN doc dc ON dc.id = f.doc_id
                    LEFT JOIN item i ON i.id = f.item_id
                    WHERE f.company_id = @CompanyId AND NOT f.is_deleted AND NOT f.is_return
                      AND f.below_cost_flag AND f.doc_date <= @AsOf::date
                    GROUP BY f.doc_id, dc.doc_no, i.name, f.item_id
                    HAVING SUM(f.gross_profit) < 0
                    """, p);

            // One finding per doc. minAed sets the smallest summed excess that raises, and 0 lets
            // any positive excess through. The detail reports the highest cap and the highest
            // discount seen on the doc's lines.
            case "discount_over_cap":
                return await Q(conn, ct,
                    """
                    SELECT 'doc' AS EntityType, f.doc_id AS EntityId,
                           concat_ws(' · ', dc.doc_no, p2.name) AS EntityLabel,
                           SUM(f.discount_excess_amount) AS Amount,
                           json_build_object('docNo', dc.doc_no, 'cap', MAX(f.policy_cap_pct),
                                             'given', MAX(f.discount_pct))::text AS Detail,
                           f.doc_id::text AS DedupeSuffix
                    FROM fact_sales_line f
                    JOIN doc dc ON dc.id = f.doc_id
                    LEFT JOIN party p2 ON p2.id = f.party_id
                    WHERE f.company_id = @CompanyId AND NOT f.is_deleted
                      AND f.discount_excess_amount > 0 AND f.doc_date <= @AsOf::date
                    GROUP BY f.doc_id, dc.doc_no, p2.name
                    HAVING SUM(f.discount_excess_amount) >= @MinAed
                    """, p);

            // Amount is the excess over the limit: a balance of 12,000 against a limit of 10,000
            // gives 2,000. Parties with a null or zero limit never raise. MAX only lifts the
            // per-party limit through the GROUP BY.
            case "credit_limit":
                // Outstanding = SUM(debit − credit) over the receivable accounts, so an
                // unallocated credit note lowers the balance by its full amount.
                return await Q(conn, ct,
                    """
                    SELECT 'party' AS EntityType, p2.id AS EntityId, p2.name AS EntityLabel,
                           SUM(g.debit - g.credit) - MAX(p2.credit_limit) AS Amount,
                           json_build_object('balance', SUM(g.debit - g.credit),
                                             'limit', MAX(p2.credit_limit))::text AS Detail,
                           p2.id::text AS DedupeSuffix
                    FROM gl_entry g
                    JOIN account a ON a.id = g.account_id AND a.account_type = 'Receivable'
                    JOIN doc d ON d.id = g.doc_id
                    JOIN party p2 ON p2.id = g.party_id
                    WHERE g.company_id = @CompanyId AND NOT g.is_deleted AND NOT d.is_deleted
                      AND d.doc_date <= @AsOf::date AND COALESCE(p2.credit_limit, 0) > 0
                    GROUP BY p2.id, p2.name
                    HAVING SUM(g.debit - g.credit) > MAX(p2.credit_limit)
                    """, p);

            // An item never sold, with last_sold null, raises as soon as it holds positive value.
            // With days 90, an item last sold 100 days before asOf raises, while one sold exactly
            // 90 days before does not, because the comparison is strict.
            case "dead_stock":
                // Stock still sitting on the shelf whose last sale is older than the rule's
                // (N) days — valued at the running inventory value of the SKU.
                return await Q(conn, ct,
                    """
                    SELECT 'item' AS EntityType, it.id AS EntityId,
                           concat_ws(' ', it.code, it.name) AS EntityLabel,
                           COALESCE(s.value, 0) AS Amount,
                           json_build_object('lastSold', s.last_sold, 'value', s.value)::text AS Detail,
                           it.id::text AS DedupeSuffix
                    FROM item it
                    JOIN LATERAL (
                        SELECT COALESCE(SUM(sl.value_delta), 0) AS value,
                               (SELECT MAX(f.doc_date) FROM fact_sales_line f
                                WHERE f.item_id = it.id AND NOT f.is_deleted) AS last_sold
                        FROM stock_ledger sl WHERE sl.item_id = it.id AND NOT sl.is_deleted) s ON true
                    WHERE it.company_id = @CompanyId AND it.is_active AND NOT it.is_deleted
                      AND s.value > 0
                      AND (s.last_sold IS NULL OR s.last_sold < (@AsOf::date - @Days))
                    """, p);

            // Amount is the party's total gross profit on sales up to asOf, and only parties with
            // a positive total raise. A party is silent when its latest sale is strictly older
            // than asOf minus days.
            case "customer_silent":
                return await Q(conn, ct,
                    """
                    SELECT 'party' AS EntityType, f.party_id AS EntityId,
                           MAX(p2.name) AS EntityLabel, SUM(f.gross_profit) AS Amount,
                           json_build_object('lastOrder', MAX(f.doc_date))::text AS Detail,
                           f.party_id::text AS DedupeSuffix
                    FROM fact_sales_line f
                    JOIN party p2 ON p2.id = f.party_id
                    WHERE f.company_id = @CompanyId AND NOT f.is_deleted AND f.doc_date <= @AsOf::date
                    GROUP BY f.party_id
                    HAVING MAX(f.doc_date) < (@AsOf::date - @Days) AND SUM(f.gross_profit) > 0
                    """, p);

            // Outstanding equals the receivable debit minus credit posted on the invoice itself,
            // less the receivable credits posted against it by other documents. An invoice of
            // 1,000 with 600 paid against it leaves 400. Only submitted or amended SI docs whose
            // due date, or doc date when there is none, is strictly older than asOf minus days are
            // considered. The 0.005 floor ignores sub-cent residue. The outstanding expression
            // appears in both SELECT and WHERE, and the two must change together.
            case "overdue_ar":
                return await Q(conn, ct,
                    """
                    SELECT 'doc' AS EntityType, d.id AS EntityId,
                           concat_ws(' · ', d.doc_no, p2.name) AS EntityLabel,
                           COALESCE((SELECT SUM(g0.debit - g0.credit) FROM gl_entry g0 JOIN account a0 ON a0.id = g0.account_id WHERE g0.doc_id = d.id AND a0.account_type = 'Receivable' AND NOT g0.is_deleted), 0) - COALESCE((
                             SELECT SUM(g.credit - g.debit) FROM gl_entry g
                             JOIN account a ON a.id = g.account_id AND a.account_type = 'Receivable'
                             WHERE g.against_doc_id = d.id AND NOT g.is_deleted), 0) AS Amount,
                           json_build_object('docNo', d.doc_no,
                                             'daysOverdue', (@AsOf::date - COALESCE(d.due_date, d.doc_date)))::text AS Detail,
                           d.id::text AS DedupeSuffix
                    FROM doc d
                    LEFT JOIN party p2 ON p2.id = d.party_id
                    WHERE d.company_id = @CompanyId AND d.doc_type = 'SI' AND NOT d.is_deleted
                      AND d.status IN ('SUBMITTED','AMENDED')
                      AND COALESCE(d.due_date, d.doc_date) < (@AsOf::date - @Days)
                      AND COALESCE((SELECT SUM(g0.debit - g0.credit) FROM gl_entry g0 JOIN account a0 ON a0.id = g0.account_id WHERE g0.doc_id = d.id AND a0.account_type = 'Receivable' AND NOT g0.is_deleted), 0) - COALESCE((
                            SELECT SUM(g.credit - g.debit) FROM gl_entry g
                            JOIN account a ON a.id = g.account_id AND a.account_type = 'Receivable'
                            WHERE g.against_doc_id = d.id AND NOT g.is_deleted), 0) > 0.005
                    """, p);

            // Amount is a quantity, not money: a balance of -5 units gives 5. Only ledger rows
            // whose document is dated on or before asOf count toward the balance.
            case "negative_stock":
                return await Q(conn, ct,
                    """
                    SELECT 'item' AS EntityType, it.id AS EntityId,
                           concat_ws(' ', it.code, it.name) AS EntityLabel,
                           ABS(COALESCE(SUM(sl.qty_in - sl.qty_out), 0)) AS Amount,
                           json_build_object('balanceQty', SUM(sl.qty_in - sl.qty_out))::text AS Detail,
                           it.id::text AS DedupeSuffix
                    FROM stock_ledger sl
                    JOIN item it ON it.id = sl.item_id
                    JOIN doc d ON d.id = sl.doc_id
                    WHERE sl.company_id = @CompanyId AND NOT sl.is_deleted AND d.doc_date <= @AsOf::date
                    GROUP BY it.id, it.code, it.name
                    HAVING SUM(sl.qty_in - sl.qty_out) < 0
                    """, p);

            // Each line's shortfall is (min_price − net_amount/qty) × qty. With min price 10 and a
            // line of 80 net over 10 units, the rate is 8 and the shortfall is 20. The qty > 0
            // filter and NULLIF keep the division safe, and the results are summed per item.
            case "below_min_price":
                // An invoiced rate under the SKU's minimum selling price. The
                // shortfall × qty is the margin price actually gave away.
                return await Q(conn, ct,
                    """
                    SELECT 'item' AS EntityType, it.id AS EntityId,
                           concat_ws(' ', it.code, it.name) AS EntityLabel,
                           SUM((it.min_price - (f.net_amount / NULLIF(f.qty, 0))) * f.qty) AS Amount,
                           json_build_object('minPrice', MAX(it.min_price))::text AS Detail,
                           it.id::text AS DedupeSuffix
                    FROM fact_sales_line f
                    JOIN item it ON it.id = f.item_id
                    WHERE f.company_id = @CompanyId AND NOT f.is_deleted AND NOT f.is_return
                      AND f.qty > 0 AND COALESCE(it.min_price, 0) > 0
                      AND f.doc_date <= @AsOf::date
                      AND (f.net_amount / NULLIF(f.qty, 0)) < it.min_price
                    GROUP BY it.id, it.code, it.name
                    """, p);

            // Only submitted or amended CONTRA docs whose extra JSON has source 'IAT', inTransit
            // true and cleared not true are considered. Missing flags count as false. Amount is
            // the whole grand total, and the doc must be strictly older than asOf minus days.
            case "cash_in_transit":
                return await Q(conn, ct,
                    """
                    SELECT 'doc' AS EntityType, d.id AS EntityId, d.doc_no AS EntityLabel,
                           d.grand_total AS Amount,
                           json_build_object('docNo', d.doc_no, 'age', (@AsOf::date - d.doc_date))::text AS Detail,
                           d.id::text AS DedupeSuffix
                    FROM doc d
                    WHERE d.company_id = @CompanyId AND d.doc_type = 'CONTRA' AND NOT d.is_deleted
                      AND d.status IN ('SUBMITTED','AMENDED')
                      AND d.extra->>'source' = 'IAT'
                      AND COALESCE((d.extra->>'inTransit')::boolean, false)
                      AND NOT COALESCE((d.extra->>'cleared')::boolean, false)
                      AND d.doc_date < (@AsOf::date - @Days)
                    """, p);

            // The window includes both asOf and asOf plus days, so with days 0 only batches
            // expiring on asOf raise. Only lines on submitted or amended docs count, and groups
            // with a non-positive value are dropped.
            case "batch_expiring":
                // Batches whose expiry falls inside the rule's (N) days.
                // Value = batch qty × posted cost.
                return await Q(conn, ct,
                    """
                    SELECT 'item' AS EntityType, it.id AS EntityId,
                           concat_ws(' · ', it.code, l.batch_no) AS EntityLabel,
                           SUM(COALESCE(l.cost_at_post, 0) * l.qty * l.factor) AS Amount,
                           json_build_object('batch', l.batch_no, 'expiry', l.expiry_date)::text AS Detail,
                           it.id::text || ':' || COALESCE(l.batch_no, '') AS DedupeSuffix
                    FROM doc_line l
                    JOIN doc d ON d.id = l.doc_id
                    JOIN item it ON it.id = l.item_id
                    WHERE d.company_id = @CompanyId AND NOT l.is_deleted AND NOT d.is_deleted
                      AND d.status IN ('SUBMITTED','AMENDED')
                      AND l.expiry_date IS NOT NULL
                      AND l.expiry_date BETWEEN @AsOf::date AND (@AsOf::date + @Days)
                    GROUP BY it.id, it.code, l.batch_no, l.expiry_date
                    HAVING SUM(COALESCE(l.cost_at_post, 0) * l.qty * l.factor) > 0
                    """, p);

            // rn 1 is the latest month. Each month rn ≤ N is compared with the month before it,
            // and falling holds only if every pair declined. Month N+1 serves as the starting
            // point. With N = 3, a margin of 30% at rn 4 falling to 24% at rn 1 on revenue of
            // 10,000 gives (30 − 24)/100 × 10,000 = 600. Here the "days" key counts months,
            // defaulting to 3 when zero or negative, and the entity id is a category id under type
            // 'item'.
            case "margin_decline":
                // Falling gross margin — a category whose monthly gp% has fallen for the
                // rule's (N) months running. Per-month gp% = SUM(gross_profit) / SUM(net_amount) * 100,
                // with a net_amount <> 0 guard. Categories with fewer than N+1 months of
                // history raise nothing.
                return await Q(conn, ct,
                    """
                    WITH m AS (
                      SELECT f.category_id, f.period_month,
                             SUM(f.net_amount) AS rev, SUM(f.gross_profit) AS gp
                      FROM fact_sales_line f
                      WHERE f.company_id = @CompanyId AND NOT f.is_deleted
                        AND f.category_id IS NOT NULL AND f.doc_date <= @AsOf::date
                      GROUP BY f.category_id, f.period_month
                      HAVING SUM(f.net_amount) <> 0),
                    p AS (
                      SELECT category_id, period_month, rev, gp, gp / rev * 100.0 AS pct,
                             ROW_NUMBER() OVER (PARTITION BY category_id ORDER BY period_month DESC) AS rn
                      FROM m),
                    streak AS (
                      SELECT cur.category_id,
                             MAX(cur.rn) FILTER (WHERE cur.pct < prv.pct) AS worst_rn,
                             BOOL_AND(cur.pct < prv.pct) AS falling
                      FROM p cur JOIN p prv
                        ON prv.category_id = cur.category_id AND prv.rn = cur.rn + 1
                      WHERE cur.rn <= @Days
                      GROUP BY cur.category_id)
                    SELECT 'item' AS EntityType, c.id AS EntityId,
                           concat_ws(' ', 'Category', c.name) AS EntityLabel,
                           GREATEST(0, (peak.pct - now.pct) / 100.0 * now.rev) AS Amount,
                           json_build_object('from', ROUND(peak.pct, 1), 'to', ROUND(now.pct, 1),
                                             'months', @Days)::text AS Detail,
                           c.id::text AS DedupeSuffix
                    FROM streak s
                    JOIN item_category c ON c.id = s.category_id
                    JOIN p now ON now.category_id = s.category_id AND now.rn = 1
                    JOIN p peak ON peak.category_id = s.category_id AND peak.rn = @Days + 1
                    WHERE s.falling AND peak.pct > now.pct
                    """,
                    new { p.CompanyId, p.AsOf, Days = days <= 0 ? 3 : days });

            // The per-unit purchase rate is (line_total − vat) / (qty × factor), and an item needs
            // more than one PI line to qualify. A finding raises when the cost rise is at least
            // minAed percent (default 5) and the sell-rate rise is under half of it. Cost going
            // from 10 to 12 (20%) while price goes from 20 to 21 (5%, below 10%) on 100 units sold
            // gives 2 × 100 = 200. A price that fell also qualifies.
            case "cost_up_price_flat":
                // A SKU whose purchase rate has climbed (first→last purchase on record)
                // while its billed sell rate has not kept pace. "Cost" is sourced from
                // doc_line PI rows (net of VAT per unit). "Sell" uses the fact-layer
                // net_amount / qty. "minAed" = minimum percentage of cost rise.
                return await Q(conn, ct,
                    """
                    WITH buy AS (
                      SELECT l.item_id,
                             MIN(d.doc_date) AS first_date, MAX(d.doc_date) AS last_date,
                             (array_agg((l.line_total - COALESCE(l.vat_amt,0)) / NULLIF(l.qty * l.factor,0)
                                        ORDER BY d.doc_date))[1] AS first_rate,
                             (array_agg((l.line_total - COALESCE(l.vat_amt,0)) / NULLIF(l.qty * l.factor,0)
                                        ORDER BY d.doc_date DESC))[1] AS last_rate
                      FROM doc_line l JOIN doc d ON d.id = l.doc_id
                      WHERE d.company_id = @CompanyId AND d.doc_type = 'PI'
                        AND d.status IN ('SUBMITTED','AMENDED') AND NOT d.is_deleted AND NOT l.is_deleted
                        AND d.doc_date <= @AsOf::date AND l.qty <> 0
                      GROUP BY l.item_id HAVING COUNT(*) > 1),
                    sell AS (
                      SELECT f.item_id, SUM(f.qty) AS qty,
                             (array_agg(f.net_amount / NULLIF(f.qty,0) ORDER BY f.doc_date))[1] AS first_rate,
                             (array_agg(f.net_amount / NULLIF(f.qty,0) ORDER BY f.doc_date DESC))[1] AS last_rate
                      FROM fact_sales_line f
                      WHERE f.company_id = @CompanyId AND NOT f.is_deleted AND NOT f.is_return
                        AND f.doc_date <= @AsOf::date AND f.qty <> 0
                      GROUP BY f.item_id)
                    SELECT 'item' AS EntityType, it.id AS EntityId,
                           concat_ws(' ', it.code, it.name) AS EntityLabel,
                           (b.last_rate - b.first_rate) * s.qty AS Amount,
                           json_build_object('costUpPct', ROUND((b.last_rate - b.first_rate) / b.first_rate * 100, 1),
                                             'priceUpPct', ROUND((s.last_rate - s.first_rate) / NULLIF(s.first_rate,0) * 100, 1))::text AS Detail,
                           it.id::text AS DedupeSuffix
                    FROM buy b
                    JOIN sell s ON s.item_id = b.item_id
                    JOIN item it ON it.id = b.item_id
                    WHERE b.first_rate > 0 AND s.first_rate > 0 AND s.qty > 0
                      AND (b.last_rate - b.first_rate) / b.first_rate >= (@MinAed / 100.0)
                      AND (s.last_rate - s.first_rate) / s.first_rate
                          < (b.last_rate - b.first_rate) / b.first_rate / 2
                    """,
                    new { p.CompanyId, p.AsOf, MinAed = minAed <= 0 ? 5 : minAed });

            // Amount is fixed at 0; the numeric cast keeps the column mapping to decimal. Each
            // declaration has its own suffix, so a party with two expiring declarations gets two
            // instances. The validity window includes both ends.
            case "rcm_expiring":
                return await Q(conn, ct,
                    """
                    SELECT 'party' AS EntityType, p2.id AS EntityId,
                           concat_ws(' · ', p2.name, 'RCM declaration') AS EntityLabel,
                           0::numeric AS Amount,
                           json_build_object('validTo', r.valid_to)::text AS Detail,
                           r.id::text AS DedupeSuffix
                    FROM party_rcm_declaration r
                    JOIN party p2 ON p2.id = r.party_id
                    WHERE r.company_id = @CompanyId AND NOT r.is_deleted
                      AND r.valid_to IS NOT NULL
                      AND r.valid_to BETWEEN @AsOf::date AND (@AsOf::date + @Days)
                    """, p);

            // Counts pending lines dated on or before asOf, grouped per schedule and period label.
            // The entity id is the schedule id, and the detail gives the count of lines in the
            // group and the earliest period date.
            case "amort_due":
                return await Q(conn, ct,
                    """
                    SELECT 'doc' AS EntityType, l.schedule_id AS EntityId,
                           concat_ws(' · ', s.schedule_no, l.period_label) AS EntityLabel,
                           SUM(l.amount) AS Amount,
                           json_build_object('periods', COUNT(*), 'oldest', MIN(l.period_date))::text AS Detail,
                           l.schedule_id::text || ':' || COALESCE(l.period_label, '') AS DedupeSuffix
                    FROM amortization_line l
                    JOIN amortization_schedule s ON s.id = l.schedule_id
                    WHERE l.company_id = @CompanyId AND NOT l.is_deleted
                      AND l.status = 'PENDING' AND l.period_date <= @AsOf::date
                    GROUP BY l.schedule_id, s.schedule_no, l.period_label
                    """, p);
            // RunAsync never reaches this branch because of the Implemented filter, but
            // DetectAsync can pass any key and gets an empty list here.
            default:
                return [];
        }
    }

    /// <summary>
    /// Dapper builds each Finding from the column aliases. Every binding must therefore return
    /// EntityType, EntityId, EntityLabel, Amount, Detail and DedupeSuffix with compatible types.
    /// </summary>
    private static async Task<List<Finding>> Q(NpgsqlConnection conn, CancellationToken ct, string sql, object p) =>
        (await conn.QueryAsync<Finding>(new CommandDefinition(sql, p, cancellationToken: ct))).AsList();

    // ------------------------------------------------------------- helpers

    private static Dictionary<string, decimal> ParseThreshold(string? json)
    {
        // Lookups ignore case, so "Days" and "days" both supply the threshold.
        var dict = new Dictionary<string, decimal>(StringComparer.OrdinalIgnoreCase);
        if (string.IsNullOrWhiteSpace(json)) return dict;
        try
        {
            using var el = JsonDocument.Parse(json);
            // Only numeric members are kept. A quoted "30" or a nested object is ignored, so that
            // key falls back to its default.
            foreach (var p in el.RootElement.EnumerateObject())
                if (p.Value.ValueKind == JsonValueKind.Number) dict[p.Name] = p.Value.GetDecimal();
        }
        catch (JsonException) { /* malformed threshold — treated as no constraint */ }
        return dict;
    }

    /// <summary>
    /// Parses only the exact yyyy-MM-dd form in the invariant culture. A null input becomes "" and
    /// fails.
    /// </summary>
    private static bool TryDate(string? raw, out DateOnly value) =>
        DateOnly.TryParseExact((raw ?? "").Trim(), "yyyy-MM-dd", CultureInfo.InvariantCulture,
            DateTimeStyles.None, out value);

    /// <summary>
    /// The invariant culture keeps the text in the form that the SQL ::date casts parse.
    /// </summary>
    private static string Iso(DateOnly d) => d.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
    /// <summary>
    /// Returns the trimmed text, or null for blank input, so the SQL COALESCE keeps an existing
    /// note.
    /// </summary>
    private static string? NullIfBlank(string? s) => string.IsNullOrWhiteSpace(s) ? null : s.Trim();

    /// <summary>One detected row for callers outside the run (the daily reminders): the document
    /// it names (when the entity is a doc), the amount at stake and the detail JSON.</summary>
    public sealed record DetectedFinding(Guid? DocId, string? EntityLabel, decimal Amount, string DetailJson);

    /// <summary>Runs one rule binding (e.g. overdue_ar) with a "days" threshold, without storing exceptions.</summary>
    public static async Task<List<DetectedFinding>> DetectAsync(NpgsqlConnection conn, Guid companyId,
        string expressionKey, int days, DateOnly asOf, CancellationToken ct)
    {
        // Only the expression key and a {"days":N} threshold are set. No other threshold key is
        // present, so minAed is 0, and cost_up_price_flat falls back to its default of 5. The key
        // is not checked against Implemented.
        var rule = new RuleRow { ExpressionKey = expressionKey, Threshold = $"{{\"days\":{days}}}" };
        var found = await EvaluateAsync(conn, companyId, rule, asOf, ct);
        // DocId is set only for findings whose entity type is 'doc'; party and item findings get
        // null. The dedupe suffix is dropped.
        return found.Select(f => new DetectedFinding(f.EntityType == "doc" ? f.EntityId : null,
            f.EntityLabel, f.Amount, f.Detail)).ToList();
    }

    /// <summary>
    /// Filled by Dapper from the rule query's aliases. Threshold holds the JSON text that
    /// ParseThreshold reads.
    /// </summary>
    private sealed class RuleRow
    {
        public Guid Id { get; set; }
        public string? Code { get; set; }
        public string? Name { get; set; }
        public string? Category { get; set; }
        public string? ExpressionKey { get; set; }
        public string? Threshold { get; set; }
        public string? Severity { get; set; }
    }

    /// <summary>
    /// Mirrors the list query's aliases. DetectedAt arrives already formatted as a date string, and
    /// the SQL COALESCE fills EntityLabel, Owner and Note with "" when they are empty.
    /// </summary>
    private sealed class ExceptionRow
    {
        public Guid Id { get; set; }
        public string? Code { get; set; }
        public string? Name { get; set; }
        public string? Category { get; set; }
        public string? Severity { get; set; }
        public string? EntityType { get; set; }
        public Guid? EntityId { get; set; }
        public string? EntityLabel { get; set; }
        public decimal AmountAtStake { get; set; }
        public string? Status { get; set; }
        public string? DetectedAt { get; set; }
        public string? Owner { get; set; }
        public string? Note { get; set; }
        public string? Detail { get; set; }
    }
}
