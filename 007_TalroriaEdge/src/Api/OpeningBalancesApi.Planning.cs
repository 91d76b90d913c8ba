/*
 * Turns a sheet of opening-balance lines into a list of planned documents, or into one validation
 * failure, and posts nothing itself. It reads the base currency, currency decimals, accounts, the
 * opening-balance account and the named parties once, then checks every line without further I/O.
 * Lines on receivable or payable control accounts become bills, and all other lines become
 * journals. Journals are grouped by currency and balanced against the opening-balance account.
 * Bills are grouped by party, invoice, side and control account, and each is offset against that
 * same account. Document keys start with the year, optionally followed by '|', which is the
 * pattern the posted-date lookup matches.
 */
using System.Globalization;
using Dapper;
using Microsoft.AspNetCore.Http;
using Npgsql;
using Talroria.Contracts;

namespace Talroria.Edge.Api;

/// <summary>
/// Opening balances (go-live).
///
///   accounts - one Accounts document per currency: debit/credit balances per account, with
///              the balancing entry against the chart's opening-balance account.
///   bills    - one bill per outstanding invoice on a receivable/payable control account,
///              offset against the opening-balance account.
///
/// Planning fails whole - a batch never posts "some of it".
/// </summary>
internal static partial class OpeningBalancesApi
{
    // ---- shared planning (prepare + apply) ----

    private static async Task<(List<PlannedDoc>? Plan, IResult? Failure)> PlanFinancialAsync(
        OpeningFinancialRequest req, string year, NpgsqlDataSource db, Guid companyId, CancellationToken ct)
    {
        // The sheet is walked by index, so every reason and planned line refers to the zero-based
        // position of a line in this list.
        var lines = req.Lines;

        // One connection serves every lookup. All reads happen before any validation starts.
        await using var conn = await db.OpenConnectionAsync(ct);
        // The code falls back to AED when the company row or its base currency is missing. The
        // value is trimmed and uppercased so it compares ordinally with line currencies.
        var baseCcy = (await conn.ExecuteScalarAsync<string?>(
            new CommandDefinition("SELECT base_currency FROM company WHERE id = @CompanyId",
                new { CompanyId = companyId }, cancellationToken: ct)) ?? "AED").Trim().ToUpperInvariant();
        // A stored base currency that is not exactly three characters long is replaced by AED
        // rather than rejected.
        if (baseCcy.Length != 3) baseCcy = "AED";

        // Currency decimals - money taken to more decimals than a currency has is rejected
        // at source, never rounded at go-live.
        var decimals = (await conn.QueryAsync<(string Code, int Decimals)>(
                new CommandDefinition("SELECT upper(code), decimals FROM currency WHERE NOT is_deleted",
                    cancellationToken: ct)))
            .ToDictionary(x => x.Code, x => x.Decimals, StringComparer.Ordinal);
        // A currency with no row, or a deleted one, is allowed two decimal places.
        int CurrencyDecimals(string ccy) => decimals.TryGetValue(ccy, out var places) ? places : 2;

        // Date: when not sent, the date of the earliest opening document already posted for
        // this year, or the fiscal-year start when nothing is posted yet.
        DateOnly date;
        // A sent date must be exactly yyyy-MM-dd after trimming. Any other form fails the whole
        // plan.
        if (!string.IsNullOrWhiteSpace(req.Date))
        {
            if (!DateOnly.TryParseExact(req.Date.Trim(), "yyyy-MM-dd", CultureInfo.InvariantCulture,
                    DateTimeStyles.None, out date))
                return (null, ApiErrors.Validation("date must be a YYYY-MM-DD date."));
        }
        else
        {
            // This finds the earliest document date among posted, live journal or bill opening
            // documents for this year. The key test matches a key equal to the year, or one
            // starting with the year plus '|', which are exactly the forms built for journals and
            // bills below. A rerun therefore keeps the date of the first run.
            var posted = await conn.ExecuteScalarAsync<DateTime?>(new CommandDefinition(
                """
                SELECT MIN(d.doc_date) FROM doc_submit_idempotency k JOIN doc d ON d.id = k.doc_id AND NOT d.is_deleted AND d.status IN ('SUBMITTED', 'AMENDED')
                WHERE k.company_id = @CompanyId AND NOT k.is_deleted AND k.status = 'POSTED' AND k.endpoint IN (@Fin, @Bill)
                  AND (k.idempotency_key = @Year OR left(k.idempotency_key, length(@Year) + 1) = @Year || '|')
                """,
                new { CompanyId = companyId, Fin = FinancialEndpoint, Bill = BillEndpoint, Year = year }, cancellationToken: ct));
            // The fiscal-year start is only queried when nothing is posted yet. The name is
            // matched case-insensitively, and the earliest start wins.
            var fyStart = posted is null
                ? await conn.ExecuteScalarAsync<DateTime?>(new CommandDefinition(
                    "SELECT starts FROM fiscal_year WHERE company_id = @CompanyId AND NOT is_deleted AND upper(name) = upper(@Year) ORDER BY starts LIMIT 1",
                    new { CompanyId = companyId, Year = year }, cancellationToken: ct))
                : null;
            // If no opening documents are posted and no fiscal year has this name, there is no
            // date to use, so the request fails.
            var basis = posted ?? fyStart;
            if (basis is null)
                return (null, ApiErrors.Validation(
                    $"date is required: nothing is posted yet for '{year}' and no fiscal year has that name."));
            // Only the calendar date of the stored timestamp is kept.
            date = DateOnly.FromDateTime(basis.Value);
        }
        // The same ISO string goes into every request and every hash, so the whole plan carries
        // one posting date.
        var dateIso = date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);

