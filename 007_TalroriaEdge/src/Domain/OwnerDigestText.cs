/*
 * Turns a filled-in OwnerDigest into three forms of the owner's daily report: a phone message, an
 * HTML e-mail and a plain-text preview. Assessment is the shared core. It turns sales, cash,
 * debts, tills, stock and exceptions into short sentences, and both the message and the e-mail
 * include its output. PlainText is built from the message text, so any change to the message also
 * changes the preview. Money and Change format every amount and comparison the same way in all
 * three forms.
 */
using System.Globalization;
using System.Net;
using System.Text;

namespace Talroria.Edge.Domain;

/// <summary>
/// Pure rendering of the daily owner report: the assessment sentences, the WhatsApp text, the HTML
/// email and the plain preview. No database, no IO: works on a hand-built <see cref="OwnerDigest"/>.
/// </summary>
public static class OwnerDigestText
{
    /// <summary>
    /// Every number and date is formatted with this culture, so separators and day and month names
    /// stay the same whatever the server's locale.
    /// </summary>
    static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    /// <summary>An amount with the given number of decimals (kept between 0 and 4), grouped, invariant culture.</summary>
    public static string Money(decimal v, int decimals)
        => v.ToString("N" + Math.Clamp(decimals, 0, 4).ToString(), Inv);

    /// <summary>"+18.4%" against a comparison value. Null when there is no comparison at all, and a
    /// readable "new" when the comparison was zero (a percentage from zero would be nonsense).</summary>
    public static string? Change(decimal now, decimal? before)
    {
        if (before is null) return null;
        // A zero comparison cannot give a percentage, so callers check for the exact "new" marker
        // and word it themselves.
        if (before == 0) return now == 0 ? "0%" : "new";
        // Dividing by the absolute value keeps a plus sign meaning a rise even from a negative
        // base: now 1180 against 1000 gives +18.0%, and now 100 against -200 gives +150.0%.
        var pct = (now - before.Value) / Math.Abs(before.Value) * 100m;
        return (pct >= 0 ? "+" : "") + pct.ToString("0.0", Inv) + "%";
    }

