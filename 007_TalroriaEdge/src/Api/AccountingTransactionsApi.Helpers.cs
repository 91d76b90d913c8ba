/*
 * Input helpers here turn raw request strings into canonical values or validation errors, and
 * fixed case-insensitive lookups hold the accepted tax journal types and adjustment display
 * labels. JournalLine builds one posting line as a loosely typed dictionary, and the private row
 * classes are the shapes Dapper maps query results into by column name.
 */
using Dapper;
using Npgsql;
using Talroria.Contracts;
using Talroria.Edge.Domain;

namespace Talroria.Edge.Api;

internal static partial class AccountingTransactionsApi
{
    /// <summary>
    /// Web defaults mean camelCase property names and case-insensitive matching when reading JSON.
    /// </summary>
    private static readonly System.Text.Json.JsonSerializerOptions WebJson = new(System.Text.Json.JsonSerializerDefaults.Web);

    /// <summary>
    /// A blank value yields (null, null), so an omitted optional date is not an error; only a
    /// non-blank value that fails the exact four-digit-year, two-digit-month, two-digit-day pattern
    /// returns a validation result naming the field.
    /// </summary>
    private static (string? Date, IResult? Error) ParseOptionalDate(string? value, string field)
    {
        if (string.IsNullOrWhiteSpace(value)) return (null, null);
        if (!DateOnly.TryParseExact(value.Trim(), "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var d))
            return (null, ApiErrors.Validation(field + " must be YYYY-MM-DD."));
        // Formatting the parsed DateOnly again with invariant culture gives one canonical string
        // regardless of server culture.
        return (d.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture), null);
    }

    /// <summary>
    /// Blank becomes null; otherwise the value is trimmed and upper-cased invariantly, so " ab1 "
    /// becomes "AB1".
    /// </summary>
    private static string? NormalizeCodeOrNull(string? value) => string.IsNullOrWhiteSpace(value) ? null : value.Trim().ToUpperInvariant();
    private static string? NullIfBlank(string? value) => string.IsNullOrWhiteSpace(value) ? null : value.Trim();

    /// <summary>
    /// The ignore-case comparer lets "rcm" or "Rcm" match RCM.
    /// </summary>
    private static readonly HashSet<string> TjvTypes = new(StringComparer.OrdinalIgnoreCase) { "EXPENSE_INPUT", "INCOME_OUTPUT", "RCM", "VAT_ADJUSTMENT" };

    private static readonly IReadOnlyDictionary<string, string> AdjustmentTypeLabels = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
    {
        ["CN_VS_INVOICE"] = "Credit note vs Invoice",
        ["ADVANCE_VS_INVOICE"] = "Advance vs Invoice",
        ["DN_VS_PI"] = "Debit note vs Purchase Invoice",
        ["AR_AP_CONTRA"] = "AR vs AP contra",
        ["WRITE_OFF"] = "Write-off / Bad debt",
        ["FX_DIFF"] = "Currency difference",
    };

    /// <summary>
    /// Both amounts are always stored, so a debit-only line carries credit 0.
    /// </summary>
    internal static Dictionary<string, object?> JournalLine(string accountCode, decimal debit, decimal credit, string narration)
        => new() { ["accountCode"] = accountCode, ["debit"] = debit, ["credit"] = credit, ["narration"] = narration };

    /// <summary>
    /// FxRate 1 and DocDecimals 2 stay in place when a query returns no such column.
    /// </summary>
    private sealed class OpenAdvanceRow { public Guid DocId { get; set; } public string DocNo { get; set; } = ""; public string DocType { get; set; } = ""; public string Date { get; set; } = ""; public string? Currency { get; set; } public decimal Gross { get; set; } public decimal Taxable { get; set; } public decimal VatTotal { get; set; } public decimal Remaining { get; set; } public decimal FxRate { get; set; } = 1m; public int DocDecimals { get; set; } = 2; }
    private sealed class OpenItemRow { public Guid DocId { get; set; } public string DocNo { get; set; } = ""; public string DocType { get; set; } = ""; public string Date { get; set; } = ""; public string? Currency { get; set; } public decimal Face { get; set; } public decimal Outstanding { get; set; } public decimal FxRate { get; set; } = 1m; public int DocDecimals { get; set; } = 2; }
    private sealed class PartyKindRow { public Guid Id { get; set; } public string Kind { get; set; } = ""; }
    private sealed class TjvPartyRow { public Guid Id { get; set; } public string? Trn { get; set; } }
    private sealed class TjvTaxRow { public Guid Id { get; set; } public decimal Rate { get; set; } public short BoxSale { get; set; } public short BoxPurchase { get; set; } }
    private sealed class OpenTransitRow { public Guid DocId { get; set; } public string DocNo { get; set; } = ""; public string Date { get; set; } = ""; public decimal Amount { get; set; } public string ToAccount { get; set; } = ""; public bool Cleared { get; set; } public int AgeDays { get; set; } }
    private sealed class PartyRow { public Guid Id { get; init; } public string Code { get; init; } = ""; public string Name { get; init; } = ""; public string Kind { get; init; } = ""; }
    private sealed class CodeIdRow { public Guid Id { get; init; } public string Code { get; init; } = ""; }
}