        // Accounts, the opening-balance account and the parties named in the sheet are read up
        // front, so the per-line loop below does no I/O at all.
        var accountCodes = lines.Select(l => (l.AccountCode ?? "").Trim().ToUpperInvariant())
            .Where(c => c.Length > 0).Distinct().ToArray();
        // Codes are matched upper-case in SQL, and the dictionary is keyed by the stored code
        // ignoring case.
        var accounts = (await conn.QueryAsync<AccountRow>(new CommandDefinition(
                "SELECT id AS Id, code AS Code, name AS Name, COALESCE(account_type, '') AS AccountType,\r\n       is_group AS IsGroup, is_active AS IsActive\r\nFROM account WHERE company_id = @CompanyId AND NOT is_deleted AND upper(code) = ANY(@Codes)",
                new { CompanyId = companyId, Codes = accountCodes }, cancellationToken: ct)))
            .GroupBy(a => a.Code, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.OrderBy(a => a.Code, StringComparer.Ordinal).First(), StringComparer.OrdinalIgnoreCase);
        // When several active ledger accounts have the OpeningBalance type, the lowest code is
        // used.
        var opening = await conn.QuerySingleOrDefaultAsync<AccountRow>(new CommandDefinition(
            "SELECT id AS Id, code AS Code, name AS Name, account_type AS AccountType, is_group AS IsGroup, is_active AS IsActive\r\nFROM account WHERE company_id = @CompanyId AND account_type = 'OpeningBalance' AND is_active AND NOT is_deleted AND NOT is_group\r\nORDER BY code LIMIT 1",
            new { CompanyId = companyId }, cancellationToken: ct));
        // Without an opening-balance account, neither journals nor bills can be balanced, so the
        // plan fails before any line is checked.
        if (opening is null)
            return (null, ApiErrors.Validation(
                "The chart of accounts has no opening-balance account (account type OpeningBalance, 3900 in the standard chart). Add one before posting opening balances."));

        // A line with a PartyId is looked up by id only. Its PartyCode is used only when no id is
        // sent.
        var partyIds = lines.Where(l => l.PartyId.HasValue).Select(l => l.PartyId!.Value).Distinct().ToArray();
        var partyCodes = lines.Where(l => !l.PartyId.HasValue && !string.IsNullOrWhiteSpace(l.PartyCode))
            .Select(l => l.PartyCode!.Trim().ToUpperInvariant()).Distinct().ToArray();
        // One query fetches parties by either id or code. Matching back to each line happens in
        // memory below.
        var parties = (await conn.QueryAsync<PartyLookupRow>(new CommandDefinition(
                "SELECT id AS Id, code AS Code, name AS Name, kind AS Kind, is_active AS IsActive, COALESCE(credit_days, 0) AS CreditDays\r\nFROM party WHERE company_id = @CompanyId AND NOT is_deleted AND (id = ANY(@Ids) OR upper(code) = ANY(@Codes))",
                new { CompanyId = companyId, Ids = partyIds, Codes = partyCodes }, cancellationToken: ct))).AsList();

