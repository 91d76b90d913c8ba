/*
 * Turns one period's business figures into a short list of plain-English alerts. OverviewFacts
 * holds the figures, where null means a section is absent. OverviewText.Assessment checks each
 * section in a fixed order and adds a sentence only when a threshold is crossed. Money is
 * formatted through OwnerDigestText. If no check fires, the list holds one sentence saying nothing
 * stands out.
 */
namespace Talroria.Edge.Domain;

using System.Globalization;

/// <summary>
/// The overview's substance: the period figures, what cash and the
/// balance sheet add, and a fact-named check over all of it.
///
/// Every fact beyond the period figures is nullable and reads
/// separately. A business shows only what it has. An absent section is
/// left out, never zeroed.
/// </summary>
public sealed record OverviewFacts(
	string Currency,
	int Decimals,
	decimal Sales,
	decimal PriorSales,
	decimal GrossProfit,
	decimal PriorGrossProfit,
	decimal? Expenses,
	decimal? PriorExpenses,
	decimal? NetProfit,
	decimal? Cash,
	decimal? MonthlyOutgoings,
	decimal? Receivables,
	decimal? ReceivablesOverdue,
	decimal? Payables,
	decimal? PayablesOverdue,
	int? StockItems,
	int? StockProblems,
	IReadOnlyList<BranchFact> Branches,
	int? OpenExceptions,
	decimal? ExceptionsAtStake,
	HealthScore Health);

public static class OverviewText
{
	static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
	/// <summary>
	/// Puts the currency code before the amount, separated by a space, and leaves number formatting
	/// to OwnerDigestText.Money.
	/// </summary>
	static string M(decimal v, int dec, string cur) => $"{cur} {OwnerDigestText.Money(v, dec)}";

