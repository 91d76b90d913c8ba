/*
 * Holds shared helpers for building document and ledger payloads. Web-style JSON options serialise
 * allocation picks into a JSON array. Paired dictionary builders give ledger lines one fixed key
 * set. Small setters write a JsonObject key only when the value is meaningful, and private row and
 * record types hold fetched columns for the rest of the class.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.Http;
using Talroria.Contracts;
using Talroria.Edge.Domain;

namespace Talroria.Edge.Api;

internal static partial class DocsApi
{
    /// <summary>
    /// Web defaults give camelCase property names and case-insensitive reading, so serialised nodes
    /// match the other JSON this class builds.
    /// </summary>
    private static readonly JsonSerializerOptions WebJson = new(JsonSerializerDefaults.Web);

    /// <summary>
    /// Ordinal comparison makes membership case-sensitive, so "si" is not treated as "SI".
    /// </summary>
    private static readonly HashSet<string> ItemDocTypes = new([
        "SQ", "SO", "DN", "PFI", "SI", "SR",      // sales side
        "PO", "PI", "GRN", "PR",                  // purchase side
        "JC", "AWV",
    ], StringComparer.Ordinal);

    /// <summary>
    /// Returns the (job, error) tuple shape with a null job, so callers can return it directly as a
    /// failed result.
    /// </summary>
    private static (ServiceOrderContext? Job, Microsoft.AspNetCore.Http.IResult? Error) ServiceOrderError(string message)
    {
        return (null, ApiErrors.Validation(message));
    }

    private static JsonArray AllocationPicksJson(IEnumerable<AdjustmentAllocation> picks, int docDecimals)
    {
        var array = new JsonArray();
        foreach (var pick in picks)
        {
            // Zero and negative picks are skipped, so the array may be empty even when picks were
            // supplied.
            if (pick.Amount <= 0m)
            {
                continue;
            }

            // Each kept pick is rounded to the document's decimals, and a blank account is written
            // as null instead of an empty string.
            array.Add(JsonSerializer.SerializeToNode(
                new
                {
                    docId = pick.DocId.ToString(),
                    amount = MoneyMath.Round(pick.Amount, docDecimals),
                    account = NullIfBlank(pick.Account),
                },
                WebJson));
        }

        return array;
    }

    /// <summary>
    /// Builds the same dictionary shape as LedgerLine.
    /// </summary>
    internal static Dictionary<string, object?> LedgerEntry(string accountCode, decimal debit, decimal credit, string? narration) => new()
    {
        ["accountCode"] = accountCode,
        ["debit"] = debit,
        ["credit"] = credit,
        ["narration"] = narration,
    };

    /// <summary>
    /// Has the same keys as LedgerEntry; debit and credit are stored as given, with no rounding.
    /// </summary>
    internal static Dictionary<string, object?> LedgerLine(string accountCode, decimal debit, decimal credit, string? narration) => new()
    {
        ["accountCode"] = accountCode,
        ["debit"] = debit,
        ["credit"] = credit,
        ["narration"] = narration,
    };

    private static void SetText(string key, string? value, JsonObject node)
    {
        // Blank text leaves the key unset rather than writing an empty value.
        var text = NullIfBlank(value);
        if (text != null)
        {
            node[key] = text;
        }
    }

    private static void SetFlag(string key, bool? value, JsonObject node)
    {
        // Only true is written; false and null both leave the key absent.
        if (value == true)
        {
            node[key] = true;
        }
    }

    /// <summary>
    /// Unlike SetText and SetFlag, a zero amount is kept, so a key set to 0 is distinguishable from
    /// an absent one.
    /// </summary>
    private static void SetAmount(string key, decimal? value, JsonObject node)
    {
        // Zero is still written, only null is omitted.
        if (value.HasValue)
        {
            node[key] = value.Value;
        }
    }

    /// <summary>
    /// The string properties default to empty rather than null, and init-only setters leave the row
    /// fixed after construction.
    /// </summary>
    private sealed class DirectSubmitIdempotencyRow
    {
        public Guid? DocId { get; init; }
        public string DocNo { get; init; } = "";
        public string Status { get; init; } = "";
        public string PayloadHash { get; init; } = "";
        public decimal TotalDebit { get; init; }
        public decimal TotalCredit { get; init; }
    }

    private sealed class ReplayDocState
    {
        public string DocNo { get; init; } = "";
        public string Status { get; init; } = "";
        public decimal TotalDebit { get; init; }
        public decimal TotalCredit { get; init; }
    }

    /// <summary>
    /// Uses mutable setters, unlike the init-only rows above.
    /// </summary>
    private sealed class GrossLineRow
    {
        public decimal Qty { get; set; }
        public decimal Rate { get; set; }
        public decimal DiscPct { get; set; }
        public decimal DiscAmt { get; set; }
        public decimal TaxRate { get; set; }
        public bool IsRcm { get; set; }
    }

    private sealed class StoredGarageDocRow
    {
        public Guid? PartyId { get; set; }
        public Guid? AssetId { get; set; }
        public Guid? ServiceOrderId { get; set; }
        public string? Extra { get; set; }
    }

    private sealed class JobSourceLineRow
    {
        public Guid Id { get; set; }
        public string? UomCode { get; set; }
        public string? TaxCode { get; set; }
        public decimal Rate { get; set; }
        public decimal DiscPct { get; set; }
    }

    /// <summary>
    /// Carries the same values as JobSourceLineRow without its Id, and gets value equality from
    /// being a record.
    /// </summary>
    private sealed record JobSourceLine(
        string? UomCode,
        string? TaxCode,
        decimal Rate,
        decimal DiscPct
    );
}
