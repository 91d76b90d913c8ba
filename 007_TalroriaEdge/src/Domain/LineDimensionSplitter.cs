/*
 * Spreads a document's ledger rows across the cost, job and project centres carried by its lines.
 * For each row, WeightFor picks which line amount weights that row's role for the document type.
 * Split sums that amount per distinct centre triple and cuts the row into proportional parts,
 * putting the rounding remainder on the last part. Rows with a narration, an unmapped role, no
 * positive weights or a zero amount pass through unchanged.
 */
namespace Talroria.Edge.Domain;

internal sealed record LineShare(
    Guid? CostCenterId, Guid? JobCenterId, Guid? ProjectCenterId,
    decimal Net, decimal StockNet, decimal ServiceNet, decimal Vat, decimal StockCost);

internal static class LineDimensionSplitter
{
    private enum Weight { Net, StockNet, ServiceNet, Vat, StockCost }

    // How each document type's lines weight each posting role.
    // null = this line's centres do not carry over to that posting.
    private static Weight? WeightFor(string docType, string role) => (docType, role) switch
    {
        ("SI" or "POS", "Sales") => Weight.Net,
        ("SI" or "POS", "VatOutput") => Weight.Vat,
        ("SI" or "POS", "COGS" or "Inventory") => Weight.StockCost,
        ("SR", "SalesReturns") => Weight.Net,
        ("SR", "VatOutput") => Weight.Vat,
        ("SR", "COGS" or "Inventory") => Weight.StockCost,
        ("DN", "COGS" or "Inventory") => Weight.StockCost,
        ("PI", "Inventory") => Weight.StockNet,
        ("PI", "Expense") => Weight.ServiceNet,
        ("PI", "VatInput") => Weight.Vat,
        ("PR", "Expense") => Weight.ServiceNet,
        ("PR", "VatInput") => Weight.Vat,
        ("PR", "Inventory") => Weight.StockCost,
        _ => null,
    };

    private static decimal Of(LineShare l, Weight w) => w switch
    {
        Weight.Net => l.Net,
        Weight.StockNet => l.StockNet,
        Weight.ServiceNet => l.ServiceNet,
        Weight.Vat => l.Vat,
        _ => l.StockCost,
    };

    public static List<GlRow> Split(
        string docType, IReadOnlyList<GlRow> rows, IReadOnlyList<LineShare> lines, bool hasLineCentres, int decimals)
    {
        // Without line centres, the rows are copied unchanged into a new list.
        if (!hasLineCentres) return [.. rows];

        var output = new List<GlRow>(rows.Count + 8);
        foreach (var row in rows)
        {
            // A free-text note row (from posting notes) always stays whole; only the
            // document's own posting rows may be split between cost centres.
            var w = row.Narration is not null ? null : WeightFor(docType, row.Role);
            if (w is null) { output.Add(row); continue; }

            // Shares are keyed by the centre triple: lines with equal triples are merged, and
            // lines whose weighted amount is zero or negative are ignored.
            var shares = new List<((Guid? Cost, Guid? Job, Guid? Project) Key, decimal Amount)>();
            foreach (var l in lines)
            {
                var a = Of(l, w.Value);
                if (a <= 0) continue;
                var k = (l.CostCenterId, l.JobCenterId, l.ProjectCenterId);
                var i = shares.FindIndex(s => s.Key == k);
                if (i >= 0) shares[i] = (k, shares[i].Amount + a);
                else shares.Add((k, a));
            }
            var total = shares.Sum(s => s.Amount);
            // The row's side comes from Debit when it is nonzero, else from Credit, and every part
            // keeps that side.
            var amount = row.Debit != 0 ? row.Debit : row.Credit;
            if (shares.Count == 0 || total <= 0 || amount == 0) { output.Add(row); continue; }

            var left = amount;
            for (var i = 0; i < shares.Count; i++)
            {
                // Example: amount 100, shares 1 and 2, decimals 2. The first part is
                // Round(33.333…) = 33.33 and the last takes the leftover 66.67, so the parts
                // always sum to the row amount.
                var part = i == shares.Count - 1 ? left : MoneyMath.Round(amount * shares[i].Amount / total, decimals);
                left -= part;
                if (part == 0) continue;
                // A null centre in a share falls back to the row's own centre.
                output.Add(row with
                {
                    Debit = row.Debit != 0 ? part : 0,
                    Credit = row.Debit != 0 ? 0 : part,
                    CostCenterId = shares[i].Key.Cost ?? row.CostCenterId,
                    JobCenterId = shares[i].Key.Job ?? row.JobCenterId,
                    ProjectCenterId = shares[i].Key.Project ?? row.ProjectCenterId,
                });
            }
        }
        return output;
    }
}
