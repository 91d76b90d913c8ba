/*
 * Turns one OwnerDigest snapshot into three report formats: WhatsApp-style text, plain text and an
 * HTML email. Assessment derives the rule-based notes from whichever sections are present, and
 * both WhatsApp and Html embed its output. PlainText is built on WhatsApp's result with the
 * asterisks stripped and a branch list added. A null sales, money, receivables, payables or tills
 * section is left out of every format, and Money and Change are the shared number formatters.
 */
using System.Text;

namespace Talroria.Edge.Domain;

/// <summary>
/// Pure rendering of the owner's daily report - no I/O. This class only formats and assesses.
/// </summary>
public static class OwnerDigestText
{
  /// <summary>
  /// Every number and date goes through the invariant culture, so the text is the same whatever the
  /// server locale.
  /// </summary>
  private static readonly System.Globalization.CultureInfo Inv = System.Globalization.CultureInfo.InvariantCulture;

  /// <summary>A number rendered for the report: grouped, fixed decimals, culture-free.</summary>
  public static string Money(decimal v, int decimals) =>
    v.ToString("N" + System.Math.Clamp(decimals, 0, 4), Inv);

  /// <summary>Percentage change against a comparison value, or null when there is no base.</summary>
  public static string? Change(decimal now, decimal? before)
  {
    // Null means no comparison phrase at all, and every caller treats it that way.
    if (before is null) return null;
    // A zero base cannot be divided by, so zero against zero reads "0%" and anything else reads
    // "new", which Assessment turns into its own wording.
    if (before == 0) return now == 0 ? "0%" : "new";
    // Dividing by the absolute base keeps the sign matched to the direction of movement even for a
    // negative base: now -50 against -100 gives 50 / 100 * 100 = +50.0%.
    var pct = (now - before.Value) / System.Math.Abs(before.Value) * 100;
    // Now 120 against 100 gives "+20.0%"; now 80 gives "-20.0%", with the minus coming from
    // ToString.
    return (pct >= 0 ? "+" : "") + pct.ToString("0.0", Inv) + "%";
  }

