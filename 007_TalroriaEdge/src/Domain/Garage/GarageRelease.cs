using System.Globalization;
using Dapper;
using Npgsql;

namespace Talroria.Edge.Domain.Garage;

/// <summary>
/// Vehicle handover: decides whether a job card's car may be released and names what stands in the way.
///
/// <see cref="Evaluate"/> names the features a handover must not ignore. The first is an open Receivable balance that the customer's
/// on-account standing does not cover. The second is an insurer share the insured-work exemption does not excuse. The third is billable
/// work not yet on a bill. Each blocker needs an override reason (<see cref="OverrideReasonError"/>).
/// </summary>
public static class GarageRelease
{
    public const string BlockerOutstanding = "GARAGE_RELEASE_OUTSTANDING";
    public const string BlockerInsurerOutstanding = "GARAGE_RELEASE_INSURER_OUTSTANDING";
    /// <summary>A job still has open billable lines — work performed whose bill has not been raised.</summary>
    public const string BlockerUnbilled = "GARAGE_RELEASE_UNBILLED";
    /// Cost gate: outstanding-money reasons are hidden without the price right, but the vehicle must not look collectable, so the card
    /// routes the operator toward the cashier.
    public const string BlockerBlocked = "GARAGE_RELEASE_BLOCKED";
    /// The operator-facing sentence for <see cref="BlockerBlocked"/>.
    public const string BlockedSentence = "This car can't leave yet. Ask the cashier.";
    /// <summary>
    /// OverrideReasonError admits only these codes, and only OTHER demands typed text.
    /// </summary>
    public static readonly IReadOnlyList<string> OverrideReasonCodes = ["CREDIT_ACCOUNT", "PAY_NEXT_VISIT", "INSURER_GUARANTEE", "OTHER"];
    public const int OtherReasonMinLength = 5;
    /// Soft warning: the transition does not move the workflow.
    public const string WarningWorkflowNotMoved = "WORKFLOW_NOT_MOVED";
    /// Soft warning: the taken reading is below the vehicle's recorded last reading.
    public const string WarningReadingBelowLast = "READING_BELOW_LAST";

    /// <summary>The override reason for a customer collecting on account.</summary>
    public const string OnAccountReasonCode = "CREDIT_ACCOUNT";

    /// <summary>app_setting key of the customer-account defaults — values apply to customers without their own terms.</summary>
    public const string CustomerTermsKey = "garage.customers";

    /// <summary>The workflow state code of a delivered job.</summary>
    public const string DeliveredState = "DELIVERED";

    /// <summary>Raised when a Delivered transition is applied directly; the operator is directed to the release action.</summary>
    public const string UseReleaseCode = "GARAGE_USE_RELEASE";
    public const string UseReleaseMessage = "Use Release vehicle to hand the car over: it records who collected it and prints the gate pass.";

    /// <summary>The blockers the operator may act on for this viewer. Without the price right, outstanding-money
    /// reasons fold into one no-price blocker the cashier resolves; work conditions stay visible.</summary>
    public static List<string> VisibleBlockers(IEnumerable<string> blockers, bool canSeePrices)
    {
        // Viewers with the price right see the list as given, duplicates included.
        if (canSeePrices) return blockers.ToList();
        var v = new List<string>();
        foreach (var b in blockers)
        {
            // The two money blockers map to the same no-price blocker. The Contains check keeps it
            // to one entry, while the other blockers keep their first-seen order. Example:
            // [OUTSTANDING, INSURER_OUTSTANDING, UNBILLED] becomes [BLOCKED, UNBILLED].
            var visible = (b == BlockerOutstanding || b == BlockerInsurerOutstanding) ? BlockerBlocked : b;
            if (!v.Contains(visible)) v.Add(visible);
        }
        return v;
    }

    /// <summary>The customer-account defaults: an on-account customer without its own limit and days uses these. They live in the
    /// `app_setting` store under `garage.customers` ({ defaultCreditLimit, defaultCreditDays, overdueGraceDays }).</summary>
    public sealed record CustomerTerms(decimal DefaultCreditLimit, int DefaultCreditDays, int OverdueGraceDays)
    {
        public static CustomerTerms Defaults { get; } = new(5000m, 30, 0);
    }

    /// <summary>On-account standing for one customer, read from the party's terms and the live ledger.</summary>
    public sealed record CreditStanding(bool OnAccountCustomer, decimal CreditLimit, int CreditDays, decimal OpenBalance, int OverdueInvoices);

