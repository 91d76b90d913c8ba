/*
 * Helper steps for document submission that build and merge the JSON "extra" objects kept on
 * document headers and lines, validate codes, dates and currencies, and look up cost and discount
 * figures inside the caller's open transaction. The header extra is built by BuildDocExtra and
 * then passed, as a JSON string, through AddDocTypeHeaderExtra, AddCustomFieldExtraAsync and
 * AddRcmDocExtra; each one parses it, adds keys and serialises it again. Because of that chain,
 * each later step keeps the keys earlier steps wrote and overwrites only its own. Every database
 * helper takes the same connection and transaction, so its reads see rows already written earlier
 * in that transaction.
 */
using System.Data;
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;
using Dapper;
using Microsoft.AspNetCore.Http.HttpResults;
using Microsoft.Extensions.Options;
using Npgsql;
using Talroria.Edge.Auth;
using Talroria.Edge.Compliance;
using Talroria.Edge.Database;
using Talroria.Edge.Domain;
using Talroria.Contracts;

namespace Talroria.Edge.Api;

/// <summary>
/// Document workflow: custom fields, voucher lines, pricing / postings.
/// </summary>
internal static partial class DocsApi
{
    /// <summary>
    /// Returns the moving average recorded on the item's newest non-deleted stock ledger row,
    /// ordered by posted_at and then row_version. When there is no such row, or its mavg_after is
    /// null, zero or negative, it returns standardCost instead. Example: a last mavg_after of 12.5
    /// gives 12.5; a last value of 0 with standardCost 10 gives 10. Either result passes through
    /// MoneyMath.Round4.
    /// </summary>
    private static async Task<decimal> DefaultInventoryCostAsync(NpgsqlConnection conn, NpgsqlTransaction tx, Guid companyId, Guid itemId, decimal standardCost, CancellationToken ct)
    {
        var cost = await conn.ExecuteScalarAsync<decimal?>(new CommandDefinition("""
SELECT mavg_after
FROM stock_ledger
WHERE company_id = @CompanyId AND item_id = @ItemId AND NOT is_deleted
ORDER BY posted_at DESC, row_version DESC
LIMIT 1
""", new { CompanyId = companyId, ItemId = itemId }, tx, cancellationToken: ct));
        return MoneyMath.Round4((cost ?? 0) > 0 ? cost!.Value : standardCost);
    }

    /// <summary>
    /// A null code means no account was given, so there is nothing to check. Otherwise the account
    /// must exist for the company, not be deleted and not be a group, and it must be active unless
    /// the session setting talroria.allow_inactive is 'ALL'. Stored codes are upper-cased before
    /// the comparison, so a match needs accountCode already in upper case. The validation error
    /// quotes the line index as given.
    /// </summary>
    private static async Task<IResult?> ValidateInventoryPostingAccountAsync(NpgsqlConnection conn, NpgsqlTransaction tx, Guid companyId, string? accountCode, int index, CancellationToken ct)
    {
        if (accountCode is null) return null;
        var exists = await conn.ExecuteScalarAsync<bool>(new CommandDefinition("""
SELECT EXISTS (
    SELECT 1
    FROM account
    WHERE company_id = @CompanyId AND UPPER(code) = @Code
      AND (is_active OR COALESCE(current_setting('talroria.allow_inactive', true), '') = 'ALL') AND NOT is_group AND NOT is_deleted
)
""", new { CompanyId = companyId, Code = accountCode }, tx, cancellationToken: ct));
        return exists ? null : ApiErrors.Validation($"lines[{index}].accountCode '{accountCode}' is not an active posting account.");
    }

    private static string? NormalizeInventoryDirection(string? value)
    {
        var code = NormalizePostingCodeOrNull(value);
        // Only these four codes pass. Any other value, and anything NormalizePostingCodeOrNull
        // maps to null, yields null.
        return code is "IN" or "OUT" or "REVALUE_UP" or "REVALUE_DOWN" ? code : null;
    }

