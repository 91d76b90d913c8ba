/*
 * Builds monthly pay slips from pay heads, unapplied adjustments, approved unpaid leave and
 * outstanding advances, all read inside the caller's transaction, and turns stored slips into
 * journal lines. BuildSlipsAsync runs each query once for the whole company and period and keys
 * the rows by employee. It then walks the given employees, prorating leave, capping deductions and
 * serialising a breakdown. Parse reads that breakdown back, and JournalLines sums many slips into
 * per-account debits and credits, returning null when they do not balance. The property names
 * written into the breakdown must match the names Parse looks up.
 */
using System.Data;
using System.Globalization;
using System.Text.Json;
using Dapper;
using Npgsql;
using Talroria.Edge.Domain;

namespace Talroria.Edge.Api;

/// <summary>
/// Payroll slip maths: the slips for a period and the journal they post.
/// </summary>
internal static class HrPayroll
{
    /// <summary>
    /// Ledger codes used by JournalLines: 6100 takes earnings and deductions with no account of
    /// their own, 2500 takes the slips' second totals and 1460 takes the loan recoveries.
    /// </summary>
    internal const string SalaryExpenseAccount = "6100";
    internal const string SalaryPayableAccount = "2500";
    internal const string LoanAccount = "1460";

    /// <summary>
    /// The value handed to PayrollMath.DayBasis is null when the hr row is missing or deleted, or
    /// when dayBasis is not a JSON number, because the CASE then yields NULL instead of failing the
    /// cast.
    /// </summary>
    internal static async Task<decimal> DayBasisAsync(NpgsqlConnection conn, NpgsqlTransaction tx, Guid companyId, CancellationToken ct)
    {
        var v = await conn.ExecuteScalarAsync<decimal?>(new CommandDefinition(
            """
            SELECT CASE WHEN jsonb_typeof(value -> 'dayBasis') = 'number' THEN (value ->> 'dayBasis')::numeric END
            FROM app_setting
            WHERE company_id = @CompanyId AND key = 'hr' AND NOT is_deleted
            """,
            new { CompanyId = companyId }, transaction: tx, cancellationToken: ct));
        return PayrollMath.DayBasis(v);
    }

    /// <summary>One slip per employee: earnings minus unpaid leave and the fixed deductions, then the loan recovery.</summary>
    internal static async Task<List<Slip>> BuildSlipsAsync(NpgsqlConnection conn, NpgsqlTransaction tx, Guid companyId, string period,
        IReadOnlyList<EmployeeInput> employees, CancellationToken ct)
    {
        // Throws ArgumentException before any query runs when PeriodBounds cannot read the period.
        var bounds = PayrollMath.PeriodBounds(period)
            ?? throw new ArgumentException("period must be YYYY-MM.", nameof(period));
        // The bounds go to the queries as ISO text and are cast back with ::date, so this format
        // must stay yyyy-MM-dd.
        var start = bounds.Start.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        var end = bounds.End.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);

