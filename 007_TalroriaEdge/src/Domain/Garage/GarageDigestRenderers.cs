/*
 * Turns one daily digest model into an email subject, a plain-text body, an HTML email or a
 * size-capped WhatsApp message, in English, Arabic or both. Every label comes from one bilingual
 * word table through a lookup that falls back to the raw key. Text and HTML both take their
 * content from one shared section builder. That builder emits sub-rows whose labels begin with
 * three spaces, and the HTML writer uses that prefix to indent them. WhatsApp output is built
 * separately as prioritised lines, and the lowest-priority lines are dropped until the message
 * fits the character cap.
 */
using System.Globalization;
using System.Text;
using Talroria.Contracts;

namespace Talroria.Edge.Domain.Garage;

/// <summary>
/// Renders one <see cref="DigestModel"/> as a subject, plain text, HTML email
/// or a WhatsApp message. Bilingual throughout: the same model can produce an
/// Arabic-only, English-only or both-in-one version, and every word it uses is
/// looked up here rather than invented at the call site.
/// </summary>
public static class GarageDigestRenderers
{
    /// <summary>
    /// Character cap for the WhatsApp message; Fit drops lines to get under it and otherwise cuts
    /// the text to 899 characters plus an ellipsis, so the result is never longer than this.
    /// </summary>
    public const int WhatsAppLimit = 900;

    /// <summary>
    /// Indexed by (int)DayOfWeek, so the order must start with Sunday at index 0 to match the .NET
    /// enum.
    /// </summary>
    static readonly string[] ArWeekdays =
    {
        "الأحد", "الاثنين", "الثلاثاء", "الأربعاء", "الخميس", "الجمعة", "السبت"
    };

    /// <summary>
    /// Keys are either fixed label ids or codes that come from the model (payment kinds such as
    /// CASH, attention codes such as LATE_CARS). A code missing here is shown as the raw key rather
    /// than failing.
    /// </summary>
    static readonly Dictionary<string, (string En, string Ar)> Words = new()
    {
        ["title"] = ("Daily report", "التقرير اليومي"),
        ["money"] = ("Money", "المال"), ["invoiced"] = ("Invoiced", "الفواتير الصادرة"),
        ["collected"] = ("Collected", "المحصّل"),
        ["CASH"] = ("Cash", "نقداً"), ["CARD"] = ("Card", "بطاقة"),
        ["BANK"] = ("Bank transfer", "تحويل بنكي"), ["CHEQUE"] = ("Cheque", "شيك"),
        ["OTHER"] = ("Other", "أخرى"),
        ["refunds"] = ("Refunds paid back", "مبالغ مستردة للعملاء"),
        ["onAccount"] = ("Left on customer accounts", "المتبقي على حسابات العملاء"),
        ["receipts"] = ("Collected from customer accounts", "المحصّل من حسابات العملاء"),
        ["shortOver"] = ("Cash short / over", "عجز / زيادة النقد"),
        ["expenses"] = ("Expenses", "المصروفات"),
        ["notClosed"] = ("The day is not closed yet", "لم يُقفل اليوم بعد"),
        ["workshop"] = ("Workshop", "الورشة"),
        ["carsIn"] = ("Cars in", "سيارات دخلت"), ["carsOut"] = ("Cars out", "سيارات خرجت"),
        ["wip"] = ("In work now", "قيد العمل الآن"),
        ["doneNotInvoiced"] = ("Work completed, not invoiced", "عمل مكتمل غير مفوتر"),
        ["late"] = ("Late cars", "سيارات متأخرة"), ["days"] = ("days", "يوم"),
        ["comebacks"] = ("Comebacks", "سيارات عادت"),
        ["waiting"] = ("Estimates waiting for the customer", "عروض بانتظار رد العميل"),
        ["answered"] = ("Jobs answered today", "أعمال تم الرد عليها"),
        ["turnaround"] = ("Average days in the garage (cars out)", "متوسط أيام البقاء (السيارات الخارجة)"),
        ["people"] = ("People", "الفريق"), ["clocked"] = ("clocked", "ساعات عمل"),
        ["sold"] = ("sold", "ساعات مباعة"), ["eff"] = ("efficiency", "الكفاءة"),
        ["hours"] = ("h", "س"),
        ["topAdvisor"] = ("Top advisor by invoiced", "أفضل مستشار بالفواتير"),
        ["noClock"] = ("The workshop clock is not installed.", "ساعة الورشة غير مفعّلة."),
        ["stock"] = ("Stock", "المخزون"),
        ["short"] = ("Parts the store cannot cover", "قطع لا يغطيها المخزون"),
        ["need"] = ("needs", "مطلوب"), ["have"] = ("on hand", "متوفر"),
        ["lowStock"] = ("Items at or below the re-order level", "أصناف عند حد إعادة الطلب أو أقل"),
        ["tomorrow"] = ("Tomorrow", "غداً"), ["bookings"] = ("Bookings", "الحجوزات"),
        ["reminders"] = ("Service reminders due", "تذكيرات صيانة مستحقة"),
        ["attention"] = ("Needs attention", "يحتاج انتباهك"),
        ["nothing"] = ("Nothing needs attention.", "لا شيء يحتاج انتباهك."),
        ["hidden"] = ("Amounts are hidden for this reader.", "المبالغ مخفية لهذا القارئ."),
        ["footer"] = ("Sent by Talroria Garage Pro.", "أُرسل من Talroria Garage Pro."),
        ["DAY_NOT_CLOSED"] = ("The day is not closed", "لم يُقفل اليوم"),
        ["MONEY_PROBLEMS"] = ("jobs with money problems", "أعمال بها مشاكل مالية"),
        ["LATE_CARS"] = ("late cars", "سيارات متأخرة"),
        ["WAITING_ANSWERS"] = ("estimates waiting for an answer", "عروض بانتظار الرد"),
        ["STOCK_SHORT"] = ("parts the store cannot cover", "قطع لا يغطيها المخزون"),
        ["UNLINKED_BOOKINGS"] = ("arrived bookings with no job card", "حجوزات وصلت بلا بطاقة عمل"),
    };

