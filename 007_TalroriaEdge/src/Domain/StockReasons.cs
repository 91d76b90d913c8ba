using System.Text.RegularExpressions;

namespace Talroria.Edge.Domain;

// Shared vocabulary for stock-in / stock-out / adjust documents: every note and adjust
// line must say WHY it changed, against this fixed list.
//
// A COUNT_SHORT on an IN line, or an OUT-only / IN-only reason with no direction at
// all, is rejected by the guard below.

public static class StockReasons
{
    public sealed record Reason(string Code, string Label, string AppliesTo);

    // Order is display order. BOTH = explainable in either direction (data correction,
    // revaluation, OTHER).
    public static readonly IReadOnlyList<Reason> All = new[]
    {
        new Reason("COUNT_SHORT", "Count shortage", "OUT"),
        new Reason("COUNT_OVER", "Count surplus", "IN"),
        new Reason("DAMAGED", "Damaged", "OUT"),
        new Reason("EXPIRED", "Expired", "OUT"),
        new Reason("LOST_THEFT", "Lost or stolen", "OUT"),
        new Reason("QUALITY_REJECT", "Quality reject", "OUT"),
        new Reason("SAMPLE", "Sample / marketing use", "OUT"),
        new Reason("INTERNAL_USE", "Internal use", "OUT"),
        new Reason("FOUND", "Found stock", "IN"),
        new Reason("DATA_CORRECTION", "Data entry correction", "BOTH"),
        new Reason("REVALUATION", "Cost revaluation", "BOTH"),
        new Reason("OTHER", "Other (explain)", "BOTH"),
    };

    public static string? Normalize(string? code)
    {
        if (string.IsNullOrWhiteSpace(code)) return null;
        // Spaces and dashes become underscores, so "count short" and "count-short" both map to
        // COUNT_SHORT. The result must still match a listed code exactly.
        var c = code.Trim().ToUpperInvariant().Replace(' ', '_').Replace('-', '_');
        return All.Any(r => r.Code == c) ? c : null;
    }

    // One place the rule lives; fieldPrefix is e.g. "lines[3]" or "lines".
    public static string? Validate(string? reasonCode, string? reasonText, string? direction, string fieldPrefix)
    {
        if (string.IsNullOrWhiteSpace(reasonCode))
            return fieldPrefix + ".reasonCode is required: say why this stock changes.";
        var code = Normalize(reasonCode);
        if (code is null)
            return $"{fieldPrefix}.reasonCode '{reasonCode!.Trim()}' is not a known stock reason ({string.Join(", ", All.Select(r => r.Code))}).";
        var row = All.First(r => r.Code == code);
        // Anything other than IN or OUT, including null, counts as a value-only line. IN-only and
        // OUT-only reasons are then rejected by the second check.
        var dir = direction is "IN" or "OUT" ? direction : "BOTH";
        // A BOTH reason passes on any direction. A one-way reason fails only when the line's
        // direction is the opposite one.
        if (row.AppliesTo != "BOTH" && dir != "BOTH" && row.AppliesTo != dir)
            return $"{fieldPrefix}.reasonCode {code} ({row.Label}) only applies to a stock {(row.AppliesTo == "IN" ? "increase" : "decrease")}.";
        if (row.AppliesTo != "BOTH" && dir == "BOTH")
            return $"{fieldPrefix}.reasonCode {code} ({row.Label}) cannot explain a value-only revaluation.";
        // Three trimmed characters is the shortest explanation accepted for OTHER. Reason text is
        // never checked for any other code.
        if (code == "OTHER" && (reasonText ?? "").Trim().Length < 3)
            return fieldPrefix + ".reasonText is required when the reason is OTHER.";
        return null;
    }
}

// Tax number structure per country of the org; an empty country is treated as UAE.
public static class TaxIdRules
{
    private static readonly Regex Digits15 = new(@"^[0-9]{15}$", RegexOptions.Compiled);
    private static readonly Regex Saudi = new(@"^3[0-9]{14}$", RegexOptions.Compiled);
    /// <summary>
    /// IgnoreCase lets "om" pass as the prefix; the value is not uppercased.
    /// </summary>
    private static readonly Regex Oman = new(@"^OM[0-9]{10}$", RegexOptions.Compiled | RegexOptions.IgnoreCase);
    private static readonly Regex Loose = new(@"^[A-Za-z0-9][A-Za-z0-9 ./\-]{0,39}$", RegexOptions.Compiled);