    /// <summary>The few sentences that say what the numbers mean, or a single all-clear sentence.</summary>
    public static IReadOnlyList<string> Assessment(OwnerDigest d)
    {
        var lines = new List<string>();
        var cur = d.Currency;

        if (d.Sales is { } s)
        {
            var vsY = Change(s.Net.Value, s.Net.Yesterday);
            var vsW = Change(s.Net.Value, s.Net.LastWeek);
            // The empty-day sentence needs both zero net and zero documents; documents that net to
            // zero still get the normal sales sentence.
            if (s.Net.Value == 0 && s.Documents == 0)
                lines.Add("No sales were recorded today.");
            else
            {
                var line = $"Sales were {cur} {Money(s.Net.Value, d.Decimals)} from {s.Documents} document{(s.Documents == 1 ? "" : "s")}";
                // The "new" marker from Change becomes words here instead of appearing as if it
                // were a percentage.
                if (vsY != null) line += vsY == "new" ? ", with nothing sold yesterday" : $", {vsY} against yesterday";
                if (vsW != null) line += vsW == "new" ? " (nothing on the same weekday last week)" : $" and {vsW} against the same weekday last week";
                lines.Add(line + ".");
            }

            // A margin is only computed on positive net sales, so this never divides by zero. A
            // negative gross profit gets its own warning instead, and zero net with non-negative
            // profit adds no margin sentence.
            if (s.Net.Value > 0 && s.GrossProfit.Value >= 0)
            {
                // For example, a gross profit of 300 on net sales of 1200 gives a margin of 25.0.
                var margin = s.GrossProfit.Value / s.Net.Value * 100;
                var line = "Gross margin was " + margin.ToString("0.0", Inv) + "%";
                // A shift of a few points is how a quiet change in buying conditions shows up first.
                if (s.GrossProfit.Yesterday is { } ygp && s.Net.Yesterday is { } yn && yn > 0)
                {
                    var ymargin = ygp / yn * 100;
                    var delta = margin - ymargin;
                    // Only moves of at least one point are mentioned: 25.0 today against 27.4
                    // yesterday reads "down 2.4 points on yesterday".
                    if (Math.Abs(delta) >= 1) line += (delta > 0 ? $", up {delta.ToString("0.0", Inv)} points" : $", down {Math.Abs(delta).ToString("0.0", Inv)} points") + " on yesterday";
                }
                lines.Add(line + ".");
            }
            else if (s.GrossProfit.Value < 0)
                lines.Add($"Gross profit was NEGATIVE ({cur} {Money(s.GrossProfit.Value, d.Decimals)}): items were sold below cost - check discounts and costs.");

            // Requiring last month's figure to be positive means Change here never returns the
            // "new" marker.
            if (s.LastMonthToDate is { } lmtd && lmtd > 0)
            {
                var pace = Change(s.MonthToDate, lmtd);
                if (pace != null) lines.Add($"Month to date sales are {pace} against the same days last month.");
            }
        }

        if (d.Money is { } money)
        {
            // An overdrawn position takes precedence, so at most one cash sentence is added.
            if (money.Position < 0)
                lines.Add($"Cash and bank are overdrawn by {cur} {Money(-money.Position, d.Decimals)}.");
            else if (money.CashOut > money.CashIn && money.CashIn >= 0 && money.CashOut > 0)
                lines.Add($"More cash went out ({cur} {Money(money.CashOut, d.Decimals)}) than came in ({cur} {Money(money.CashIn, d.Decimals)}) today.");
        }

        if (d.Receivables is { } rec && rec.Overdue > 0)
        {
            // The zero check avoids dividing by zero: 250 overdue of 1000 owed reads as 25%.
            var share = rec.Total > 0 ? rec.Overdue / rec.Total * 100 : 0;
            lines.Add($"{cur} {Money(rec.Overdue, d.Decimals)} is overdue from customers ({rec.OverdueDocs} invoice{(rec.OverdueDocs == 1 ? "" : "s")}, {share.ToString("0", Inv)}% of what is owed to you).");
        }

        if (d.Payables is { } pay && pay.Overdue > 0)
            lines.Add($"You owe suppliers {cur} {Money(pay.Overdue, d.Decimals)} past due.");

        if (d.Pos is { } pos)
        {
            // Differences under one currency unit are ignored. The sign follows
            // PosCashMath.Variance, where negative means short.
            if (Math.Abs(pos.OverShort) >= 1)
                lines.Add($"Till counts were {(pos.OverShort < 0 ? "short" : "over")} by {cur} {Money(Math.Abs(pos.OverShort), d.Decimals)} across {pos.ShiftsClosed} closed shift{(pos.ShiftsClosed == 1 ? "" : "s")}.");
            // Multiplying refunds by ten flags one refund or more per ten receipts: 3 refunds
            // against 30 receipts triggers it, against 31 it does not.
            if (pos.Receipts > 0 && pos.Refunds > 0 && pos.Refunds * 10 >= pos.Receipts)
                lines.Add($"{pos.Refunds} refund{(pos.Refunds == 1 ? "" : "s")} against {pos.Receipts} receipts is a high return rate - worth a look.");
        }

        // The "is > 0" pattern fails on null, so counts that were not collected add nothing.
        if (d.StockBelowReorder is > 0) lines.Add($"{d.StockBelowReorder} item{(d.StockBelowReorder == 1 ? " is" : "s are")} below the reorder level.");
        if (d.OpenExceptions is > 0) lines.Add($"{d.OpenExceptions} open exception{(d.OpenExceptions == 1 ? "" : "s")} need attention" + (d.ExceptionsAtStake is { } atStake && atStake > 0 ? $", with {cur} {Money(atStake, d.Decimals)} at stake." : "."));

        // The list is never empty; the all-clear sentence appears only when no other sentence was
        // added.
        if (lines.Count == 0) lines.Add("Nothing needs your attention today.");
        return lines;
    }

    static string Row(string label, string value, string? change = null)
        => change != null ? $"{label}: {value} ({change})" : $"{label}: {value}";

