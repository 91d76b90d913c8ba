/*
 * Sorts garage invoice lines into display sections and totals each section. FactsOf turns raw item
 * fields and optional JSON flags into a facts record, and Classify applies a fixed precedence to
 * that record to pick a kind. Key, Order and the label methods map a kind to a section key, a sort
 * position and English and Arabic headings. Sections groups priced lines by kind, sums each group
 * and sorts the groups by the enum's numeric value. The only shared state is the read-only list of
 * hour units.
 */
using System.Text.Json;
using Talroria.Contracts;

namespace Talroria.Edge.Domain.Garage;

/// <summary>One rendered section.</summary>
/// <param name="Kind">Line kind.</param>
/// <param name="Count">Line count.</param>
/// <param name="Taxable">Taxable sum.</param>
/// <param name="Vat">VAT sum.</param>
/// <param name="Total">Total sum.</param>
public sealed record GarageLineSection(GarageLineKind Kind, int Count, decimal Taxable, decimal Vat, decimal Total);

/// <summary>Pure line classification.</summary>
public static class GarageLineKinds
{
    /// <summary>
    /// Codes are trimmed and upper-cased before an ordinal match, so " hrs " counts as an hour
    /// unit.
    /// </summary>
    private static readonly string[] HourUnits = ["HR", "HRS", "H", "HOUR", "HOURS"];

    /// <summary>True when the UOM is an hour unit.</summary>
    /// <param name="uomCode">UOM code.</param>
    /// <returns>True for hour units.</returns>
    public static bool IsHourUnit(string? uomCode)
        => uomCode is not null && HourUnits.Contains(uomCode.Trim().ToUpperInvariant(), StringComparer.Ordinal);

    /// <summary>Builds facts from raw fields.</summary>
    /// <param name="itemType">Item type.</param>
    /// <param name="itemCode">Item code.</param>
    /// <param name="itemGroupCode">Item group code.</param>
    /// <param name="uomCode">UOM code.</param>
    /// <param name="itemExtraGarageJson">ItemExtraGarage JSON.</param>
    /// <param name="addedAtBilling">Bill-time-added flag.</param>
    /// <returns>Facts.</returns>
    public static GarageLineFacts FactsOf(
        string? itemType,
        string? itemCode,
        string? itemGroupCode,
        string? uomCode,
        string? itemExtraGarageJson = null,
        bool addedAtBilling = false)
    {
        // Both values keep these defaults when the JSON is absent, blank, malformed or not an
        // object.
        decimal? standardHours = null;
        var labourFlag = false;
        if (!string.IsNullOrWhiteSpace(itemExtraGarageJson))
        {
            try
            {
                // The parsed document is disposed when the block ends; a JsonException from
                // parsing is caught below.
                using var doc = JsonDocument.Parse(itemExtraGarageJson!);
                // A root that is an array, string or number leaves both defaults in place.
                if (doc.RootElement.ValueKind is JsonValueKind.Object)
                {
                    // Only a JSON number that fits a decimal is kept, so "stdHours": "2" given as
                    // a string is ignored.
                    if (doc.RootElement.TryGetProperty("stdHours", out var sh) &&
                        sh.ValueKind is JsonValueKind.Number &&
                        sh.TryGetDecimal(out var h))
                    {
                        standardHours = h;
                    }

                    // Only a literal true sets the flag; "true" as a string or the number 1 does
                    // not.
                    labourFlag = doc.RootElement.TryGetProperty("labour", out var lab) &&
                                 lab.ValueKind is JsonValueKind.True;
                }
            }
            catch (JsonException)
            {
                // Malformed JSON degrades to false and null.
            }
        }

        // The excess flag is set when the trimmed item code equals GAR-EXCESS, ignoring case.
        return new GarageLineFacts(
            itemType,
            GarageCodes.IsSubworkItem(itemCode, itemGroupCode),
            uomCode,
            standardHours,
            labourFlag,
            string.Equals(itemCode?.Trim(), "GAR-EXCESS", StringComparison.OrdinalIgnoreCase),
            addedAtBilling);
    }

    /// <summary>Precedence rule.</summary>
    public static GarageLineKind Classify(GarageLineFacts f)
    {
        // The checks run in a fixed order and the first match wins, so a STOCK item added at
        // billing becomes Counter, not Part.
        if (f.AddedAtBilling)
        {
            return GarageLineKind.Counter;
        }

        // The item type is trimmed and compared ignoring case, so " stock" also matches.
        if (string.Equals(f.ItemType?.Trim(), "STOCK", StringComparison.OrdinalIgnoreCase))
        {
            return GarageLineKind.Part;
        }

        // This runs before the labour test, so an excess line with UOM HR is classed as Other.
        if (f.IsSubwork || f.IsExcess)
        {
            return GarageLineKind.Other;
        }

        // Any one signal is enough: stdHours 1.5 with UOM EA gives Labour. A stdHours of 0 or less
        // does not count.
        if (IsHourUnit(f.UomCode) || (f.StandardHours is > 0) || f.LabourFlag)
        {
            return GarageLineKind.Labour;
        }

        // This is the fallback when none of the earlier checks match.
        return GarageLineKind.Service;
    }

    /// <summary>Section key.</summary>
    public static string Key(GarageLineKind kind) => kind switch
    {
        GarageLineKind.Service => "SERVICES",
        GarageLineKind.Labour => "LABOUR",
        GarageLineKind.Part => "PARTS",
        GarageLineKind.Counter => "COUNTER",
        _ => "OTHER",
    };

    /// <summary>Fixed display order.</summary>
    public static int Order(GarageLineKind kind) => (int)kind;

    /// <summary>English heading.</summary>
    public static string LabelEn(GarageLineKind kind) => kind switch
    {
        GarageLineKind.Service => "Services",
        GarageLineKind.Labour => "Labour",
        GarageLineKind.Part => "Parts",
        GarageLineKind.Counter => "Other items",
        _ => "Other work",
    };

    /// <summary>Arabic heading.</summary>
    public static string LabelAr(GarageLineKind kind) => kind switch
    {
        GarageLineKind.Service => "الخدمات",
        GarageLineKind.Labour => "أجور العمل",
        GarageLineKind.Part => "قطع الغيار",
        GarageLineKind.Counter => "أصناف أخرى",
        _ => "أعمال أخرى",
    };

    /// <summary>Bilingual heading.</summary>
    public static string Label(GarageLineKind kind) => $"{LabelEn(kind)} · {LabelAr(kind)}";

    /// <summary>Sections in fixed order.</summary>
    /// <param name="lines">Priced lines as kind, taxable, VAT and total.</param>
    /// <returns>Sections.</returns>
    public static IReadOnlyList<GarageLineSection> Sections(
        IEnumerable<(GarageLineKind Kind, decimal Taxable, decimal Vat, decimal Total)> lines)
        => lines
            .GroupBy(l => l.Kind)
            .OrderBy(g => Order(g.Key))
            .Select(g => new GarageLineSection(g.Key, g.Count(), g.Sum(l => l.Taxable), g.Sum(l => l.Vat), g.Sum(l => l.Total)))
            .ToList();
}
