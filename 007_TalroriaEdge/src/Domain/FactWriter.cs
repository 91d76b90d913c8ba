/*
 * Appends rows to fact_sales_line with Dapper in four ways. It projects each posted sales document
 * once and writes a sign-flipped mirror when a document is reversed. It adds a cost-only helper
 * row when a later delivery note restates a sold line's cost, and it can rebuild one company from
 * scratch. No method updates an earlier row, so a line's figures are the sum of all its rows. The
 * first three methods run on the caller's connection and transaction, while the rebuild opens and
 * commits its own.
 */
using Dapper;
using Npgsql;

namespace Talroria.Edge.Domain;

/// <summary>
/// Keeps fact_sales_line in step with posted sales documents.
/// </summary>
/// <remarks>
/// The fact is DERIVED data: the movement and revenue reports read it instead of
/// scanning doc/doc_line, so it has to be exact. These methods are called inside
/// posting's transaction.
///
/// Every column is redundant on purpose (qty/uom_factor, gross = cost + GP,
/// discount_excess_amount): the report sums the materialised number and must never
/// recompute a ratio.
///
/// Values are stored IN SIGNED BASE CURRENCY (an SR is negative).
/// </remarks>
public static class FactWriter
{
    /// <summary>Sales document types the fact feeds. A POS is a cash sale and belongs in sales reports.</summary>
    public const string SalesDocTypes = "'SI', 'POS', 'SR'";

    /// <summary>
    /// Inserts one row per undeleted line of the document, or none when the document is not SI, POS
    /// or SR. Amounts are converted with fx_rate (1 when null), rounded to two places, then
    /// multiplied by sgn.s, which is -1 for an SR. below_cost_flag compares the unsigned figures.
    /// Example: disc_pct 15 against a cap of 10 on gross_base 200 gives an excess of ROUND(200 × 5
    /// / 100, 2) = 10.00. When the posting user has no cap, the cap falls back to the line's own
    /// percentage, so the excess is 0 and self_approved is false.
    /// </summary>
    private const string ProjectSql = """
        INSERT INTO fact_sales_line (
            company_id, branch_id, doc_id, doc_line_id, doc_type, doc_date,
            period_day, period_week, period_month, period_quarter, period_year,
            item_id, variant_code, item_group_id, category_id, brand_id,
            party_id, salesman_id, territory_id, price_list_id,
            qty, uom_factor, gross_amount, discount_amount, net_amount,
            cost_amount, gross_profit, vat_amount,
            rcm_flag, is_return, is_reversal, below_cost_flag,
            discount_pct, policy_cap_pct, discount_excess_amount,
            approved_by, self_approved,
            posted_at, updated_by)
        SELECT
            d.company_id, d.branch_id, d.id, l.id, d.doc_type, d.doc_date,
            d.doc_date,
            to_char(d.doc_date, 'IYYY-IW'),
            to_char(d.doc_date, 'YYYY-MM'),
            to_char(d.doc_date, 'YYYY-"Q"Q'),
            EXTRACT(YEAR FROM d.doc_date)::smallint,
            l.item_id,
            NULLIF(l.extra->>'variantCode', ''),
            i.group_id, i.category_id, i.brand_id,
            d.party_id, d.salesman_id, p.territory_id, d.price_list_id,
            sgn.s * (l.qty * l.factor),
            l.factor,
            sgn.s * m.gross_base,
            sgn.s * (m.gross_base - m.net_base),
            sgn.s * m.net_base,
            sgn.s * m.cost_base,
            sgn.s * (m.net_base - m.cost_base),
            sgn.s * m.vat_base,
            COALESCE(tc.kind = 'RCM', false),
            (d.doc_type = 'SR'),
            @IsReversal,
            (m.net_base < m.cost_base),
            COALESCE(l.disc_pct, 0),
            u.max_discount_pct,
            sgn.s * ROUND(m.gross_base * GREATEST(COALESCE(l.disc_pct, 0) - COALESCE(u.max_discount_pct, COALESCE(l.disc_pct, 0)), 0) / 100.0, 2),
            d.approved_by,
            -- Self-approved = the discount broke the cap and nobody independent signed it off:
            -- either no approver at all, or the approver IS the person who posted it.
            (COALESCE(l.disc_pct, 0) > COALESCE(u.max_discount_pct, COALESCE(l.disc_pct, 0))
             AND (d.approved_by IS NULL OR d.approved_by = d.posted_by)),
            @Ts, @UserId
        FROM doc_line l
        JOIN doc d ON d.id = l.doc_id
        LEFT JOIN item i ON i.id = l.item_id
        LEFT JOIN party p ON p.id = d.party_id
        LEFT JOIN tax_code tc ON tc.id = l.tax_code_id
        LEFT JOIN app_user u ON u.id = d.posted_by
        -- Delivery-note chain: when a DN moved the stock, COGS was posted at the DN and the
        -- billing SI line carries no cost_at_post. Follow ref_line_id so the fact still carries
        -- the cost that the GL actually booked — otherwise DN users would show infinite margin.
        LEFT JOIN doc_line rl ON rl.id = l.ref_line_id
        CROSS JOIN LATERAL (SELECT CASE WHEN d.doc_type = 'SR' THEN -1 ELSE 1 END::numeric AS s) sgn
        CROSS JOIN LATERAL (SELECT
            ROUND(l.qty * l.rate * COALESCE(d.fx_rate, 1), 2)                              AS gross_base,
            ROUND((COALESCE(l.line_total, 0) - COALESCE(l.vat_amt, 0)) * COALESCE(d.fx_rate, 1), 2) AS net_base,
            ROUND(COALESCE(l.cost_at_post, rl.cost_at_post, 0) * (l.qty * l.factor), 2)    AS cost_base,
            ROUND(COALESCE(l.vat_amt, 0) * COALESCE(d.fx_rate, 1), 2)                      AS vat_base) m
        WHERE l.doc_id = @DocId AND NOT l.is_deleted
          AND d.doc_type IN ('SI', 'POS', 'SR')
        """;

