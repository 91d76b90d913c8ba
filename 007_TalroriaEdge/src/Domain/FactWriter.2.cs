using Dapper;
using Npgsql;

namespace Talroria.Edge.Domain;

/// <summary>
/// sales_fact — the pre-aggregated sales lines every dashboard and report reads.
/// Cost, gross profit, VAT and discount-vs-cap are all frozen here, at post, per
/// document-currency line, converted once via the document's fx_rate. Talroria aggregates this
/// and nothing else — a report that queries doc_line instead is a defect
/// (TALRORIA.md §3.2, §12.1).
///
/// A cancel or an amend writes reversing fact rows by NEGATING THE FACT ROW, not
/// by re-reading the document: the ledger keeps the cost it was posted with, so
/// an item cost changed since then must not move the reversal either.
/// </summary>
public static class FactWriter
{
    /// <summary>The fact statement's doc-type set.</summary>
    public const string SalesDocTypes = "'SI', 'POS', 'SR'";

    /// <summary>Forward projection: the document's live lines, currencies normalised.</summary>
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

    /// <summary>Project one posted sales document's lines.</summary>
    public static Task<int> WriteForDocAsync(
        NpgsqlConnection conn, NpgsqlTransaction tx, Guid docId, Guid userId,
        DateTime ts, CancellationToken ct) =>
        conn.ExecuteAsync(new CommandDefinition(ProjectSql,
            new { DocId = docId, UserId = userId, Ts = ts, IsReversal = false }, tx, cancellationToken: ct));

    /// <summary>
    /// Reverse the document's fact rows — an amend or cancel. We NEGATE what was
    /// written rather than re-reading the document, because the ledger reversal
    /// uses cost_at_post too: re-reading would follow an item cost changed since
    /// and the two reversals would disagree. The source is the lines' own fact
    /// rows (aggregated straight per doc, any doc-type), so a DN-only doc — whose
    /// lines never hit the fact table (they have no cost until the SI) — writes
    /// no reversal, and a deleted fact line cannot be reversed twice.
    /// </summary>
    public static Task<int> ReverseForDocAsync(
        NpgsqlConnection conn, NpgsqlTransaction tx, Guid docId, Guid userId,
        DateTime ts, CancellationToken ct) =>
        conn.ExecuteAsync(new CommandDefinition("""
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
            """, new { DocId = docId, UserId = userId, Ts = ts }, tx, cancellationToken: ct));

    /// <summary>
    /// Recompute every fact row for the company from its SUBMITTED sales
    /// documents. Rerunnable, so the fact table is always reproducible from
    /// the document chain.
    /// </summary>
    public static async Task<int> RebuildCompanyAsync(
        NpgsqlConnection conn, Guid companyId, Guid userId, DateTime ts, CancellationToken ct)
    {
        // The delete and the re-projection share one transaction, so a failure or cancellation
        // part-way leaves the old fact rows in place rather than a half-built table.
        await using var tx = await conn.BeginTransactionAsync(ct);
        // Removes every row for the company, reversal rows included; the rebuild then writes only
        // forward rows, so a cancelled document leaves no trace rather than a row and its
        // negation.
        await conn.ExecuteAsync(new CommandDefinition(
            "DELETE FROM fact_sales_line WHERE company_id = @CompanyId",
            new { CompanyId = companyId }, tx, cancellationToken: ct));
        // Only SUBMITTED and AMENDED documents are re-projected; the order by date, post time and
        // number keeps the insert order repeatable from run to run.
        var ids = (await conn.QueryAsync<Guid>(new CommandDefinition(
            "SELECT id FROM doc\r\n" +
            "WHERE company_id = @CompanyId AND doc_type IN ('SI', 'POS', 'SR')\r\n" +
            "  AND status IN ('SUBMITTED', 'AMENDED') AND NOT is_deleted\r\n" +
            "ORDER BY doc_date, posted_at, doc_no",
            new { CompanyId = companyId }, tx, cancellationToken: ct))).AsList();

        // Counts inserted fact rows, not documents: a document with no live lines adds zero, and
        // one with several lines adds one per line.
        var rows = 0;
        // Each document is projected with IsReversal false, so a rebuilt table never carries
        // reversal rows.
        foreach (var id in ids)
            rows += await conn.ExecuteAsync(new CommandDefinition(ProjectSql,
                new { DocId = id, UserId = userId, Ts = ts, IsReversal = false }, tx, cancellationToken: ct));

        // Until this commit, readers on other connections still see the previous fact rows for the
        // company.
        await tx.CommitAsync(ct);
        return rows;
    }
}
