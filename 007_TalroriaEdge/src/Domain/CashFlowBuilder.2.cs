namespace Talroria.Edge.Domain;

/// <summary>
/// Builds a cash-flow statement (indirect method) for an arbitrary period by
/// re-running the same account-type → section mapping used for the balance
/// sheet over the period's *movements* (end balance − beginning balance per
/// account) rather than its ending balances.
///
/// A component's beginning balance is just the prior-period closing balance, so
/// this works uniformly for the current/YTD column and every prior comparative
/// column.
///
/// The statement is built on *accrual* movements; the difference between the
/// statement total and the actual cash movement computed independently from the
/// cash/bank account balances (<see cref="Result.ActualCashDelta"/>) is exposed
/// as <see cref="Result.Residual"/>.
///
/// Pure function: no framework dependencies — unit-testable offline.
/// </summary>
public static class CashFlowBuilder
{
    // Account types that are cash/bank movements themselves; they are excluded
    // from the statement lines.
    private static readonly HashSet<string> CashTypes =
        new(StringComparer.Ordinal) { "Cash", "Bank" };
    /// <summary>
    /// Fixed-asset movements are reported under investing and are kept out of the operating loop;
    /// accumulated depreciation is not in this set, so it falls into operating as an add-back.
    /// </summary>
    private static readonly HashSet<string> InvestingTypes =
        new(StringComparer.Ordinal) { "FixedAsset" };
    // Balance-sheet account type -> working-capital movement label.
    private static readonly Dictionary<string, string> WorkingCapitalLabels =
        new(StringComparer.Ordinal)
        {
            ["Receivable"] = "Trade receivables",
            ["Inventory"] = "Inventory",
            ["SupplierAdvance"] = "Advances to suppliers",
            ["EmployeeAdvance"] = "Employee advances",
            ["VatInput"] = "VAT input recoverable",
            ["PdcReceivable"] = "Post-dated cheques receivable",
            ["Payable"] = "Trade payables",
            ["CustomerAdvance"] = "Advances from customers",
            ["Payroll"] = "Payroll payable",
            ["VatOutput"] = "VAT output payable",
            ["PdcPayable"] = "Post-dated cheques payable",
            ["AccumDep"] = "Depreciation and amortisation",
        };

    /// <summary>
    /// One account's movement for the period.
    /// </summary>
    /// <param name="AccountType">The account's <c>accountType</c> (e.g. "Cash", "Receivable", "FixedAsset", "RetainedEarnings").</param>
    /// <param name="Root">The report root the account sits under: "ASSET" | "LIABILITY" | "EQUITY" | "INCOME" | "EXPENSE".</param>
    /// <param name="Delta">End balance − beginning balance, as the signed amount the report emits.</param>
    public sealed record Movement(string AccountType, string Root, decimal Delta);

    /// <summary>One line of the cash-flow statement.</summary>
    public sealed record Line(string Section, string Label, decimal Amount);

    /// <summary>
    /// The built cash-flow statement for one period.
    /// </summary>
    /// <param name="NetIncome">Profit for the period (negated sum of income and expense movements).</param>
    /// <param name="OperatingWorkingCapital">Sum of all non-cash, non-investing, non-equity, non-P&amp;L movement lines (working-capital changes, depreciation/amortisation, post-dated cheques).</param>
    /// <param name="CashFromOperations">NetIncome + OperatingWorkingCapital.</param>
    /// <param name="CashFromInvesting">Fixed asset additions / disposals.</param>
    /// <param name="CashFromFinancing">Equity movements: capital introduced / withdrawn, opening balance adjustments and retained earnings movement.</param>
    /// <param name="NetChangeInCash">CashFromOperations + CashFromInvesting + CashFromFinancing.</param>
    /// <param name="ActualCashDelta">The actual cash/bank change over the period, as supplied by the caller.</param>
    /// <param name="Lines">All statement lines in display order: operating, investing, financing.</param>
    public sealed record Result(
        decimal NetIncome,
        decimal OperatingWorkingCapital,
        decimal CashFromOperations,
        decimal CashFromInvesting,
        decimal CashFromFinancing,
        decimal NetChangeInCash,
        decimal ActualCashDelta,
        IReadOnlyList<Line> Lines)
    {
        /// <summary>Unexplained residual (ActualCashDelta − NetChangeInCash).</summary>
        public decimal Residual => ActualCashDelta - NetChangeInCash;
    }