    public static string? Problem(string? country, string? value)
    {
        var v = value?.Trim();
        // An empty or blank tax number passes, because it is optional here. Only a number that is
        // present gets checked.
        if (string.IsNullOrEmpty(v)) return null;
        var c = (country ?? "").Trim().ToUpperInvariant();
        return c switch
        {
            "" or "AE" => Digits15.IsMatch(v) ? null : "A UAE TRN is exactly 15 digits.",
            "SA" => Saudi.IsMatch(v) ? null : "A Saudi VAT number is 15 digits and starts with 3.",
            "BH" => Digits15.IsMatch(v) ? null : "A Bahrain VAT account number is exactly 15 digits.",
            "OM" => Oman.IsMatch(v) ? null : "An Oman VATIN reads OM followed by 10 digits.",
            _ => Loose.IsMatch(v) ? null : "The tax number may hold letters, digits, spaces, dots, slashes and dashes only (40 characters at most).",
        };
    }

    public static bool IsAcceptable(string? country, string? value) => Problem(country, value) is null;
}

// Receipt and payment vouchers carry optional tax fields inside extra JSON:
//   discountTaxMode — 'before' (tax added on top of the entered amount, total rises)
//     or 'after' (VAT = amount * r / (100 + r) comes out of the entered amount; the
//     total is unchanged). Absent → legacy: the discount posts as entered, no VAT
//     component.
//   discountVatRate — the percent, e.g. 5 for UAE standard rated. Required above 0
//     with 'before' or 'after'.
public static class VoucherDiscountTax
{
    public const string ModeKey = "discountTaxMode";
    public const string RateKey = "discountVatRate";

    public static bool Applies(string docType) => docType is "RV" or "PV";

    // Cheap check: is either key present at all, regardless of JSON validity.
    public static bool Mentions(string? extraJson)
        => !string.IsNullOrEmpty(extraJson)
           && (extraJson.Contains(ModeKey, StringComparison.Ordinal)
               || extraJson.Contains(RateKey, StringComparison.Ordinal));

    // Throws for invalid JSON, an unknown mode, a bad or missing rate, or either key on
    // the wrong doc type.
    public static (VoucherDiscountMode Mode, decimal Rate) Parse(string? extraJson, string docType)
    {
        // Mentions is a substring test, so a key name appearing anywhere, even inside a value,
        // leads to a full parse.
        if (!Mentions(extraJson)) return (VoucherDiscountMode.Legacy, 0m);
        try
        {
            using var doc = System.Text.Json.JsonDocument.Parse(extraJson!);
            var root = doc.RootElement;
            // A key set to JSON null counts as absent. With both keys null the voucher stays
            // legacy, even on a doc type that would otherwise be rejected.
            bool hasMode = root.TryGetProperty(ModeKey, out var modeEl)
                           && modeEl.ValueKind is not (System.Text.Json.JsonValueKind.Undefined
                               or System.Text.Json.JsonValueKind.Null);
            bool hasRate = root.TryGetProperty(RateKey, out var rateEl)
                           && rateEl.ValueKind is not (System.Text.Json.JsonValueKind.Undefined
                               or System.Text.Json.JsonValueKind.Null);
            if (!hasMode && !hasRate) return (VoucherDiscountMode.Legacy, 0m);
            if (!Applies(docType))
                throw new TalroriaPostingException("DISCOUNT_TAX_MODE_NOT_ALLOWED",
                    $"{ModeKey} / {RateKey} are for receipt and payment vouchers only, not {docType}.");
            var mode = VoucherDiscountMode.Legacy;
            if (hasMode)
                mode = (modeEl.ValueKind == System.Text.Json.JsonValueKind.String
                        ? modeEl.GetString()?.Trim().ToLowerInvariant() : null) switch
                {
                    "before" => VoucherDiscountMode.Before,
                    "after" => VoucherDiscountMode.After,
                    "" or null => VoucherDiscountMode.Legacy,
                    _ => throw new TalroriaPostingException("BAD_DOC_EXTRA", docType + " extra.discountTaxMode must be 'before' or 'after'."),
                };
            decimal rate = 0m;
            if (hasRate)
            {
                // GetDecimal throws FormatException, not JsonException, when the number cannot fit
                // a decimal. That exception is not turned into BAD_DOC_EXTRA here.
                if (rateEl.ValueKind == System.Text.Json.JsonValueKind.Number) rate = rateEl.GetDecimal();
                else if (rateEl.ValueKind == System.Text.Json.JsonValueKind.String
                         && decimal.TryParse(rateEl.GetString(),
                             System.Globalization.NumberStyles.Number,
                             System.Globalization.CultureInfo.InvariantCulture, out var parsed)) rate = parsed;
                else throw new TalroriaPostingException("BAD_DOC_EXTRA", docType + " extra.discountVatRate must be a number.");
                if (rate < 0m || rate > 100m)
                    throw new TalroriaPostingException("BAD_DOC_EXTRA", docType + " extra.discountVatRate must be between 0 and 100.");
            }
            // A rate of 0 is allowed only in legacy mode. Before or after with rate 0 or no rate
            // at all is an error.
            if (mode != VoucherDiscountMode.Legacy && rate <= 0m)
            {
                var rateCode = "DISCOUNT_VAT_RATE";
                throw new TalroriaPostingException(rateCode,
                    $"{docType} discount {(mode == VoucherDiscountMode.Before ? "before" : "after")} tax needs extra.{RateKey} above 0 (the VAT percent).");
            }
            // Legacy always reports rate 0, so a rate given without a mode is validated and then
            // dropped.
            return (mode, mode == VoucherDiscountMode.Legacy ? 0m : rate);
        }
        catch (System.Text.Json.JsonException je)
        {
            // Only JSON syntax errors are wrapped here. The posting exceptions thrown above pass
            // through unchanged.
            throw new TalroriaPostingException("BAD_DOC_EXTRA", docType + " extra is not valid JSON: " + je.Message);
        }
    }