        // Pay heads whose effective range overlaps the period at all, with an open end treated as
        // unbounded; inactive or deleted heads are skipped. Rows are ordered by sort order and
        // then code, so slip lines come out in a stable order.
        var structure = (await conn.QueryAsync<StructureRow>(new CommandDefinition(
            """
            SELECT p.employee_id AS EmployeeId, h.code AS Code, h.name AS Name, h.kind AS Kind, h.calc AS Calc, p.value AS Value, h.account_code AS Account
            FROM employee_pay_head p
            JOIN hr_pay_head h ON h.id = p.pay_head_id AND h.is_active AND NOT h.is_deleted
            WHERE p.company_id = @CompanyId AND NOT p.is_deleted
              AND (p.effective_from IS NULL OR p.effective_from <= @End::date) AND (p.effective_to IS NULL OR p.effective_to >= @Start::date)
            ORDER BY h.sort_order, h.code
            """, new { CompanyId = companyId, Start = start, End = end }, transaction: tx, cancellationToken: ct)))
            .ToLookup(r => r.EmployeeId);
        // Only adjustments for this exact period that are not yet tied to a run. The LEFT JOIN
        // keeps adjustments without a pay head, and those get a generic code and label below.
        var adjustments = (await conn.QueryAsync<AdjustmentRow>(new CommandDefinition(
            """
            SELECT a.employee_id AS EmployeeId, a.kind AS Kind, a.amount AS Amount, a.reason AS Reason, h.code AS Code, h.name AS Name, h.account_code AS Account
            FROM payroll_adjustment a
            LEFT JOIN hr_pay_head h ON h.id = a.pay_head_id
            WHERE a.company_id = @CompanyId AND a.period = @Period AND NOT a.is_deleted AND a.applied_run_id IS NULL
            ORDER BY a.row_version
            """, new { CompanyId = companyId, Period = period }, transaction: tx, cancellationToken: ct)))
            .ToLookup(r => r.EmployeeId);
        // Approved requests of unpaid leave types that overlap the period; dates come back as text
        // and are parsed below.
        var leave = (await conn.QueryAsync<LeaveRow>(new CommandDefinition(
            """
            SELECT r.employee_id AS EmployeeId, to_char(r.from_date, 'YYYY-MM-DD') AS FromDate, to_char(r.to_date, 'YYYY-MM-DD') AS ToDate, r.days AS Days
            FROM leave_request r
            JOIN leave_type t ON t.id = r.leave_type_id AND NOT t.is_deleted
            WHERE r.company_id = @CompanyId AND NOT r.is_deleted AND r.status = 'APPROVED' AND NOT t.is_paid
              AND r.from_date <= @End::date AND r.to_date >= @Start::date
            """, new { CompanyId = companyId, Start = start, End = end }, transaction: tx, cancellationToken: ct)))
            .ToLookup(r => r.EmployeeId);
        // For each advance the due amount is the monthly recovery, else the amount divided by
        // installments, else the whole balance, and never more than the balance. For example, 1000
        // in 4 installments with 300 left gives 250, and with 100 left gives 100. Periods compare
        // as text, so an advance paused until this period is still skipped.
        var loans = (await conn.QueryAsync<(Guid EmployeeId, decimal Due)>(new CommandDefinition(
            """
            SELECT employee_id AS EmployeeId,
                   SUM(LEAST(balance,
                       CASE
                         WHEN monthly_recovery > 0 THEN monthly_recovery
                         WHEN installments > 0 THEN amount / installments
                         ELSE balance
                       END)) AS Due
            FROM employee_advance
            WHERE company_id = @CompanyId AND balance > 0 AND NOT is_deleted
              AND (recovery_start IS NULL OR recovery_start <= @Period)
              AND (paused_until IS NULL OR paused_until < @Period)
            GROUP BY employee_id
            """,
            new { CompanyId = companyId, Period = period }, transaction: tx, cancellationToken: ct)))
            .ToDictionary(r => r.EmployeeId, r => MoneyMath.Round2(r.Due));
        var dayBasis = await DayBasisAsync(conn, tx, companyId, ct);