        // ---- validate every line ----
        var errors = new List<string>();
        // Ordinary lines go into this list with an optional party. Control-account lines go into
        // the bills list, where a party is guaranteed.
        var fin = new List<(int LineNo, OpeningLineRequest Line, AccountRow Account, PartyLookupRow? Party, string Currency, decimal FxRate)>();
        var bills = new List<(int LineNo, OpeningLineRequest Line, AccountRow Account, PartyLookupRow Party, string Currency, decimal FxRate)>();

        // Each check adds one reason and moves to the next line with continue, so a bad line
        // reports only its first problem. Every line is still examined, so one response lists all
        // bad lines.
        for (var i = 0; i < lines.Count; i++)
        {
            var line = lines[i];
            var code = (line.AccountCode ?? "").Trim().ToUpperInvariant();
            if (code.Length == 0) { errors.Add(ApiErrors.OpeningLineReason(i, "account is required.")); continue; }
            if (!accounts.TryGetValue(code, out var account))
            { errors.Add(ApiErrors.OpeningLineReason(i, $"account '{code}' was not found.")); continue; }
            // Group accounts are rejected before the amount checks, so a group line never reports
            // amount errors.
            if (account.IsGroup) { errors.Add(ApiErrors.OpeningLineReason(i, $"account '{code}' is a group - post to a ledger account under it.")); continue; }
            if (!account.IsActive) { errors.Add(ApiErrors.OpeningLineReason(i, $"account '{code}' is inactive.")); continue; }
            // Together with the next two checks, exactly one of debit and credit must be positive.
            // For example, debit 0 with credit 250 passes, debit 250 with credit 250 fails, and 0
            // with 0 fails.
            if (line.Debit < 0 || line.Credit < 0) { errors.Add(ApiErrors.OpeningLineReason(i, "debit and credit cannot be negative.")); continue; }
            if (line.Debit > 0 && line.Credit > 0) { errors.Add(ApiErrors.OpeningLineReason(i, "use either debit or credit on one line.")); continue; }
            if (line.Debit == 0 && line.Credit == 0) { errors.Add(ApiErrors.OpeningLineReason(i, "enter a debit or a credit amount.")); continue; }

            // A blank currency means the base currency. The result must then be three letters from
            // A to Z after uppercasing.
            var lineCcy = string.IsNullOrWhiteSpace(line.Currency) ? baseCcy : line.Currency!.Trim().ToUpperInvariant();
            if (lineCcy.Length != 3 || lineCcy.Any(c => c is < 'A' or > 'Z'))
            { errors.Add(ApiErrors.OpeningLineReason(i, "currency must be a 3-letter ISO code.")); continue; }
            var lineRate = 1m;
            // Base-currency lines always get rate 1, and any sent fxRate is ignored. Foreign lines
            // need a positive rate.
            if (!string.Equals(lineCcy, baseCcy, StringComparison.Ordinal))
            {
                if (line.FxRate is null or <= 0)
                { errors.Add(ApiErrors.OpeningLineReason(i, $"a {lineCcy} opening needs the exchange rate to {baseCcy} (fxRate).")); continue; }
                lineRate = line.FxRate.Value;
            }

            // Since only one side is positive, the amount is that side. Its decimal places are
            // compared with the currency's allowed places, and the amount is never rounded.
            var amount = line.Debit > 0 ? line.Debit : line.Credit;
            if (DecimalScale(amount) > CurrencyDecimals(lineCcy))
            { errors.Add(ApiErrors.OpeningLineReason(i, $"amount {amount.ToString(CultureInfo.InvariantCulture)} has more than {CurrencyDecimals(lineCcy)} decimals for {lineCcy} - correct it, it is not rounded for you.")); continue; }

            PartyLookupRow? party = null;
            if (line.PartyId.HasValue || !string.IsNullOrWhiteSpace(line.PartyCode))
            {
                // Lookup by id is exact. Lookup by code ignores case and surrounding spaces.
                party = line.PartyId.HasValue
                    ? parties.FirstOrDefault(p => p.Id == line.PartyId.Value)
                    : parties.FirstOrDefault(p => string.Equals(p.Code, line.PartyCode!.Trim(), StringComparison.OrdinalIgnoreCase));
                if (party is null) { errors.Add(ApiErrors.OpeningLineReason(i, $"party '{line.PartyCode ?? line.PartyId?.ToString()}' was not found.")); continue; }
                if (!party.IsActive) { errors.Add(ApiErrors.OpeningLineReason(i, $"party '{party.Code}' is inactive.")); continue; }
            }

            // Receivable and Payable accounts are the only control types. A line on them without a
            // party is an error. Any other account goes to the journal list, whether or not a
            // party is named.
            var controlTypes = account.AccountType is "Receivable" or "Payable";
            if (controlTypes && party is null)
                errors.Add(ApiErrors.OpeningLineReason(i,
                    $"account {account.Code} is a {account.AccountType} control account - name the customer / supplier, otherwise their statements cannot add up to it."));
            else if (controlTypes) bills.Add((i, line, account, party!, lineCcy, lineRate));
            else fin.Add((i, line, account, party, lineCcy, lineRate));
        }
        // All line reasons are joined with spaces into one failure, and no document has been built
        // yet.
        if (errors.Count > 0) return (null, ApiErrors.Validation(string.Join(" ", errors)));

