/*
 * Reads cash-register shift data and the reference data that point-of-sale entries need, all
 * through Dapper queries on a caller-supplied Npgsql connection scoped by company id. A shift is
 * loaded by id, and its totals are gathered by matching posted sale and return documents whose
 * extra JSON carries that shift id as text. Separate resolvers pick the cash, shortage and overage
 * ledger codes by a fixed preference order, and a day-close check blocks entries on a locked
 * branch date. Price and unit lookups fall back to the item's standard cost and base unit. Shared
 * row classes receive Dapper's column mapping by alias name.
 */
using System.Collections.Concurrent;
using System.Globalization;
using System.Security.Cryptography;
using System.Text.Json;
using Dapper;
using Npgsql;
using Talroria.Contracts;
using Talroria.Edge.Domain;

namespace Talroria.Edge.Api;

public static partial class PosApi
{

    /// <summary>
    /// Runs its queries one after another on the same connection, because an Npgsql connection
    /// cannot run two commands at once. Only SUBMITTED and AMENDED documents count. Documents are
    /// tied to the shift by comparing extra-&gt;&gt;'shiftId' with shiftId.ToString(), which is
    /// lowercase and hyphenated, so stored ids must use that exact text. The last tuple slot holds
    /// cash sales plus cash tips, the return count, the rounded return total and the cash refunded,
    /// in that order; that fourth value is what arrives under the name ExpectedCash.
    /// </summary>
    internal static async Task<(int SalesCount, decimal Gross, decimal Net, decimal Vat,
        List<PosZModeTotalDto> ByMode, string? FirstDocNo, string? LastDocNo,
        decimal CashSales, int RefundsCount, decimal Refunds, decimal ExpectedCash)>
        AggregateShiftAsync(NpgsqlConnection conn, Guid companyId, PosMoney money, Guid shiftId, CancellationToken ct)
    {
        var agg = await conn.QuerySingleAsync<ZAggRow>(new CommandDefinition("""
            SELECT COUNT(*)::int AS SalesCount,
                   COALESCE(SUM(grand_total), 0) AS Gross,
                   COALESCE(SUM(taxable), 0) AS Net,
                   COALESCE(SUM(vat_total), 0) AS Vat
            FROM doc
            WHERE company_id = @CompanyId AND doc_type = 'POS'
              AND status IN ('SUBMITTED','AMENDED') AND NOT is_deleted
              AND extra->>'shiftId' = @ShiftId
            """, new { CompanyId = companyId, ShiftId = shiftId.ToString() }, cancellationToken: ct));

        // Groups payments by the linked payment_mode code, or by the raw mode text when there is
        // no linked mode. Each group is rounded after summing; rounding each payment first could
        // make the total drift by a cent.
        var byMode = (await conn.QueryAsync<PosZModeTotalDto>(new CommandDefinition("""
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
            """, new { CompanyId = companyId, ShiftId = shiftId.ToString() }, cancellationToken: ct)))
            .Select(m => m with { Amount = money.Round(m.Amount) }).ToList();

        // Gives the lowest document number by post time, with doc_no breaking ties. This is null
        // when the shift has no posted sales, and the same is true of the last number below.
        var first = await conn.ExecuteScalarAsync<string?>(new CommandDefinition(
            $"""
            SELECT doc_no FROM doc
            WHERE company_id = @CompanyId AND doc_type = 'POS'
              AND status IN ('SUBMITTED','AMENDED') AND NOT is_deleted
              AND extra->>'shiftId' = @ShiftId
            ORDER BY posted_at {"ASC"}, doc_no {"ASC"}
            LIMIT 1
            """, new { CompanyId = companyId, ShiftId = shiftId.ToString() }, cancellationToken: ct));
        var last = await conn.ExecuteScalarAsync<string?>(new CommandDefinition(
            $"""
            SELECT doc_no FROM doc
            WHERE company_id = @CompanyId AND doc_type = 'POS'
              AND status IN ('SUBMITTED','AMENDED') AND NOT is_deleted
              AND extra->>'shiftId' = @ShiftId
            ORDER BY posted_at {"DESC"}, doc_no {"DESC"}
            LIMIT 1
            """, new { CompanyId = companyId, ShiftId = shiftId.ToString() }, cancellationToken: ct));

        // Counts only payments whose raw mode column is exactly 'CASH', not the payment_mode code
        // used for byMode. A cash payment recorded only through mode_id under some other raw mode
        // text is left out here.
        var cashInSales = money.Round(await conn.ExecuteScalarAsync<decimal>(new CommandDefinition("""
            SELECT COALESCE(SUM(pay.amount), 0)
            FROM doc_payment pay
            JOIN doc d ON d.id = pay.doc_id
            WHERE d.company_id = @CompanyId AND d.doc_type = 'POS'
              AND d.status IN ('SUBMITTED','AMENDED') AND NOT d.is_deleted AND NOT pay.is_deleted
              AND d.extra->>'shiftId' = @ShiftId AND pay.mode = 'CASH'
            """, new { CompanyId = companyId, ShiftId = shiftId.ToString() }, cancellationToken: ct)));
        // Example: 100 in cash sales and 5 in cash tips give CashSales 105, while byMode still
        // shows CASH at 100.
        var cash = cashInSales + money.Round(await PosSaleExtrasApi.CashTipsAsync(conn, companyId, shiftId.ToString(), ct));

        // Returns are SR documents marked posAction RETURN for this shift; other SR documents are
        // left out. COUNT and COALESCE make this one row of zeros when there are none.
        var refunds = await conn.QuerySingleAsync<ZReturnRow>(new CommandDefinition("""
            SELECT COUNT(*)::int AS ReturnsCount, COALESCE(SUM(grand_total), 0) AS Returns
            FROM doc
            WHERE company_id = @CompanyId AND doc_type = 'SR'
              AND status IN ('SUBMITTED','AMENDED') AND NOT is_deleted
              AND extra->>'shiftId' = @ShiftId AND extra->>'posAction' = 'RETURN'
            """, new { CompanyId = companyId, ShiftId = shiftId.ToString() }, cancellationToken: ct));
        var cashRefunds = money.Round(await conn.ExecuteScalarAsync<decimal>(new CommandDefinition("""
            SELECT COALESCE(SUM(pay.amount), 0)
            FROM doc_payment pay
            JOIN doc d ON d.id = pay.doc_id
            WHERE d.company_id = @CompanyId AND d.doc_type = 'SR'
              AND d.status IN ('SUBMITTED','AMENDED') AND NOT d.is_deleted AND NOT pay.is_deleted
              AND d.extra->>'shiftId' = @ShiftId AND d.extra->>'posAction' = 'RETURN' AND pay.mode = 'CASH'
            """, new { CompanyId = companyId, ShiftId = shiftId.ToString() }, cancellationToken: ct)));
        var returns = money.Round(refunds.Returns);

        return (agg.SalesCount, money.Round(agg.Gross), money.Round(agg.Net), money.Round(agg.Vat),
            byMode, first, last, cash, refunds.ReturnsCount, returns, cashRefunds);
    }

