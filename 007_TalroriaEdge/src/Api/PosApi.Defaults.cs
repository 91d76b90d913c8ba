using System.Globalization;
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

    /// <summary>
    /// Returns null, meaning proceed, when there is no branch or no locked close exists for that
    /// date. Otherwise it returns a DAY_CLOSED conflict result naming the branch code. The date is
    /// sent as invariant yyyy-MM-dd text and cast to a date in SQL, so the culture of the host
    /// cannot shift it.
    /// </summary>
    internal static async Task<IResult?> RejectLockedDayCloseAsync(NpgsqlConnection conn, Guid companyId, Guid? branchId, DateOnly posDate, CancellationToken ct)
    {
        if (branchId is null) return null;
        var branch = await conn.ExecuteScalarAsync<string?>(new CommandDefinition("""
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
            new { CompanyId = companyId, BranchId = branchId, Date = posDate.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) },
            cancellationToken: ct));
        return branch is null ? null : ApiErrors.Conflict("DAY_CLOSED", $"{branch} is day-closed for {posDate:yyyy-MM-dd}; reopen day close before POS entries.");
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
               new { CompanyId = companyId, ItemId = item.Id, UomId = uomId, Qty = qty }, cancellationToken: ct))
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

    private sealed class CompanyMoneyRow
    {
        /// <summary>
        /// These defaults apply only when a query leaves the property unset.
        /// </summary>
        public string Currency { get; set; } = "AED";
        public int Decimals { get; set; } = 2;
    }

    private sealed class PosCancelDocRow
    {
        public Guid Id { get; set; }

        public string DocNo { get; set; } = "";

        public string Status { get; set; } = "";

        public string? ShiftId { get; set; }

        public string? CancelClientRef { get; set; }
    }
}
