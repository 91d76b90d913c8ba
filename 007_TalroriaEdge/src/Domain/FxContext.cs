/*
 * Validates a document's currency codes, exchange rate and precisions, then converts single
 * amounts, whole document calculations and payment legs into base currency. Create rejects
 * contradictory contexts, so later conversions can rely on them. Whole calculations round each
 * line separately, and the remaining difference goes into the rounding amount so the parts still
 * add up to the converted grand total.
 */
namespace Talroria.Edge.Domain;

/// <summary>
/// Exchange context of one document: its currency, the books' base currency, the rate between
/// them and the number of decimals each side rounds to.
/// </summary>
public readonly record struct FxContext(string DocCurrency, string BaseCurrency, decimal Rate,
    int DocDecimals, int BaseDecimals)
{
    /// <summary>
    /// Identity is decided by the rate alone; with rate 1 every conversion returns its input
    /// unrounded.
    /// </summary>
    public bool IsIdentity => Rate == 1m;

    public bool IsBaseCurrency => string.Equals(DocCurrency, BaseCurrency, StringComparison.OrdinalIgnoreCase);

    public decimal RoundDoc(decimal v) => MoneyMath.Round(v, DocDecimals);

    public decimal RoundBase(decimal v) => MoneyMath.Round(v, BaseDecimals);

    public decimal DocHalfUnit => MoneyMath.HalfUnit(DocDecimals);

    public static FxContext Create(string docCurrency, string baseCurrency, decimal rate,
        string docNo, int docDecimals = 2, int baseDecimals = 2)
    {
        // Blank codes fall back to AED, and codes are trimmed and upper-cased so the later
        // comparison is consistent.
        var doc = string.IsNullOrWhiteSpace(docCurrency) ? "AED" : docCurrency.Trim().ToUpperInvariant();
        var bas = string.IsNullOrWhiteSpace(baseCurrency) ? "AED" : baseCurrency.Trim().ToUpperInvariant();
        if (rate <= 0)
            throw new TalroriaPostingException("FX_RATE",
                $"Document {docNo}: fx_rate {rate} must be greater than zero.");
        var fx = new FxContext(doc, bas, rate, MoneyMath.NormalizeDecimals(docDecimals), MoneyMath.NormalizeDecimals(baseDecimals));
        if (fx.IsBaseCurrency && rate != 1m)
            throw new TalroriaPostingException("FX_RATE",
                $"Document {docNo}: base-currency ({bas}) documents must carry fx_rate 1, not {rate}.");
        // A base-currency document converts at rate 1 without rounding, so both sides must already
        // share one precision.
        if (fx.IsBaseCurrency && fx.DocDecimals != fx.BaseDecimals)
            throw new TalroriaPostingException("FX_PRECISION",
                $"Document {docNo}: {bas} resolved to {fx.DocDecimals} decimals on the document "
                + $"and {fx.BaseDecimals} on the books — one currency cannot have two precisions.");
        return fx;
    }

    public decimal ToBase(decimal docAmount)
        => IsIdentity ? docAmount : RoundBase(docAmount * Rate);

    public decimal FromBase(decimal baseAmount)
        => IsIdentity ? baseAmount : RoundDoc(baseAmount / Rate);

    /// <summary>Converts a whole calculation; the difference to the converted grand total
    /// is absorbed by the rounding amount.</summary>
    public DocCalc ToBase(DocCalc calc)
    {
        if (IsIdentity)
            return calc;
        var lines = new List<CalcLine>(calc.Lines.Count);
        decimal net = 0m;
        decimal vat = 0m;
        foreach (var line in calc.Lines)
        {
            var lineNet = ToBase(line.Net);
            var lineVat = ToBase(line.Vat);
            // Line Total is rebuilt from the rounded Net and Vat so each line stays internally
            // consistent.
            lines.Add(line with { Net = lineNet, Vat = lineVat, Total = lineNet + lineVat, RcmVat = ToBase(line.RcmVat) });
            net += lineNet;
            vat += lineVat;
        }
        var rounding = ToBase(calc.Rounding);
        var grandTotal = RoundBase(calc.GrandTotal * Rate);
        // With rate 1.3 and two decimals, two lines of net 0.01 each convert to 0.01, giving a net
        // of 0.02, while the grand total of 0.02 converts to 0.03, so rounding 0 becomes 0.01.
        rounding += grandTotal - (net + vat + rounding);
        // Subtotal and DiscountAfterTax are converted on their own and are not reconciled with the
        // line sums.
        return new DocCalc(lines, ToBase(calc.Subtotal), net, vat, rounding, net + vat + rounding,
            ToBase(calc.DiscountAfterTax));
    }

    public IReadOnlyList<PaymentLeg> ToBase(IReadOnlyList<PaymentLeg> payments)
    {
        // With rate 1 the caller's list itself is returned rather than a copy.
        if (IsIdentity)
            return payments;
        var converted = new List<PaymentLeg>(payments.Count);
        foreach (var payment in payments)
            converted.Add(payment with { Amount = ToBase(payment.Amount) });
        return converted;
    }
}