    /// <summary>Reads the `garage.customers` defaults on an existing connection; absent or malformed values resolve through
    /// <see cref="CustomerTerms.Defaults"/> field by field.</summary>
    public static async Task<CustomerTerms> CustomerTermsAsync(NpgsqlConnection conn, NpgsqlTransaction? tx, Guid companyId, CancellationToken ct)
    {
        const string Sql = @"SELECT CASE WHEN jsonb_typeof(value->'defaultCreditLimit') = 'number' THEN (value->>'defaultCreditLimit')::numeric END,
       CASE WHEN jsonb_typeof(value->'defaultCreditDays') = 'number' THEN (value->>'defaultCreditDays')::int END,
       CASE WHEN jsonb_typeof(value->'overdueGraceDays') = 'number' THEN (value->>'overdueGraceDays')::int END
FROM app_setting WHERE company_id = @CompanyId AND key = @Key AND NOT is_deleted";
        // The nullable tuple lets a missing setting row come back as null, separate from a row
        // whose fields are all null. Both cases resolve to the defaults.
        var row = await conn.QuerySingleOrDefaultAsync<(decimal? Limit, int? Days, int? Grace)?>(new CommandDefinition(
            Sql, new { CompanyId = companyId, Key = CustomerTermsKey }, transaction: tx, cancellationToken: ct));
        var terms = CustomerTerms.Defaults;
        // Each field falls back on its own. Negative values count as malformed, but zero is kept
        // here. Example: {defaultCreditLimit: -1, defaultCreditDays: 45} gives 5000, 45 and 0.
        return new CustomerTerms(row?.Limit is >= 0m ? row.Value.Limit!.Value : terms.DefaultCreditLimit,
                                 row?.Days is >= 0 ? row.Value.Days!.Value : terms.DefaultCreditDays,
                                 row?.Grace is >= 0 ? row.Value.Grace!.Value : terms.OverdueGraceDays);
    }

    /// <summary>Does the customer's on-account standing cover the open balance? An on-account customer with a positive limit, a balance
    /// within it and no overdue invoices releases (the balance is the receivable); everyone else waits.</summary>
    public static bool CoversBalance(CreditStanding? s) => s is not null
        && s.OnAccountCustomer
        && s.CreditLimit > 0m
        && s.OpenBalance <= s.CreditLimit
        && s.OverdueInvoices == 0;