    /// <summary>
    /// Normalises an optional date to yyyy-MM-dd. Empty/null is absent; anything else
    /// must be a real calendar date.
    /// </summary>
    private static (string? Value, IResult? Error) ParseOptionalDate(string? value, string field)
    {
        // Whitespace-only input counts as absent and gives neither a value nor an error. Parsing
        // uses the invariant culture, and a parsed date is always re-emitted in yyyy-MM-dd form.
        if (string.IsNullOrWhiteSpace(value)) return (null, null);
        return DateOnly.TryParse(value.Trim(), CultureInfo.InvariantCulture, DateTimeStyles.None, out var d)
            ? (d.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture), null)
            : (null, ApiErrors.Validation($"{field} must be a valid date."));
    }

    /// <summary>
    /// Normalises a requested document currency: blank → the fallback currency;
    /// anything else must be a 3-letter ISO code.
    /// </summary>
    private static (string Code, IResult? Error) ParseCurrency(string? value, string fallback = "AED")
    {
        // A supplied code is trimmed and upper-cased, so " usd " becomes "USD". The fallback is
        // used exactly as passed, so it must already be three upper-case letters to pass the check
        // below. A failure returns an empty code together with the error, for example for "US1".
        var code = string.IsNullOrWhiteSpace(value) ? fallback : value.Trim().ToUpperInvariant();
        return code.Length == 3 && code.All(c => c is >= 'A' and <= 'Z')
            ? (code, null)
            : ("", ApiErrors.Validation("currency must be a 3-letter ISO code."));
    }

    /// <summary>
    /// Decimal places of a currency as registered in this install; unknown → 2.
    /// </summary>
    private static async Task<int> CurrencyDecimalsAsync(NpgsqlConnection conn, NpgsqlTransaction tx, string code, CancellationToken ct)
    {
        var d = await conn.ExecuteScalarAsync<int?>(new CommandDefinition("SELECT decimals FROM currency WHERE UPPER(code) = @Code AND NOT is_deleted",
            new { Code = code.Trim().ToUpperInvariant() }, tx, cancellationToken: ct));
        // A currency missing from the registry is treated as 2 decimals before
        // MoneyMath.NormalizeDecimals is applied.
        return MoneyMath.NormalizeDecimals(d ?? 2);
    }

    /// <summary>
    /// The document's money context. Transacting in the base currency needs no exchange
    /// rate — an absent one IS 1 — and any other quoted rate is refused.
    /// A transaction currency must be registered, and must come with a positive rate: the
    /// rate is never assumed.
    /// </summary>
    private static async Task<(DocCurrencyContext? Ctx, IResult? Error)> ResolveDocCurrencyAsync(
        NpgsqlConnection conn, NpgsqlTransaction tx, Guid companyId, string docType,
        string? requestedCurrency, decimal? requestedFxRate, CancellationToken ct)
    {
        // The company's base currency is trimmed and upper-cased. Null, blank or
        // non-three-character values fall back to "AED".
        var baseCode = (await conn.ExecuteScalarAsync<string?>(new CommandDefinition(
            "SELECT base_currency FROM company WHERE id = @CompanyId", new { CompanyId = companyId }, tx, cancellationToken: ct)))?.Trim().ToUpperInvariant();
        if (string.IsNullOrWhiteSpace(baseCode) || baseCode.Length != 3) baseCode = "AED";

        // The requested currency defaults to the base currency, so an omitted currency takes the
        // base-currency path below.
        var (code, codeError) = ParseCurrency(requestedCurrency, baseCode);
        if (codeError is not null) return (null, codeError);

        // Only the two registry rows this needs.
        var known = (await conn.QueryAsync<CurrencyDecimalsRow>(new CommandDefinition(
            "SELECT UPPER(code) AS Code, decimals AS Decimals\r\n" +
            "FROM currency\r\n" +
            "WHERE UPPER(code) IN (@Code, @BaseCode) AND NOT is_deleted",
            new { Code = code, BaseCode = baseCode }, tx, cancellationToken: ct))).AsList();

        // In the base currency the rate may be omitted or given as 1. Decimal equality ignores
        // scale, so 1.000000 is accepted, while 3.6725 is refused. The base currency does not have
        // to appear in the registry rows fetched above.
        if (string.Equals(code, baseCode, StringComparison.OrdinalIgnoreCase))
        {
            if (requestedFxRate is not null && requestedFxRate.Value != 1m)
                return (null, PaymentModesApi.Unprocessable("FX_RATE", $"{docType} in the base currency {baseCode} must carry fxRate 1.000000, not {requestedFxRate.Value}."));
            var decimals = known.Decimals(baseCode);
            return (new DocCurrencyContext(baseCode, 1m, decimals, baseCode, decimals), null);
        }

        // The registry check comes before the rate checks. An unregistered currency is therefore
        // reported as UNKNOWN_CURRENCY even when the rate is also missing.
        if (known.All(c => !string.Equals(c.Code, code, StringComparison.OrdinalIgnoreCase)))
        {
            return (null, PaymentModesApi.Unprocessable("UNKNOWN_CURRENCY",
                $"'{code}' is not in this install's currency registry — add it under Settings ▸ Currencies " +
                $"before raising a {docType} in it."));
        }
        if (requestedFxRate is null)
        {
            return (null, PaymentModesApi.Unprocessable("FX_RATE_REQUIRED",
                $"A {code} {docType} needs an exchange rate to {baseCode}; none was supplied. " +
                $"Enter the rate that applies on the voucher date — it is never assumed to be 1."));
        }
        // A rate that is zero or negative is refused. Any positive rate is taken as given, with no
        // range check.
        if (requestedFxRate <= 0m)
            return (null, PaymentModesApi.Unprocessable("FX_RATE", $"fxRate {requestedFxRate.Value} must be greater than zero for a {code} {docType}."));

        return (new DocCurrencyContext(code, requestedFxRate.Value, known.Decimals(code), baseCode, known.Decimals(baseCode)), null);
    }

    /// <summary>
    /// The discount to carry by MONEY on a return against its origin. Null = no cap
    /// applies: the origin is not an eligible submitted invoice in the same currency,
    /// or it carried no document-level discount.
    /// </summary>
    private static async Task<decimal?> ReturnDiscountCapAsync(NpgsqlConnection conn, NpgsqlTransaction tx, Guid companyId, string docType, Guid originId, Guid? selfId, decimal returnGross, string currency, int decimals, CancellationToken ct)
    {
        // The origin's gross adds its after-tax document discount back onto grand_total. A blank
        // or missing discountAfterTax counts as 0. Example: grand_total 950 with discountAfterTax
        // 50 gives Gross 1000 and Discount 50.
        var origin = await conn.QuerySingleOrDefaultAsync<ReturnOriginRow>(new CommandDefinition(
            "SELECT doc_type AS DocType, status AS Status, currency AS Currency,\r\n" +
            "       grand_total + COALESCE(NULLIF(extra->>'discountAfterTax', '')::numeric, 0) AS Gross,\r\n" +
            "       COALESCE(NULLIF(extra->>'discountAfterTax', '')::numeric, 0) AS Discount\r\n" +
            "FROM doc WHERE id = @Id AND company_id = @CompanyId AND NOT is_deleted",
            new { Id = originId, CompanyId = companyId }, tx, cancellationToken: ct));
        // For an SR the origin must be an SI; for any other docType it must be a PI. The origin
        // must also be submitted or amended, carry a positive discount and gross, and share the
        // return's currency after trimming, ignoring case. Failing any of these means no cap.
        if (origin is null || origin.DocType != (docType == "SR" ? "SI" : "PI")
            || origin.Status is not ("SUBMITTED" or "AMENDED") || origin.Discount <= 0m || origin.Gross <= 0m
            || !string.Equals(origin.Currency?.Trim(), currency?.Trim(), StringComparison.OrdinalIgnoreCase))
            return null;
        // Returns already carved from the origin (excluding this one, when amending a return):
        // the remainder stays honest across a run of credits, never doubled, never negative.
        var carried = await conn.QuerySingleAsync<(decimal Money, decimal Gross)>(new CommandDefinition(
            "SELECT COALESCE(SUM(COALESCE(NULLIF(extra->>'discountAfterTax', '')::numeric, 0)), 0),\r\n" +
            "       COALESCE(SUM(grand_total + COALESCE(NULLIF(extra->>'discountAfterTax', '')::numeric, 0)), 0)\r\nFROM doc\r\n" +
            "WHERE company_id = @CompanyId AND ref_doc_id = @Origin AND doc_type = @Type AND status IN ('SUBMITTED', 'AMENDED')\r\n" +
            "  AND NOT is_deleted AND id <> COALESCE(@Self, '00000000-0000-0000-0000-000000000000'::uuid)",
            new { CompanyId = companyId, Origin = originId, Type = docType, Self = selfId }, tx, cancellationToken: ct));
        // The part of the origin discount not yet carried by earlier returns, floored at zero. It
        // stays at zero even if earlier returns together carried more than the origin discount.
        var remaining = Math.Max(0m, origin.Discount - carried.Money);
        // Once the carved gross covers the origin, the remainder goes
        // with it — rounded shares of a fully-returned invoice never strand a cent.
        var fullyReturned = carried.Gross + returnGross >= origin.Gross - MoneyMath.HalfUnit(decimals);
        // A partial return takes a pro-rata share: origin discount × return gross / origin gross,
        // rounded to the currency's decimals. A full return takes whatever remains. Example:
        // origin gross 300 with discount 10 and three returns of 100 each gives 3.33, then 3.33,
        // then the remaining 3.34.
        var share = fullyReturned
            ? remaining
            : MoneyMath.Round(origin.Discount * returnGross / origin.Gross, decimals);
        // The share is capped by the remainder, so a late partial return can never take more than
        // is left.
        return Math.Min(share, remaining);
    }

    /// <summary>
    /// Header-level, document-type-specific custom fields. They live in one keyed
    /// JSON object so every voucher type can carry its own business fields without
    /// introducing a table per voucher type.
    /// </summary>
    private static string BuildDocExtra(
        string? costCenterCode,
        string? paymentTermCode,
        string? priceListCode,
        string? salespersonCode,
        string? buyerCode,
        string? bankAccountCode,
        decimal? landedCost = null,
        string? supplierInvoiceNo = null,
        string? supplierInvoiceDate = null,
        string? jobCenterCode = null,
        string? projectCenterCode = null)
    {
        // Keys are added in a fixed order, and an empty result is written as the literal "{}"
        // rather than being serialised.
        var extra = new Dictionary<string, object?>();
        AddExtra(extra, "costCenterCode", costCenterCode);
        AddExtra(extra, "jobCenterCode", jobCenterCode);
        AddExtra(extra, "projectCenterCode", projectCenterCode);
        AddExtra(extra, "paymentTermCode", paymentTermCode);
        AddExtra(extra, "priceListCode", priceListCode);
        AddExtra(extra, "salespersonCode", salespersonCode);
        AddExtra(extra, "buyerCode", buyerCode);
        AddExtra(extra, "bankAccountCode", bankAccountCode);
        // PI landed cost, only when positive.
        if (landedCost > 0m) extra["landedCost"] = landedCost.Value;
        // The vendor's own invoice number/date (PI).
        AddExtra(extra, "supplierInvoiceNo", supplierInvoiceNo);
        AddExtra(extra, "supplierInvoiceDate", supplierInvoiceDate);
        return extra.Count == 0 ? "{}" : JsonSerializer.Serialize(extra, WebJson);
    }

    private static string AddDocTypeHeaderExtra(string extraJson, string docType, DocSubmitRequest req)
    {
        // Parsing the JSON literal null yields no node, and that case is replaced by an empty
        // object.
        var node = JsonNode.Parse(extraJson)?.AsObject() ?? [];

        // Only an explicit opt-out of stock updates is recorded.
        if (docType is "SI" or "SR" or "PI" or "PR" && req.UpdateStock is false)
            node["updateStock"] = false;

        switch (docType)
        {
            case "DN":
                AddString(node, "vehicleNo", req.VehicleNo);
                AddString(node, "gatePassNo", req.GatePassNo);
                AddString(node, "receivedBy", req.ReceivedBy);
                break;
            case "SQ":
                AddString(node, "validUntil", req.ValidUntil);
                AddString(node, "quoteStatus", req.QuoteStatus);
                AddString(node, "lostReason", req.LostReason);
                AddString(node, "followUpDate", req.FollowUpDate);
                AddNumber(node, "probability", req.Probability);
                break;
            case "SO":
                AddBool(node, "reserveStock", req.ReserveStock);
                AddBool(node, "advanceRequired", req.AdvanceRequired);
                break;
            case "PFI":
                AddNumber(node, "advancePct", req.AdvancePct);
                AddBool(node, "showBankDetails", req.ShowBankDetails);
                break;
            case "GRN":
                AddBool(node, "qcPassed", req.QcPassed);
                break;
            case "PR":
                AddString(node, "supplierCreditRef", req.SupplierCreditRef);
                break;
            case "SI":
            case "PI":
                // Applications with a zero or negative amount are dropped, and docId is stored as
                // a string. The array is written only when at least one application remains, so an
                // all-zero list leaves any existing advanceApplications untouched.
                if (req.AdvanceApplications is { Count: > 0 })
                {
                    var apps = new JsonArray();
                    foreach (var app in req.AdvanceApplications)
                    {
                        if (app.Amount > 0m)
                            apps.Add(JsonSerializer.SerializeToNode(new { docId = app.DocId.ToString(), amount = app.Amount }, WebJson));
                    }
                    if (apps.Count > 0) node["advanceApplications"] = apps;
                }
                break;
        }

        // The result is serialised with default JsonNode options, not WebJson.
        return node.Count == 0 ? "{}" : node.ToJsonString();
    }

    private static async Task<string> AddCustomFieldExtraAsync(
        NpgsqlConnection conn,
        NpgsqlTransaction tx,
        Guid companyId,
        string docType,
        string extraJson,
        IReadOnlyDictionary<string, string?>? values,
        CancellationToken ct)
    {
        // Both exits here, no values and no configured fields, return the input unchanged.
        if (values is null || values.Count == 0) return extraJson;
        var configured = (await conn.QueryAsync<string>(new CommandDefinition("""
SELECT field_key FROM custom_field
WHERE company_id = @CompanyId AND scope = 'DOCUMENT' AND scope_key = @DocType
  AND is_active AND NOT is_deleted
""", new { CompanyId = companyId, DocType = docType }, tx, cancellationToken: ct))).ToHashSet(StringComparer.Ordinal);
        // Only keys configured as active DOCUMENT-scope fields for this document type are
        // accepted.
        if (configured.Count == 0) return extraJson;

        var root = JsonNode.Parse(extraJson)?.AsObject() ?? new JsonObject();
        var custom = root["custom"]?.AsObject() ?? new JsonObject();
        // Keys are trimmed and lower-cased, then matched ordinally against field_key, so
        // configured keys must be stored in lower case to match. If two incoming keys normalise to
        // the same key, the one enumerated later wins.
        foreach (var (key, rawValue) in values)
        {
            // Entries already in "custom" are kept unless overwritten here.
            var normalized = (key ?? "").Trim().ToLowerInvariant();
            if (!CustomFieldsApi.IsValidKey(normalized) || !configured.Contains(normalized)) continue;
            var value = (rawValue ?? "").Trim();
            // A blank value deletes the field. Other values are trimmed and cut to 2000
            // characters.
            if (value.Length == 0) custom.Remove(normalized);
            else custom[normalized] = value.Length > 2000 ? value[..2000] : value;
        }
        // An emptied "custom" object is removed rather than stored as {}.
        if (custom.Count == 0) root.Remove("custom");
        else root["custom"] = custom;
        return root.Count == 0 ? "{}" : root.ToJsonString();
    }

    private static string AddRcmDocExtra(string extraJson, IReadOnlyList<ResolvedItemLine> rcmLines)
    {
        // Any RCM line marks the document with rcmApplied, even when no line has a statement.
        if (rcmLines.Count == 0) return extraJson;
        var root = JsonNode.Parse(extraJson)?.AsObject() ?? new JsonObject();
        // Distinct non-blank statements in each language are joined with single spaces, in line
        // order. Two lines with the same English statement contribute it once.
        var stmtEn = rcmLines.Select(l => l.RcmStatementEn).Where(s => !string.IsNullOrWhiteSpace(s)).Distinct().ToList();
        var stmtAr = rcmLines.Select(l => l.RcmStatementAr).Where(s => !string.IsNullOrWhiteSpace(s)).Distinct().ToList();
        root["rcmApplied"] = true;
        if (stmtEn.Count > 0) root["rcmStatementEn"] = string.Join(" ", stmtEn);
        if (stmtAr.Count > 0) root["rcmStatementAr"] = string.Join(" ", stmtAr);
        return root.ToJsonString();
    }

    /// <summary>
    /// Writes cost, job and project centre codes into an extra JSON object;
    /// a null code leaves the existing value untouched.
    /// </summary>
    private static string WithLineCentres(string extraJson, string? cost, string? job, string? project)
    {
        // Only a null code is skipped. An empty string still overwrites the stored value. Blank
        // input JSON is treated as an empty object.
        if (cost is null && job is null && project is null) return extraJson;
        var root = JsonNode.Parse(string.IsNullOrWhiteSpace(extraJson) ? "{}" : extraJson)?.AsObject() ?? new JsonObject();
        if (cost is not null) root["costCenterCode"] = cost;
        if (job is not null) root["jobCenterCode"] = job;
        if (project is not null) root["projectCenterCode"] = project;
        return root.ToJsonString();
    }

    private static (string ExtraJson, IResult? Invalid) BuildLineExtra(string docType, Guid? refDocId, DocSubmitLine line, int lineNo, string? rcmStatementEn = null, string? rcmStatementAr = null, string? jobCenterCode = null)
    {
        var extra = new Dictionary<string, object?>();
        AddExtra(extra, "jobCenterCode", jobCenterCode);
        // An explicitly passed RCM statement takes precedence over the one on the line.
        AddExtra(extra, "rcmStatementEn", rcmStatementEn ?? line.RcmStatementEn);
        AddExtra(extra, "rcmStatementAr", rcmStatementAr ?? line.RcmStatementAr);
        AddExtra(extra, "discountDetailId", line.DiscountDetailId);
        AddExtra(extra, "discountReason", line.DiscountReason);
        // Only a true flag is stored; false and null leave the key out.
        if (line.AddedAtBilling == true) extra["addedAtBilling"] = true;
        // Documents other than SR get no return fields and are never rejected here.
        if (docType != "SR") return (extra.Count == 0 ? "{}" : JsonSerializer.Serialize(extra, WebJson), null);

        // A return is standalone when it references neither an origin document nor an origin line.
        // Only standalone returns must state a reason code and an action.
        var standaloneReturn = refDocId is null && line.RefLineId is null;
        var reasonCode = NullIfBlank(line.ReturnReasonCode);
        var action = NormalizeReturnAction(line.ReturnAction);
        // A supplied action that does not normalise is rejected even on a linked return. This
        // includes a whitespace-only action, which normalises to null but is still not null on the
        // line. Indexes in messages are lineNo - 1, so lineNo is 1-based.
        if (line.ReturnAction is not null && action is null)
            return ("{}", ApiErrors.Validation($"lines[{lineNo - 1}].returnAction must be RESTOCK or SCRAP."));
        if (standaloneReturn && reasonCode is null)
            return ("{}", ApiErrors.Validation($"lines[{lineNo - 1}].returnReasonCode is required for standalone {docType}."));
        if (standaloneReturn && action is null)
            return ("{}", ApiErrors.Validation($"lines[{lineNo - 1}].returnAction is required for standalone {docType}."));
        AddExtra(extra, "returnReasonCode", reasonCode);
        AddExtra(extra, "returnAction", action);
        return (extra.Count == 0 ? "{}" : JsonSerializer.Serialize(extra, WebJson), null);
    }

    private static string? NormalizeReturnAction(string? action)
    {
        // Matching is trimmed and ignores case, so " scrap " yields "SCRAP". Blank input and
        // unknown values both give null.
        if (string.IsNullOrWhiteSpace(action)) return null;
        return action.Trim().ToUpperInvariant() switch
        {
            "RESTOCK" => "RESTOCK",
            "SCRAP" => "SCRAP",
            _ => null,
        };
    }
}
