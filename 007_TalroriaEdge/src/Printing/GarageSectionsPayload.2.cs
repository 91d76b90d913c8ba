using System.Globalization;
using Talroria.Edge.Domain.Garage;

namespace Talroria.Edge.Printing;

/// <summary>Pure payload builder for the garage sections block: one dictionary row per line-kind section.</summary>
public static class GarageSectionsPayload
{
    /// <summary>One qty row's combined <c>"1 stk"</c> column label: a whole quantity without a trailing zero
    /// decimal (<c>1 stk</c>), other values to four trimmed decimals (<c>1.5 m</c>).</summary>
    public static string QtyUom(decimal qty, string uom)
    {
        // "0.####" drops trailing zeros and any decimal point, so 2.50 prints "2.5" and 3.0000
        // prints "3"; a fifth decimal is rounded away. Invariant culture keeps the dot separator
        // on every device.
        var q = qty.ToString("0.####", CultureInfo.InvariantCulture);
        // A blank or whitespace unit yields the bare number with no trailing space.
        return string.IsNullOrWhiteSpace(uom) ? q : q + " " + uom.Trim();
    }

    /// <summary>Each line kind's section as a payload row, with its <c>count</c>, <c>taxable</c>, <c>vat</c>
    /// and <c>total</c>.</summary>
    public static List<IReadOnlyDictionary<string, object>> Rows(IEnumerable<(GarageLineKind Kind, decimal Taxable, decimal Vat, decimal Total)> lines)
    {
        return GarageLineKinds.Sections(lines)
            .Select(s => (IReadOnlyDictionary<string, object>)new Dictionary<string, object>(StringComparer.Ordinal)
            {
                // The comparer is ordinal, so the keys are matched case-sensitively and their
                // casing must stay exact.
                ["kind"] = GarageLineKinds.Key(s.Kind),
                ["label"] = GarageLineKinds.Label(s.Kind),
                ["count"] = s.Count,
                ["taxable"] = s.Taxable,
                ["vat"] = s.Vat,
                ["total"] = s.Total
            })
            .ToList();
    }
}
