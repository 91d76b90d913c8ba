using System.Globalization;
using System.Text.RegularExpressions;

namespace Talroria.Edge.Domain;

/// <summary>
/// Reads a bank statement file into lines: the CSV from a net-banking download, or SWIFT MT940.
/// The CSV reader finds its columns by the header row rather than by fixed positions, because banks name them differently.
/// The statement lines can then be matched against settlements.
/// </summary>
public static class BankStatement
{
    /// <summary>Which format: MT940 when the text holds both ':61:' and ':20:' tags, otherwise CSV.</summary>
    public static (BankStatementFile? File, List<string> Errors) Parse(string text)
    {
        if (string.IsNullOrWhiteSpace(text)) { return (null, ["The file is empty."]); }
        // All line endings are made "\n" so both readers can split on one character.
        var norm = text.Replace("\r\n", "\n").Replace('\r', '\n');
        return norm.Contains(":61:", StringComparison.Ordinal) && norm.Contains(":20:", StringComparison.Ordinal)
            ? ParseMt940(norm) : ParseCsv(norm);
    }

    private static readonly string[] DateFormats = ["yyyy-MM-dd", "dd/MM/yyyy", "dd-MM-yyyy", "dd.MM.yyyy", "d/M/yyyy", "yyyyMMdd"];

    private static bool TryDate(string? s, out DateOnly d) =>
        DateOnly.TryParseExact(s?.Trim(), DateFormats, CultureInfo.InvariantCulture, DateTimeStyles.None, out d);

    /// <summary>One header row of column names, then rows. Amount may be one signed column or debit/credit columns.</summary>
    public static (BankStatementFile? File, List<string> Errors) ParseCsv(string text)
    {
        var e = new List<string>();
        var lines = text.Split('\n').Where(r => !string.IsNullOrWhiteSpace(r)).ToList();
        // Header names are compared lowercased and trimmed, so the name lists below must be
        // lowercase.
        var header = MerchantFee.SplitCsv(lines[0]).Select(h => h.Trim().ToLowerInvariant()).ToList();
        List<string> cells = [];

        // Find a column under any of the names a bank uses.
        int Col(string[] names)
        {
            foreach (var n in names)
            {
                var i = header.IndexOf(n);
                if (i >= 0) { return i; }
            }
            return -1;
        }

        // One cell of a bank row, trimmed; blank is null.
        string? Cell(int c) =>
            c < 0 || c >= cells.Count || string.IsNullOrWhiteSpace(cells[c]) ? null : cells[c].Trim();

        var cValue = Col(["value date", "valuedate", "value_date", "date"]);
        var cBook = Col(["booking date", "bookingdate", "posting date"]);
        var cDesc = Col(["description", "narrative", "details", "particulars"]);
        var cRef = Col(["reference", "ref", "bank ref", "cheque no"]);
        var cDeb = Col(["debit", "withdrawal", "withdrawals", "dr"]);
        var cCred = Col(["credit", "deposit", "deposits", "cr"]);
        var cAmt = Col(["amount"]);
        var cBal = Col(["balance", "running balance"]);
        // A missing date column or no amount column at all rejects the whole file before any row
        // is read.
        if (cValue < 0 || (cAmt < 0 && cCred < 0 && cDeb < 0))
        {
            return (null, ["The first row must be a header with a date column and either amount, or debit and credit. Example: date,description,reference,debit,credit,balance"]);
        }
        var statementLines = new List<BankStatementLine>();
        for (var k = 1; k < lines.Count; k++)
        {
            cells = MerchantFee.SplitCsv(lines[k]);
            // Row numbers are counted over non-blank lines, so they match the file only when it
            // has no blank lines.
            var line = k + 1;
            if (!TryDate(Cell(cValue), out var value)) { e.Add($"Row {line}: date '{Cell(cValue)}' is not a date (yyyy-MM-dd or dd/MM/yyyy)."); continue; }
            DateOnly? booking = TryDate(Cell(cBook), out var b) ? b : null;
            decimal amt;
            // A blank amount cell falls back to the debit and credit columns, so a file may carry
            // either layout per row.
            if (cAmt >= 0 && Cell(cAmt) is { } signed)
            {
                if (!MerchantFee.TryAmount(signed, out amt)) { e.Add($"Row {line}: amount '{signed}' is not a number."); continue; }
            }
            else
            {
                decimal creditAmt = 0m, debitAmt = 0m;
                var credit = Cell(cCred);
                if (credit != null && !MerchantFee.TryAmount(credit, out creditAmt)) { e.Add($"Row {line}: credit '{credit}' is not a number."); continue; }
                var debit = Cell(cDeb);
                if (debit != null && !MerchantFee.TryAmount(debit, out debitAmt)) { e.Add($"Row {line}: debit '{debit}' is not a number."); continue; }
                // Signs in the debit and credit columns are ignored, so a debit shown as "-50" or
                // "50" both reduce the amount; a row with both cells blank gives an amount of
                // zero.
                amt = Math.Abs(creditAmt) - Math.Abs(debitAmt);
            }
            decimal? bal = null;
            if (cBal >= 0 && Cell(cBal) is { } bs)
            {
                if (!MerchantFee.TryAmount(bs, out var parsedBalance)) { e.Add($"Row {line}: balance '{bs}' is not a number."); continue; }
                bal = parsedBalance;
            }
            statementLines.Add(new BankStatementLine(statementLines.Count + 1, value, booking, amt, Cell(cRef), Cell(cDesc), bal));
        }
        if (statementLines.Count == 0 && e.Count == 0) { e.Add("The file has a header but no rows."); }
        // Any bad row rejects the whole file, so no partial statement is returned.
        if (e.Count > 0) { return (null, e); }
        // A CSV carries no opening balance, so it is worked back from the first row: a balance of
        // 500.00 after a credit of 120.00 gives an opening of 380.00. It is null when the first
        // row has no balance.
        var start = statementLines[0].Balance is decimal bb ? bb - statementLines[0].Amount : (decimal?)null;
        return (new("CSV", null, null, null, start, statementLines[^1].Balance, statementLines), e);
    }

