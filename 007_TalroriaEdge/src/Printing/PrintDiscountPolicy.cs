using System.Globalization;
using System.Text.Json;
using Dapper;
using Npgsql;
using Talroria.Contracts;
using Talroria.Edge.Domain;

namespace Talroria.Edge.Printing;

/// <summary>
/// Decides whether a document's discount amounts are allowed onto a printed copy. One policy, so
/// every print surface gives the same answer.
///
/// <para>Three layers, most specific first:
/// <c>doc.extra</c>{"showDiscountOnPrint": true|false} · <c>party.print_discount</c> ("hide"|"show"|empty=follow the company) · <c>print.discounts</c>{"mode": "hide"|"show"}</para>
/// </summary>
public static class PrintDiscountPolicy
{
    /// <summary>Returned when a party's setting is not one of the accepted values.</summary>
    public const string PartySettingError =
        "printDiscount must be empty (follow the company), 'show' or 'hide'.";

    /// <summary>
    /// The key in a document's extra JSON that overrides the party and company settings for that
    /// one document.
    /// </summary>
    public const string DocOverrideKey = "showDiscountOnPrint";

    /// <summary>The <c>extra</c> key holding the after-tax discount amount a document took.</summary>
    public const string AfterTaxKey = "discountAfterTax";

    /// <summary>
    /// Trims and lower-cases the value. Empty, "show" and "hide" come back in that form; anything
    /// else returns null, which callers read as invalid. A null input comes back as "".
    /// </summary>
    public static string? NormalizePartySetting(string? value)
    {
        var v = (value ?? "").Trim().ToLowerInvariant();
        return v is "" or "show" or "hide" ? v : null;
    }