	/// <summary>
	/// "What should I look at?": the page's own facts, read against
	/// each other and named in plain words. Answers "nothing stands
	/// out" when nothing does: a healthy business needs no alert.
	/// </summary>
	public static IReadOnlyList<string> Assessment(OverviewFacts f)
	{
		var l = new List<string>();
		var cur = f.Currency;
		var dec = f.Decimals;
		if (f.Sales == 0 && f.PriorSales == 0)
			l.Add("No sales were recorded in this period or the one before it.");
		else
		{
			// Change decides the wording of the comparison: "new" gets its own phrase, and null
			// adds no comparison at all.
			var ch = OwnerDigestText.Change(f.Sales, f.PriorSales);
			var s = $"Sales were {M(f.Sales, dec, cur)}";
			if (ch == "new") s += ", with no sales in the prior period";
			else if (ch is not null) s += $", {ch} against the prior period";
			l.Add(s + ".");
		}
		// Only runs when sales are positive, so the margin never divides by zero; zero or negative
		// sales skip the margin checks.
		if (f.Sales > 0)
		{
			var margin = f.GrossProfit / f.Sales * 100m;
			if (margin < 0)
				l.Add("Gross profit is NEGATIVE (" + M(f.GrossProfit, dec, cur)
					+ "): items are being sold below cost. Check discounts and costs first.");
			else
			{
				var s = "Gross margin is " + margin.ToString("0.0", Inv) + "%";
				if (f.PriorSales > 0)
				{
					// This is the difference in percentage points, not a percent change. For
					// example, 40% now against 37.5% before is up 2.5 points; a shift under 1
					// point is left unsaid.
					var m = margin - f.PriorGrossProfit / f.PriorSales * 100m;
					if (Math.Abs(m) >= 1m)
						s += (m > 0 ? ", up " : ", down ") + Math.Abs(m).ToString("0.0", Inv) + " points on the prior period";
				}
				l.Add(s + ".");
			}
		}
		if (f.NetProfit is { } np && np < 0)
			l.Add("The business made a loss of " + M(-np, dec, cur) + " in this period.");
		// Only considers expenses that rose more than 10% on a positive prior figure.
		if (f.Expenses is { } e && f.PriorExpenses is { } pe && pe > 0 && e > pe * 1.10m)
		{
			var rise = f.PriorSales > 0 ? (f.Sales - f.PriorSales) / f.PriorSales : 0m;
			var er = (e - pe) / pe;
			// Flags expense growth only when it beats sales growth by more than 5 points. For
			// example, expenses up 20% with sales up 12% is flagged, but with sales up 16% it is
			// not.
			if (er > rise + 0.05m)
				l.Add($"Operating expenses rose {(er * 100).ToString("0.0", Inv)}% while sales moved {(rise * 100).ToString("+0.0;-0.0;0.0", Inv)}%.");
		}
		if (f.Cash is { } cash)
		{
			if (cash < 0)
				l.Add("Cash and bank are overdrawn by " + M(-cash, dec, cur) + ".");
			else if (f.MonthlyOutgoings is { } out_ && out_ > 0 && cash / out_ < 1m)
				l.Add($"Cash and bank ({M(cash, dec, cur)}) cover only {(cash / out_ * 30m).ToString("0", Inv)} days of outgoings.");
		}
		if (f.Receivables is { } rec && f.ReceivablesOverdue is { } ro && ro > 0 && rec > 0)
		{
			var share = ro / rec * 100m;
			if (share >= 25m)
				l.Add(M(ro, dec, cur) + " (" + share.ToString("0", Inv) + "%) of what customers owe is overdue.");
		}
		if (f.PayablesOverdue is { } pay && pay > 0)
			l.Add("You owe suppliers " + M(pay, dec, cur) + " past due.");
		// Compares whole numbers with no division, so it fires when at least a tenth of stocked
		// items have problems. For example, 3 of 30 fires and 2 of 30 does not.
		if (f.StockItems is { } si && f.StockProblems is { } sp && si > 0 && sp * 10 >= si)
			l.Add($"{sp} of {si} stocked item{(si == 1 ? "" : "s")} {(sp == 1 ? "is" : "are")} low or out of stock.");

		// Ignores branches with no sales in either period, so branches with no activity cannot
		// trigger the branch checks.
		var br = f.Branches.Where(b => b.Sales != 0 || b.PriorSales != 0).ToList();
		if (br.Count >= 2)
		{
			var total = br.Sum(b => b.Sales);
			var top = br.OrderByDescending(b => b.Sales).First();
			if (total > 0 && top.Sales / total >= 0.6m)
				l.Add(top.Name + " makes " + (top.Sales / total * 100m).ToString("0", Inv) + "% of all sales.");
			// Among branches down 10% or more, picks the one with the steepest relative fall.
			var slow = br.Where(b => b.PriorSales > 0 && (b.Sales - b.PriorSales) / b.PriorSales <= -0.10m)
				.OrderBy(b => (b.Sales - b.PriorSales) / b.PriorSales).FirstOrDefault();
			if (slow is not null)
				l.Add(slow.Name + " is down " + ((slow.PriorSales - slow.Sales) / slow.PriorSales * 100m).ToString("0.0", Inv) + "% on the prior period.");
		}
		if (f.OpenExceptions is { } oe && oe > 0)
			l.Add($"{oe} open exception{(oe == 1 ? "" : "s")} {(oe == 1 ? "needs" : "need")} attention"
				+ (f.ExceptionsAtStake is { } at and > 0 ? $", with {M(at, dec, cur)} at stake." : "."));

		// The weakest part of the score, marked bad.
		var worst = f.Health.Components
			.Where(c => c.Points is not null && c.Status == "bad")
			.OrderBy(c => c.Points / (decimal)c.Weight)
			.FirstOrDefault();
		if (worst is not null)
			l.Add($"The weakest part of the health score is {worst.Label.ToLowerInvariant()} "
				+ $"({worst.Points!.Value.ToString("0.#", Inv)} of {worst.Weight} points): {worst.Reason}");

		if (l.Count == 0)
			l.Add("Nothing stands out.");
		return l;
	}
}