    /// <summary>Project a just-posted sales document. Call inside the posting transaction.</summary>
    public static Task<int> WriteForDocAsync(NpgsqlConnection conn, NpgsqlTransaction tx,
        Guid docId, Guid userId, DateTime ts, CancellationToken ct) =>
        conn.ExecuteAsync(ProjectSql,
            new { DocId = docId, UserId = userId, Ts = ts, IsReversal = false },
            tx, cancellationToken: ct);

    /// <summary>
    /// Mirror a cancellation or amendment as a sign-flipped copy of the document's fact rows,
    /// so the pair sums to zero. <c>is_reversal</c> lands true on the mirror, and "posted at"
    /// on the mirror is the moment the reversal happened. Lines whose rows already net to
    /// zero get no mirror.
    /// </summary>
    public static Task<int> ReverseForDocAsync(NpgsqlConnection conn, NpgsqlTransaction tx,
        Guid docId, Guid userId, DateTime ts, CancellationToken ct)
    {
        // Sums every existing row of each line, including the original projection, earlier mirrors
        // and cost restatements, and inserts the negation, so the line nets to zero. Example: a
        // projection with net 100 and cost 60, plus a restatement of cost 4, gets a mirror of net
        // -100, cost -64 and gross profit -36. A second reversal finds every line already at zero,
        // so HAVING inserts nothing. below_cost_flag is always false and is_reversal always true
        // on the mirror.
        const string sql = """
            INSERT INTO fact_sales_line (
                company_id, branch_id, doc_id, doc_line_id, doc_type, doc_date,
                period_day, period_week, period_month, period_quarter, period_year,
                item_id, variant_code, item_group_id, category_id, brand_id,
                party_id, salesman_id, territory_id, price_list_id,
                qty, uom_factor, gross_amount, discount_amount, net_amount,
                cost_amount, gross_profit, vat_amount,
                rcm_flag, is_return, is_reversal, below_cost_flag,
                discount_pct, policy_cap_pct, discount_excess_amount,
                approved_by, self_approved,
                posted_at, updated_by)
            SELECT
                company_id, branch_id, doc_id, doc_line_id, doc_type, doc_date,
                period_day, period_week, period_month, period_quarter, period_year,
                item_id, variant_code, item_group_id, category_id, brand_id,
                party_id, salesman_id, territory_id, price_list_id,
                -SUM(qty), MAX(uom_factor), -SUM(gross_amount), -SUM(discount_amount), -SUM(net_amount),
                -SUM(cost_amount), -SUM(gross_profit), -SUM(vat_amount),
                bool_or(rcm_flag), bool_or(is_return), true, false,
                MAX(discount_pct), MAX(policy_cap_pct), -SUM(discount_excess_amount),
                approved_by, bool_or(self_approved),
                @Ts, @UserId
            FROM fact_sales_line
            WHERE doc_id = @DocId AND NOT is_deleted
            GROUP BY company_id, branch_id, doc_id, doc_line_id, doc_type, doc_date,
                     period_day, period_week, period_month, period_quarter, period_year,
                     item_id, variant_code, item_group_id, category_id, brand_id,
                     party_id, salesman_id, territory_id, price_list_id,
                     -- constant per document; grouped rather than aggregated because
                     -- Postgres has no max(uuid) (a golden test caught exactly this).
                     approved_by
            HAVING SUM(qty) <> 0 OR SUM(net_amount) <> 0 OR SUM(cost_amount) <> 0 OR SUM(vat_amount) <> 0
            """;
        // The read goes through the same transaction, so rows written earlier in this posting,
        // such as a projection just made, are included in the sums.
        return conn.ExecuteAsync(sql, new { DocId = docId, UserId = userId, Ts = ts }, tx,
            cancellationToken: ct);
    }