    /// <summary>The label for a key in the reader's language, falling back to
    /// the key itself when it is unknown.</summary>
    static string W(string key, bool ar) =>
        Words.TryGetValue(key, out var w) ? ar ? w.Ar : w.En : key;

    /// <summary>
    /// Invariant "N" format groups thousands with commas, e.g. Num(1234.5m, 2) gives "1,234.50",
    /// whatever the server's culture.
    /// </summary>
    static string Num(decimal v, int decimals) => v.ToString("N" + decimals, CultureInfo.InvariantCulture);

    /// <summary>
    /// A null amount prints as a dash instead of zero, so "unknown" and "nothing" stay distinct;
    /// otherwise the amount uses the model's currency decimals followed by its currency code.
    /// </summary>
    static string Money(decimal? v, DigestModel m) => v is null ? "—" : $"{Num(v.Value, m.CurrencyDecimals)} {m.Currency}";

    /// <summary>
    /// One decimal place, e.g. 7.26 hours prints as "7.3".
    /// </summary>
    static string Hours(decimal v) => v.ToString("0.0", CultureInfo.InvariantCulture);

    /// <summary>
    /// Whole percent with no decimals, e.g. 87.6 prints as "88%"; null prints as a dash.
    /// </summary>
    static string Pct(decimal? v) => v is null ? "—" : v.Value.ToString("0", CultureInfo.InvariantCulture) + "%";

    /// <summary>
    /// DAY_NOT_CLOSED is a yes/no condition and is shown without a count; every other code is
    /// prefixed with its count, e.g. "3 late cars".
    /// </summary>
    static string AttentionLine(DigestAttentionItem i, bool ar) =>
        i.Code == "DAY_NOT_CLOSED" ? W(i.Code, ar) : $"{i.Count} {W(i.Code, ar)}";

    /// <summary>Human date in the reader's language, e.g. "الثلاثاء 22 يوليو 2025".</summary>
    public static string DateText(DigestModel m, bool ar)
    {
        // Throws FormatException if the model's date is not exactly yyyy-MM-dd.
        var d = DateOnly.ParseExact(m.Date, "yyyy-MM-dd", CultureInfo.InvariantCulture);
        // The numeric day, month abbreviation and year always use invariant (English) formatting;
        // only the weekday name changes with the language.
        var day = d.ToString("d MMM yyyy", CultureInfo.InvariantCulture);
        return ar
            ? ArWeekdays[(int)d.DayOfWeek] + " " + day
            : d.ToString("ddd", CultureInfo.InvariantCulture) + " " + day;
    }
    