    /// <summary>
    /// The WhatsApp body. Plain text with a little *bold*, short lines so it reads on a phone, the
    /// main figures with their change.
    /// </summary>
    public static string WhatsApp(OwnerDigest d)
    {
        var sb = new StringBuilder();
        // The asterisks make the title line bold in the phone message; PlainText strips them
        // again.
        sb.Append("*").Append(d.Company).Append(" - daily report ").AppendLine(d.Date.ToString("ddd d MMM yyyy", Inv) + "*");
        var cur = d.Currency;

        if (d.Sales is { } s)
        {
            // The "is { } v" pattern adds the comparison only when Change returned one; without a
            // yesterday figure the row shows the amount alone.
            sb.AppendLine(Row("Sales", cur + " " + Money(s.Net.Value, d.Decimals), Change(s.Net.Value, s.Net.Yesterday) is { } v ? v + " vs yesterday" : null));
            sb.AppendLine(Row("Gross profit", cur + " " + Money(s.GrossProfit.Value, d.Decimals)));
            sb.AppendLine(Row("Month to date", cur + " " + Money(s.MonthToDate, d.Decimals), Change(s.MonthToDate, s.LastMonthToDate) is { } v2 ? v2 + " vs last month" : null));
        }
        if (d.Money is { } m)
        {
            // Cash in and out are shown without the currency so the pair fits on one short line.
            sb.AppendLine(Row("Cash in / out", Money(m.CashIn, d.Decimals) + " / " + Money(m.CashOut, d.Decimals)));
            sb.AppendLine(Row("Cash and bank", cur + " " + Money(m.Position, d.Decimals)));
            if (m.Expenses != 0) sb.AppendLine(Row("Expenses", cur + " " + Money(m.Expenses, d.Decimals)));
        }
        if (d.Receivables is { } rec)
            sb.AppendLine(Row("Customers owe", cur + " " + Money(rec.Total, d.Decimals), rec.Overdue > 0 ? Money(rec.Overdue, d.Decimals) + " overdue" : null));
        if (d.Payables is { } pay)
            sb.AppendLine(Row("You owe suppliers", cur + " " + Money(pay.Total, d.Decimals), pay.Overdue > 0 ? Money(pay.Overdue, d.Decimals) + " overdue" : null));

        // The phone text lists at most three top items, while the e-mail's ranking shows all of
        // them.
        if (d.TopItems.Count > 0)
            sb.AppendLine("Top items: " + string.Join(", ", d.TopItems.Take(3).Select(i => i.Name + " " + Money(i.Value, d.Decimals))));
        sb.AppendLine();
        foreach (var line in Assessment(d)) sb.Append("- ").AppendLine(line);
        if (d.Unavailable.Count > 0) sb.AppendLine().Append("(not available: ").Append(string.Join(", ", d.Unavailable)).AppendLine(")");
        // TrimEnd drops the newline left by the last AppendLine.
        return sb.ToString().TrimEnd();
    }

    /// <summary>The text preview: the same body with the marks removed (plus the branch lines).</summary>
    public static string PlainText(OwnerDigest d)
    {
        // The preview is the phone message with every asterisk removed, so it follows any change
        // made to WhatsApp.
        var sb = new StringBuilder(WhatsApp(d).Replace("*", ""));
        // Branches are listed only when there are at least two, since one branch would just repeat
        // the sales total.
        if (d.Branches.Count > 1)
        {
            sb.AppendLine().AppendLine().AppendLine("Branches:");
            foreach (var b in d.Branches) sb.AppendLine($"  {b.Name}: {d.Currency} {Money(b.Net, d.Decimals)}");
        }
        return sb.ToString().TrimEnd();
    }

    /// <summary>
    /// Every piece of data placed in the e-mail markup goes through this encoder, including
    /// company, item and branch names.
    /// </summary>
    static string H(string s) => WebUtility.HtmlEncode(s);

