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
using Talroria.Edge.Domain;
using Talroria.Contracts;

namespace Talroria.Edge.Api;

/// <summary>
/// Document workflow: custom fields, voucher lines, pricing / postings.
/// </summary>
internal static partial class DocsApi
{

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

    /// <summary>Resolves a document's currency header: the transaction code, its decimals, and
    /// the company base's code and decimals, together with the FX rate translation needs.
    /// Base currency: rate 1 or none. Foreign currency: the code must be in the registry and
    /// an explicit rate greater than zero is required; it is never assumed.</summary>
    private static async Task<(DocCurrencyContext Ctx, IResult? Error)> ResolveDocCurrencyAsync(
        NpgsqlConnection conn, NpgsqlTransaction? tx, Guid companyId,
        string docType, string? requestedCurrency, decimal? requestedFxRate, CancellationToken ct)
    {
        var baseCode = (await conn.ExecuteScalarAsync<string?>(new CommandDefinition(
            "SELECT base_currency FROM company WHERE id = @CompanyId",
            new { CompanyId = companyId }, tx, cancellationToken: ct)))?.Trim().ToUpperInvariant();
        // A missing or malformed company base currency falls back to AED, so every document
        // resolves some base code.
        if (string.IsNullOrWhiteSpace(baseCode) || baseCode.Length != 3) baseCode = "AED";

        var (code, codeErr) = ParseCurrency(requestedCurrency, baseCode);
        if (codeErr is not null) return (default!, codeErr);

        // The registry's decimals for both codes.
        var known = (await conn.QueryAsync<CurrencyDecimalsRow>(new CommandDefinition("""
SELECT UPPER(code) AS Code, decimals AS Decimals
FROM currency
WHERE UPPER(code) IN (@Code, @BaseCode) AND NOT is_deleted
""", new { Code = code, BaseCode = baseCode }, tx, cancellationToken: ct))).AsList();

        // Both codes are already trimmed and upper-cased at this point, so this compares canonical
        // forms.
        var isBase = string.Equals(code, baseCode, StringComparison.OrdinalIgnoreCase);
        if (isBase)
        {
            // A base-currency document must send no rate or exactly 1. Decimal equality means
            // 1.000000 also passes, but 0.99 or 3.67 is rejected.
            if (requestedFxRate is not null and not 1m)
                return (default!, PaymentModesApi.Unprocessable("FX_RATE",
                    $"{docType} in the base currency {baseCode} must carry fxRate 1.000000, not {requestedFxRate}."));
            var baseDecimals = CurrencyDecimals(known, baseCode);
            return (new DocCurrencyContext(baseCode, 1m, baseDecimals, baseCode, baseDecimals), null);
        }

        // Only the foreign code must exist in the registry. The base code is not checked here.
        if (known.All(r => !string.Equals(r.Code, code, StringComparison.OrdinalIgnoreCase)))
            return (default!, PaymentModesApi.Unprocessable("UNKNOWN_CURRENCY",
                $"'{code}' is not in this install's currency registry — add it under Settings ▸ Currencies " +
                $"before raising a {docType} in it."));

        // A missing rate is an error, never a default of 1, because a silent 1 would misstate
        // base-currency amounts.
        if (requestedFxRate is null)
            return (default!, PaymentModesApi.Unprocessable("FX_RATE_REQUIRED",
                $"A {code} {docType} needs an exchange rate to {baseCode}; none was supplied. " +
                $"Enter the rate that applies on the voucher date — it is never assumed to be 1."));
        // A zero or negative rate would zero out or flip the sign of translated amounts.
        if (requestedFxRate.Value <= 0)
            return (default!, PaymentModesApi.Unprocessable("FX_RATE",
                $"fxRate {requestedFxRate.Value} must be greater than zero for a {code} {docType}."));
        return (new DocCurrencyContext(code, requestedFxRate.Value,
            CurrencyDecimals(known, code), baseCode, CurrencyDecimals(known, baseCode)), null);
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
