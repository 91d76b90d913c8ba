using System.Text.Json;
using Dapper;
using Microsoft.Extensions.Primitives;
using Npgsql;
using Talroria.Contracts;
using Talroria.Edge.Domain;

namespace Talroria.Edge.Api;

public static partial class PosApi
{
    private static readonly JsonSerializerOptions WebJson = new(JsonSerializerDefaults.Web);

    private static async Task<(int SalesCount, decimal Gross, decimal Net, decimal Vat, List<PosZModeTotalDto> ByMode,
        string First, string? Last, decimal Cash)> AggregateShiftAsync(
        NpgsqlConnection conn, Guid companyId, PosMoney money, Guid shiftId, CancellationToken ct)
    {
        var p = new { CompanyId = companyId, ShiftId = shiftId.ToString() };
        // Only SUBMITTED and AMENDED, non-deleted POS docs count toward the shift. The shift is
        // matched as text against extra->>'shiftId', which is why ShiftId is passed as a string.
        // COALESCE makes an empty shift return zeros rather than nulls, so QuerySingleAsync always
        // gets one row.
        var agg = await conn.QuerySingleAsync<ZAggRow>(new CommandDefinition(
            """
            SELECT COUNT(*)::int AS SalesCount,
                   COALESCE(SUM(grand_total), 0) AS Gross,
                   COALESCE(SUM(taxable), 0) AS Net,
                   COALESCE(SUM(vat_total), 0) AS Vat
            FROM doc
            WHERE company_id = @CompanyId AND doc_type = 'POS'
              AND status IN ('SUBMITTED','AMENDED') AND NOT is_deleted
              AND extra->>'shiftId' = @ShiftId
            """, p, cancellationToken: ct));

        // Each payment is grouped under its payment_mode code when mode_id resolves, and under the
        // raw pay.mode text otherwise. Deleted payment lines are left out even when their doc
        // still counts. Each mode's amount is rounded to the company's currency decimals after
        // summing, not per payment.
        var byMode = (await conn.QueryAsync<PosZModeTotalDto>(new CommandDefinition(
            """
            SELECT COALESCE(pm.code, pay.mode) AS Mode,
                   COALESCE(SUM(pay.amount), 0) AS Amount, COUNT(*)::int AS Count
            FROM doc_payment pay
            JOIN doc d ON d.id = pay.doc_id
            LEFT JOIN payment_mode pm ON pm.id = pay.mode_id
            WHERE d.company_id = @CompanyId AND d.doc_type = 'POS'
              AND d.status IN ('SUBMITTED','AMENDED') AND NOT d.is_deleted AND NOT pay.is_deleted
              AND d.extra->>'shiftId' = @ShiftId
            GROUP BY COALESCE(pm.code, pay.mode)
            ORDER BY COALESCE(pm.code, pay.mode)
            """, p, cancellationToken: ct)))
            .Select(m => m with { Amount = money.Round(m.Amount) }).ToList();

        // This builds the query for the first or last doc number of the shift. direction is only
        // ever "ASC" or "DESC" from the two calls below, so it is interpolated directly. doc_no
        // breaks ties when posted_at is equal, which keeps the pick stable.
        static string Bound(string direction) => $"""
            SELECT doc_no FROM doc
            WHERE company_id = @CompanyId AND doc_type = 'POS'
              AND status IN ('SUBMITTED','AMENDED') AND NOT is_deleted
              AND extra->>'shiftId' = @ShiftId
            ORDER BY posted_at {direction}, doc_no {direction}
            LIMIT 1
            """;
        // When the shift has no sales both bounds come back null, even though the tuple declares
        // First as non-nullable.
        var first = await conn.ExecuteScalarAsync<string?>(
            new CommandDefinition(Bound("ASC"), p, cancellationToken: ct));
        var last = await conn.ExecuteScalarAsync<string?>(
            new CommandDefinition(Bound("DESC"), p, cancellationToken: ct));

        // Cash matches only the literal pay.mode 'CASH' and ignores mode_id. A payment recorded
        // only through a payment_mode row therefore shows in ByMode but not here.
        var cash = money.Round(await conn.ExecuteScalarAsync<decimal>(new CommandDefinition(
            """
            SELECT COALESCE(SUM(pay.amount), 0)
            FROM doc_payment pay
            JOIN doc d ON d.id = pay.doc_id
            WHERE d.company_id = @CompanyId AND d.doc_type = 'POS'
              AND d.status IN ('SUBMITTED','AMENDED') AND NOT d.is_deleted AND NOT pay.is_deleted
              AND d.extra->>'shiftId' = @ShiftId AND pay.mode = 'CASH'
            """, p, cancellationToken: ct)));

        // Totals are summed at full precision and rounded once at the end. For example, with 2
        // decimals, parts of 10.004 and 10.004 give 20.01, not 20.00.
        return (agg.SalesCount, money.Round(agg.Gross), money.Round(agg.Net), money.Round(agg.Vat),
            byMode, first, last, cash);
    }