  /// <summary>
  /// Plain-language reading of the numbers: what is good news, what needs a look, and
  /// anything that mostly matters. Rule-based on purpose - deterministic, testable, no model.
  /// </summary>
  public static IReadOnlyList<string> Assessment(OwnerDigest d)
  {
    // Notes come out in a fixed order: sales, margin, month to date, cash, receivables, payables,
    // tills, stock, exceptions.
    var notes = new List<string>();
    var cur = d.Currency;

    if (d.Sales is { } s)
    {
      var vsYesterday = Change(s.Net.Value, s.Net.Yesterday);
      var vsLastWeek = Change(s.Net.Value, s.Net.LastWeek);
      // The day counts as empty only when both the net value and the document count are zero; a
      // zero net with documents still gets the full sales line.
      if (s.Net.Value == 0 && s.Documents == 0)
        notes.Add("No sales were recorded today.");
      else
      {
        // "document" is pluralised for any count other than 1, so zero reads "0 documents".
        var line = $"Sales were {cur} {Money(s.Net.Value, d.Decimals)} from {s.Documents} document{(s.Documents == 1 ? "" : "s")}";
        // "new" from Change means yesterday's base was zero, so a sentence replaces the
        // percentage.
        if (vsYesterday is not null)
          line += vsYesterday == "new" ? ", with nothing sold yesterday" : $", {vsYesterday} against yesterday";
        if (vsLastWeek is not null)
          line += vsLastWeek == "new" ? " (nothing on the same weekday last week)" : $" and {vsLastWeek} against the same weekday last week";
        notes.Add(line + ".");
      }

      // Profit is the number that matters most and is the easiest to misread, so it gets its
      // own reading - including the case where it is negative but turnover looks healthy.
      if (s.Net.Value > 0 && s.GrossProfit.Value >= 0)
      {
        // The Net > 0 guard prevents division by zero; 300 profit on 1,200 net gives 25.0%. With
        // zero or negative net and non-negative profit, no profit note is written at all.
        var margin = s.GrossProfit.Value / s.Net.Value * 100;
        var profitLine = "Gross margin was " + margin.ToString("0.0", Inv) + "%";
        // Yesterday's margin is compared only when both of yesterday's figures exist and
        // yesterday's net is positive, again avoiding a zero divisor.
        if (s.GrossProfit.Yesterday is { } gpy && s.Net.Yesterday is { } ny && ny > 0)
        {
          var marginYesterday = gpy / ny * 100;
          var drift = margin - marginYesterday;
          // A drift under one percentage point is not mentioned; 25.0% today against 23.5%
          // yesterday adds "up 1.5 points".
          if (System.Math.Abs(drift) >= 1)
            profitLine += drift > 0
              ? $", up {drift.ToString("0.0", Inv)} points on yesterday"
              : $", down {System.Math.Abs(drift).ToString("0.0", Inv)} points on yesterday";
        }
        notes.Add(profitLine + ".");
      }
      else if (s.GrossProfit.Value < 0)
        notes.Add($"Gross profit was NEGATIVE ({cur} {Money(s.GrossProfit.Value, d.Decimals)}): items were sold below cost - check discounts and costs.");

      // The "is > 0" pattern rules out null and zero, so Change cannot return "new" here, and the
      // "is { } mom" binding skips a null result.
      if (s.LastMonthToDate is > 0 && Change(s.MonthToDate, s.LastMonthToDate) is { } mom)
        notes.Add($"Month to date sales are {mom} against the same days last month.");
    }

    if (d.Money is { } m)
    {
      // An overdraft takes priority over the out-exceeds-in note and is shown as a positive amount
      // by negating the position.
      if (m.Position < 0)
        notes.Add($"Cash and bank are overdrawn by {cur} {Money(-m.Position, d.Decimals)}.");
      else if (m.CashOut > m.CashIn && m.CashIn >= 0 && m.CashOut > 0)
        notes.Add($"More cash went out ({cur} {Money(m.CashOut, d.Decimals)}) than came in ({cur} {Money(m.CashIn, d.Decimals)}) today.");
    }

    if (d.Receivables is { } r && r.Overdue > 0)
    {
      // Overdue share of the total owed, or 0 when the total is not positive; 2,000 overdue of
      // 8,000 prints "25%".
      var share = r.Total > 0 ? r.Overdue / r.Total * 100 : 0;
      notes.Add($"{cur} {Money(r.Overdue, d.Decimals)} is overdue from customers ({r.OverdueDocs} invoice{(r.OverdueDocs == 1 ? "" : "s")}, {share.ToString("0", Inv)}% of what is owed to you).");
    }
    if (d.Payables is { } p && p.Overdue > 0)
      notes.Add($"You owe suppliers {cur} {Money(p.Overdue, d.Decimals)} past due.");

    if (d.Pos is { } pos)
    {
      // An absolute over/short under one currency unit is ignored; the sign picks "short" or
      // "over" and the amount is printed unsigned.
      if (System.Math.Abs(pos.OverShort) >= 1)
        notes.Add($"Till counts were {(pos.OverShort < 0 ? "short" : "over")} by {cur} {Money(System.Math.Abs(pos.OverShort), d.Decimals)} across {pos.ShiftsClosed} closed shift{(pos.ShiftsClosed == 1 ? "" : "s")}.");
      // Refunds * 10 >= Receipts flags a refund rate of 10% or more: 3 refunds on 30 receipts
      // triggers it, 2 does not.
      if (pos.Receipts > 0 && pos.Refunds > 0 && pos.Refunds * 10 >= pos.Receipts)
        notes.Add($"{pos.Refunds} refund{(pos.Refunds == 1 ? "" : "s")} against {pos.Receipts} receipts is a high return rate - worth a look.");
    }

    // Tests and binds in one pattern, so a null or zero count adds nothing.
    if (d.StockBelowReorder is > 0 and var low)
      notes.Add($"{low} item{(low == 1 ? " is" : "s are")} below the reorder level.");
    // The amount at stake is added only when it is positive; otherwise the sentence ends with a
    // plain period.
    if (d.OpenExceptions is > 0 and var oe)
      notes.Add($"{oe} open exception{(oe == 1 ? "" : "s")} need attention" +
                (d.ExceptionsAtStake is > 0 and var at ? $", with {cur} {Money(at, d.Decimals)} at stake." : "."));

    // Guarantees at least one note, so every format has something under its notes section.
    if (notes.Count == 0)
      notes.Add("Nothing needs your attention today.");
    return notes;
  }

  // ---- WhatsApp ---------------------------------------------------------