    /// <summary>The email version: a little layout, inline styles only (mail clients), no images.</summary>
    public static string Html(OwnerDigest d)
    {
        var cur = d.Currency;
        var sb = new StringBuilder();
        sb.Append("<div style=\"font-family:Inter,Segoe UI,Arial,sans-serif;max-width:640px;margin:0 auto;color:#0F172A;background:#FFFFFF;padding:16px\">");
        sb.Append($"<h2 style=\"margin:0 0 2px\">{H(d.Company)}</h2><div style=\"color:#64748B;margin-bottom:14px\">Daily report - {H(d.Date.ToString("dddd d MMMM yyyy", Inv))}</div>");
        // The first table row holds sales, gross profit and cash; the second holds debts and month
        // to date. A card is left out when its section is null.
        sb.Append("<table role=\"presentation\" width=\"100%\" cellspacing=\"8\" cellpadding=\"0\"><tr>");
        if (d.Sales is { } s)
        {
            // Without a comparison, the sales card shows the document count instead of a change.
            sb.Append(M("Sales", cur + " " + Money(s.Net.Value, d.Decimals), Change(s.Net.Value, s.Net.Yesterday) is { } v ? v + " vs yesterday" : $"{s.Documents} documents"));
            // The margin sub-line appears only on positive net sales, which keeps the division
            // safe.
            sb.Append(M("Gross profit", cur + " " + Money(s.GrossProfit.Value, d.Decimals), s.Net.Value > 0 ? (s.GrossProfit.Value / s.Net.Value * 100).ToString("0.0", Inv) + "% margin" : null));
        }
        if (d.Money is { } money)
            sb.Append(M("Cash and bank", cur + " " + Money(money.Position, d.Decimals), "in " + Money(money.CashIn, d.Decimals) + " / out " + Money(money.CashOut, d.Decimals)));
        sb.Append("</tr><tr>");
        if (d.Receivables is { } rec)
            sb.Append(M("Customers owe", cur + " " + Money(rec.Total, d.Decimals), rec.Overdue > 0 ? Money(rec.Overdue, d.Decimals) + " overdue" : "none overdue"));
        if (d.Payables is { } pay)
            sb.Append(M("You owe suppliers", cur + " " + Money(pay.Total, d.Decimals), pay.Overdue > 0 ? Money(pay.Overdue, d.Decimals) + " overdue" : "none overdue"));
        if (d.Sales is { } s2)
            sb.Append(M("Month to date", cur + " " + Money(s2.MonthToDate, d.Decimals), Change(s2.MonthToDate, s2.LastMonthToDate) is { } v2 ? v2 + " vs last month" : null));
        sb.Append("</tr></table>");

        sb.Append("<h3 style=\"margin:18px 0 6px\">What to know</h3><ul style=\"margin:0;padding-left:18px;line-height:1.6\">");
        foreach (var line in Assessment(d)) sb.Append("<li>").Append(H(line)).Append("</li>");
        sb.Append("</ul>");

        // Ranking is a local function declared after the return; it appends to the same builder
        // and adds nothing for an empty list.
        Ranking("Top items today", d.TopItems.Select(i => (i.Name, i.Value, (string?)null)));
        Ranking("Top salespeople today", d.TopSalesmen.Select(i => (i.Name, i.Value, (string?)null)));
        if (d.Branches.Count > 1) Ranking("Branches", d.Branches.Select(b => (b.Name, b.Net, Change(b.Net, b.Yesterday))));
        // The tills section appears only when there was at least one receipt, refund or closed
        // shift.
        if (d.Pos is { } pos && (pos.Receipts + pos.Refunds + pos.ShiftsClosed) > 0)
            sb.Append($"<h3 style=\"margin:18px 0 6px\">Tills</h3><div>{pos.Receipts} receipts ({H(cur)} {H(Money(pos.Takings, d.Decimals))}), {pos.Refunds} refunds ({H(cur)} {H(Money(pos.RefundTotal, d.Decimals))}), {pos.ShiftsClosed} shifts closed, over/short {H(cur)} {H(Money(pos.OverShort, d.Decimals))}.</div>");

        if (d.Unavailable.Count > 0)
            sb.Append($"<p style=\"color:#64748B;font-size:12px;margin-top:16px\">Not available today: {H(string.Join(", ", d.Unavailable))}.</p>");
        // The "&gt;" is written already escaped because this fixed text does not pass through H.
        sb.Append("<p style=\"color:#9CA3AF;font-size:12px;margin-top:20px\">Sent automatically by Talroria. Change the time, recipients or sections in Settings &gt; Daily Owner Report.</p></div>");
        return sb.ToString();

        void Ranking(string title, IEnumerable<(string Name, decimal Value, string? Change)> rows)
        {
            // The rows are materialised once so the empty check and the loop do not enumerate the
            // sequence twice.
            var list = rows.ToList();
            if (list.Count == 0) return;
            sb.Append($"<h3 style=\"margin:18px 0 6px\">{H(title)}</h3><table width=\"100%\" cellspacing=\"0\" cellpadding=\"6\" style=\"border-collapse:collapse;font-size:14px\">");
            foreach (var (name, value, change) in list)
                sb.Append($"<tr style=\"border-bottom:1px solid #F1F5F9\"><td>{H(name)}</td><td align=\"right\" style=\"font-variant-numeric:tabular-nums\">{H(cur)} {H(Money(value, d.Decimals))}</td>" + $"<td align=\"right\" style=\"color:#64748B;width:90px\">{H(change ?? "")}</td></tr>");
            sb.Append("</table>");
        }
    }

    /// <summary>
    /// Builds one metric card as a table cell holding a label, a large value and an optional
    /// sub-line; the sub-line's div is left out when it is null.
    /// </summary>
    static string M(string label, string value, string? sub)
        => "<td style=\"padding:10px 12px;border:1px solid #E6E9EF;border-radius:8px;vertical-align:top\">"
         + $"<div style=\"font-size:11px;color:#64748B;text-transform:uppercase;letter-spacing:.05em\">{H(label)}</div>"
         + $"<div style=\"font-size:20px;font-weight:600;color:#0F172A\">{H(value)}</div>"
         + (sub != null ? "<div style=\"font-size:12px;color:#64748B\">" + H(sub) + "</div>" : "")
         + "</td>";
}
