/*
 * Turns a flat list of ledger movements into a source-and-application-of-funds statement in a
 * single call to Build. Build turns income and expense period totals into net profit and rolls
 * each current asset and liability type from opening to closing. It then collects profit,
 * depreciation, fixed-asset and equity changes as signed lines and splits them by sign into
 * sources and applications. Result derives totals, working capital and the reconciling Difference
 * from those lists each time they are read, and the class keeps no mutable state between calls.
 */
namespace Talroria.Edge.Domain;

using System;
using System.Collections.Generic;
using System.Linq;

/// <summary>
/// Builds the source-and-application-of-funds statement from ledger movements
/// supplied by the caller. Balance-sheet items are classified by account
/// type.
/// </summary>
public static class FundFlowBuilder
{
    /// <summary>
    /// Fixed assets and accumulated depreciation are left out of the current-asset roll-forward;
    /// their period movements appear instead as separate fund lines in Build.
    /// </summary>
    private static readonly HashSet<string> NonCurrentAssetTypes =
        new(StringComparer.Ordinal) { "FixedAsset", "AccumDep" };

    /// <summary>
    /// Display names keyed by exact, case-sensitive account type; Label returns the raw type for
    /// any type not listed here.
    /// </summary>
    private static readonly Dictionary<string, string> Labels =
        new(StringComparer.Ordinal)
        {
            ["Cash"] = "Cash in hand",
            ["Bank"] = "Bank balances",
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
            ["Other"] = "Other balances",
        };

    /// <summary>
    /// A ledger movement line for one balance-sheet account type.
    /// Opening + Period equals the closing balance for that type.
    /// </summary>
    public sealed record Movement(string AccountType, string Root, decimal Opening, decimal Period);

    /// <summary>
    /// One working-capital row: opening and closing balances plus the change.
    /// </summary>
    public sealed record WorkingCapitalLine(string Group, string Label, decimal Opening, decimal Closing)
    {
        /// <summary>
        /// Example: opening 500 and closing 700 give a change of 200.
        /// </summary>
        public decimal Change => Closing - Opening;
    }

    /// <summary>
    /// One fund source or application line with its display label and amount.
    /// </summary>
    public sealed record FundLine(string Label, decimal Amount);

    /// <summary>
    /// Built statement: net profit, sources, applications and the current
    /// asset/liability working-capital roll-forward. Derived totals/changes
    /// are exposed as read-only values.
    /// </summary>
    public sealed record Result(
        decimal NetProfit,
        IReadOnlyList<FundLine> Sources,
        IReadOnlyList<FundLine> Applications,
        IReadOnlyList<WorkingCapitalLine> CurrentAssets,
        IReadOnlyList<WorkingCapitalLine> CurrentLiabilities)
    {
        public decimal TotalSources => Sources.Sum(s => s.Amount);
        public decimal TotalApplications => Applications.Sum(s => s.Amount);
        public decimal CurrentAssetsOpening => CurrentAssets.Sum(l => l.Opening);
        public decimal CurrentAssetsClosing => CurrentAssets.Sum(l => l.Closing);
        public decimal CurrentLiabilitiesOpening => CurrentLiabilities.Sum(l => l.Opening);
        public decimal CurrentLiabilitiesClosing => CurrentLiabilities.Sum(l => l.Closing);
        public decimal CurrentAssetsChange => CurrentAssetsClosing - CurrentAssetsOpening;
        public decimal CurrentLiabilitiesChange => CurrentLiabilitiesClosing - CurrentLiabilitiesOpening;
        public decimal WorkingCapitalOpening => CurrentAssetsOpening - CurrentLiabilitiesOpening;
        public decimal WorkingCapitalClosing => CurrentAssetsClosing - CurrentLiabilitiesClosing;
        public decimal WorkingCapitalChange => WorkingCapitalClosing - WorkingCapitalOpening;
        /// <summary>Zero when the statement reconciles exactly.</summary>
        public decimal Difference => TotalSources - TotalApplications - WorkingCapitalChange;
    }