  public static string WhatsApp(OwnerDigest d)
  {
    var b = new StringBuilder();
    // Asterisks around the heading make it bold in WhatsApp; PlainText later removes every
    // asterisk from the whole text.
    b.Append('*').Append(d.Company).Append(" - daily report ").AppendLine(d.Date.ToString("ddd d MMM yyyy", Inv) + "*");

    var cur = d.Currency;
    if (d.Sales is { } s)
    {
      // The change suffix appears only when Change returned a value.
      b.AppendLine(Row("Sales", cur + " " + Money(s.Net.Value, d.Decimals), Change(s.Net.Value, s.Net.Yesterday) is { } a ? a + " vs yesterday" : null));
      b.AppendLine(Row("Gross profit", cur + " " + Money(s.GrossProfit.Value, d.Decimals), null));
      // Unlike Assessment, a zero last-month total is passed to Change here, so this row can read
      // "new vs last month".
      b.AppendLine(Row("Month to date", cur + " " + Money(s.MonthToDate, d.Decimals), s.LastMonthToDate is { } lm ? Change(s.MonthToDate, lm) + " vs last month" : null));
    }
    if (d.Money is { } m)
    {
      // In and out are shown without the currency prefix to keep the row short.
      b.AppendLine(Row("Cash in / out", Money(m.CashIn, d.Decimals) + " / " + Money(m.CashOut, d.Decimals), null));
      b.AppendLine(Row("Cash and bank", cur + " " + Money(m.Position, d.Decimals), null));
      // The expenses row is left out when expenses are exactly zero.
      if (m.Expenses != 0) b.AppendLine(Row("Expenses", cur + " " + Money(m.Expenses, d.Decimals), null));
    }
    if (d.Receivables is { } r)
      b.AppendLine(Row("Customers owe", cur + " " + Money(r.Total, d.Decimals), r.Overdue > 0 ? Money(r.Overdue, d.Decimals) + " overdue" : null));
    if (d.Payables is { } p)
      b.AppendLine(Row("You owe suppliers", cur + " " + Money(p.Total, d.Decimals), p.Overdue > 0 ? Money(p.Overdue, d.Decimals) + " overdue" : null));

    // Only the first three items, in the order the digest supplies them, are listed.
    if (d.TopItems.Count > 0)
      b.AppendLine("Top items: " + string.Join(", ", d.TopItems.Take(3).Select(i => $"{i.Name} {Money(i.Value, d.Decimals)}")));

    // A blank line separates the figures from the notes.
    b.AppendLine();
    foreach (var note in Assessment(d))
      b.Append("- ").AppendLine(note);

    // Entries in Unavailable are listed comma-separated in parentheses after a blank line.
    if (d.Unavailable.Count > 0)
      b.AppendLine().Append("(not available: ").Append(string.Join(", ", d.Unavailable)).AppendLine(")");

    // TrimEnd drops the trailing newline left by the last AppendLine.
    return b.ToString().TrimEnd();
  }

  /// <summary>
  /// Produces "label: value", with the change in parentheses when one is given.
  /// </summary>
  private static string Row(string label, string value, string? change = null)
    => change is null ? $"{label}: {value}" : $"{label}: {value} ({change})";

  // ---- plain text (email / sms) ----------------------------------------

  public static string PlainText(OwnerDigest d)
  {
    // WhatsApp copy minus the formatting characters - emails and SMS render raw markup.
    var text = new StringBuilder(WhatsApp(d).Replace("*", ""));
    // The branch breakdown is added only when there is more than one branch.
    if (d.Branches.Count > 1)
    {
      text.AppendLine().AppendLine().AppendLine("Branches:");
      foreach (var br in d.Branches)
        text.AppendLine($"  {br.Name}: {d.Currency} {Money(br.Net, d.Decimals)}");
    }
    return text.ToString().TrimEnd();
  }

  // ---- HTML email -------------------------------------------------------

  private static string H(string? s) => System.Net.WebUtility.HtmlEncode(s ?? "");