    /// <summary>The on-account standing of the job's customer: the party's own limit and days, or the install-wide defaults, plus the
    /// open Receivable balance and the count of overdue Sales Invoices from the ledger. Null when the job has no party.</summary>
    public static async Task<CreditStanding?> CreditStandingAsync(NpgsqlConnection conn, NpgsqlTransaction? tx, Guid companyId, Guid jobId, CancellationToken ct)
    {
        var terms = await CustomerTermsAsync(conn, tx, companyId, ct);
        const string PartySql = @"SELECT p.id, p.type, p.credit_limit, p.credit_days
FROM doc d JOIN party p ON p.id = d.party_id
WHERE d.id = @JobId AND d.company_id = @CompanyId";
        var party = await conn.QuerySingleOrDefaultAsync<(Guid Id, string PartyType, decimal? CreditLimit, int? CreditDays)?>(new CommandDefinition(
            PartySql, new { CompanyId = companyId, JobId = jobId }, transaction: tx, cancellationToken: ct));
        if (party is null) return null;
        // A stored limit or days of zero, negative or null falls back to the install default. This
        // means a party's own zero limit never blocks on its own. Example: credit_limit 0 with a
        // default of 5000 gives a limit of 5000.
        var limit = party.Value.CreditLimit is > 0 ? party.Value.CreditLimit.Value : terms.DefaultCreditLimit;
        var days = party.Value.CreditDays is > 0 ? party.Value.CreditDays.Value : terms.DefaultCreditDays;
        // The receivable balance is summed across all of the party's ledger entries, not just this
        // job. An invoice counts as overdue only when its due date, or its doc date plus the
        // credit days, plus the grace days falls before today and it still has more than 0.005
        // open. Open means its own Receivable debit less credits posted against it from other
        // documents.
        const string BalanceSql = @"SELECT COALESCE((SELECT SUM(g.debit - g.credit) FROM gl_entry g JOIN account a ON a.id = g.account_id
                 WHERE g.company_id = @CompanyId AND g.party_id = @PartyId AND a.account_type = 'Receivable'
                   AND NOT g.is_deleted), 0),
       (SELECT count(*)::int FROM doc si
        WHERE si.company_id = @CompanyId AND si.party_id = @PartyId AND si.doc_type = 'SI'
          AND si.status IN ('SUBMITTED', 'AMENDED') AND NOT si.is_deleted
          AND COALESCE(si.due_date, si.doc_date + @Days) + @Grace < talroria_local_today()
          AND COALESCE((SELECT SUM(g.debit - g.credit) FROM gl_entry g JOIN account a ON a.id = g.account_id
                        WHERE g.doc_id = si.id AND a.account_type = 'Receivable' AND NOT g.is_deleted), 0)
            - COALESCE((SELECT SUM(g.credit - g.debit) FROM gl_entry g JOIN account a ON a.id = g.account_id
                        WHERE g.against_doc_id = si.id AND g.doc_id <> si.id AND a.account_type = 'Receivable'
                          AND NOT g.is_deleted), 0) > 0.005)";
        var bal = await conn.QuerySingleAsync<(decimal Balance, int Overdue)>(new CommandDefinition(BalanceSql,
            new { CompanyId = companyId, PartyId = party.Value.Id, Days = days, Grace = terms.OverdueGraceDays }, transaction: tx, cancellationToken: ct));
        // Only a party whose type is CREDIT, compared case-insensitively, counts as on-account.
        // Any other party still gets a limit and days, but CoversBalance rejects it.
        return new CreditStanding(string.Equals(party.Value.PartyType, "CREDIT", StringComparison.OrdinalIgnoreCase), limit, days, bal.Balance, bal.Overdue);
    }

    /// <summary>Evaluates a release. An outstanding balance blocks unless the customer's on-account standing covers it; a positive insurer
    /// share blocks unless the insured-work exemption holds; any unbilled line blocks.</summary>
    /// <param name="balances">Outstanding = open Receivable balance; insurer share = the part of it owed by the insurer.</param>
    /// <param name="insurerShareExempt">Whether the insurer share is exempt from blocking release.</param>
    /// <param name="unbilledLineCount">Billable lines not yet billed (<see cref="UnbilledLineCount"/>).</param>
    /// <param name="credit">The customer's on-account standing (<see cref="CreditStandingAsync"/>); left null, no balance is covered.</param>
    /// <param name="paymentRequired">The pay-before-gate setting (<see cref="PaymentRequiredAsync"/>): when set, no balance is released on account.</param>
    public static Verdict Evaluate((decimal Outstanding, decimal InsurerShare) balances, bool insurerShareExempt,
        int unbilledLineCount, CreditStanding? credit = null, bool paymentRequired = false)
    {
        var blockers = new List<string>();
        // Credit is checked only when something is outstanding. So OnAccount is false for a zero
        // balance even if the customer is in good standing.
        var onAccount = balances.Outstanding > 0m && !paymentRequired && CoversBalance(credit);
        if (balances.Outstanding > 0m && !onAccount) blockers.Add(BlockerOutstanding);
        // The insurer share blocks independently of credit standing. An on-account customer with a
        // positive insurer share still needs an override unless the exemption holds.
        if (!insurerShareExempt && balances.InsurerShare > 0m) blockers.Add(BlockerInsurerOutstanding);
        if (unbilledLineCount > 0) blockers.Add(BlockerUnbilled);
        return new Verdict(blockers, JobMoneyQueries.ReleaseBlockingBalance(balances, insurerShareExempt), onAccount);
    }

    /// The release-blocking reasons (<paramref name="Blockers"/>); <paramref name="OnAccount"/> marks a credit customer within
    /// limit and terms whose balance is released on account.
    public sealed record Verdict(IReadOnlyList<string> Blockers, decimal BlockingBalance, bool OnAccount = false)
    {
        /// <summary>
        /// Any blocker, including unbilled work alone, requires an override reason.
        /// </summary>
        public bool NeedsOverride => Blockers.Count > 0;
    }

    /// <summary>Billable lines with open quantity not yet on a bill; none once the job is closed for billing.</summary>
    public static int UnbilledLineCount(IEnumerable<JobLineState> lines, bool jobClosedForBilling) =>
        jobClosedForBilling ? 0 : lines.Count(s => s.Billable && s.OpenQty > 0m);

    /// <summary>Validates the override's reason code and text: null when the code/reason pair is admitted.</summary>
    public static string? OverrideReasonError(string code, string? reason)
    {
        // The code is trimmed before matching, so surrounding spaces are accepted. Matching is
        // case-sensitive, so "other" is rejected.
        if (string.IsNullOrWhiteSpace(code) || !OverrideReasonCodes.Contains(code.Trim()))
            return "Choose a reason for releasing the vehicle with an open balance or unbilled work.";
        // Length is counted in Unicode code points after trimming. A reason made only of spaces
        // counts as empty, and a character outside the basic plane counts once.
        if (code.Trim() == "OTHER" && Characters((reason ?? "").Trim()) < OtherReasonMinLength)
            return $"Type the reason (at least {OtherReasonMinLength} characters) when the reason is OTHER.";
        return null;
    }

    internal static int Characters(string text) => text.EnumerateRunes().Count(); // code points

    /// <summary>The insured-work exemption from the `garage.insurance` setting; true when the setting is unset or malformed.</summary>
    /// <summary>
    /// The company's pay-before-gate setting (app_setting garage.release, paymentRequired). A missing row or a
    /// non-boolean value means payment is not required before the car leaves.
    /// </summary>
    public static async Task<bool> PaymentRequiredAsync(NpgsqlConnection conn, NpgsqlTransaction? tx, Guid companyId, CancellationToken ct)
    {
        const string Sql = @"SELECT CASE WHEN jsonb_typeof(value -> 'paymentRequired') = 'boolean'
            THEN (value ->> 'paymentRequired')::boolean END
FROM app_setting
WHERE company_id = @CompanyId AND key = @Key AND NOT is_deleted";
        return await conn.ExecuteScalarAsync<bool?>(new CommandDefinition(Sql,
            new { CompanyId = companyId, Key = "garage.release" }, transaction: tx, cancellationToken: ct)) ?? false;
    }

    public static async Task<bool> InsurerShareExemptAsync(NpgsqlConnection conn, NpgsqlTransaction? tx, Guid companyId, CancellationToken ct)
    {
        const string Sql = @"SELECT CASE WHEN jsonb_typeof(value -> 'insurerShareExemptFromRelease') = 'boolean'
            THEN (value ->> 'insurerShareExemptFromRelease')::boolean END
FROM app_setting
WHERE company_id = @CompanyId AND key = @Key AND NOT is_deleted";
        var stored = await conn.ExecuteScalarAsync<bool?>(new CommandDefinition(Sql,
            new { CompanyId = companyId, Key = "garage.insurance" }, transaction: tx, cancellationToken: ct));
        // A missing row or a non-boolean value exempts the insurer share, so release is blocked by
        // insurer money only when the setting is an explicit false.
        return stored ?? true;
    }

    /// <summary>True when the job card exists and has no live release row yet.</summary>
    public static async Task<bool> NotReleasedYetAsync(NpgsqlConnection conn, NpgsqlTransaction? tx, Guid companyId, Guid docId, CancellationToken ct)
    {
        const string Sql = @"SELECT EXISTS (
  SELECT 1 FROM doc d
  WHERE d.id = @DocId AND d.company_id = @CompanyId AND d.doc_type = 'JC' AND NOT d.is_deleted
    AND NOT EXISTS (SELECT 1 FROM garage_release r
                    WHERE r.garage_job_id = d.id AND r.kind = 'RELEASE' AND NOT r.is_deleted))";
        // This returns false both when the job card is missing, deleted or not a JC, and when a
        // live RELEASE row exists. Callers cannot tell those cases apart.
        return await conn.ExecuteScalarAsync<bool>(new CommandDefinition(Sql, new { DocId = docId, CompanyId = companyId },
            transaction: tx, cancellationToken: ct));
    }

    /// <summary>Does this transition's end state open a Delivered leg — <c>workflow_state.code = DELIVERED</c>? Read without FOR UPDATE.</summary>
    public static async Task<bool> MovesToDeliveredAsync(NpgsqlConnection conn, NpgsqlTransaction? tx, Guid companyId, Guid transitionId,
        CancellationToken ct)
    {
        const string Sql = @"SELECT EXISTS (
  SELECT 1 FROM workflow_transition t
  JOIN workflow_state ts ON ts.id = t.to_state_id AND NOT ts.is_deleted
  WHERE t.id = @TransitionId AND t.company_id = @CompanyId AND NOT t.is_deleted AND ts.code = @Delivered)";
        // Without a row lock, a concurrent edit to the transition or its state can change the
        // answer after this read.
        return await conn.ExecuteScalarAsync<bool>(new CommandDefinition(Sql,
            new { TransitionId = transitionId, CompanyId = companyId, Delivered = DeliveredState },
            transaction: tx, cancellationToken: ct));
    }

    /// <summary>Quantity rendered the way the gate pass prints it — no thousands separator, up to four decimals, dot radix.</summary>
    public static string QtyText(decimal qty) => qty.ToString("0.####", CultureInfo.InvariantCulture);
}