    /// <summary>
    /// Any lang other than "ar", including "both", gives the English title and headline.
    /// </summary>
    public static string Subject(DigestModel m, string lang)
    {
        var ar = lang == "ar";
        var head = ar ? m.Headline.Ar : m.Headline.En;
        return $"{m.CompanyName} - {W("title", ar)} {m.Date} - {head}";
    }
    
    /// <summary>
    /// English always comes first when both languages are on, separated from the Arabic by a dashed
    /// rule.
    /// </summary>
    public static string Text(DigestModel m, DigestRenderOptions o)
    {
        var sb = new StringBuilder();
        if (o.English) TextOne(sb, m, o, false);
        if (o.English && o.Arabic) sb.AppendLine().AppendLine("----------------------------------------").AppendLine();
        if (o.Arabic) TextOne(sb, m, o, true);
        // Forces exactly one trailing newline; with neither language switched on the result is
        // just "\n".
        return sb.ToString().TrimEnd() + "\n";
    }
    
    static void TextOne(StringBuilder sb, DigestModel m, DigestRenderOptions o, bool ar)
    {
        sb.AppendLine($"{m.CompanyName} - {W("title", ar)}");
        sb.AppendLine(DateText(m, ar));
        sb.AppendLine().AppendLine(ar ? m.Headline.Ar : m.Headline.En);
        // This notice only explains the output; the money rows still render, and any null amount
        // appears as a dash.
        if (m.AmountsHidden) sb.AppendLine().AppendLine(W("hidden", ar));

        foreach (var d in Sections(m, o, ar))
        {
            // Section titles are upper-cased to stand out in plain text; for Arabic titles this
            // has no visible effect.
            sb.AppendLine().AppendLine(d.Title.ToUpperInvariant());
            // Sub-rows keep their three-space prefix here, so they appear indented under their
            // parent row.
            foreach (var (k, v) in d.Rows) sb.AppendLine($"  {k}: {v}");
        }
        sb.AppendLine().AppendLine(W("footer", ar));
    }
    
    /// <summary>
    /// Key is the section's fixed id; Title is the translated heading; Rows are label/value pairs
    /// in display order.
    /// </summary>
    sealed record SectionOut(string Key, string Title, List<(string Label, string Value)> Rows);

