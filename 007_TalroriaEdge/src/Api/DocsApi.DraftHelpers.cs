/*
 * Supplies the lookups, validators and JSON builders used when drafting documents. The default
 * line cost comes from the newest stock-ledger row. Account codes are checked against active
 * posting accounts. Dates and currencies are parsed into a value plus an optional validation
 * result. Header extra JSON is built in two steps: BuildDocExtra produces an object string, and
 * AddDocTypeHeaderExtra parses that string and layers fields chosen by document type on top of it.
 */
using System.Data;
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;
using Dapper;
using Npgsql;
using Talroria.Contracts;
using Talroria.Edge.Domain;

namespace Talroria.Edge.Api;

internal static partial class DocsApi
{
    /// <summary>The item's last positive stock-ledger moving-average cost, or its standard cost
    /// when there is no such history. Keeps the default cost cached on the
    /// document line aligned with the ledger's moving-average model.</summary>
    private static async Task<decimal> DefaultInventoryCostAsync(
        NpgsqlConnection conn, NpgsqlTransaction tx,
        Guid companyId, Guid itemId, decimal standardCost, CancellationToken ct)
    {
        // Only the single newest non-deleted row is read, with row_version breaking ties on
        // posted_at. No row yields null.
        var cost = await conn.ExecuteScalarAsync<decimal?>(new CommandDefinition("""
SELECT mavg_after
FROM stock_ledger
WHERE company_id = @CompanyId AND item_id = @ItemId AND NOT is_deleted
ORDER BY posted_at DESC, row_version DESC
LIMIT 1
""", new { CompanyId = companyId, ItemId = itemId }, tx, cancellationToken: ct));
        // A null, zero or negative moving average falls back to standardCost. For example, with no
        // ledger history and a standard cost of 5, the result is 5 after MoneyMath.Round4.
        return MoneyMath.Round4(cost is > 0 ? cost.Value : standardCost);
    }

    /// <summary>
    /// Returns null both when no account was given and when the account passes. Otherwise it
    /// returns a validation result naming the offending line by index.
    /// </summary>
    private static async Task<IResult?> ValidateInventoryPostingAccountAsync(
        NpgsqlConnection conn, NpgsqlTransaction tx,
        Guid companyId, string? accountCode, int index, CancellationToken ct)
    {
        if (accountCode is null) return null;
        // The SQL upper-cases the stored code but not the parameter, so a match needs accountCode
        // already in upper case. For example, "ab100" never matches a stored "AB100".
        var exists = await conn.ExecuteScalarAsync<bool>(new CommandDefinition("""
SELECT EXISTS (
    SELECT 1
    FROM account
    WHERE company_id = @CompanyId AND UPPER(code) = @Code
      AND is_active AND NOT is_group AND NOT is_deleted
)
""", new { CompanyId = companyId, Code = accountCode }, tx, cancellationToken: ct));
        return exists ? null : ApiErrors.Validation(
            $"lines[{index}].accountCode '{accountCode}' is not an active posting account.");
    }

    private static string? NormalizeInventoryDirection(string? value)
    {
        // Anything other than the four directions, including a null from the normalizer, becomes
        // null.
        var v = NormalizePostingCodeOrNull(value);
        return v is "IN" or "OUT" or "REVALUE_UP" or "REVALUE_DOWN" ? v : null;
    }