    /// <summary>
    /// The "first" branch is the active, non-deleted branch with the lowest code. The result is
    /// null when the company has none.
    /// </summary>
    private static Task<Guid?> FirstBranchIdAsync(
        NpgsqlConnection conn, Guid companyId, CancellationToken ct)
        => conn.ExecuteScalarAsync<Guid?>(new CommandDefinition(
            """
            SELECT id FROM branch WHERE company_id = @CompanyId AND is_active AND NOT is_deleted ORDER BY code LIMIT 1
            """, new { CompanyId = companyId }, cancellationToken: ct));

    /// <summary>
    /// An account of type Cash wins over one coded 1000. Code order breaks ties within a rank.
    /// Group, inactive and deleted accounts never qualify, and the result is null when nothing
    /// matches.
    /// </summary>
    private static Task<string?> ResolvePosCashAccountCodeAsync(
        NpgsqlConnection conn, Guid companyId, CancellationToken ct)
        => conn.ExecuteScalarAsync<string?>(new CommandDefinition(
            """
            SELECT code
            FROM account
            WHERE company_id = @CompanyId AND NOT is_group AND is_active AND NOT is_deleted
              AND (account_type = 'Cash' OR UPPER(code) = '1000')
            ORDER BY CASE
                       WHEN account_type = 'Cash' THEN 0
                       WHEN UPPER(code) = '1000' THEN 1
                       ELSE 9
                     END,
                     code
            LIMIT 1
            """, new { CompanyId = companyId }, cancellationToken: ct));

    /// <summary>
    /// The rank falls from CashShortage, to code 6900, to an EXPENSE-root name containing SHORT,
    /// then MISC, and finally to any Expense-type account. Because of that last rank, almost any
    /// company with an expense account gets a result.
    /// </summary>
    private static Task<string?> ResolvePosShortageAccountCodeAsync(
        NpgsqlConnection conn, Guid companyId, CancellationToken ct)
        => conn.ExecuteScalarAsync<string?>(new CommandDefinition(
            """
            SELECT code
            FROM account
            WHERE company_id = @CompanyId AND NOT is_group AND is_active AND NOT is_deleted
              AND (
                account_type = 'CashShortage'
                OR UPPER(code) = '6900'
                OR (root = 'EXPENSE' AND (UPPER(name) LIKE '%SHORT%' OR UPPER(name) LIKE '%MISC%'))
                OR account_type = 'Expense'
              )
            ORDER BY CASE
                       WHEN account_type = 'CashShortage' THEN 0
                       WHEN UPPER(code) = '6900' THEN 1
                       WHEN root = 'EXPENSE' AND UPPER(name) LIKE '%SHORT%' THEN 2
                       WHEN root = 'EXPENSE' AND UPPER(name) LIKE '%MISC%' THEN 3
                       WHEN account_type = 'Expense' THEN 4
                       ELSE 9
                     END,
                     code
            LIMIT 1
            """, new { CompanyId = companyId }, cancellationToken: ct));

    /// <summary>
    /// The rank falls from CashOverage, to OtherIncome, to code 4900, to an INCOME-root name
    /// containing OTHER. Unlike the shortage lookup there is no broad final rank, so null is a
    /// likely result.
    /// </summary>
    private static Task<string?> ResolvePosOverageAccountCodeAsync(
        NpgsqlConnection conn, Guid companyId, CancellationToken ct)
        => conn.ExecuteScalarAsync<string?>(new CommandDefinition(
            """
            SELECT code
            FROM account
            WHERE company_id = @CompanyId AND NOT is_group AND is_active AND NOT is_deleted
              AND (
                account_type = 'CashOverage'
                OR account_type = 'OtherIncome'
                OR UPPER(code) = '4900'
                OR (root = 'INCOME' AND UPPER(name) LIKE '%OTHER%')
              )
            ORDER BY CASE
                       WHEN account_type = 'CashOverage' THEN 0
                       WHEN account_type = 'OtherIncome' THEN 1
                       WHEN UPPER(code) = '4900' THEN 2
                       WHEN root = 'INCOME' AND UPPER(name) LIKE '%OTHER%' THEN 3
                       ELSE 9
                     END,
                     code
            LIMIT 1
            """, new { CompanyId = companyId }, cancellationToken: ct));