    /// <summary>The day's sections, in the reader's language, that the reader has
    /// switched on. One list feeds the text body and the HTML mail so the two can
    /// never disagree about what is in the report.</summary>
    static List<SectionOut> Sections(DigestModel m, DigestRenderOptions o, bool ar)
    {
        // Sections are added in a fixed order (money, workshop, people, stock, tomorrow,
        // attention), whatever order the options list them in.
        var out_ = new List<SectionOut>();

        if (o.Has("money"))
        {
            var d = new SectionOut("money", W("money", ar), []);
            var mo = m.Money;
            d.Rows.Add((W("invoiced", ar), Money(mo.InvoicedTotal, m)));
            d.Rows.Add((W("collected", ar), Money(mo.CollectedTotal, m)));
            // Payment modes with a null or zero amount are skipped. The three-space label prefix
            // marks each mode as a sub-row of Collected.
            foreach (var row in mo.CollectedByMode.Where(r => r.Amount is not null and not 0m))
                d.Rows.Add(("   " + W(row.Kind, ar), Money(row.Amount, m)));
            d.Rows.Add((W("refunds", ar), Money(mo.Refunds, m)));
            d.Rows.Add((W("onAccount", ar), Money(mo.OutstandingAdded, m)));
            d.Rows.Add((W("receipts", ar), Money(mo.OutstandingCollected, m)));
            // Cash short/over only means something once the day is closed. An open day shows a "!"
            // marker instead, but only when the attention data also flags it; otherwise neither
            // row appears.
            if (mo.DayClosed) d.Rows.Add((W("shortOver", ar), Money(mo.CashShortOver, m)));
            else if (m.Attention.DayNotClosed) d.Rows.Add((W("notClosed", ar), "!"));
            d.Rows.Add((W("expenses", ar), Money(mo.ExpensesPaid, m)));
            out_.Add(d);
        }

        if (o.Has("workshop"))
        {
            var d = new SectionOut("workshop", W("workshop", ar), []);
            var w = m.Workshop;
            d.Rows.Add((W("carsIn", ar), w.CarsIn.ToString(CultureInfo.InvariantCulture)));
            d.Rows.Add((W("carsOut", ar), w.CarsOut.ToString(CultureInfo.InvariantCulture)));
            d.Rows.Add((W("wip", ar), w.Wip.ToString(CultureInfo.InvariantCulture)));
            // The job count is always shown; the amount is added in brackets only when the model
            // supplies one.
            d.Rows.Add((W("doneNotInvoiced", ar),
                w.WorkDoneNotInvoicedJobs + (w.WorkDoneNotInvoicedAmount is { } a ? " (" + Money(a, m) + ")" : "")));
            d.Rows.Add((W("late", ar), w.LateCount.ToString(CultureInfo.InvariantCulture)));
            // Each late car is a sub-row labelled by plate, or by document number when the plate
            // is null.
            foreach (var c in w.LateCars)
                d.Rows.Add(("   " + (c.Plate ?? c.DocNo), $"{c.Days} {W("days", ar)}"));
            d.Rows.Add((W("comebacks", ar), w.Comebacks.ToString(CultureInfo.InvariantCulture)));
            d.Rows.Add((W("waiting", ar), w.ApprovalsWaiting.ToString(CultureInfo.InvariantCulture)));
            d.Rows.Add((W("answered", ar), w.ApprovalsAnswered.ToString(CultureInfo.InvariantCulture)));
            // The turnaround row is left out entirely when no average is available, rather than
            // shown as a dash.
            if (w.AvgTurnaroundDays is { } t) d.Rows.Add((W("turnaround", ar), t.ToString("0.0", CultureInfo.InvariantCulture)));
            out_.Add(d);
        }

        if (o.Has("people"))
        {
            var d = new SectionOut("people", W("people", ar), []);
            var p = m.People;
            // When the clock is missing, a notice row with an empty value is shown, but technician
            // rows are still listed.
            if (!p.ClockAvailable) d.Rows.Add((W("noClock", ar), ""));
            foreach (var t in p.Technicians)
                d.Rows.Add((t.Name,
                    $"{Hours(t.ClockedHours)} {W("hours", ar)} {W("clocked", ar)} / {Hours(t.SoldHours)} {W("hours", ar)} {W("sold", ar)} / {Pct(t.EfficiencyPct)}"));
            // The Σ totals row needs both a working clock and at least one technician, so a team
            // with nobody listed gets no totals line.
            if (p.ClockAvailable && p.Technicians.Count > 0)
                d.Rows.Add(("Σ", $"{Hours(p.TotalClockedHours)} {W("hours", ar)} / {Hours(p.TotalSoldHours)} {W("hours", ar)} / {Pct(p.TotalEfficiencyPct)}"));
            if (p.TopAdvisor is { } adv)
                d.Rows.Add((W("topAdvisor", ar), adv.Name + (adv.Invoiced is { } inv ? " (" + Money(inv, m) + ")" : "")));
            out_.Add(d);
        }

        if (o.Has("stock"))
        {
            var d = new SectionOut("stock", W("stock", ar), []);
            d.Rows.Add((W("short", ar), m.Stock.ShortfallCount.ToString(CultureInfo.InvariantCulture)));
            foreach (var l in m.Stock.Shortfalls)
                d.Rows.Add(("   " + l.ItemName, $"{W("need", ar)} {l.Needed} / {W("have", ar)} {l.OnHand}"));
            d.Rows.Add((W("lowStock", ar), m.Stock.LowStockItems.ToString(CultureInfo.InvariantCulture)));
            out_.Add(d);
        }

        if (o.Has("tomorrow"))
        {
            // The tomorrow date is appended to the heading exactly as the model supplies it,
            // without the DateText formatting.
            var d = new SectionOut("tomorrow", W("tomorrow", ar) + " (" + m.Tomorrow.Date + ")", []);
            d.Rows.Add((W("bookings", ar), m.Tomorrow.BookingCount.ToString(CultureInfo.InvariantCulture)));
            foreach (var b in m.Tomorrow.Bookings)
                d.Rows.Add(("   " + b.Time, string.Join(" - ", new[] { b.Name, b.Plate, b.Complaint }.Where(x => !string.IsNullOrWhiteSpace(x)))));
            d.Rows.Add((W("reminders", ar), m.Tomorrow.RemindersDue.ToString(CultureInfo.InvariantCulture)));
            out_.Add(d);
        }

        if (o.Has("attention"))
        {
            var d = new SectionOut("attention", W("attention", ar), []);
            // An empty attention list still produces the section, with a single "nothing" row.
            if (m.Attention.Items.Count == 0) d.Rows.Add((W("nothing", ar), ""));
            foreach (var i in m.Attention.Items)
                d.Rows.Add((AttentionLine(i, ar), ""));
            out_.Add(d);
        }

        return out_;
    }