    /// <summary>
    /// Re-attribute cost on an already-invoiced line from a LATER delivery note.
    /// The original fact row is NOT touched: a helper row carrying only the cost delta
    /// (and its negative as gross profit) is added, and reporting sums the pair.
    /// </summary>
    public static Task<int> RestateCostAsync(NpgsqlConnection conn, NpgsqlTransaction tx,
        Guid saleLineId, decimal deltaBase, Guid userId, DateTime ts, CancellationToken ct)
    {
        // Copies the dimensions of the earliest row that is not a reversal and not an SR, taken
        // from the sale line itself or from any line whose ref_line_id points at it. Every
        // quantity and amount is zero except cost and gross profit, so a delta of 4 adds cost 4
        // and gross profit -4. LIMIT 1 keeps this to one helper row however many rows match. When
        // none match, nothing is inserted and 0 is returned. The delta is stored as given, with no
        // sign flip.
        const string sql = """
            INSERT INTO fact_sales_line (
                company_id, branch_id, doc_id, doc_line_id, doc_type, doc_date,
                period_day, period_week, period_month, period_quarter, period_year,
                item_id, variant_code, item_group_id, category_id, brand_id,
                party_id, salesman_id, territory_id, price_list_id,
                qty, uom_factor, gross_amount, discount_amount, net_amount,
                cost_amount, gross_profit, vat_amount,
                rcm_flag, is_return, is_reversal, below_cost_flag,
                discount_pct, policy_cap_pct, discount_excess_amount,
                approved_by, self_approved,
                posted_at, updated_by)
            SELECT
                company_id, branch_id, doc_id, doc_line_id, doc_type, doc_date,
                period_day, period_week, period_month, period_quarter, period_year,
                item_id, variant_code, item_group_id, category_id, brand_id,
                party_id, salesman_id, territory_id, price_list_id,
                0, uom_factor, 0, 0, 0,
                @Delta, -@Delta, 0,
                rcm_flag, is_return, false, false,
                discount_pct, policy_cap_pct, 0,
                approved_by, false,
                @Ts, @UserId
            FROM fact_sales_line
            WHERE NOT is_reversal AND NOT is_deleted AND doc_type <> 'SR'
              AND doc_line_id IN (SELECT id FROM doc_line WHERE id = @LineId OR ref_line_id = @LineId)
            ORDER BY posted_at, id
            LIMIT 1
            """;
        return conn.ExecuteAsync(sql,
            new { LineId = saleLineId, Delta = deltaBase, UserId = userId, Ts = ts }, tx,
            cancellationToken: ct);
    }

    /// <summary>
    /// Wipe and rebuild one company from posted documents. Returns rows written.
    /// </summary>
    public static async Task<int> RebuildCompanyAsync(NpgsqlConnection conn, Guid companyId,
        Guid userId, DateTime ts, CancellationToken ct)
    {
        // The delete and every projection share this transaction. If any step throws, the
        // transaction is disposed uncommitted and the delete rolls back. Npgsql allows one
        // transaction per connection, so conn must not already have one open.
        await using NpgsqlTransaction tx = await conn.BeginTransactionAsync(ct);
        // Removes every row of the company, including mirrors and restatements. The rebuild then
        // writes only fresh projections with is_reversal false.
        await conn.ExecuteAsync("DELETE FROM fact_sales_line WHERE company_id = @CompanyId",
            new { CompanyId = companyId }, tx, cancellationToken: ct);

        // Only undeleted SI, POS and SR documents in SUBMITTED or AMENDED status are projected,
        // and a document in any other status contributes nothing. The ordering makes the insertion
        // order repeatable.
        const string docsSql = """
            SELECT id FROM doc
            WHERE company_id = @CompanyId AND doc_type IN ('SI', 'POS', 'SR')
              AND status IN ('SUBMITTED', 'AMENDED') AND NOT is_deleted
            ORDER BY doc_date, posted_at, doc_no
            """;
        // Dapper buffers the ids by default, which lets the loop below reuse the same connection
        // for its inserts.
        IEnumerable<Guid> docIds = await conn.QueryAsync<Guid>(new CommandDefinition(docsSql,
            new { CompanyId = companyId }, tx, cancellationToken: ct));

        int rows = 0;
        // Each projection takes the rebuild's ts as posted_at and userId as updated_by, not the
        // document's own posting time or poster.
        foreach (Guid id in docIds)
            rows += await conn.ExecuteAsync(ProjectSql,
                new { DocId = id, UserId = userId, Ts = ts, IsReversal = false }, tx,
                cancellationToken: ct);

        await tx.CommitAsync(ct);
        return rows;
    }
}
