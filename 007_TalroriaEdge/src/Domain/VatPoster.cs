/*
 * Turns a saved document's calculated lines into VAT return rows. The document type picks a
 * direction, a sign and a box column. Plain lines are then summed per tax code and RCM category,
 * and purchases and their returns add a reverse-charge OUTPUT row per group. An optional
 * claimed-VAT map replaces per-line tax amounts, while bases stay as calculated.
 */
namespace Talroria.Edge.Domain;

/// <summary>
/// VAT rows for one saved document, one per tax code and RCM category. Document types
/// with no VAT behaviour get none.
/// </summary>
public sealed class VatPoster
{
    /// <summary>
    /// Example: an SR with two lines on one tax code, with nets 100 and 50 and VAT 5 and 2.5, gives
    /// one OUTPUT row of -150 and -7.5 in the sale box. Lines without a tax code give nothing.
    /// </summary>
    public List<VatRow> Build(
        string docType, IReadOnlyList<CalcLine> lines,
        IReadOnlyDictionary<Guid, decimal>? claimedVat = null)
    {
        // The tuple is direction, sign and whether the sale box applies; a null or unlisted type
        // falls to the discard arm and throws.
        var shape = docType switch
        {
            "SI" or "POS" or "STI" => ("OUTPUT", 1, true),
            "SR"                   => ("OUTPUT", -1, true),
            "PI"                   => ("INPUT", 1, false),
            "PR"                   => ("INPUT", -1, false),
            "DN" or "RV" or "PV" or "JV" or "SQ" or "SO" or "PO"
              or "JC" or "STN" or "GRN" or "WRJ" or "ADR" or "ADP" or "ADN" or "ADJ" or "ACN"
              or "PFI" or "MFG" or "OST" or "IMR" or "AWV"
                                   => ("", 0, false),       // no VAT behaviour - no rows
            _ => throw new TalroriaPostingException("UNSUPPORTED_DOC_TYPE",
                   $"VAT map for doc type '{docType}' is not implemented in this lane."),
        };

        if (shape.Item2 == 0) return [];                    // DN/RV/JV/STN/GRN/WRJ/ADR: VAT-neutral

        // claimedVat holds each line's VAT for this book. Taxable is always the shared
        // net; only the tax amount follows the book.
        decimal Vat(CalcLine l) =>
            claimedVat is not null && !string.Equals(l.TaxKind, "RCM", StringComparison.OrdinalIgnoreCase)
            && claimedVat.TryGetValue(l.LineId, out var v) ? v : l.Vat;

        // The book's claimed tax for an RCM line, else the line's own RCM tax.
        decimal RcmVat(CalcLine l) =>
            claimedVat is not null && claimedVat.TryGetValue(l.LineId, out var v) ? v : l.RcmVat;

        // Plain VAT rows - the box comes from the line's sale or purchase mapping.
        var rows = lines.Where(l => l.TaxCodeId is not null)
            .GroupBy(l => (l.TaxCodeId!.Value, l.RcmCategoryId))
            .Select(g => new VatRow(shape.Item1, g.Key.Value,
                shape.Item2 * g.Sum(l => l.Net),
                shape.Item2 * g.Sum(Vat),
                shape.Item3 ? g.First().BoxSale : g.First().BoxPurchase,
                g.Key.RcmCategoryId, null))
            .Where(v => v.Taxable != 0m || v.Vat != 0m)
            .ToList();

        // RCM on a purchase: an OUTPUT row carries the base and the reverse-charged tax
        // in the sale box. For a return the sign flips on base and tax together.
        if (docType is "PI" or "PR")
            foreach (var g in lines.Where(l => l.TaxCodeId is not null && string.Equals(l.TaxKind, "RCM", StringComparison.OrdinalIgnoreCase) && l.RcmVat != 0m)
                                   .GroupBy(l => (l.TaxCodeId!.Value, l.RcmCategoryId)))
            {
                // Example: a PI RCM line with net 1000 and RcmVat 50 gives an OUTPUT row of 1000
                // and 50; on a PR it is -1000 and -50.
                var rcmVat = shape.Item2 * g.Sum(l => l.RcmVat);            // what the row carries
                var claimed = shape.Item2 * g.Sum(RcmVat);                  // what the return reports
                var net = shape.Item2 * g.Sum(l => l.Net);
                // A matching plain row has its VAT replaced by the claimed amount, not added to.
                var existing = rows.FindIndex(r => r.TaxCodeId == g.Key.Item1 && r.RcmCategoryId == g.Key.Item2);
                if (existing >= 0)                                          // the matching row reports the claimed tax
                    rows[existing] = rows[existing] with { Vat = claimed };

                rows.Add(new VatRow("OUTPUT", g.Key.Item1, net, rcmVat, g.First().BoxSale,
                    g.Key.Item2, null));
            }
        // RCM rows are not passed through the zero filter that plain rows went through.
        return rows;
    }
}
