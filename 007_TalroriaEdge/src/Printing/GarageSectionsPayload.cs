/*
 * Turns a job's lines into printable section rows and formats quantities for the print template.
 * Rows hands the lines to GarageLineKinds.Sections, then maps each returned section to a
 * dictionary whose fixed string keys the template reads. QtyUom is a separate text helper with no
 * shared state, so the two can be called in any order.
 */
using Talroria.Edge.Domain.Garage;

namespace Talroria.Edge.Printing;

/// <summary>
/// The printed job's per-section split, built on the CLIENT from
/// the same canonical <c>GarageLineKinds.Sections</c> the lifecycle dialog and the broker's
/// output /P reports compute — so the BILLED column the customer reads here is identical to
/// the figures the dialog and output passes showed for the same stage invoice, not a second hand-rolled label set. <c>jobPayload</c> is an over-fetch passthrough
/// (its column list has no line discriminators the print template's own joins didn't already
/// have), so the split can come from the same fetched row rather than a new SQL round-trip.
/// </summary>
public static class GarageSectionsPayload
{
    /// <summary>
    /// The invariant culture keeps the decimal point fixed whatever the server locale is. The
    /// "0.####" format drops trailing zeros and rounds past four places, so 2.5000 with " hrs "
    /// gives "2.5 hrs". A whitespace-only or empty unit gives just "3" for a quantity of 3.
    /// </summary>
    public static string QtyUom(decimal qty, string uom) =>
        qty.ToString("0.####", System.Globalization.CultureInfo.InvariantCulture)
        + (string.IsNullOrWhiteSpace(uom) ? "" : " " + uom.Trim());

    /// <summary>
    /// <paramref name="lines"/>: (type, taxable, vat, total) for every line of the job. Sections
    /// come back in the fixed parts→labour→sublet→outside-labour order the proforma already uses
    /// — only zero-total sections are suppressed.
    /// </summary>
    public static List<IReadOnlyDictionary<string, object>> Rows(
        IEnumerable<(GarageLineKind kind, decimal taxable, decimal vat, decimal grandTotal)> lines)
        => GarageLineKinds.Sections(lines).Select(s => (IReadOnlyDictionary<string, object>)
            new Dictionary<string, object>(StringComparer.Ordinal)
            {
                // The dictionary uses ordinal key comparison, so the template must use these exact
                // lowercase keys. Each value is boxed as object, and the kind and label text come
                // from GarageLineKinds.
                ["kind"] = GarageLineKinds.Key(s.Kind),
                ["label"] = GarageLineKinds.Label(s.Kind),
                ["count"] = s.Count,
                ["taxable"] = s.Taxable,
                ["vat"] = s.Vat,
                ["total"] = s.Total
            }).ToList();
}