    /// <summary>
    /// Puts a branch whose code is MAIN in any letter case first, because true sorts before false
    /// in DESC order; otherwise it takes the lowest code. Returns null when the company has no
    /// active branch.
    /// </summary>
    private static async Task<Guid?> FirstBranchIdAsync(NpgsqlConnection conn, Guid companyId, CancellationToken ct) =>
        await conn.ExecuteScalarAsync<Guid?>(new CommandDefinition(
            "SELECT id FROM branch WHERE company_id = @CompanyId AND is_active AND NOT is_deleted ORDER BY (upper(code) = 'MAIN') DESC, code LIMIT 1",
            new { CompanyId = companyId }, cancellationToken: ct));

    /// <summary>
    /// Skips any account tied to a petty-cash float, so shift cash is never posted into one. An
    /// account typed Cash outranks one coded 1000, and the lowest code breaks ties. Returns null
    /// when nothing qualifies, and callers must handle that case.
    /// </summary>
    internal static async Task<string?> ResolvePosCashAccountCodeAsync(NpgsqlConnection conn, Guid companyId, CancellationToken ct) =>
        await conn.ExecuteScalarAsync<string?>(new CommandDefinition("""
            SELECT code
            FROM account
            WHERE company_id = @CompanyId AND NOT is_group AND is_active AND NOT is_deleted
              AND (account_type = 'Cash' OR UPPER(code) = '1000')
              AND NOT EXISTS (SELECT 1 FROM petty_cash_float pf WHERE pf.account_id = account.id AND NOT pf.is_deleted)
            ORDER BY CASE
                       WHEN account_type = 'Cash' THEN 0
                       WHEN UPPER(code) = '1000' THEN 1
                       ELSE 9
                     END,
                     code
            LIMIT 1
            """,
            new { CompanyId = companyId }, cancellationToken: ct));