    // Whether extra asks for a VAT split (mode before/after with a positive rate).
    // False on an unknown mode or a bad rate, so callers can preview a doc Parse would
    // reject and let Parse produce the error at post time.
    public static bool CarriesVat(string? extraJson, string docType)
    {
        if (!Applies(docType) || !Mentions(extraJson)) return false;
        try
        {
            // Parse can throw only TalroriaPostingException for invalid input, so catching it
            // covers the preview case. Other exceptions still propagate.
            var (mode, rate) = Parse(extraJson, docType);
            return mode != VoucherDiscountMode.Legacy && rate > 0m;
        }
        catch (TalroriaPostingException) { return false; }
    }

    public sealed record TaxCodeRef(Guid Id, string Code, decimal Rate, short? BoxSale, short? BoxPurchase);

    // The first active SR code at the rate, SR5 preferred. Null means nothing at that rate.
    public static async Task<TaxCodeRef?> ResolveTaxCodeAsync(
        Npgsql.NpgsqlConnection conn, Npgsql.NpgsqlTransaction tx, decimal rate, CancellationToken ct)
        => await Dapper.SqlMapper.QueryFirstOrDefaultAsync<TaxCodeRef>(conn, new Dapper.CommandDefinition(
            """
            SELECT id AS Id, code AS Code, rate AS Rate, vat_box_sale AS BoxSale, vat_box_purchase AS BoxPurchase
            FROM tax_code
            WHERE kind = 'SR' AND rate = @Rate AND is_active AND NOT is_deleted
            ORDER BY CASE WHEN code = 'SR5' THEN 0 ELSE 1 END, code
            LIMIT 1
            """, new { Rate = Math.Round(rate, 3) }, tx, cancellationToken: ct));

    public sealed record Parts(decimal DocNet, decimal DocVat, decimal DocGross,
                               decimal BaseNet, decimal BaseVat, decimal BaseGross);

    // Split an entered discount amount. Before: the entered amount is the net, the
    // gross rises by the VAT on top. After: the entered amount is the gross and VAT
    // comes out of it. At rate 0 or mode legacy the whole amount stays net. Base VAT
    // is clamped to the base gross.
    public static Parts Split(FxContext fx, decimal entered, decimal rate, VoucherDiscountMode mode)
    {
        decimal docVat = 0m;
        decimal docGross = entered;
        if (rate > 0m && mode == VoucherDiscountMode.After)
        {
            // VAT comes out of the entered amount. Example: entered 105, rate 5 gives 105 * 5 /
            // 105 = 5, and the gross stays 105.
            docVat = MoneyMath.Round(entered * rate / (100m + rate), fx.DocDecimals);
        }
        else if (rate > 0m && mode == VoucherDiscountMode.Before)
        {
            // VAT goes on top of the entered amount. Example: entered 100, rate 5 gives VAT 5 and
            // gross 105.
            docVat = MoneyMath.Round(entered * rate / 100m, fx.DocDecimals);
            docGross = entered + docVat;
        }
        // Net is derived from gross minus VAT rather than taken from entered. Example in 'after'
        // at 5%: entered 105.00 gives VAT 5.00, net 100.00, gross 105.00.
        var docNet = docGross - docVat;
        var baseGross = fx.ToBase(docGross);
        var baseVat = fx.ToBase(docVat);
        // Gross and VAT are converted to base currency on their own, so rounding can leave base
        // VAT above base gross. The clamp keeps base net from going negative.
        if (baseVat > baseGross) baseVat = baseGross;
        // Base net is derived as base gross minus base VAT, so the base parts always add up even
        // when ToBase rounds gross and VAT separately.
        return new Parts(docNet, docVat, docGross, baseGross - baseVat, baseVat, baseGross);
    }
}
