/*
 * Turns per-account-type period movements into the three cash-flow sections and reconciles the
 * result against the actual change in cash. Build reads the movements several times: once for net
 * income, once per disposal tag, then one pass each for operating, investing and financing. It
 * appends presentation lines to a single list in that order. Each section negates every delta, so
 * a fall in a non-cash balance counts as cash in. Disposal-tagged movements stay out of the normal
 * passes and are treated as one closure.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Talroria.Edge.Domain;

/// <summary>
/// Pure, stateless cash-flow construction so it is directly unit-testable.
/// Presents the INDIRECT method off net income: operating = net income, depreciation/amortisation
/// (add back), working-capital changes and disposal gain/loss; investing = fixed assets and disposal
/// proceeds; financing = equity movements. The difference to the actual cash change is exposed as
/// <see cref="Result.Residual"/>.
/// </summary>
public static class CashFlowBuilder
{
    /// <summary>
    /// Movements whose AccountType starts with this prefix (ordinal, case-sensitive) are skipped by
    /// every section loop and only reach the statement through Tagged.
    /// </summary>
    public const string DisposalPrefix = "Disposal:";

    /// <summary>Change of one account type over the period, with its balance-sheet root.</summary>
    public sealed record Movement(string AccountType, string Root, decimal Delta);

    /// <summary>One presented line. <see cref="Section"/> is "Operating" / "Investing" / "Financing" so the caller can group.</summary>
    public sealed record Line(string Section, string Label, decimal Amount);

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
        /// <summary>
        /// Zero when the sections explain the whole cash movement; any nonzero amount is cash the
        /// movements did not account for.
        /// </summary>
        public decimal Residual => ActualCashDelta - NetChangeInCash;
    }

    /// <summary>
    /// Movements with Delta zero add no line, and an empty list gives all-zero sections with
    /// Residual equal to actualCashDelta.
    /// </summary>
    public static Result Build(IReadOnlyList<Movement> movements, decimal actualCashDelta)
    {
        var lines = new List<Line>();

        // Indirect method: start at net income (revenue minus expense).
        var netIncome = -movements.Where(m => m.Root is "INCOME" or "EXPENSE").Sum(m => m.Delta);

        // Sums every movement tagged with the prefix plus the given type; it returns zero when
        // none match.
        decimal Tagged(string type) => movements.Where(m => m.AccountType == DisposalPrefix + type).Sum(m => m.Delta);

        lines.Add(new Line("Operating", "Net income for the period", netIncome));

        // Disposal closure: gain(+)/loss(-) plus fixed-asset removal minus accum-dep removal.
        var disposalFixedAsset = -Tagged("FixedAsset");
        var disposalAccumDep = Tagged("AccumDep");
        var disposalGainLoss  = -Tagged("AssetDisposalGainLoss");
        // For example, removing a cost of 1000 (delta -1000), accumulated depreciation of 600
        // (delta +600) and a gain of 50 (delta -50) gives 50 + 1000 - 600 = 450 of proceeds.
        var disposalInvesting  = disposalGainLoss + disposalFixedAsset - disposalAccumDep;
        // Both disposal adjustments below are added only when at least one tagged movement is
        // nonzero.
        var anyDisposal = movements.Any(m => IsDisposalTag(m.AccountType) && m.Delta != 0m);

        // Operating working-capital movements (everything not cash, not investing, not equity,
        // not disposal and not income/expense).
        var ocf = 0m;
        foreach (var m in movements)
        {
            if (IsDisposalTag(m.AccountType)) continue;
            if (m.Root is "INCOME" or "EXPENSE") continue;
            // Cash and bank accounts are skipped because they are what the statement explains;
            // fixed assets and equity have their own sections.
            if (CashTypes.Contains(m.AccountType) || InvestingTypes.Contains(m.AccountType) || m.Root == "EQUITY") continue;
            if (m.Delta == 0m) continue;
            var impact = -m.Delta;
            ocf += impact;
            // Only the untagged AccumDep type reaches this branch, because disposal-tagged
            // depreciation is skipped at the top of the loop.
            if (m.AccountType == "AccumDep")
            {
                // Depreciation & amortisation: non-cash — add back.
                lines.Add(new Line("Operating", "Add back: depreciation and amortisation", impact));
            }
            else
            {
                // An account type without an entry in the label table uses its raw name as the
                // label.
                var label = WorkingCapitalLabels.TryGetValue(m.AccountType, out var l) ? l : m.AccountType;
                lines.Add(new Line("Operating", $"Change in {label}", impact));
            }
        }
        if (anyDisposal && disposalGainLoss != 0m)
        {
            // A gain is already inside net income but its cash arrives as proceeds in investing,
            // so it is taken out here. With the example gain of 50, operating cash falls by 50.
            ocf -= disposalGainLoss;
            lines.Add(new Line("Operating", disposalGainLoss > 0 ? "Less: gain on disposal of fixed assets" : "Add back: loss on disposal of fixed assets", -disposalGainLoss));
        }
        var cfo = netIncome + ocf;

        // Investing = capex (fixed assets) + disposal proceeds.
        var investing = 0m;
        foreach (var m in movements.Where(m => InvestingTypes.Contains(m.AccountType)))
        {
            if (m.Delta == 0m) continue;
            var impact = -m.Delta;
            investing += impact;
            // For example, a fixed-asset delta of +2000 gives an impact of -2000 and is labelled
            // as a purchase.
            lines.Add(new Line("Investing", impact < 0 ? "Purchase of fixed assets" : "Fixed asset additions / disposals", impact));
        }
        if (anyDisposal && disposalInvesting != 0m)
        {
            investing += disposalInvesting;
            lines.Add(new Line("Investing", "Proceeds from disposal of fixed assets", disposalInvesting));
        }

        // Financing = equity movements.
        var financing = 0m;
        foreach (var m in movements.Where(m => m.Root == "EQUITY"))
        {
            if (m.Delta == 0m) continue;
            var impact = -m.Delta;
            financing += impact;
            // Any equity account type other than the two named ones is presented as capital
            // introduced or withdrawn.
            var label = m.AccountType switch
            {
                "OpeningBalance" => "Opening balance adjustments",
                "RetainedEarnings" => "Retained earnings movement",
                _ => "Capital introduced / withdrawn",
            };
            lines.Add(new Line("Financing", label, impact));
        }

        var netChangeInCash = cfo + investing + financing;
        return new Result(netIncome, ocf, cfo, investing, financing, netChangeInCash, actualCashDelta, lines);
    }

    /// <summary>True if this account type carries the disposal prefix.</summary>
    private static bool IsDisposalTag(string accountType) => accountType.StartsWith(DisposalPrefix, StringComparison.Ordinal);

    // Account types whose delta is a cash balance.
    private static readonly HashSet<string> CashTypes = new(StringComparer.Ordinal) { "Cash", "Bank" };

    // Account types that belong in the investing section.
    private static readonly HashSet<string> InvestingTypes = new(StringComparer.Ordinal) { "FixedAsset" };

    /// <summary>Human labels for the operating working-capital lines.</summary>
    private static readonly Dictionary<string, string> WorkingCapitalLabels = new(StringComparer.Ordinal)
    {
        ["Receivable"]       = "Trade receivables",
        ["Inventory"]        = "Inventory",
        ["SupplierAdvance"]  = "Advances to suppliers",
        ["EmployeeAdvance"]  = "Employee advances",
        ["VatInput"]         = "VAT input recoverable",
        ["PdcReceivable"]    = "Post-dated cheques receivable",
        ["Payable"]          = "Trade payables",
        ["CustomerAdvance"]  = "Advances from customers",
        ["Payroll"]          = "Payroll payable",
        ["VatOutput"]        = "VAT output payable",
        ["PdcPayable"]       = "Post-dated cheques payable",
        ["AccumDep"]         = "Depreciation and amortisation",
    };
}