        // ---- build the documents ----
        var plan = new List<PlannedDoc>();
        // The base currency sorts as an empty string, so its journal comes first. Foreign
        // currencies follow in ordinal code order.
        foreach (var g in fin.GroupBy(f => f.Currency).OrderBy(x => x.Key == baseCcy ? "" : x.Key, StringComparer.Ordinal))
        {
            // All base-currency lines carry rate 1, so this check can only fail for foreign
            // currencies sent with differing fxRate values. Unlike the line checks, it returns at
            // once with this single reason.
            var curRates = g.Select(f => f.FxRate).Distinct().ToList();
            if (curRates.Count > 1)
                return (null, ApiErrors.Validation($"the {g.Key} opening lines use different exchange rates ({string.Join(", ", curRates)}) - one rate per currency per opening run."));
            var curRate = curRates[0];
            var rows = new List<DocSubmitLine>();
            foreach (var f in g)
            {
                rows.Add(new DocSubmitLine
                {
                    AccountCode = f.Account.Code,
                    Debit = f.Line.Debit, Credit = f.Line.Credit,
                    Narration = string.IsNullOrWhiteSpace(f.Line.Narration) ? "Opening balance" : f.Line.Narration!.Trim(),
                    PartyId = f.Party?.Id,
                    CostCenterCode = string.IsNullOrWhiteSpace(f.Line.CostCenterCode) ? null : f.Line.CostCenterCode!.Trim()
                });
            }
            // The difference goes to the opening-balance account.
            var net = rows.Sum(r => r.Debit ?? 0) - rows.Sum(r => r.Credit ?? 0);
            // A net of debits minus credits goes to the opening-balance account on the opposite
            // side. For example, debits of 1000 and credits of 400 give a net of 600, which is
            // credited. Because the journal already balances when net is zero, no balancing row is
            // added in that case.
            if (net != 0m)
            {
                rows.Add(new DocSubmitLine
                {
                    AccountCode = opening.Code,
                    Debit = net < 0 ? -net : 0m, Credit = net > 0 ? net : 0m,
                    Narration = "Opening balance (balancing entry)"
                });
            }
            // The key carries the currency suffix only for a foreign-currency document.
            var key = g.Key == baseCcy ? year : year + "|" + g.Key;
            // The hash is given the key, date, currency, rate and every row's fields, so any
            // change to these gives a different value. The reported total is the sum of debits,
            // including the balancing row.
            plan.Add(new PlannedDoc(FinancialEndpoint, key, OpeningDocKind.Accounts,
                HashOf("accounts", key, dateIso, g.Key, curRate, rows.Select(r => new object?[] { r.AccountCode, r.Debit, r.Credit, r.Narration, r.PartyId, r.CostCenterCode }).ToList()),
                new DocSubmitRequest
                {
                    Lines = rows,
                    Source = "OPENING",
                    Date = dateIso,
                    FxRate = g.Key == baseCcy ? null : curRate,
                    Currency = g.Key,
                    Notes = string.IsNullOrWhiteSpace(req.Notes) ? $"{year} opening balances" : req.Notes!.Trim()
                },
                g.Key == baseCcy ? $"Accounts ({g.Key})" : $"Accounts ({g.Key} @ {curRate.ToString(CultureInfo.InvariantCulture)})",
                null,
                null,
                g.Key,
                rows.Sum(r => r.Debit ?? 0),
                "DR",
                null,
                null,
                null,
                rows.Count));
        }