    /// <param name="partySetting">"hide" | "show" | "" (follow the company)</param>
    /// <param name="companyDefault">"hide" | "show"</param>
    public static bool Resolve(bool? docOverride, string? partySetting, string? companyDefault)
    {
        // Any explicit document override wins outright, whether true or false.
        if (docOverride is { } o) return o;
        var p = (partySetting ?? "").Trim().ToLowerInvariant();
        if (p is "show") return true;
        if (p is "hide") return false;
        // Only a company default of "hide" hides the discount. An empty, null or unknown company
        // value shows it.
        return !string.Equals((companyDefault ?? "").Trim(), "hide", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// The document's own override, read from its <c>extra</c> JSON, or <c>null</c> when it has none.
    /// </summary>
    public static bool? ReadDocOverride(string? extraJson)
    {
        // Malformed JSON, a non-object root, or a value that is not a boolean or a "true"/"false"
        // string all count as no override.
        if (string.IsNullOrWhiteSpace(extraJson)) return null;
        try
        {
            using var doc = JsonDocument.Parse(extraJson);
            if (doc.RootElement.ValueKind != JsonValueKind.Object ||
                !doc.RootElement.TryGetProperty(DocOverrideKey, out var v)) return null;
            return v.ValueKind switch
            {
                JsonValueKind.True => true,
                JsonValueKind.False => false,
                JsonValueKind.String => bool.TryParse(v.GetString(), out var b) ? b : null,
                _ => null,
            };
        }
        catch (JsonException) { return null; }
    }

    /// <summary>
    /// The after-tax discount amount a document took, or <c>null</c> when it took none.
    /// </summary>
    public static decimal? ReadAfterTaxDiscount(string? extraJson)
    {
        if (string.IsNullOrWhiteSpace(extraJson)) return null;
        try
        {
            using var doc = JsonDocument.Parse(extraJson);
            if (doc.RootElement.ValueKind != JsonValueKind.Object ||
                !doc.RootElement.TryGetProperty(AfterTaxKey, out var v)) return null;
            decimal amt;
            if (v.ValueKind == JsonValueKind.Number)
            {
                // TryGetDecimal, not GetDecimal: GetDecimal throws on a number that will not fit.
                if (!v.TryGetDecimal(out amt)) return null;
            }
            else if (v.ValueKind != JsonValueKind.String ||
                     !decimal.TryParse(v.GetString(), NumberStyles.Number, CultureInfo.InvariantCulture, out amt))
            {
                return null;
            }
            // A zero or negative amount is treated as no after-tax discount.
            return amt > 0m ? amt : null;
        }
        catch (JsonException) { return null; }
    }

    /// <summary>
    /// An empty setting, bad JSON, or a mode outside the known set all fall back to the defaults,
    /// so a bad stored value cannot break printing.
    /// </summary>
    public static PrintDiscountSettingsDto ParseCompanySetting(string? json)
    {
        if (string.IsNullOrWhiteSpace(json)) return PrintDiscountSettingsDto.Defaults;
        try
        {
            var dto = (JsonSerializer.Deserialize<PrintDiscountSettingsDto>(json, new JsonSerializerOptions(JsonSerializerDefaults.Web))
                       ?? PrintDiscountSettingsDto.Defaults).Normalized();
            return PrintDiscountSettingsDto.Modes.Contains(dto.Mode) ? dto : PrintDiscountSettingsDto.Defaults;
        }
        catch (JsonException) { return PrintDiscountSettingsDto.Defaults; }
    }

    public static async Task<PrintDiscountSettingsDto> LoadCompanySettingAsync(
        NpgsqlConnection conn, Guid companyId, CancellationToken ct) => ParseCompanySetting(
        await conn.ExecuteScalarAsync<string?>(new CommandDefinition(
            "SELECT value::text FROM app_setting WHERE company_id = @CompanyId AND key = @Key AND NOT is_deleted",
            new { CompanyId = companyId, Key = "print.discounts" },
            cancellationToken: ct)));

    /// <summary>
    /// Resolves for one document: its own <c>extra</c> override, then the party's, then the
    /// company's.
    /// </summary>
    public static async Task<bool> ResolveForDocAsync(
        NpgsqlConnection conn, Guid companyId, Guid docId, CancellationToken ct)
    {
        // The left join keeps a document that has no party; its party setting is then null and it
        // follows the company. A document that is not found, or belongs to another company, has no
        // row, so the company setting alone decides.
        var row = await conn.QuerySingleOrDefaultAsync<(string? Extra, string? PartySetting)?>(new CommandDefinition("""
            SELECT d.extra::text AS Extra, p.print_discount AS PartySetting
            FROM doc d LEFT JOIN party p ON p.id = d.party_id
            WHERE d.id = @DocId AND d.company_id = @CompanyId
            """, new { DocId = docId, CompanyId = companyId }, cancellationToken: ct));
        var company = await LoadCompanySettingAsync(conn, companyId, ct);
        return Resolve(ReadDocOverride(row?.Extra), row?.PartySetting, company.Mode);
    }

    /// <summary>
    /// The unit rate printed for a line: when any discount touched it (its own or the document's),
    /// its taxable amount per unit rounded to four places; otherwise, or with no quantity, its rate.
    /// </summary>
    public static decimal NetPrintedRate(
        decimal qty, decimal rate, decimal? discPct, decimal? discAmt, decimal lineTaxable, decimal docDiscount)
    {
        // Any non-zero discount, negative included, counts. A zero quantity returns the list rate
        // so the division never runs.
        var discounted = docDiscount != 0m || discPct.GetValueOrDefault() != 0m || discAmt.GetValueOrDefault() != 0m;
        if (!discounted || qty == 0m) return rate;
        // Example: taxable 95 over quantity 3 prints 31.6667.
        return MoneyMath.Round4(lineTaxable / qty);
    }

    /// <summary>
    /// The totals block as printed. With the discount hidden the subtotal is the taxable amount and
    /// no discount line shows; a positive after-tax discount also prints the total before it.
    /// </summary>
    public static PrintedTotals ShapeTotals(
        bool showDiscount, decimal subtotal, decimal docDiscount,
        decimal taxable, decimal vat,
        decimal rounding, decimal grandTotal, decimal? afterTax)
    {
        // A zero or negative after-tax amount prints nothing.
        var printed = afterTax is > 0m ? afterTax : null;
        // When the discount is hidden, the subtotal shown is the already-discounted taxable
        // amount, so the figures still add up with no discount line.
        var gross = showDiscount ? subtotal : taxable;
        var disc = showDiscount && docDiscount != 0m ? (decimal?)docDiscount : null;
        // Takes the rounding back out and adds the discount back, giving the total before the
        // after-tax discount. Example: grand total 100, rounding 0.2, after-tax discount 5 gives
        // 104.8.
        var beforeAfterTax = printed is null ? null : (decimal?)(grandTotal - rounding + printed);

        return new PrintedTotals(gross, disc, printed, beforeAfterTax);
    }

    public sealed record PrintedTotals(
        decimal Subtotal,
        decimal? Discount,
        decimal? DiscountAfterTax,
        decimal? TotalBeforeAfterTaxDiscount);
}