    public static Result Build(IReadOnlyList<Movement> movements)
    {
        // Income and expense periods are summed together and negated, so credit-signed income
        // outweighing debit-signed expense gives a positive profit: income -1000 plus expense 600
        // gives -400, so profit is 400.
        decimal netProfit = -movements.Where(m => m.Root == "INCOME" || m.Root == "EXPENSE").Sum(m => m.Period);

        var currentAssets = new List<WorkingCapitalLine>();
        var currentLiabilities = new List<WorkingCapitalLine>();

        foreach (var group in movements.Where(m => m.Root == "ASSET" && !NonCurrentAssetTypes.Contains(m.AccountType))
                     .GroupBy(m => m.AccountType)
                     .OrderBy(g => g.Key, StringComparer.Ordinal))
        {
            decimal opening = group.Sum(m => m.Opening);
            decimal closing = opening + group.Sum(m => m.Period);
            // A type whose opening and closing are both zero is dropped, but a type that nets to
            // zero across the period yet has a balance is still shown.
            if (opening != 0 || closing != 0)
                currentAssets.Add(new WorkingCapitalLine("Current assets", Label(group.Key, "ASSET"), opening, closing));
        }

        foreach (var group in movements.Where(m => m.Root == "LIABILITY")
                     .GroupBy(m => m.AccountType)
                     .OrderBy(g => g.Key, StringComparer.Ordinal))
        {
            // Liability balances are negated so credit balances show as positive amounts: opening
            // -500 with period -200 becomes opening 500 and closing 700.
            decimal opening = -group.Sum(m => m.Opening);
            decimal closing = opening - group.Sum(m => m.Period);
            if (opening != 0 || closing != 0)
                currentLiabilities.Add(new WorkingCapitalLine("Current liabilities", Label(group.Key, "LIABILITY"), opening, closing));
        }

        // This list collects every signed line, both positive and negative, before it is split by
        // sign further down.
        var applications = new List<FundLine>
        {
            new("Funds from operations (net profit)", netProfit),
        };

        // Matched by account type whatever the root, so a credit of -300 to accumulated
        // depreciation becomes a positive 300 and ends up as a source.
        decimal depreciation = -movements.Where(m => m.AccountType == "AccumDep").Sum(m => m.Period);
        if (depreciation != 0)
            applications.Add(new FundLine("Depreciation and amortisation (non-fund item)", depreciation));

        // A debit purchase of 1000 becomes -1000, which is labelled as purchased and moves to the
        // applications side with its sign flipped.
        decimal fixedAssets = -movements.Where(m => m.AccountType == "FixedAsset").Sum(m => m.Period);
        if (fixedAssets != 0)
            applications.Add(new FundLine(fixedAssets < 0 ? "Fixed assets purchased" : "Fixed assets sold", fixedAssets));

        // Every equity type other than the two named ones is pooled into a single Capital bucket.
        foreach (var g in movements.Where(m => m.Root == "EQUITY")
                     .GroupBy(m => m.AccountType == "OpeningBalance" ? "OpeningBalance"
                         : m.AccountType == "RetainedEarnings" ? "RetainedEarnings"
                         : "Capital"))
        {
            decimal change = -g.Sum(m => m.Period);
            if (change == 0) continue;

            string label;
            switch (g.Key)
            {
                case "OpeningBalance":
                    label = "Opening balance adjustments";
                    break;
                case "RetainedEarnings":
                    label = "Retained earnings movement";
                    break;
                default:
                    // The label depends on the sign: a net debit to capital reads as a withdrawal,
                    // and a net credit reads as capital introduced.
                    label = change < 0 ? "Owner drawings / capital withdrawn" : "Capital introduced";
                    break;
            }
            applications.Add(new FundLine(label, change));
        }

        // Lines of exactly zero fail both filters, so a zero net profit appears on neither side.
        var sources = applications.Where(i => i.Amount > 0).OrderByDescending(i => i.Amount).ToList();
        // Negative lines are flipped to positive amounts so both lists sort and total as positive
        // figures, largest first.
        var deductions = applications.Where(i => i.Amount < 0)
            .Select(i => new FundLine(i.Label, -i.Amount))
            .OrderByDescending(i => i.Amount)
            .ToList();

        return new Result(netProfit, sources, deductions, currentAssets, currentLiabilities);
    }

    /// <summary>
    /// Other takes its wording from the root, and any unknown type falls back to its own name.
    /// </summary>
    private static string Label(string type, string root)
    {
        if (type == "Other")
            return root == "ASSET" ? "Other current assets" : "Other current liabilities";
        if (Labels.TryGetValue(type, out string? label)) return label;
        return type;
    }
}