        // One bill per customer/supplier, invoice number, side and control account: a party
        // carrying both a debit (invoice outstanding) and a credit (advance) gets two
        // opposite-side bills, not one signed net balance.
        var billGroups = bills.GroupBy(b => (PartyCode: b.Party.Code, Invoice: (b.Line.Ref ?? "").Trim(),
                Side: b.Line.Debit > 0 ? "DR" : "CR", Account: b.Account.Code))
            .ToList();

        // Two or more lines with the same party, invoice, side and control account collapse into
        // one group, which is reported as a repeated invoice number. Blank invoices are allowed to
        // repeat and are summed.
        foreach (var o in billGroups.Where(x => x.Key.Invoice.Length > 0 && x.Count() > 1))
            errors.Add(ApiErrors.OpeningLineReason(o.First().LineNo,
                $"customer/supplier {o.Key.PartyCode} has the invoice number '{o.Key.Invoice}' more than once."));
        // Reasons are returned before the cross-group check, so a repeated invoice is reported
        // only as a repeat.
        if (errors.Count > 0) return (null, ApiErrors.Validation(string.Join(" ", errors)));

        // One invoice number may not end up as two bills of the same customer/supplier.
        foreach (var dup in billGroups.GroupBy(x => (x.Key.PartyCode, x.Key.Invoice))
                                      .Where(x => x.Key.Invoice.Length > 0 && x.Count() > 1))
        {
            // Groups that share a party and invoice differ by side, by account, or by both. If the
            // accounts differ but the side is the same, the account reason is given. Any case with
            // two sides gives the debit-and-credit reason.
            var reason = dup.Select(x => x.Key.Account).Distinct().Count() > 1 && dup.Select(x => x.Key.Side).Distinct().Count() == 1
                ? $"{dup.Key.PartyCode} has the invoice number '{dup.Key.Invoice}' on more than one control account."
                : $"{dup.Key.PartyCode} has the invoice number '{dup.Key.Invoice}' as both a debit and a credit.";
            // The reason points at the first line of the first group for that invoice.
            errors.Add(ApiErrors.OpeningLineReason(dup.First().First().LineNo, reason));
        }
        if (errors.Count > 0) return (null, ApiErrors.Validation(string.Join(" ", errors)));

