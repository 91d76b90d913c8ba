namespace Talroria.Edge.Domain.Garage;

/// <summary>
/// The reasons a credit note may be raised, and the pure decision about what happens to the
/// money it credits: refunded now, kept as credit on the customer's account, or taken off what
/// is still owed. The parts here are data and arithmetic.
/// </summary>
public static class GarageCreditNote
{
    public sealed record Split(decimal Credit, decimal Outstanding, decimal ReducesInvoice, decimal Surplus);

    /// <summary>The reasons a credit note may be raised.</summary>
    public const string NotSatisfied = "NOT_SATISFIED";
    public const string WrongWork = "WRONG_WORK";
    public const string PriceCorrection = "PRICE_CORRECTION";
    public const string Goodwill = "GOODWILL";
    public const string Other = "OTHER";
    public const int MaxText = 300;

    public static readonly IReadOnlyList<string> Reasons = [NotSatisfied, WrongWork, PriceCorrection, Goodwill, Other];

    public const string Refund = "REFUND";
    public const string Account = "ACCOUNT";
    public const string ReduceOwed = "REDUCE_OWED";
    public static readonly IReadOnlyList<string> Choices = [Refund, Account, ReduceOwed];

    public const string NothingToRefund = "NOTHING_TO_REFUND";
    public const string NothingOwed = "NOTHING_OWED";
    public const string ChoiceUnknown = "CHOICE_UNKNOWN";
    public static string Label(string code) => code switch
    {
        NotSatisfied => "Not satisfied", WrongWork => "Wrong work", PriceCorrection => "Price correction",
        Goodwill => "Goodwill", Other => "Other", _ => code
    };

    /// <summary>
    /// A blank text gives the label alone; otherwise the trimmed text follows a dash.
    /// </summary>
    public static string Remark(string code, string? text)
        => string.IsNullOrWhiteSpace(text) ? Label(code) : Label(code) + " - " + text.Trim();
    public static string Sentence(string reason) => reason switch
    {
        NothingToRefund => "Nothing has been paid on this invoice yet, so there is nothing to give back. Choose Reduce what he owes.",
        NothingOwed => "This invoice is fully paid, so there is nothing to reduce. Give the money back, or keep it as credit on his account.",
        ChoiceUnknown => "Choose what happens to the money: refund now, keep as credit, or reduce what he owes.",
        _ => reason
    };

    /// <summary>Splits a credit into the part that reduces what is still owed and the surplus
    /// beyond it; an outstanding amount of half a cent or less counts as nothing owed.</summary>
    public static Split SplitCredit(decimal credit, decimal outstanding)
    {
        // Outstanding of half a cent or less counts as nothing owed, so a 0.004 remainder from
        // rounding cannot absorb a credit.
        var owed = outstanding <= 0.005m ? 0m : outstanding;
        // The credit never reduces more than is owed: credit 50, owed 30 gives ReducesInvoice 30
        // and Surplus 20; credit 20, owed 30 gives 20 and 0.
        var reduces = Math.Min(credit, owed);
        return new Split(credit, owed, reduces, credit - reduces);
    }

    /// <summary>What a chosen settlement does with a credit, before anything is taken.</summary>
    public sealed record Plan(
        bool Allowed,
        string? Reason,
        string? Message,
        string Choice,
        decimal Credit,
        decimal PaidOut,
        decimal ReducesInvoice,
        decimal KeptAsCredit);

    /// <summary>What each choice settles, before anything is taken. Every choice first takes the
    /// credit off what is still owed; a refund pays out the surplus, keeping it on account holds
    /// the surplus as credit, and reducing what is owed needs something to be owed.</summary>
    public static Plan Settle(string? choice, decimal credit, decimal outstanding)
    {
        // Choice is matched trimmed and upper-cased, so " refund" settles as REFUND; null or blank
        // falls to CHOICE_UNKNOWN.
        var mode = (choice ?? "").Trim().ToUpperInvariant();

        // A refused plan moves no money and still echoes the normalised choice and the credit.
        Plan No(string reason) => new(false, reason, Sentence(reason), mode, credit, 0m, 0m, 0m);

        var split = SplitCredit(credit, outstanding);
        // Refund needs a surplus beyond what is owed and pays only that surplus; ReduceOwed needs
        // something owed and, like Account, keeps any surplus as credit. Credit 50 on 30 owed
        // under Refund pays out 20.
        return mode switch
        {
            Refund when !(split.Surplus > 0m) => No(NothingToRefund),
            Refund => new Plan(true, null, null, mode, credit, split.Surplus, split.ReducesInvoice, 0m),
            Account => new Plan(true, null, null, mode, credit, 0m, split.ReducesInvoice, split.Surplus),
            ReduceOwed when !(split.Outstanding > 0m) => No(NothingOwed),
            ReduceOwed => new Plan(true, null, null, mode, credit, 0m, split.ReducesInvoice, split.Surplus),
            _ => No(ChoiceUnknown)
        };
    }

    /// <summary>
    /// Uses the same half-cent threshold as SplitCredit, so the default never proposes reducing an
    /// amount that counts as nothing owed.
    /// </summary>
    public static string DefaultChoice(decimal outstanding, bool creditCustomer)
        => outstanding > 0.005m ? ReduceOwed : creditCustomer ? Account : Refund;
}