    // A LOCKED day close blocks POS entries for that branch + date → HTTP 409, DAY_CLOSED.
    private static async Task<IResult?> RejectLockedDayCloseAsync(
        NpgsqlConnection conn, Guid companyId, Guid? branchId, DateOnly posDate, CancellationToken ct)
    {
        // Without a branch there is nothing to check, so the sale is not blocked.
        if (branchId is not { } bid)
            return null;

        // The date is sent as invariant yyyy-MM-dd text and cast in SQL, so the server's culture
        // cannot shift the day. Only locked, non-deleted closes block a sale.
        var closedBranchOnDate = await conn.ExecuteScalarAsync<string?>(new CommandDefinition(
            """
            SELECT b.code
            FROM day_close dc
            JOIN branch b ON b.id = dc.branch_id
            WHERE dc.company_id = @CompanyId
              AND dc.branch_id = @BranchId
              AND dc.close_date = @Date::date
              AND dc.locked
              AND NOT dc.is_deleted
            LIMIT 1
            """,
            new
            {
                CompanyId = companyId,
                BranchId = bid,
                Date = posDate.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture)
            },
            cancellationToken: ct));

        return closedBranchOnDate is null
            ? null
            : ApiErrors.Conflict("DAY_CLOSED",
                $"{closedBranchOnDate} is day-closed for {posDate:yyyy-MM-dd}; reopen day close before POS entries.");
    }

    // Default price: a company-default SALES price list that is current, with min_qty <= qty,
    // preferring the line UOM row, the highest min_qty and the newest valid_from;
    // fallback = item standard cost.
    private static async Task<decimal> DefaultSalesRateAsync(
        NpgsqlConnection conn, Guid companyId, ItemRow item, Guid uomId, decimal qty, CancellationToken ct)
        => await conn.ExecuteScalarAsync<decimal?>(new CommandDefinition(
               """
               SELECT r.rate
               FROM price_list_rate r
               JOIN price_list pl ON pl.id = r.price_list_id
               WHERE pl.company_id = @CompanyId AND pl.kind = 'SALES' AND pl.is_default
                 AND pl.is_active AND NOT pl.is_deleted
                 AND r.item_id = @ItemId AND NOT r.is_deleted
                 AND (r.uom_id IS NULL OR r.uom_id = @UomId)
                 AND (r.valid_from IS NULL OR r.valid_from <= talroria_local_today())
                 AND r.min_qty <= @Qty
               ORDER BY CASE WHEN r.uom_id = @UomId THEN 0 ELSE 1 END,
                        r.min_qty DESC, r.valid_from DESC NULLS LAST
               LIMIT 1
               """,
               new { CompanyId = companyId, item.Id, UomId = uomId, Qty = qty }, cancellationToken: ct))
           ?? MoneyMath.Round4(item.StandardCost);

    // Resolve the sold UOM: the item's base UOM ⇒ factor 1; else the item's item_uom grid
    // (alternate/pack conversion) ⇒ factor = base units per 1 unit of that UOM. A UOM outside
    // both is a validation error. Returns the UOM id + base-unit factor.
    private static async Task<(Guid UomId, decimal Factor, IResult? Error)> ResolvePosUomAsync(
        NpgsqlConnection conn, ItemRow item, string? requestedCode, CancellationToken ct)
    {
        // A null, empty or whitespace code means the item's base UOM with factor 1.
        var code = requestedCode?.Trim();
        if (string.IsNullOrEmpty(code))
            return (item.BaseUomId, 1m, null);

        // Codes are compared in upper case on both sides, so "pcs" and "PCS" match the same UOM.
        var upper = code.ToUpperInvariant();
        // The base UOM is checked first, with no active or deleted filter, so the base unit always
        // resolves at factor 1 even if it has no item_uom row.
        var baseUom = await conn.ExecuteScalarAsync<bool>(new CommandDefinition(
            "SELECT EXISTS(SELECT 1 FROM uom WHERE id = @Id AND UPPER(code) = @Code)",
            new { Id = item.BaseUomId, Code = upper }, cancellationToken: ct));
        if (baseUom)
            return (item.BaseUomId, 1m, null);

        // The item_uom factor is the number of base units in one of this UOM. For example, a box
        // of 12 gives a factor of 12, so 3 boxes are 36 base units. The unit is expected to appear
        // at most once per item, because QuerySingleOrDefault throws if more than one row matches.
        var row = await conn.QuerySingleOrDefaultAsync<PosUomRow>(new CommandDefinition(
            """
            SELECT u.id AS Id, iu.factor AS Factor
            FROM item_uom iu
            JOIN uom u ON u.id = iu.uom_id
            WHERE iu.item_id = @ItemId AND UPPER(u.code) = @Code
              AND u.is_active AND NOT u.is_deleted AND NOT iu.is_deleted
            """,
            new { ItemId = item.Id, Code = upper }, cancellationToken: ct));
        // On error the UOM id is Guid.Empty and the factor is 0. Callers must check Error before
        // using either.
        return row is null
            ? (Guid.Empty, 0m, ApiErrors.Validation($"item '{item.Code}' does not have UOM '{code}' in its unit conversion grid."))
            : (row.Id, row.Factor, null);
    }

    /// <summary>
    /// Input is upper-cased and every character that is not a letter, digit or dash becomes a dash.
    /// Runs of dashes are then collapsed and the edges trimmed. For example, " ab c//d- " gives
    /// "AB-C-D", and an input made only of symbols gives null.
    /// </summary>
    private static string? NormalizeCode(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
            return null;

        var separated = new string(
            value.Trim().ToUpperInvariant().Select(c => char.IsLetterOrDigit(c) || c == '-' ? c : '-').ToArray());
        // Trimming the dashes first and collapsing afterwards cannot leave a dash at either end,
        // because collapsing never creates a new edge dash.
        var collapsed = separated.Trim('-');
        while (collapsed.Contains("--", StringComparison.Ordinal))
            collapsed = collapsed.Replace("--", "-", StringComparison.Ordinal);
        return string.IsNullOrWhiteSpace(collapsed)
            ? null
            : collapsed;
    }

    /// <summary>
    /// A blank value defaults to RESTOCK. Any value other than RESTOCK or SCRAP returns null, and
    /// the caller has to treat that as invalid.
    /// </summary>
    private static string? NormalizeReturnAction(string? value)
        => string.IsNullOrWhiteSpace(value)
            ? "RESTOCK"
            : value.Trim().ToUpperInvariant() switch
            {
                "RESTOCK" => "RESTOCK",
                "SCRAP" => "SCRAP",
                _ => null
            };

    /// <summary>
    /// Every total in the shift report is rounded to Decimals places through this type.
    /// </summary>
    private readonly record struct PosMoney(string Currency, int Decimals)
    {
        public decimal Round(decimal v) => MoneyMath.Round(v, Decimals);
    }

    private sealed class CompanyMoneyRow
    {
        /// <summary>
        /// These defaults apply only when a query leaves the property unset.
        /// </summary>
        public string Currency { get; set; } = "AED";
        public int Decimals { get; set; } = 2;
    }

    private sealed class ItemRow
    {
        public Guid Id { get; set; }
        public Guid BaseUomId { get; set; }
        public decimal StandardCost { get; set; }
        public Guid VatCodeId { get; set; }
        public decimal TaxRate { get; set; }

        public string Code { get; set; } = "";
    }

    private sealed class PosReturnBalanceRow
    {
        public Guid ItemId { get; set; }
        public decimal SoldQty { get; set; }
        public decimal ReturnedQty { get; set; }

        public string ItemCode { get; set; } = "";
    }

    private sealed class PostedPosDocRow
    {
        public Guid Id { get; set; }
        public decimal GrandTotal { get; set; }

        public string DocNo { get; set; } = "";
    }

    private sealed class PosSubmitIdempotencyRow
    {
        public Guid? DocId { get; set; }
        public string Status { get; set; } = "";
    }

    private sealed class ShiftRow
    {
        public Guid Id { get; set; }
        public Guid? BranchId { get; set; }
        public string Terminal { get; set; } = "";
        public DateTime OpenedAt { get; set; }
        public decimal OpeningFloat { get; set; }
        public decimal? DeclaredCash { get; set; }
        public decimal? CountedCash { get; set; }
        public decimal? OverShort { get; set; }
        public DateTime? ClosedAt { get; set; }
        public string? ZReport { get; set; }
    }

    private sealed class PosCancelDocRow
    {
        public Guid Id { get; set; }

        public string DocNo { get; set; } = "";

        public string Status { get; set; } = "";

        public string? ShiftId { get; set; }

        public string? CancelClientRef { get; set; }
    }

    private sealed class ZAggRow
    {
        public int SalesCount { get; set; }
        public decimal Gross { get; set; }
        public decimal Net { get; set; }
        public decimal Vat { get; set; }
    }

    private sealed class PosUomRow
    {
        public Guid Id { get; set; }
        public decimal Factor { get; set; }
    }
}