        // Each group becomes one bill. Currency and rate mismatches inside a group fail at once
        // with a single reason.
        foreach (var g in billGroups)
        {
            var first = g.First();
            var party = first.Party;
            var side = g.Key.Side;
            // One opening bill cannot span two currencies (one rate per bill).
            var currencies = g.Select(b => b.Currency).Distinct().ToList();
            if (currencies.Count > 1)
                return (null, ApiErrors.Validation($"{party.Code}: one opening bill cannot mix currencies ({string.Join(", ", currencies)})."));
            var billCurrency = currencies[0];
            var rates = g.Select(b => b.FxRate).Distinct().ToList();
            if (rates.Count > 1)
                return (null, ApiErrors.Validation($"{party.Code}: unreferenced balances in {billCurrency} use different exchange rates."));
            var billRate = rates[0];
            // Every line of a group is on the same side, so this sums that side. For example, two
            // unreferenced debits of 100 and 50 give one bill of 150.
            var amount = g.Sum(b => side == "DR" ? b.Line.Debit : b.Line.Credit);
            // Bill date and due date come from the first line of the group only. A malformed value
            // fails the plan and reports that line.
            var (billDate, billDateFailure) = ParseIso(first.Line.BillDate, "billDate", first.LineNo);
            if (billDateFailure is not null) return (null, billDateFailure);
            var (due, dueFailure) = ParseIso(first.Line.DueDate, "dueDate", first.LineNo);
            if (dueFailure is not null) return (null, dueFailure);
            // A missing due date is the bill date plus the party's credit days, with negative
            // credit days counted as zero. It stays null when there is no bill date either.
            var dueDate = due ?? (billDate is null ? null
                : DateOnly.ParseExact(billDate, "yyyy-MM-dd", CultureInfo.InvariantCulture).AddDays(Math.Max(0, party.CreditDays))
                    .ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
            var invoice = g.Key.Invoice;
            // Bills without an invoice number show OPENING as their number, and in the notes and
            // the default narration.
            var billNumber = invoice.Length > 0 ? invoice : "OPENING";
            var narration = g.Select(b => b.Line.Narration).FirstOrDefault(n => !string.IsNullOrWhiteSpace(n))?.Trim()
                ?? $"Opening bill {billNumber}";
            // Unreferenced balances of one side spread over several control accounts get the
            // account in their key.
            var splitByAccount = invoice.Length == 0
                && billGroups.Count(x => x.Key.PartyCode == g.Key.PartyCode && x.Key.Invoice == invoice && x.Key.Side == side) > 1;
            // For year Y1, party c01 and invoice INV-7, the key is Y1|C01|INV-7. An unreferenced
            // debit gives Y1|C01|~DR, and when split by account this becomes Y1|C01|~DR|1200.
            var key = $"{year}|{party.Code.ToUpperInvariant()}|{(invoice.Length > 0 ? invoice : side == "DR" ? "~DR" : "~CR")}{(splitByAccount ? "|" + g.Key.Account : "")}";
            var ref1 = invoice.Length > 0 ? invoice : null;

            // Every line in the group shares this control account, because the account is part of
            // the group key.
            var billOpening = first.Account;
            // The control account takes the bill's side and the opening-balance account takes the
            // opposite side for the same amount, so each bill balances by itself.
            var request = new DocSubmitRequest
            {
                Lines = new List<DocSubmitLine>
                {
                    new() { AccountCode = billOpening.Code, Debit = side == "DR" ? amount : 0, Credit = side == "CR" ? amount : 0, Narration = narration, PartyId = party.Id },
                    new() { AccountCode = opening.Code, Debit = side == "CR" ? amount : 0, Credit = side == "DR" ? amount : 0, Narration = "Opening balance" }
                },
                Source = "OPENING",
                Date = dateIso,
                Currency = billCurrency,
                FxRate = billCurrency == baseCcy ? null : billRate,
                PartyId = party.Id,
                BillRef = ref1,
                BillDate = billDate,
                DueDate = dueDate,
                Notes = $"Opening bill {billNumber}"
            };
            // The hash covers the key, date, currency, rate, control account, side, amount,
            // narration and both dates. This differs from the journal hash, which covers every
            // row.
            plan.Add(new PlannedDoc(BillEndpoint, key, OpeningDocKind.Bill,
                HashOf("bill", key, dateIso, billCurrency, billRate, billOpening.Code, side, amount, narration, billDate, dueDate),
                request,
                $"{party.Code} {billNumber}",
                party.Code,
                invoice.Length > 0 ? invoice : null,
                billCurrency,
                amount,
                side,
                billOpening.Code,
                dueDate,
                billDate,
                2));
        }

        // Journals come first in their base-first order. Bills follow, sorted ordinally by
        // currency, then party code, then bill number, with bills that have no number sorting
        // first.
        return (plan.Where(p => p.Kind == OpeningDocKind.Accounts)
                .Concat(plan.Where(p => p.Kind == OpeningDocKind.Bill).OrderBy(p => p.Currency, StringComparer.Ordinal).ThenBy(p => p.PartyCode, StringComparer.Ordinal).ThenBy(p => p.Ref ?? "", StringComparer.Ordinal))
                .ToList(), null);
    }
}