    /// <summary>
    /// Null becomes an empty string before encoding, so every model value can be passed straight
    /// through.
    /// </summary>
    static string E(string? s) => System.Net.WebUtility.HtmlEncode(s ?? "");
    
    public static string Html(DigestModel m, DigestRenderOptions o)
    {
        var sb = new StringBuilder(8192);
        // The page language follows English whenever English is on, so a bilingual mail is tagged
        // "en"; each language card sets its own text direction below.
        sb.Append("<!DOCTYPE html><html lang=\"").Append(o.English ? "en" : "ar").Append("\"><head><meta charset=\"utf-8\">")
          .Append("<meta name=\"viewport\" content=\"width=device-width, initial-scale=1\"><title>").Append(E(Subject(m, o.Lang))).Append("</title></head>")
          .Append("<body style=\"margin:0;padding:0;background:#f3f4f6;font-family:Segoe UI,Tahoma,Arial,sans-serif;color:#1f2937;\">")
          .Append("<table role=\"presentation\" width=\"100%\" cellpadding=\"0\" cellspacing=\"0\" style=\"background:#f3f4f6;\"><tr><td align=\"center\" style=\"padding:12px;\">");

        // The outer full-width table centres the cards; each HtmlOne call writes one
        // self-contained card for one language.
        if (o.English) HtmlOne(sb, m, o, false);
        if (o.English && o.Arabic) sb.Append("<div style=\"height:16px\"></div>");
        if (o.Arabic) HtmlOne(sb, m, o, true);

        sb.Append("</td></tr></table></body></html>");
        return sb.ToString();
    }
    