        var slips = new List<Slip>();
        foreach (var e in employees)
        {
            var earnings = new List<Item>();
            var deductions = new List<Item>();
            // Gross starts from basic and the fixed allowances and gains only pay-head earnings.
            // It is the base for the unpaid-leave deduction, so adjustments never change that
            // deduction.
            var fixedPart = MoneyMath.Round2(e.Housing + e.Transport + e.Other);
            var gross = MoneyMath.Round2(e.Basic + fixedPart);

            foreach (var h in structure[e.Id])
            {
                // Head amounts of zero or less are dropped, so such heads never appear as lines;
                // any kind other than EARNING is treated as a deduction.
                var amount = PayrollMath.HeadAmount(h.Calc, h.Value, e.Basic);
                if (amount <= 0m) continue;
                var item = new Item(h.Code, h.Name, h.Kind, amount, h.Account);
                if (h.Kind == "EARNING")
                {
                    earnings.Add(item);
                    gross = MoneyMath.Round2(gross + amount);
                }
                else deductions.Add(item);
            }
            // Kind ADD makes an earning and any other kind makes a deduction. Without a linked
            // head, the line falls back to the code ADDITION or DEDUCTION with a generic name, and
            // it keeps the adjustment's reason as its note.
            foreach (var a in adjustments[e.Id])
            {
                if (a.Amount <= 0m) continue;
                var label = a.Name ?? (a.Kind == "ADD" ? "Addition" : "Deduction");
                var item = new Item(a.Code ?? (a.Kind == "ADD" ? "ADDITION" : "DEDUCTION"), label, a.Kind == "ADD" ? "EARNING" : "DEDUCTION",
                    MoneyMath.Round2(a.Amount), a.Account, a.Reason);
                if (a.Kind == "ADD") earnings.Add(item);
                else deductions.Add(item);
            }

            var leaveDays = 0m;
            // Leave that straddles the period is prorated: a request for 8 days spanning 10
            // request days, 4 of them in the period, counts 8 × 4 / 10 = 3.2 days here.
            foreach (var l in leave[e.Id])
            {
                var from = DateOnly.ParseExact(l.FromDate, "yyyy-MM-dd", CultureInfo.InvariantCulture);
                var to = DateOnly.ParseExact(l.ToDate, "yyyy-MM-dd", CultureInfo.InvariantCulture);
                var requestDays = PayrollMath.RequestDays(from, to);
                var inPeriod = PayrollMath.DaysInPeriod(from, to, bounds.Start, bounds.End);
                if (requestDays > 0 && inPeriod > 0) leaveDays += MoneyMath.Round2(l.Days * inPeriod / requestDays);
            }
            var unpaid = PayrollMath.UnpaidLeaveDeduction(gross, leaveDays, dayBasis);
            // Inserted first so the trimming loop below charges unpaid leave before any other
            // deduction; the note shows the day count, for example "3.2 day(s)".
            if (unpaid > 0m) deductions.Insert(0, new Item("UNPAID_LEAVE", "Unpaid leave", "DEDUCTION", unpaid, null, $"{leaveDays:0.##} day(s)"));

            // Taxable also includes adjustment additions, and it is what the slip stores as Gross.
            var taxable = MoneyMath.Round2(e.Basic + fixedPart + earnings.Sum(i => i.Amount));
            var fixedDeductions = MoneyMath.Round2(deductions.Sum(i => i.Amount));
            var loan = loans.TryGetValue(e.Id, out var due) ? due : 0m;
            // The fixed share, the loan share and net all come from ApplyDeductions; only the
            // fixed share limits the deduction lines below.
            var (fixedTaken, loanRecovery, net) = PayrollMath.ApplyDeductions(taxable, fixedDeductions, loan);

            // Charge the fixed deductions in stored order until the amount taken runs out, so the journal and the slip agree.
            var taken = fixedTaken;
            var trimmed = new List<Item>();
            foreach (var d in deductions)
            {
                // For example, a fixed share of 300 over unpaid leave 200 and a head of 150
                // charges 200, then 100 with the note "(only 100.00 of 150.00: pay too low)". Any
                // later lines get 0 and are dropped from the breakdown.
                var charged = Math.Min(d.Amount, taken);
                taken = MoneyMath.Round2(taken - charged);
                trimmed.Add(d with { Amount = charged, Note = charged < d.Amount ? $"{d.Note} (only {charged:0.00} of {d.Amount:0.00}: pay too low)".Trim() : d.Note });
            }
            // Earnings come before deductions in the stored items; loan recovery is never a line
            // and is kept only in the recovery fields.
            var lines = earnings.Concat(trimmed.Where(i => i.Amount > 0m)).ToList();

            // The slip's Deductions is the fixed share plus loan recovery. The recovery is written
            // under both advanceRecovery and loanRecovery, and headEarnings includes adjustment
            // additions.
            slips.Add(new Slip(e.Id, taxable, MoneyMath.Round2(fixedTaken + loanRecovery), net, loanRecovery, JsonSerializer.Serialize(new
            {
                basic = e.Basic, housing = e.Housing, transport = e.Transport, other = e.Other,
                advanceRecovery = loanRecovery, loanRecovery, headEarnings = MoneyMath.Round2(earnings.Sum(i => i.Amount)),
                otherDeductions = fixedTaken, unpaidLeaveDays = leaveDays, items = lines,
            }, WebJson)));
        }
        return slips;
    }

    internal sealed record EmployeeInput(Guid Id, string Code, decimal Basic, decimal Housing, decimal Transport, decimal Other);

    /// <summary>One line of a slip's breakdown: a pay head or a standalone allowance/deduction.</summary>
    internal sealed record Item(string Code, string Name, string Kind, decimal Amount, string? Account, string? Note = null);
    /// <summary>
    /// Gross holds the taxable total, Deductions holds the fixed share plus loan recovery, and
    /// LinesJson is the breakdown Parse reads.
    /// </summary>
    internal sealed record Slip(Guid EmployeeId, decimal Gross, decimal Deductions, decimal Net, decimal LoanRecovery, string LinesJson);

    /// <summary>
    /// Dapper maps the query's column aliases onto these properties by name, so renaming either
    /// side breaks the mapping.
    /// </summary>
    private sealed class StructureRow
    {
        public Guid EmployeeId { get; init; }
        public string Code { get; init; } = "";
        public string Name { get; init; } = "";
        public string Kind { get; init; } = "";
        public string Calc { get; init; } = "";
        public decimal Value { get; init; }
        public string? Account { get; init; }
    }

    private sealed class AdjustmentRow
    {
        public Guid EmployeeId { get; init; }
        public string Kind { get; init; } = "";
        public decimal Amount { get; init; }
        public string? Reason { get; init; }
        public string? Code { get; init; }
        public string? Name { get; init; }
        public string? Account { get; init; }
    }

    private sealed class LeaveRow
    {
        public Guid EmployeeId { get; init; }
        public string FromDate { get; init; } = "";
        public string ToDate { get; init; } = "";
        public decimal Days { get; init; }
    }

    /// <summary>
    /// Web defaults write Item's properties in camelCase (code, name, kind, amount, account, note),
    /// which are exactly the names Parse looks up.
    /// </summary>
    private static readonly JsonSerializerOptions WebJson = new(JsonSerializerDefaults.Web);

    /// <summary>A slip's breakdown read back from its stored JSON.</summary>
    internal sealed record Parsed(List<Item> Items, decimal LoanRecovery, decimal HeadEarnings);

    /// <summary>
    /// Reads the slip's recovery out of its line breakdown. `loanRecovery` is the total recovered; the older name `advanceRecovery` is
    /// read when it is missing, and the passed value is the fallback.
    /// </summary>
    internal static Parsed Parse(string linesJson, decimal deductions)
    {
        // The second argument is the recovery fallback, returned unchanged when the JSON is blank,
        // is not an object, or lacks both recovery fields.
        var items = new List<Item>();
        var loanRecovery = deductions;
        var headEarnings = 0m;
        if (string.IsNullOrWhiteSpace(linesJson)) return new Parsed(items, loanRecovery, headEarnings);
        // JsonDocument.Parse throws on malformed JSON.
        using var doc = JsonDocument.Parse(linesJson);
        var root = doc.RootElement;
        if (root.ValueKind != JsonValueKind.Object) return new Parsed(items, loanRecovery, headEarnings);
        if (root.TryGetProperty("loanRecovery", out var loan) && loan.TryGetDecimal(out var loanValue)) loanRecovery = loanValue;
        else if (root.TryGetProperty("advanceRecovery", out var legacy) && legacy.TryGetDecimal(out var legacyValue)) loanRecovery = legacyValue;
        if (root.TryGetProperty("headEarnings", out var head) && head.TryGetDecimal(out var headValue)) headEarnings = headValue;
        // GetProperty and GetDecimal throw when an item lacks code, name, kind or amount, or holds
        // the wrong type there; account and note are optional and are taken only when they are
        // strings.
        if (root.TryGetProperty("items", out var lines) && lines.ValueKind == JsonValueKind.Array)
            foreach (var line in lines.EnumerateArray())
                items.Add(new Item(
                    line.GetProperty("code").GetString() ?? "", line.GetProperty("name").GetString() ?? "", line.GetProperty("kind").GetString() ?? "",
                    line.GetProperty("amount").GetDecimal(),
                    line.TryGetProperty("account", out var acct) && acct.ValueKind == JsonValueKind.String ? acct.GetString() : null,
                    line.TryGetProperty("note", out var note) && note.ValueKind == JsonValueKind.String ? note.GetString() : null));
        return new Parsed(items, loanRecovery, headEarnings);
    }

    /// <summary>
    /// The payroll journal lines, in a fixed order for an identical input regardless of how the slips were stored: lines on their
    /// own pay-head account (6100 when they have none), the remaining earnings to 6100, the slips' second total to 2500 and loan
    /// recoveries to 1460, every account once, zero accounts dropped. Null when the maths does not balance.
    /// </summary>
    internal static List<object>? JournalLines(string period, IEnumerable<(decimal GrossEarnings, decimal Deductions, string LinesJson, decimal LoanRecovery)> slips)
    {
        // Ordinal sorted dictionaries set the order of the output, so the same totals always give
        // the same line order.
        var debits = new SortedDictionary<string, decimal>(StringComparer.Ordinal);
        var credits = new SortedDictionary<string, decimal>(StringComparer.Ordinal);
        var totalCredit = 0m;
        var totalLoans = 0m;
        // Every addition is rounded to two places, so the totals stay at cent precision as they
        // accumulate.
        void Add(SortedDictionary<string, decimal> d, string account, decimal v) => d[account] = MoneyMath.Round2(d.GetValueOrDefault(account) + v);

        foreach (var (earnings, deductions, linesJson, loanRecovery) in slips)
        {
            // The slip's LoanRecovery is passed as the fallback, so breakdowns without a recovery
            // field still count it.
            var p = Parse(linesJson, loanRecovery);
            totalCredit += deductions;
            totalLoans += p.LoanRecovery;
            // Basic and the fixed allowances sit on the fallback account (6100); heads shown as lines carry their own.
            var headEarnings = 0m;
            foreach (var line in p.Items)
            {
                // Deductions are credited to their own account, or to 6100 when it is blank, as
                // with unpaid leave. Earnings already on 6100 stay in the remainder debited below.
                var account = string.IsNullOrWhiteSpace(line.Account) ? SalaryExpenseAccount : line.Account;
                if (line.Kind == "DEDUCTION") Add(credits, account, line.Amount);
                else if (line.Kind == "EARNING" && account != SalaryExpenseAccount) { Add(debits, account, line.Amount); headEarnings += line.Amount; }
            }
            // The rest of the gross goes to 6100: gross 5000 with a 400 head on its own account
            // debits 400 there and 4600 here.
            Add(debits, SalaryExpenseAccount, earnings - headEarnings);
        }
        // The second total of each slip is credited to the standard payable.
        Add(credits, SalaryPayableAccount, totalCredit);
        // The 1460 credit is added only when some recovery exists.
        if (totalLoans > 0m) Add(credits, LoanAccount, totalLoans);

        // The lines balance only when total gross equals the deduction lines plus the summed
        // second values plus the recoveries; a mismatch returns null instead of partial lines.
        if (MoneyMath.Round2(debits.Values.Sum()) != MoneyMath.Round2(credits.Values.Sum())) return null;

        var lines = new List<object>();
        // Debits come first and credits after, each in account order. Zero totals are dropped only
        // after the balance check, and 6100 can appear on both sides.
        foreach (var (account, v) in debits.Where(d => d.Value != 0m))
            lines.Add(new { accountCode = account, debit = v, credit = 0m, narration = account == SalaryExpenseAccount ? $"Payroll {period}" : $"Payroll {period} pay head" });
        foreach (var (account, v) in credits.Where(c => c.Value != 0m))
            lines.Add(new { accountCode = account, debit = 0m, credit = v, narration = account == SalaryPayableAccount ? $"Payroll payable {period}" : account == LoanAccount ? $"Employee advance recovery {period}" : $"Payroll deductions {period}" });
        return lines;
    }
}
