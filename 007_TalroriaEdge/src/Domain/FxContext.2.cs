namespace Talroria.Edge.Domain;

/// <summary>
/// Multi-currency normalisation. Snapshotted on the document at post time
/// (doc.fx_rate — TALRORIA.md §8.3, §13.2): a rate change after posting never
/// rewrites history, and a copy of a foreign-currency document uses TODAY's
/// rate rather than the source's frozen one.
///
/// The document currency and the books currency differ in precision: KWD has
/// 3 decimal places, AED and USD have 2. So a document line rounds to the
/// DOCUMENT's precision, and the base equivalent to the BOOKS' precision —
/// and rounding must never push the two sides out of balance.
/// </summary>
public readonly record struct FxContext(
    string DocCurrency, string BaseCurrency, decimal Rate,
    int DocDecimals, int BaseDecimals)
{
    /// <summary>
    /// Build a context, rejecting impossible inputs. The rate guard exists
    /// because a zero or negative snapshot would convert every money field to
    /// zero or to a negative sign while the document still balanced —
    /// the guard makes that impossible rather than unlikely.
    /// </summary>
    public static FxContext Create(string docCurrency, string baseCurrency, decimal rate, string docNo,
        int docDecimals = 2, int baseDecimals = 2)
    {
        // A blank currency defaults to AED and is otherwise upper-cased, so " usd " and "USD"
        // compare as equal.
        var doc = string.IsNullOrWhiteSpace(docCurrency) ? "AED" : docCurrency.Trim().ToUpperInvariant();
        var @base = string.IsNullOrWhiteSpace(baseCurrency) ? "AED" : baseCurrency.Trim().ToUpperInvariant();
        // A rate of zero is rejected here before anything divides by it in FromBase.
        if (rate <= 0m)
            throw new TalroriaPostingException("FX_RATE",
                $"Document {docNo}: fx_rate {rate} must be greater than zero.");
        var ctx = new FxContext(doc, @base, rate,
            MoneyMath.NormalizeDecimals(docDecimals), MoneyMath.NormalizeDecimals(baseDecimals));
        // A rate that is not 1 on a base-currency document would scale amounts that need no
        // conversion.
        if (ctx.IsBaseCurrency && rate != 1m)
            throw new TalroriaPostingException("FX_RATE",
                $"Document {docNo}: base-currency ({@base}) documents must carry fx_rate 1, not {rate}.");
        // A company declares one base currency with ONE decimal precision — the
        // books can't hold the same money at 2 and at 3 places. (Only checked on
        // base-currency documents: a foreign document legitimately differs.)
        if (ctx.IsBaseCurrency && ctx.DocDecimals != ctx.BaseDecimals)
            throw new TalroriaPostingException("FX_PRECISION",
                $"Document {docNo}: {@base} resolved to {ctx.DocDecimals} decimals on the document " +
                $"and {ctx.BaseDecimals} on the books — one currency cannot have two precisions.");
        return ctx;
    }

    /// <summary>
    /// Identity depends only on the rate, so a foreign document at rate 1 skips rounding to the
    /// books' precision entirely.
    /// </summary>
    public bool IsIdentity => Rate == 1m;
    /// <summary>Document denominated in the company's own (base) currency.</summary>
    public bool IsBaseCurrency => string.Equals(DocCurrency, BaseCurrency, StringComparison.OrdinalIgnoreCase);

    /// <summary>Document amount → base amount, rounded to the BOOKS' precision. Identity is a no-op.</summary>
    public decimal ToBase(decimal docAmount)
        => IsIdentity ? docAmount : RoundBase(docAmount * Rate);

    /// <summary>Base amount → document amount, rounded to the DOCUMENT's precision.</summary>
    public decimal FromBase(decimal baseAmount)
        => IsIdentity ? baseAmount : RoundDoc(baseAmount / Rate);

    /// <summary>Round to the document currency's precision (2 for AED/USD, 3 for KWD).</summary>
    public decimal RoundDoc(decimal v) => MoneyMath.Round(v, DocDecimals);
    /// <summary>Round to the books' currency precision.</summary>
    public decimal RoundBase(decimal v) => MoneyMath.Round(v, BaseDecimals);
    /// <summary>The rounding threshold on the DOCUMENT currency's smallest unit.</summary>
    public decimal DocHalfUnit => MoneyMath.HalfUnit(DocDecimals);

    /// <summary>
    /// Document-currency calculation → base-currency calculation, per line.
    /// Rounding is done per converted line, and the document totals are
    /// then RE-SUMMED from the converted lines so the header always agrees with
    /// its lines. Rounding the header total once instead would break the
    /// "lines in AED = header in AED" invariant by a fil whenever a few lines
    /// round up.
    /// </summary>
    public DocCalc ToBase(DocCalc calc)
    {
        // At rate 1 the calculation is returned as it stands, with document-precision rounding
        // kept.
        if (IsIdentity) return calc;
        var lines = new List<CalcLine>(calc.Lines.Count);
        decimal net = 0m, vat = 0m;
        foreach (var l in calc.Lines)
        {
            var n = ToBase(l.Net);
            var v = ToBase(l.Vat);
            // Line total is DERIVED (net + vat) rather than converted separately,
            // so a line always sums exactly.
            lines.Add(l with { Net = n, Vat = v, Total = n + v });
            net += n;
            vat += v;
        }
        // Rounding is converted on its own, so the grand total can differ by a fil from converting
        // the original grand total.
        var rounding = ToBase(calc.Rounding);
        var grand = net + vat + rounding;   // re-summed, so it always balances with the lines
        // Subtotal and DiscountAfterTax are converted directly and are not re-summed, so they need
        // not match the summed lines.
        return new DocCalc(lines, ToBase(calc.Subtotal), net, vat, rounding, grand, ToBase(calc.DiscountAfterTax));
    }

    /// <summary>
    /// Converted payment legs: each leg's amount is converted to the base
    /// currency on its own, rounded to the books' precision.
    /// </summary>
    public IReadOnlyList<PaymentLeg> ToBase(IReadOnlyList<PaymentLeg> payments)
    {
        // At rate 1 the same list instance is returned rather than a copy.
        if (IsIdentity) return payments;
        var outL = new List<PaymentLeg>(payments.Count);
        foreach (var p in payments) outL.Add(p with { Amount = ToBase(p.Amount) });
        return outL;
    }
}