    static void HtmlOne(StringBuilder sb, DigestModel m, DigestRenderOptions o, bool ar)
    {
        // start and opposite flip with the direction: labels sit on the start side and values on
        // the opposite side, so right-to-left cards mirror cleanly.
        var dir = ar ? "rtl" : "ltr";
        var start = ar ? "right" : "left";
        var opposite = ar ? "left" : "right";
        // Unknown or missing headline levels fall through to the blue default style.
        var accent = m.Headline.Level switch
        {
            "STRONG" => "background:#dcfce7;color:#166534;",
            "SLOW" => "background:#fef3c7;color:#92400e;",
            "QUIET" => "background:#e5e7eb;color:#374151;",
            _ => "background:#dbeafe;color:#1e40af;",
        };

        sb.Append("<table role=\"presentation\" dir=\"").Append(dir).Append("\" width=\"100%\" cellpadding=\"0\" cellspacing=\"0\" ")
          .Append("style=\"max-width:600px;width:100%;background:#ffffff;border-radius:8px;border:1px solid #e5e7eb;text-align:").Append(start).Append(";\">");

        sb.Append("<tr><td style=\"padding:16px 20px;border-bottom:1px solid #e5e7eb;\">");
        // The logo is written only when the value begins with "data:image/", so only inline image
        // data URIs are embedded; anything else is left out.
        if (!string.IsNullOrEmpty(o.LogoDataUri) && o.LogoDataUri.StartsWith("data:image/", StringComparison.Ordinal))
            sb.Append("<img src=\"").Append(E(o.LogoDataUri)).Append("\" alt=\"\" height=\"40\" style=\"height:40px;max-width:160px;vertical-align:middle;margin-").Append(ar ? "left" : "right").Append(":10px;\">");
        sb.Append("<span style=\"font-size:18px;font-weight:700;\">").Append(E(m.CompanyName)).Append("</span><br>")
          .Append("<span style=\"font-size:13px;color:#6b7280;\">").Append(E(W("title", ar))).Append(" - ").Append(E(DateText(m, ar))).Append("</span></td></tr>");

        sb.Append("<tr><td style=\"padding:14px 20px;\">")
          .Append("<div style=\"padding:12px 14px;border-radius:6px;font-size:16px;font-weight:600;").Append(accent).Append("\">")
          .Append(E(ar ? m.Headline.Ar : m.Headline.En)).Append("</div>");
        if (m.AmountsHidden) sb.Append("<div style=\"font-size:12px;color:#6b7280;margin-top:8px;\">").Append(E(W("hidden", ar))).Append("</div>");
        sb.Append("</td></tr>");

        foreach (var d in Sections(m, o, ar))
        {
            sb.Append("<tr><td style=\"padding:6px 20px 10px;\">")
              .Append("<div style=\"font-size:13px;font-weight:700;color:#374151;text-transform:uppercase;letter-spacing:.04em;")
              .Append("border-bottom:2px solid #e5e7eb;padding-bottom:4px;margin-bottom:4px;\">").Append(E(d.Title)).Append("</div>")
              .Append("<table role=\"presentation\" width=\"100%\" cellpadding=\"0\" cellspacing=\"0\" style=\"font-size:14px;\">");
            foreach (var (k, v) in d.Rows)
            {
                // Sub-rows are found by the three-space prefix set in Sections; the prefix is
                // trimmed and replaced by grey text with a 14px indent on the start side.
                var sub = k.StartsWith("   ", StringComparison.Ordinal);
                sb.Append("<tr><td style=\"padding:3px 0;color:").Append(sub ? "#6b7280" : "#1f2937").Append(";padding-")
                  .Append(ar ? "right" : "left").Append(':').Append(sub ? "14" : "0").Append("px;\">")
                  .Append(E(k.TrimStart())).Append("</td>")
                  .Append("<td style=\"padding:3px 0;font-weight:600;text-align:").Append(opposite).Append(";white-space:nowrap;\">")
                  .Append(E(v)).Append("</td></tr>");
            }
            sb.Append("</table></td></tr>");
        }

        sb.Append("<tr><td style=\"padding:12px 20px;font-size:11px;color:#9ca3af;border-top:1px solid #e5e7eb;\">")
          .Append(E(W("footer", ar))).Append("</td></tr></table>");
    }
    