    private static (string? Date, IResult? Error) ParseOptionalDate(string? value, string field)
    {
        if (string.IsNullOrWhiteSpace(value)) return (null, null);
        // Blank input means no date and no error. Any date the invariant culture accepts is
        // rewritten as yyyy-MM-dd.
        return DateOnly.TryParse(value.Trim(), CultureInfo.InvariantCulture, DateTimeStyles.None, out var d)
            ? (d.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture), null)
            : (null, ApiErrors.Validation($"{field} must be a valid date."));
    }

    private static (string Code, IResult? Error) ParseCurrency(string? value, string fallback = "AED")
    {
        // The fallback is checked by the same rule as the input. For example, " usd " gives "USD",
        // while "US" gives an empty code plus an error.
        var code = string.IsNullOrWhiteSpace(value) ? fallback : value.Trim().ToUpperInvariant();
        if (code.Length != 3 || code.Any(c => c is < 'A' or > 'Z'))
            return ("", ApiErrors.Validation("currency must be a 3-letter ISO code."));
        return (code, null);
    }

    // Optional header dimensions for finance documents.
    private static string BuildDocExtra(string? costCenterCode, string? paymentTermCode,
                                        string? priceListCode, string? salespersonCode,
                                        string? buyerCode, string? bankAccountCode,
                                        decimal? landedCost = null,
                                        string? supplierInvoiceNo = null,
                                        string? supplierInvoiceDate = null,
                                        string? jobCenterCode = null,
                                        string? projectCenterCode = null)
    {
        var extra = new Dictionary<string, object?>();
        AddExtra(extra, "costCenterCode", costCenterCode);
        AddExtra(extra, "jobCenterCode", jobCenterCode);
        AddExtra(extra, "projectCenterCode", projectCenterCode);
        AddExtra(extra, "paymentTermCode", paymentTermCode);
        AddExtra(extra, "priceListCode", priceListCode);
        AddExtra(extra, "salespersonCode", salespersonCode);
        AddExtra(extra, "buyerCode", buyerCode);
        AddExtra(extra, "bankAccountCode", bankAccountCode);
        // A zero or null landed cost is left out rather than stored.
        if (landedCost is > 0) extra["landedCost"] = landedCost.Value;
        AddExtra(extra, "supplierInvoiceNo", supplierInvoiceNo);
        AddExtra(extra, "supplierInvoiceDate", supplierInvoiceDate);
        // An empty result still yields a JSON object string, which AddDocTypeHeaderExtra can
        // parse.
        return extra.Count == 0 ? "{}" : JsonSerializer.Serialize(extra, WebJson);
    }

    /// <summary>
    /// Overlays the per-doc-type header fields a shop-floor flow depends on
    /// onto a base extra JSON.
    ///   DN: vehicleNo, gatePassNo (security release at the gate).
    ///   SQ: validUntil, quoteStatus, lostReason (competitive quote).
    ///   SO: reserveStock, advanceRequired (order/booking).
    ///   PFI: showBankDetails, advancePct.
    ///   GRN: qcPassed (goods-in inspection).
    ///   PR: supplierCreditRef (goods returned to supplier).
    /// Callers pass null to omit a field; the EXTRA JSON merges so the base
    /// keys already in place (cost-center, lpo, etc.) survive.
    /// </summary>
    private static string AddDocTypeHeaderExtra(
        string extraJson,
        string docType,
        DocSubmitRequest req)
    {
        // Input that parses to JSON null starts a fresh object. AsObject throws if the JSON is an
        // array or scalar.
        var node = JsonNode.Parse(extraJson)?.AsObject() ?? new JsonObject();
        // Document types with no case return the base JSON unchanged, apart from re-serialization.
        switch (docType)
        {
            case "DN":
                Set("vehicleNo", req.VehicleNo);
                Set("gatePassNo", req.GatePassNo);
                Set("receivedBy", req.ReceivedBy);
                break;
            case "SQ":
                Set("validUntil", req.ValidUntil);
                Set("quoteStatus", req.QuoteStatus);
                Set("lostReason", req.LostReason);
                Set("followUpDate", req.FollowUpDate);
                SetNum("probability", req.Probability);
                break;
            case "SO":
                SetBool("reserveStock", req.ReserveStock);
                SetBool("advanceRequired", req.AdvanceRequired);
                break;
            case "PFI":
                SetNum("advancePct", req.AdvancePct);
                SetBool("showBankDetails", req.ShowBankDetails);
                break;
            case "GRN":
                SetBool("qcPassed", req.QcPassed);
                break;
            case "PR":
                Set("supplierCreditRef", req.SupplierCreditRef);
                break;
            case "SI":
            case "PI":
                // Explicit customer advances / supplier prepayments this invoice settles. Stored on the
                // header extra (no schema column).
                if (req.AdvanceApplications is { Count: > 0 })
                {
                    var arr = new JsonArray();
                    foreach (var a in req.AdvanceApplications)
                        if (a.Amount > 0) arr.Add(JsonSerializer.SerializeToNode(new { docId = a.DocId.ToString(), amount = a.Amount }, WebJson));
                    // If every entry was dropped, no advanceApplications key is written.
                    if (arr.Count > 0) node["advanceApplications"] = arr;
                }
                break;
        }
        return node.Count == 0 ? "{}" : node.ToJsonString();

        // These helpers only ever add or overwrite keys, so base keys that are not named here
        // survive.
        void Set(string key, string? v)
        {
            // Blank strings are skipped and others are trimmed before being stored.
            if (!string.IsNullOrWhiteSpace(v)) node[key] = v.Trim();
        }
        void SetNum(string key, decimal? v)
        {
            // Only positive numbers are written, so a probability or advancePct of zero leaves the
            // key out.
            if (v is > 0) node[key] = v.Value;
        }
        void SetBool(string key, bool? v)
        {
            // False and null write nothing, so an existing true value in the base JSON is never
            // cleared here.
            if (v is true) node[key] = true;
        }
    }

    private static string? NullIfBlank(string? value)
        => string.IsNullOrWhiteSpace(value) ? null : value.Trim();

    /// <summary>
    /// Values are compared without trimming. For example, ["A1", " ", "a1", "B2"] gives "A1, B2",
    /// keeping the first spelling seen.
    /// </summary>
    private static string CompactRefs(IEnumerable<string?> refs)
        => string.Join(", ", refs.Where(r => !string.IsNullOrWhiteSpace(r))
                                  .Select(r => r!).Distinct(StringComparer.OrdinalIgnoreCase));

    /// <summary>
    /// The result is the first non-blank value, trimmed. For example, (null, "  ", " X ") gives
    /// "X", and all-blank input gives "".
    /// </summary>
    private static string FirstFilled(params string?[] values)
        => values.FirstOrDefault(v => !string.IsNullOrWhiteSpace(v))?.Trim() ?? "";

}