  /// <summary>
  /// Every dynamic string passes through H before entering the markup; figures sit in Kpi cells
  /// across two table rows.
  /// </summary>
  public static string Html(OwnerDigest d)
  {
    var cur = d.Currency;
    var sb = new StringBuilder();
    sb.Append("<div style=\"font-family:Inter,Segoe UI,Arial,sans-serif;max-width:640px;margin:0 auto;color:#0F172A;background:#FFFFFF;padding:16px\">");
    sb.Append($"<h2 style=\"margin:0 0 2px\">{H(d.Company)}</h2><div style=\"color:#64748B;margin-bottom:14px\">Daily report - {H(d.Date.ToString("dddd d MMMM yyyy", Inv))}</div>");

    // Row one holds sales, profit and cash; row two holds receivables, payables and month to date,
    // which is why Sales is tested again further down.
    sb.Append("<table role=\"presentation\" width=\"100%\" cellspacing=\"8\" cellpadding=\"0\"><tr>");
    if (d.Sales is { } s)
    {
      // With no comparison value, the sub-line falls back to the document count.
      sb.Append(Kpi("Sales", cur + " " + Money(s.Net.Value, d.Decimals),
        Change(s.Net.Value, s.Net.Yesterday) is { } ch ? ch + " vs yesterday" : $"{s.Documents} documents"));
      // The margin sub-line needs a positive net and, unlike Assessment, also appears when profit
      // is negative.
      sb.Append(Kpi("Gross profit", cur + " " + Money(s.GrossProfit.Value, d.Decimals),
        s.Net.Value > 0 ? (s.GrossProfit.Value / s.Net.Value * 100).ToString("0.0", Inv) + "% margin" : null));
    }
    if (d.Money is { } m)
      sb.Append(Kpi("Cash and bank", cur + " " + Money(m.Position, d.Decimals),
        "in " + Money(m.CashIn, d.Decimals) + " / out " + Money(m.CashOut, d.Decimals)));
    sb.Append("</tr><tr>");
    if (d.Receivables is { } r)
      sb.Append(Kpi("Customers owe", cur + " " + Money(r.Total, d.Decimals),
        r.Overdue > 0 ? Money(r.Overdue, d.Decimals) + " overdue" : "none overdue"));
    if (d.Payables is { } p)
      sb.Append(Kpi("You owe suppliers", cur + " " + Money(p.Total, d.Decimals),
        p.Overdue > 0 ? Money(p.Overdue, d.Decimals) + " overdue" : "none overdue"));
    if (d.Sales is { } sm)
      sb.Append(Kpi("Month to date", cur + " " + Money(sm.MonthToDate, d.Decimals),
        sm.LastMonthToDate is { } lm ? Change(sm.MonthToDate, lm) + " vs last month" : null));
    sb.Append("</tr></table>");

    sb.Append("<h3 style=\"margin:18px 0 6px\">What to know</h3><ul style=\"margin:0;padding-left:18px;line-height:1.6\">");
    foreach (var note in Assessment(d))
      sb.Append("<li>").Append(H(note)).Append("</li>");
    sb.Append("</ul>");

    // Table is a local function declared below that appends to sb and reads cur and d; calling it
    // before its declaration is legal C#.
    Table("Top items today", d.TopItems.Select(i => (i.Name, i.Value, (string?)null)));
    Table("Top salespeople today", d.TopSalesmen.Select(i => (i.Name, i.Value, (string?)null)));
    if (d.Branches.Count > 1)
      Table("Branches", d.Branches.Select(b => (b.Name, b.Net, Change(b.Net, b.Yesterday))));

    void Table(string title, IEnumerable<(string name, decimal value, string? change)> rows)
    {
      var list = rows.ToList();
      // An empty list writes nothing, not even its heading.
      if (list.Count == 0) return;
      sb.Append($"<h3 style=\"margin:18px 0 6px\">{H(title)}</h3><table width=\"100%\" cellspacing=\"0\" cellpadding=\"6\" style=\"border-collapse:collapse;font-size:14px\">");
      foreach (var (name, value, change) in list)
        sb.Append($"<tr style=\"border-bottom:1px solid #F1F5F9\"><td>{H(name)}</td>" +
                  $"<td align=\"right\" style=\"font-variant-numeric:tabular-nums\">{H(cur)} {H(Money(value, d.Decimals))}</td>" +
                  $"<td align=\"right\" style=\"color:#64748B;width:90px\">{H(change ?? "")}</td></tr>");
      sb.Append("</table>");
    }

    // The tills block appears only when receipts, refunds or closed shifts add up to more than
    // zero.
    if (d.Pos is { } pos && pos.Receipts + pos.Refunds + pos.ShiftsClosed > 0)
      sb.Append($"<h3 style=\"margin:18px 0 6px\">Tills</h3><div>{pos.Receipts} receipts ({H(cur)} {H(Money(pos.Takings, d.Decimals))}), {pos.Refunds} refunds ({H(cur)} {H(Money(pos.RefundTotal, d.Decimals))}), {pos.ShiftsClosed} shifts closed, over/short {H(cur)} {H(Money(pos.OverShort, d.Decimals))}.</div>");

    if (d.Unavailable.Count > 0)
      sb.Append($"<p style=\"color:#64748B;font-size:12px;margin-top:16px\">Not available today: {H(string.Join(", ", d.Unavailable))}.</p>");

    // The literal is not passed through H, so its "&gt;" is written already escaped.
    sb.Append("<p style=\"color:#9CA3AF;font-size:12px;margin-top:20px\">Sent automatically by Talroria. Change the time, recipients or sections in Settings &gt; Daily Owner Report.</p></div>");
    return sb.ToString();
  }

  /// <summary>
  /// One bordered cell holding a label and value; the sub-line div is omitted when sub is null.
  /// </summary>
  internal static string Kpi(string label, string value, string? sub)
    => $"<td style=\"padding:10px 12px;border:1px solid #E6E9EF;border-radius:8px;vertical-align:top\">" +
       $"<div style=\"font-size:11px;color:#64748B;text-transform:uppercase;letter-spacing:.05em\">{H(label)}</div>" +
       $"<div style=\"font-size:20px;font-weight:600;color:#0F172A\">{H(value)}</div>" +
       (sub is null ? "" : "<div style=\"font-size:12px;color:#64748B\">" + H(sub) + "</div>") +
       "</td>";
}