    public static string WhatsApp(DigestModel m, string lang, IReadOnlyCollection<string>? sections = null)
    {
        // Null means "no reader switched anything off" and collapses to all of them.
        IReadOnlyCollection<string> s = sections ?? GarageDailyDigest.SectionKeys;
        // Priority decides which lines Fit drops first: higher numbers go first, and priority 0
        // (company, date and headline) is never dropped.
        var lines = new List<(int Priority, string Text)>();
        void Block(bool ar)
        {
            // Asterisks around the company name make it bold in WhatsApp formatting.
            lines.Add((0, $"*{m.CompanyName}* - {W("title", ar)} {DateText(m, ar)}"));
            lines.Add((0, ar ? m.Headline.Ar : m.Headline.En));
            // When amounts are hidden, all money lines are left out of the WhatsApp message,
            // unlike Text and HTML, which show a notice.
            if (s.Contains("money") && !m.AmountsHidden)
            {
                // The comparison with 0 is false for null amounts, so null and zero modes are both
                // skipped before Value is read. Amounts are rounded to whole units with no
                // currency, e.g. "cash 1,234 / card 560".
                var byMode = string.Join(" / ", m.Money.CollectedByMode
                    .Where(r => r.Amount > 0m).Select(r => W(r.Kind, ar).ToLowerInvariant() + " " + Num(r.Amount!.Value, 0)));
                lines.Add((1, W("collected", ar) + ": " + Money(m.Money.CollectedTotal, m) + (byMode.Length > 0 ? " (" + byMode + ")" : "")));
                lines.Add((2, W("invoiced", ar) + ": " + Money(m.Money.InvoicedTotal, m)));
                // An on-account line appears only for a positive added amount, and short/over only
                // for a closed day with a non-zero figure.
                if (m.Money.OutstandingAdded is > 0m)
                    lines.Add((5, W("onAccount", ar) + ": " + Money(m.Money.OutstandingAdded, m)));
                if (m.Money.DayClosed && m.Money.CashShortOver is not null and not 0m)
                    lines.Add((4, W("shortOver", ar) + ": " + Money(m.Money.CashShortOver, m)));
            }
            if (s.Contains("workshop"))
                lines.Add((2, $"{W("carsIn", ar)} {m.Workshop.CarsIn} | {W("carsOut", ar)} {m.Workshop.CarsOut} | {W("wip", ar)} {m.Workshop.Wip}"));
            if (s.Contains("attention") && m.Attention.Items.Count > 0)
            {
                lines.Add((1, "⚠ " + W("attention", ar) + ":"));
                // At most four attention items are listed, to save space.
                foreach (var i in m.Attention.Items.Take(4))
                    lines.Add((2, "• " + AttentionLine(i, ar)));
            }
            if (s.Contains("tomorrow"))
                lines.Add((3, $"{W("tomorrow", ar)}: {m.Tomorrow.BookingCount} {W("bookings", ar).ToLowerInvariant()}" +
                    (m.Tomorrow.RemindersDue > 0 ? $" | {m.Tomorrow.RemindersDue} {W("reminders", ar).ToLowerInvariant()}" : "")));
        }

        // "ar" gives Arabic only; "both" gives the full English block plus a short Arabic tail;
        // any other value gives English only.
        if (lang == "ar") Block(true);
        else
        {
            Block(false);
            if (lang == "both")
            {
                // A blank line, then the Arabic headline and up to three attention items.
                lines.Add((3, ""));
                // The Arabic tail carries priority 3 and 4, so under the cap it is dropped before
                // the English collected and attention lines.
                lines.Add((3, ArHead(m)));
                if (s.Contains("attention"))
                    foreach (var i in m.Attention.Items.Take(3))
                        lines.Add((4, "• " + AttentionLine(i, true)));
            }
        }
        return Fit(lines);
    }
    
    /// <summary>
    /// Returns only the Arabic headline, for the short Arabic tail of a bilingual message.
    /// </summary>
    static string ArHead(DigestModel m) => m.Headline.Ar;

    /// <summary>
    /// Lines are removed in place, so the caller's list is changed. Example: with an on-account
    /// line at priority 5, that line goes first; next goes the last line at the highest remaining
    /// priority.
    /// </summary>
    static string Fit(List<(int Priority, string Text)> lines)
    {
        // Trimming removes blank lines left at either end after lines are dropped.
        string Render() => string.Join("\n", lines.Select(l => l.Text)).Trim();
        var text = Render();
        // Stops once the text fits, when only two lines remain, or when nothing but priority-0
        // lines is left.
        while (text.Length > WhatsAppLimit && lines.Count > 2)
        {
            var maxP = lines.Max(l => l.Priority);
            if (maxP == 0) break; // only priority-0 lines are left
            lines.RemoveAt(lines.FindLastIndex(l => l.Priority == maxP));
            text = Render();
        }
        // If dropping lines was not enough, the text is cut hard: 899 characters plus an ellipsis
        // gives exactly the 900-character cap.
        return text.Length <= WhatsAppLimit ? text : text[..899] + "…";
    }
    
    /// <summary>
    /// All non-digit characters are stripped from the number, e.g. "+1 (555) 010" becomes
    /// "1555010". The message is percent-encoded so it can travel as a WhatsApp click-to-chat query
    /// parameter.
    /// </summary>
    public static string WaMeLink(string digits, string text) =>
        "https://wa.me/" + new string(digits.Where(char.IsDigit).ToArray()) +
        "?text=" + Uri.EscapeDataString(text);
}