    /// <summary>
    /// Build the statement from the period's account movements (end − beginning
    /// balance) and the actual cash/bank balance change, which must use the same
    /// sign convention as <see cref="Movement.Delta"/>.
    /// </summary>
    public static Result Build(IReadOnlyList<Movement> movements, decimal actualCashDelta)
    {
        var lines = new List<Line>();

        // Profit for the period.
        var netIncome = -movements
            .Where(m => m.Root is "INCOME" or "EXPENSE")
            .Sum(m => m.Delta);
        lines.Add(new Line("Operating", "Net income for the period", netIncome));

        // Non-cash adjustments and working-capital changes (all accounts
        // except P&L, cash/bank, investing and equity) — each line carries the
        // negated movement of the account.
        var workingCapital = 0m;
        // Zero deltas are filtered here so no empty "Change in" lines appear; every movement that
        // is not P&L, cash, fixed asset or equity lands in this bucket.
        foreach (var m in movements.Where(m =>
            m.Root is not ("INCOME" or "EXPENSE")
            && !CashTypes.Contains(m.AccountType)
            && !InvestingTypes.Contains(m.AccountType)
            && m.Root != "EQUITY"
            && m.Delta != 0))
        {
            // A balance-sheet delta is negated, so an increase in a debit-signed asset such as
            // receivables reduces operating cash (Delta 500 gives -500), and an increase in a
            // credit-signed payable adds cash.
            var amount = -m.Delta;
            workingCapital += amount;
            // Account types missing from the label map still get a line, labelled with the raw
            // account type, so nothing silently drops out of the total.
            var label = WorkingCapitalLabels.TryGetValue(m.AccountType, out var known)
                ? known
                : m.AccountType;
            lines.Add(new Line("Operating", $"Change in {label}", amount));
        }
        var cashFromOperations = netIncome + workingCapital;

        // Investing — fixed asset additions/disposals.
        var cashFromInvesting = 0m;
        foreach (var m in movements.Where(m => InvestingTypes.Contains(m.AccountType)))
        {
            if (m.Delta == 0) continue;
            var amount = -m.Delta;
            cashFromInvesting += amount;
            lines.Add(new Line("Investing", "Fixed asset additions / disposals", amount));
        }

        // Financing — equity movements (capital introduced/withdrawn, opening
        // balance equity, retained earnings).
        var cashFromFinancing = 0m;
        // Equity is matched on Root while investing is matched on AccountType, so an equity
        // account is never counted twice, but a FixedAsset-typed account under any root goes to
        // investing.
        foreach (var m in movements.Where(m => m.Root == "EQUITY"))
        {
            if (m.Delta == 0) continue;
            var amount = -m.Delta;
            cashFromFinancing += amount;
            // Any equity account type other than the two named ones is labelled as capital
            // introduced or withdrawn.
            var label = m.AccountType switch
            {
                "OpeningBalance" => "Opening balance adjustments",
                "RetainedEarnings" => "Retained earnings movement",
                _ => "Capital introduced / withdrawn",
            };
            lines.Add(new Line("Financing", label, amount));
        }

        // Net movement in cash/bank; the residual to the actual change is on the result.
        var netChangeInCash = cashFromOperations + cashFromInvesting + cashFromFinancing;

        // The actual cash delta is passed through unchanged; the Residual property compares it
        // with the computed net change rather than this method forcing them to agree.
        return new Result(
            netIncome, workingCapital, cashFromOperations, cashFromInvesting,
            cashFromFinancing, netChangeInCash, actualCashDelta, lines);
    }
}