    /// <summary>
    /// Widens the search step by step: an account typed CashShortage, then code 1000's peer code
    /// 6900, then expense accounts named with SHORT, then with MISC, then any Expense-typed
    /// account. Because the final OR admits every Expense account, a company with any expense
    /// account always gets a code here.
    /// </summary>
    internal static async Task<string?> ResolvePosShortageAccountCodeAsync(NpgsqlConnection conn, Guid companyId, CancellationToken ct) =>
        await conn.ExecuteScalarAsync<string?>(new CommandDefinition("""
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
            """,
            new { CompanyId = companyId }, cancellationToken: ct));

    /// <summary>
    /// Preference runs CashOverage, then OtherIncome, then code 4900, then income accounts whose
    /// name contains OTHER, with the lowest code winning inside a rank.
    /// </summary>
    internal static async Task<string?> ResolvePosOverageAccountCodeAsync(NpgsqlConnection conn, Guid companyId, CancellationToken ct) =>
        await conn.ExecuteScalarAsync<string?>(new CommandDefinition("""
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
            """,
            new { CompanyId = companyId }, cancellationToken: ct));

    /// <summary>
    /// Carries a currency and its decimal places so that every total in AggregateShiftAsync rounds
    /// to the same precision.
    /// </summary>
    internal readonly record struct PosMoney(string Currency, int Decimals)
    {
        public decimal Round(decimal v) => MoneyMath.Round(v, Decimals);
    }

    /// <summary>
    /// The ordinal comparer makes membership case-sensitive, so "cash" is not a member and values
    /// must be uppercased before they are checked.
    /// </summary>
    private static readonly IReadOnlySet<string> PosLegacyModesWithCredit =
        new HashSet<string>(StringComparer.Ordinal) { "CASH", "CARD", "CREDIT" };

    /// <summary>
    /// DefaultSalesRateAsync uses StandardCost as the fallback price, and ResolvePosUomAsync treats
    /// BaseUomId as the factor-1 unit.
    /// </summary>
    private sealed class ItemRow
    {
        public Guid Id { get; set; }

        public string Code { get; set; } = "";

        public Guid BaseUomId { get; set; }

        public decimal StandardCost { get; set; }

        public Guid VatCodeId { get; set; }

        public decimal TaxRate { get; set; }

        public string? Name { get; set; }

        public decimal? MaxDiscountPct { get; set; }

        public decimal? MinMarginPct { get; set; }

        public decimal? MinSellingPrice { get; set; }

        public decimal? LastAvgCost { get; set; }
    }

    private sealed class PosReturnBalanceRow
    {
        public Guid ItemId { get; set; }

        public string ItemCode { get; set; } = "";

        public decimal SoldQty { get; set; }

        public decimal ReturnedQty { get; set; }
    }

    private sealed class PostedPosDocRow
    {
        public Guid Id { get; set; }

        public string DocNo { get; set; } = "";

        public decimal GrandTotal { get; set; }
    }

    private sealed class PosSubmitIdempotencyRow
    {
        public Guid? DocId { get; set; }

        public string Status { get; set; } = "";
    }

    /// <summary>
    /// ZReport receives z_report cast to text, so it arrives as a raw string and any parsing is
    /// left to the caller.
    /// </summary>
    private sealed class ShiftRow
    {
        public Guid Id { get; set; }

        public string Terminal { get; set; } = "";

        public Guid? BranchId { get; set; }

        public DateTime OpenedAt { get; set; }

        public decimal OpeningFloat { get; set; }

        public decimal? DeclaredCash { get; set; }

        public decimal? CountedCash { get; set; }

        public decimal? OverShort { get; set; }

        public DateTime? ClosedAt { get; set; }

        public string? ZReport { get; set; }
    }

    private sealed class ZReturnRow
    {
        public int ReturnsCount { get; set; }

        public decimal Returns { get; set; }
    }

    /// <summary>
    /// Filled from an aggregate query that always returns exactly one row, so zeros rather than
    /// null mean a shift has no sales.
    /// </summary>
    private sealed class ZAggRow
    {
        public int SalesCount { get; set; }

        public decimal Gross { get; set; }

        public decimal Net { get; set; }

        public decimal Vat { get; set; }
    }

    /// <summary>
    /// Factor is taken straight from item_uom for the matched unit. The base unit never comes
    /// through this row; it gets factor 1 directly.
    /// </summary>
    private sealed class PosUomRow
    {
        public Guid Id { get; set; }

        public decimal Factor { get; set; }
    }
}
