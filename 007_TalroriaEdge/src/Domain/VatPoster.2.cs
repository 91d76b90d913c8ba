/*
 * Turns calculated document lines into VAT rows. It first maps the document type to an output or
 * input direction, a sign, and whether the sale or purchase box applies. Taxed lines are then
 * grouped by tax code and RCM category and summed. Listed non-VAT types give no rows, and an
 * unlisted type throws.
 */
namespace Talroria.Edge.Domain;

using Talroria.Contracts;

/// <summary>
/// Builds VAT SOURCE rows (acc_tax_txn) from the calculated lines, grouped by tax code and RCM category
/// (the Taxable/Vat sums, the Direction sign, the boxes).
/// </summary>
public sealed class VatPoster
{
    public List<VatRow> Build(string docType, IReadOnlyList<CalcLine> lines)
    {
        // Sales and purchase returns keep the direction of the original document but take sign -1.
        // For example, return lines with net 100 and 50 and VAT 5 and 2.5 give Taxable -150 and
        // Vat -7.5.
        var shape = docType switch
        {
            "SI" or "POS" => (Direction: "OUTPUT", Sign: 1, SaleBox: true),
            "SR" => ("OUTPUT", -1, true),
            "PI" => ("INPUT", 1, false),
            "PR" => ("INPUT", -1, false),
            "DN" or "RV" or "PV" or "JV" or "SQ" or "SO" or "PO" or "JC" or "GRN" or "STN"
                or "ADR" or "IMR" or "ADP" or "PFI" or "ADJ" or "WRJ" or "MFG" or "AWV" => (Direction: "", Sign: 0, SaleBox: false),
            _ => throw new TalroriaPostingException("UNSUPPORTED_DOC_TYPE", $"VAT map for doc type '{docType}' is not implemented in this lane.")
        };
        if (shape.Sign == 0) return new List<VatRow>();

        // Lines without a tax code are skipped. Each group takes its box from its first line, and
        // groups whose sums are both zero are dropped.
        return lines.Where(l => l.TaxCodeId != null)
            .GroupBy(l => (Tc: l.TaxCodeId!.Value, Cat: l.RcmCategoryId))
            .Select(g => new VatRow(
                shape.Direction,
                g.Key.Tc,
                shape.Sign * g.Sum(l => l.Net),
                shape.Sign * g.Sum(l => l.Vat),
                shape.SaleBox ? g.First().BoxSale : g.First().BoxPurchase,
                g.Key.Cat))
            .Where(v => v.Taxable != 0 || v.Vat != 0)
            .ToList();
    }
}
