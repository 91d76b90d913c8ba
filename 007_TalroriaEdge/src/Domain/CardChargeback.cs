namespace Talroria.Edge.Domain;

// The chargeback journals: a deduct, a won-back entry or a loss.
public static class CardChargeback
{
    // Money taken back by the acquirer: either debited by the bank, with any fee and its VAT,
    // or held back from the card clearing account, where no separate bank fee is allowed.
    public static List<MerchantFee.JvLine> ComposeDeduct(MerchantFeeAccounts a, string source,
        string bankOrClearingCode, decimal amount, decimal fee, decimal vatClaimed, decimal vatExpensed, decimal taxable)
    {
        if (amount <= 0m) throw new TalroriaPostingException("CHARGEBACK_AMOUNT", "A chargeback amount must be positive.");
        var lines = new List<MerchantFee.JvLine>
        {
            new(a.ChargebackReceivable, amount, 0m, "Chargeback deducted by the acquirer")
        };
        if (source == "CLEARING")
        {
            // A clearing hold with any fee or VAT is refused, since the held-back amount is the
            // whole movement.
            if (fee != 0m || vatClaimed != 0m || vatExpensed != 0m)
                throw new TalroriaPostingException("CHARGEBACK_FEE", "A chargeback held back from card clearing carries no separate bank fee; the fee arrives on the acquirer statement.");
            // Nothing reached the bank account: the clearing account is credited with the amount.
            lines.Add(new(bankOrClearingCode, 0m, amount, "Card clearing: sale will not be paid (chargeback)"));
        }
        else
        {
            // A negative fee or VAT becomes a credit line, so a refunded fee still balances.
            decimal expense = fee + vatExpensed;
            if (expense != 0m)
                lines.Add(new(a.FeeExpense, expense > 0m ? expense : 0m, expense < 0m ? -expense : 0m, "Chargeback fee"));
            if (vatClaimed != 0m) lines.Add(new(a.FeeVatInput, vatClaimed > 0m ? vatClaimed : 0m, vatClaimed < 0m ? -vatClaimed : 0m, "Input VAT on chargeback fee", taxable, vatClaimed));
            // The bank credit is the amount plus fee plus both VAT parts, which matches the debit
            // side: amount 100, fee 5, VAT claimed 1 gives debits 100 + 5 + 1 and a bank credit of
            // 106.
            decimal bankUp = amount + fee + vatClaimed + vatExpensed;
            lines.Add(new(bankOrClearingCode, 0m, bankUp, "Chargeback debited by the bank"));
        }
        return Balanced(lines);
    }

    /// <summary>
    /// Clears the receivable raised by the deduct journal once the acquirer returns the money.
    /// </summary>
    public static List<MerchantFee.JvLine> ComposeWon(MerchantFeeAccounts a, string bankCode, decimal amount)
        => Balanced(new List<MerchantFee.JvLine>
        {
            new(bankCode, amount, 0m, "Chargeback won: money returned"),
            new(a.ChargebackReceivable, 0m, amount, "Chargeback won: receivable cleared")
        });

    /// <summary>
    /// Moves the receivable to expense when the chargeback is lost; nothing touches the bank.
    /// </summary>
    public static List<MerchantFee.JvLine> ComposeLost(MerchantFeeAccounts a, decimal amount)
        => Balanced(new List<MerchantFee.JvLine>
        {
            new(a.ChargebackExpense, amount, 0m, "Chargeback lost: written off"),
            new(a.ChargebackReceivable, 0m, amount, "Chargeback lost: receivable cleared")
        });

    private static List<MerchantFee.JvLine> Balanced(List<MerchantFee.JvLine> lines)
    {
        decimal debit = lines.Sum(l => l.Debit), credit = lines.Sum(l => l.Credit);
        // A zero total is refused as well, so an empty or zero-amount journal is never returned.
        if (debit != credit || debit <= 0m) throw new TalroriaPostingException("UNBALANCED", $"The chargeback journal does not balance (debit {debit}, credit {credit}).");
        return lines;
    }
}