    /// <summary>MT940 date is yymmdd.</summary>
    private static bool TryYymmdd(string s, out DateOnly d) =>
        DateOnly.TryParseExact(s, "yyMMdd", CultureInfo.InvariantCulture, DateTimeStyles.None, out d);

    /// <summary>SWIFT amount: digits with a comma for the fraction ("1234,56"), never grouped.</summary>
    private static decimal MtAmount(string s) =>
        decimal.Parse(s.Replace(',', '.'), NumberStyles.Number, CultureInfo.InvariantCulture);

    private static readonly System.Text.RegularExpressions.Regex Tag61 =
        new(@"^(?<d>\d{6})(?<e>\d{4})?(?<cd>R?[CD])(?<fc>[A-Z])?(?<amt>\d+,\d{0,3})(?<rest>.*)$", RegexOptions.Compiled);
    private static readonly System.Text.RegularExpressions.Regex Balance =
        new(@"^(?<cd>[CD])(?<d>\d{6})(?<cur>[A-Z]{3})(?<amt>\d+,\d{0,3})$", RegexOptions.Compiled);

    /// <summary>Tag pairs of one account's statement only: a file with more than one :20: block is an error, not read as its first statement.</summary>
    public static (BankStatementFile? File, List<string> Errors) ParseMt940(string text)
    {
        var e = new List<string>();
        var lines = new List<BankStatementLine>();
        BankStatementLine? pending = null;
        string? accountNo = null, statementNo = null, currency = null;
        decimal? opening = null, closing = null;
        var tags = new List<(string T, string V)>();

        void FlushPending()
        {
            if (pending is { } ready) { lines.Add(ready); pending = null; }
        }

        foreach (var raw in text.Split('\n'))
        {
            var t = raw.TrimEnd();
            // Block braces and the "-" trailer of a SWIFT message envelope are not statement
            // content.
            if (t.Length == 0 || t == "-" || t.StartsWith("{", StringComparison.Ordinal) || t.StartsWith("-}", StringComparison.Ordinal)) { continue; }
            var m = System.Text.RegularExpressions.Regex.Match(t, @"^:(?<tag>\d{2}[A-Z]?):(?<v>.*)$");
            if (m.Success) { tags.Add((m.Groups["tag"].Value, m.Groups["v"].Value)); }
            else if (tags.Count > 0) { tags[^1] = (tags[^1].T, tags[^1].V + "\n" + t); }
        }
        // Counting :20: before reading guards against silently merging two accounts' lines and
        // balances.
        if (tags.Count(x => x.T == "20") > 1)
        {
            return (null, ["The file holds more than one statement (:20:). Import one account statement per file."]);
        }
        pending = null;
        int num = 0;
        foreach (var (tag, v) in tags)
        {
            switch (tag)
            {
                case "20": accountNo = v.Trim(); break;
                case "25": statementNo = v.Trim(); break;
                case "60F" or "60M": // final and intermediate opening balance
                    var op = Balance.Match(v.Trim());
                    if (!op.Success) { e.Add($"Opening balance :{tag}: '{v.Trim()}' is not valid."); break; }
                    currency = op.Groups["cur"].Value;
                    {
                        var p = MtAmount(op.Groups["amt"].Value);
                        opening = op.Groups["cd"].Value == "D" ? -p : p;
                        break;
                    }
                case "62F" or "62M":
                    var cl = Balance.Match(v.Trim());
                    if (!cl.Success) { e.Add($"Closing balance :{tag}: '{v.Trim()}' is not valid."); break; }
                    {
                        var p = MtAmount(cl.Groups["amt"].Value);
                        closing = cl.Groups["cd"].Value == "D" ? -p : p;
                        break;
                    }
                case "61":
                    // Each :61: closes the previous line, so a following :86: is attached only to
                    // its own transaction.
                    FlushPending();
                    num++;
                    var head = v.Split('\n')[0].Trim();
                    var m = Tag61.Match(head);
                    // A line that fails to read leaves pending null, so its :86: is dropped rather
                    // than added to the previous transaction.
                    if (!m.Success || !TryYymmdd(m.Groups["d"].Value, out var vd)) { e.Add($"Transaction {num} (:61:) '{head}' could not be read."); break; }
                    DateOnly? booked = null;
                    if (m.Groups["e"].Success)
                    {
                        var mm = m.Groups["e"].Value;
                        // The entry date has no year, so the value date's year is borrowed; an
                        // entry date that would fall in the other year across a year end gets the
                        // wrong year, and an invalid day such as 0230 leaves it null.
                        if (DateOnly.TryParseExact(vd.Year.ToString("D4", CultureInfo.InvariantCulture) + mm, "yyyyMMdd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var bd)) { booked = bd; }
                    }
                    // A C is money in, a D money out; an R in front reverses the direction.
                    var amt = MtAmount(m.Groups["amt"].Value);
                    var cdC = m.Groups["cd"].Value;
                    var isCredit = cdC.EndsWith("C", StringComparison.Ordinal);
                    if (cdC.StartsWith("R", StringComparison.Ordinal)) { isCredit = !isCredit; }
                    // After the amount of 61 is a four-letter transaction type code, then the reference,
                    // then an optional //account-servicing reference. A 'NONREF' reference means there isn't one.
                    var rest = m.Groups["rest"].Value;
                    // The first four characters after the amount are the transaction type code and
                    // are skipped; a remainder of four characters or fewer is taken whole as the
                    // reference part.
                    var tp = rest.Length <= 4 ? rest : rest[4..];
                    var refPart = tp.Split("//")[0].Trim();
                    var servicingRef = tp.Contains("//") ? tp.Split("//")[1].Trim() : null;
                    // With no usable reference before "//", the account-servicing reference is
                    // used, and it may itself be null.
                    var reference = !string.IsNullOrWhiteSpace(refPart) && !refPart.Equals("NONREF", StringComparison.OrdinalIgnoreCase)
                        ? refPart : servicingRef;
                    // Lines after the first of :61: become the start of the description, and any
                    // :86: text is appended to it.
                    var desc = v.Contains('\n') ? v[(v.IndexOf('\n') + 1)..].Replace("\n", " ").Trim() : null;
                    var lineNo = lines.Count + 1;
                    pending = new BankStatementLine(lineNo, vd, booked, isCredit ? amt : -amt, reference, desc, null);
                    break;
                case "86":
                    // 86 follows 61 and is the bank's narrative; it is appended to the line's description.
                    if (pending is not null)
                    {
                        var d86 = v.Replace("\n", " ").Trim();
                        pending = pending with { Description = string.IsNullOrWhiteSpace(pending.Description) ? d86 : $"{pending.Description} {d86}" };
                    }
                    break;
            }
        }
        FlushPending();
        if (lines.Count == 0 && e.Count == 0) { e.Add("The statement has no transactions (:61:)."); }
        if (e.Count > 0) { return (null, e); }
        // Lines are renumbered so numbers stay consecutive from 1.
        lines = lines.Select((l, i) => l with { LineNo = i + 1 }).ToList();
        // The check runs only when both :60: and :62: balances were read; with either missing the
        // lines are returned unchecked. Example: opening 100.00 plus movements 25.50 and -10.00
        // must give closing 115.50 exactly.
        if (opening is decimal o && closing is decimal c && o + lines.Sum(l => l.Amount) != c)
        {
            return (null, [$"The statement does not add up: opening {o} + movements {lines.Sum(l => l.Amount)} is not the closing balance {c}. The file is damaged or incomplete."]);
        }
        return (new("MT940", accountNo, statementNo, currency, opening, closing, lines), e);
    }

    /// <summary>
    /// Which settlement a credit line is. Pass B1 matches automatically on the exact net and a reference in the line;
    /// passes B2 and B3 only suggest. A settlement is used by one line at most, and a line with more than one answer stays unmatched.
    /// </summary>
    public static List<BankMatchResult> Match(IReadOnlyList<BankStatementLine> lines, IReadOnlyList<BankSettlementCandidate> settlements, int windowDays)
    {
        var used = new HashSet<Guid>();
        var done = new Dictionary<int, BankMatchResult>();
        // Pass B1: the settlement number or statement reference is in the line, and the amount is the net.
        foreach (var l in lines.Where(x => x.Amount > 0))
        {
            var hit = settlements.Where(s => !used.Contains(s.SettlementId) && s.Net == l.Amount && MentionsSettlement(l, s)).ToList();
            // A line with two settlements of the same net both mentioned stays unmatched and moves
            // on to the later passes.
            if (hit.Count == 1) { used.Add(hit[0].SettlementId); done[l.LineNo] = new(l.LineNo, "MATCHED_AUTO", "B1", [hit[0].SettlementId]); }
        }
        // Pass B2: the date window and the amount, and no other open line for that amount in the whole file either.
        foreach (var l in lines.Where(x => x.Amount > 0 && !done.ContainsKey(x.LineNo)))
        {
            var hit = settlements.Where(s => !used.Contains(s.SettlementId) && s.Net == l.Amount && Window(l, s)).ToList();
            // An amount is suggested only when it appears on exactly one open line; two credits of
            // the same amount leave both unmatched, since the pick between them would be a guess.
            if (hit.Count == 1 && lines.Count(o => o.Amount == l.Amount && !done.ContainsKey(o.LineNo)) == 1)
            {
                used.Add(hit[0].SettlementId); done[l.LineNo] = new(l.LineNo, "SUGGESTED", "B2", [hit[0].SettlementId]);
            }
        }
        // Pass B3: two to four settlements, all in the window, whose nets add up exactly to the credit.
        // The pool is the first 12 candidates by date and number. A line whose sum is found more than once stays unmatched.
        foreach (var l in lines.Where(x => x.Amount > 0 && !done.ContainsKey(x.LineNo)))
        {
            // Only settlements whose net is at most the credit can be part of a sum. Capping the
            // pool at 12 bounds the search to at most 12+66+220+495 subsets per line.
            var pool = settlements.Where(s => !used.Contains(s.SettlementId) && Window(l, s) && s.Net <= l.Amount)
                .OrderBy(s => s.Date).ThenBy(s => s.SettlementNo, StringComparer.Ordinal).Take(12).ToList();
            var found = new List<List<BankSettlementCandidate>>();
            Pass(0, [], 0m);
            if (found.Count == 1)
            {
                foreach (var f in found[0]) { used.Add(f.SettlementId); }
                done[l.LineNo] = new(l.LineNo, "SUGGESTED", "B3", found[0].Select(s => s.SettlementId).ToList());
            }

            void Pass(int start, List<BankSettlementCandidate> cur, decimal sum)
            {
                // Stopping once two sums are found is enough, because any second answer already
                // makes the line ambiguous.
                if (found.Count > 1) { return; }
                // A match stops the branch, so a combination is never extended past an exact sum.
                if (cur.Count >= 2 && sum == l.Amount) { found.Add([.. cur]); return; }
                if (cur.Count == 4) { return; }
                for (var i = start; i < pool.Count; i++)
                {
                    cur.Add(pool[i]);
                    Pass(i + 1, cur, sum + pool[i].Net);
                    cur.RemoveAt(cur.Count - 1);
                }
            }
        }
        var rs = new List<BankMatchResult>();
        // Results come back in the order of the input lines, one per line, including debits, which
        // are always unmatched.
        foreach (var l in lines) { rs.Add(done.TryGetValue(l.LineNo, out var r) ? r : Unmatched(l.LineNo)); }
        return rs;

        bool Window(BankStatementLine line, BankSettlementCandidate s) =>
            (line.ValueDate ?? line.BookingDate) is DateOnly d && Math.Abs(d.DayNumber - s.Date.DayNumber) <= windowDays;

        static BankMatchResult Unmatched(int lineNo) => new(lineNo, "UNMATCHED", null, Array.Empty<Guid>());
    }

    /// <summary>
    /// The bank's closing balance less the book balance adjusted for receipts and payments not yet cleared;
    /// zero when bank and books agree.
    /// </summary>
    public static decimal ReconDifference(decimal statementClosing, decimal glBalance, decimal unclearedReceipts, decimal unclearedPayments)
        => statementClosing - (glBalance - unclearedReceipts + unclearedPayments);

    /// <summary>Whether the line's reference or description holds the settlement number or the settlement's statement reference.</summary>
    internal static bool MentionsSettlement(BankStatementLine l, BankSettlementCandidate s)
    {
        // A null reference or description concatenates as empty, so either field alone can hold
        // the mention.
        var hay = (l.Reference + " " + l.Description).ToUpperInvariant();
        return hay.Contains(s.SettlementNo.ToUpperInvariant(), StringComparison.Ordinal)
            || (!string.IsNullOrWhiteSpace(s.StatementRef) && hay.Contains(s.StatementRef.Trim().ToUpperInvariant(), StringComparison.Ordinal));
    }
}
