using System.Text.Json;

namespace Talroria.Edge.Domain;

/// <summary>
/// Pure document-level DISCOUNT arithmetic, kept as a self-contained,
/// dependency-free static that the posting engine only calls.
///
/// Before tax the document-level discount is PRORATED across the taxable
/// lines by each line's net-of-tax value, the last line absorbing the
/// remainder, so <c>SUM(net) == pre-discount net - discount_before_tax</c>
/// exactly. After tax the line nets are scaled so that they sum to the
/// discounted gross, and the discount is deducted from the grand total.
/// </summary>
public static class DocDiscountMath
{
    /// <summary>The document types the DISCOUNT card applies to.</summary>
    public static readonly IReadOnlySet<string> DiscountedDocTypes =
        new HashSet<string>(new[] { "SQ", "SO", "PFI", "DN", "SI", "SR", "PO", "GRN", "PI", "PR" }, StringComparer.Ordinal);

    /// <summary><c>extra_json</c> key carrying the discount AFTER tax amount.</summary>
    public const string AfterTaxKey = "discountAfterTax";
    /// <summary>Optional <c>extra_json</c> key — the after-tax discount expressed as a percentage.</summary>
    public const string AfterTaxPctKey = "discountAfterTaxPct";
    /// <summary>Optional <c>extra_json</c> key — the before-tax (header) discount expressed as a percentage.</summary>
    public const string BeforeTaxPctKey = "discountBeforeTaxPct";
    /// <summary>Marker written by the conversion/revise recompute.</summary>
    public const string RecomputedKey = "discountAfterTaxRecomputed";

    public static bool Carries(string docType) => DiscountedDocTypes.Contains(docType);

    /// <summary>
    /// Prorate a BEFORE-tax document discount across the taxable lines by each
    /// line's raw net-of-tax value, rounded to 4dp, the LAST taxable line
    /// absorbing the remainder — so the lines sum to exactly
    /// <c>totalRaw - docDiscount</c>. Mutates <paramref name="rawNets"/> (one
    /// slot per taxable line, in document order). A zero discount or an empty
    /// document is a no-op.
    /// </summary>
    public static void ProrateBeforeTax(decimal[] rawNets, decimal totalRaw, decimal docDiscount)
    {
        // A zero total would divide by zero in the share formula, so that case returns before
        // allocating anything; the whole discount is then never applied.
        if (docDiscount == 0 || totalRaw == 0) return;
        decimal allocated = 0;
        for (var i = 0; i < rawNets.Length; i++)
        {
            // The last slot takes the exact remainder, so the 4dp rounding of the other shares
            // cannot make the total drift. For example, 10 split over nets 1, 1, 1 (total 3) gives
            // 3.3333, 3.3333, then 3.3334.
            var share = i == rawNets.Length - 1
                ? docDiscount - allocated
                : MoneyMath.Round4(rawNets[i] * docDiscount / totalRaw);
            rawNets[i] -= share;
            allocated += share;
        }
    }

    /// <summary>
    /// Scale the (discounted-before-tax) line nets by
    /// <c>(preGross - discountAfterTax) / preGross</c>, last line taking the
    /// remainder so the sum is exactly the scaled total. A zero after-tax
    /// discount is a no-op.
    /// </summary>
    public static void ScaleForAfterTax(decimal[] rawNets, decimal preGross, decimal discountAfterTax)
    {
        // This is only reached when the discount is nonzero, yet a zero preGross still has to
        // return early, because it is the divisor below.
        if (discountAfterTax == 0 || preGross == 0 || rawNets.Length == 0) return;
        var discountedGross = preGross - discountAfterTax;
        // The target is taken from the sum of the raw nets, not from preGross, so the scaled nets
        // keep their own net-only total. This is scaled by the same ratio the lines use.
        var target = MoneyMath.Round4(rawNets.Sum() * discountedGross / preGross);
        decimal allocated = 0;
        for (var i = 0; i < rawNets.Length; i++)
        {
            // As in ProrateBeforeTax, the last line takes target minus allocated so the scaled
            // nets sum to exactly target.
            var scaled = i == rawNets.Length - 1
                ? target - allocated
                : MoneyMath.Round4(rawNets[i] * discountedGross / preGross);
            rawNets[i] = scaled;
            allocated += scaled;
        }
    }

    /// <summary>A line's net and VAT, whole to the document's decimals.</summary>
    public readonly record struct LineFigures(decimal Net, decimal Vat);

    /// <summary>
    /// Round each raw line net, and the VAT it carries (<c>net × rate / 100</c>),
    /// to <paramref name="decimals"/>.
    /// </summary>
    public static LineFigures[] Figures(decimal[] rawNets, decimal[] chargedRates, int decimals)
    {
        var figures = new LineFigures[rawNets.Length];
        for (var i = 0; i < rawNets.Length; i++)
        {
            // Net and VAT are rounded separately, each from the unrounded raw net. The rounded VAT
            // therefore need not equal the rounded net times the rate.
            figures[i] = new LineFigures(
                MoneyMath.Round(rawNets[i], decimals),
                MoneyMath.Round(rawNets[i] * chargedRates[i] / 100m, decimals));
        }
        return figures;
    }

    /// <summary>The line figures before and after the after-tax discount plus the document's other money figures.</summary>
    public sealed record Result(
        LineFigures[] Before,   // before the AFTER-tax discount
        LineFigures[] After,
        decimal PreGross,       // sum(Before net) + sum(Before vat)
        decimal GrandTotal,     // PreGross - discount_after_tax
        decimal Rounding);      // GrandTotal - sum over After (0 when there is no after-tax discount)

    /// <summary>
    /// The whole DISCOUNT pipeline for a document:
    /// 1. BEFORE-tax: prorate <paramref name="docDiscountBeforeTax"/> across the
    ///    raw line nets;
    /// 2. round each line's net and VAT (<see cref="Figures"/>);
    /// 3. AFTER-tax: scale by <c>(preGross - discount) / preGross</c> and round again;
    /// 4. report the residual of the rounded lines against the grand total.
    /// </summary>
    public static Result Apply(decimal[] rawNets, decimal[] chargedRates,
                               decimal docDiscountBeforeTax, decimal discountAfterTax, int decimals)
    {
        var totalRaw = rawNets.Sum();
        // This repeats the guards in ProrateBeforeTax so the proration is skipped outright;
        // totalRaw is taken before the nets are changed.
        if (docDiscountBeforeTax != 0 && totalRaw != 0)
            ProrateBeforeTax(rawNets, totalRaw, docDiscountBeforeTax);

        // preGross is built from rounded figures, so it matches what the lines print and not the
        // raw totals.
        var before = Figures(rawNets, chargedRates, decimals);
        var preGross = before.Sum(l => l.Net + l.Vat);

        if (discountAfterTax == 0)
        {
            // No after-tax discount, no scaling.
            return new Result(before, before, preGross, preGross, Rounding: 0);
        }

        // rawNets already hold the before-tax-discounted values here, because ProrateBeforeTax
        // changed the array in place.
        ScaleForAfterTax(rawNets, preGross, discountAfterTax);
        var after = Figures(rawNets, chargedRates, decimals);
        var grand = preGross - discountAfterTax;
        // Rounding is whatever the separately rounded net and VAT of each line leave behind
        // against the grand total. MaxRoundingAbsorbed bounds its size.
        return new Result(before, after, preGross, grand,
            Rounding: grand - after.Sum(l => l.Net + l.Vat));
    }

    /// <summary>
    /// Absolute bound on the residual an AFTER-tax scale-and-round may leave against
    /// the grand total: two smallest units per line plus one.
    /// </summary>
    public static decimal MaxRoundingAbsorbed(int lineCount, int decimals) =>
        (2 * lineCount + 1) * MoneyMath.SmallestUnit(decimals);

    // -----------------------------------------------------------------------
    // Interpretation of an already-stored document.
    // -----------------------------------------------------------------------

    /// <summary>The discount-after-tax amount a document carries in <c>extra_json</c>; 0 when none (or unreadable).</summary>
    public static decimal AfterTaxFromExtra(string? extraJson)
    {
        // Null, blank or non-object JSON, a missing key, or a non-numeric value all read as no
        // discount and never throw.
        if (string.IsNullOrWhiteSpace(extraJson)) return 0;
        try
        {
            using var doc = JsonDocument.Parse(extraJson);
            return doc.RootElement.ValueKind == JsonValueKind.Object
                && doc.RootElement.TryGetProperty(AfterTaxKey, out var v)
                && v.ValueKind == JsonValueKind.Number
                && v.TryGetDecimal(out var d)
                    ? d
                    : 0m;
        }
        catch (JsonException) { return 0; }
    }

    /// <summary>The amount a percentage of <paramref name="baseAmount"/> is, rounded to a whole <paramref name="decimals"/>.</summary>
    public static decimal AmountFromPct(decimal pct, decimal baseAmount, int decimals) =>
        MoneyMath.Round(baseAmount * pct / 100m, decimals);

    /// <summary>The percentage one amount is of <paramref name="baseAmount"/> (0 when the base is 0). Left unrounded.</summary>
    public static decimal PctOf(decimal amount, decimal baseAmount) =>
        baseAmount == 0 ? 0 : amount / baseAmount * 100m;

    /// <summary>
    /// How a stored document's figures read once it carries an after-tax discount.
    /// A submitted, amended or cancelled document without the <see cref="RecomputedKey"/>
    /// marker keeps its stored grand total and nets the discount out of it; any other
    /// document is read with the discount added back to its stored total.
    /// </summary>
    public static (decimal GrandTotal, decimal Net) Interpret(
        decimal grandTotal, decimal discountAfterTax, string? extraJson, string? status)
    {
        // Returns (total, net). With no discount both are the stored grand total.
        if (discountAfterTax == 0) return (grandTotal, grandTotal);
        var terminal = status is "SUBMITTED" or "AMENDED" or "CANCELLED";
        // For a finished document with no recompute marker, the stored total already holds the
        // gross before the discount. Any other document stores the net, so the gross is rebuilt by
        // adding the discount back.
        if (terminal && !HasRecomputedMarker(extraJson))
            return (grandTotal, grandTotal - discountAfterTax);
        return (grandTotal + discountAfterTax, grandTotal);
    }

    /// <summary>True when the document's <c>extra_json</c> carries the conversion/revise recompute marker.</summary>
    public static bool HasRecomputedMarker(string? extraJson)
    {
        if (string.IsNullOrWhiteSpace(extraJson)) return false;
        try
        {
            using var doc = JsonDocument.Parse(extraJson);
            return doc.RootElement.ValueKind == JsonValueKind.Object
                && doc.RootElement.TryGetProperty(RecomputedKey, out var marker)
                && marker.ValueKind == JsonValueKind.True;
        }
        catch (JsonException) { return false; }
    }

    /// <summary>A line's net-of-tax price per unit, 4dp.</summary>
    public static decimal NetUnitPrice(decimal lineNet, decimal qty) =>
        qty == 0 ? 0 : MoneyMath.Round4(lineNet / qty);

    /// <summary>
    /// Scale a document-level figure that no line carries (a SHIPPING charge, a
    /// header discount, a MISCELLANEOUS adjustment) by how much of the SOURCE is
    /// being taken — so a partial conversion carries its proportional
    /// share of these through instead of the whole amount. Rounded to the
    /// document's decimals; a zero source figure carries the amount unchanged.
    /// </summary>
    public static decimal ScaleForPartial(decimal amount, decimal takenValue, decimal sourceValue, int decimals) =>
        sourceValue == 0 || takenValue == sourceValue
            ? amount // a full conversion: every figure carries through exactly
            : MoneyMath.Round(amount * takenValue / sourceValue, decimals);

    /// <summary>
    /// The single invariant a DISCOUNT after tax must satisfy — non-negative and
    /// no more than the document's Grand total.
    /// </summary>
    public static (string Code, string Message)? Refusal(decimal discountAfterTax, decimal grandTotal) =>
        discountAfterTax < 0
            ? ("DISCOUNT_AFTER_TAX_NEGATIVE", "The discount after tax cannot be negative.")
            : discountAfterTax > grandTotal
                ? ("DISCOUNT_AFTER_TAX_EXCEEDS_TOTAL", $"The discount after tax ({discountAfterTax}) cannot be more than the Grand total ({grandTotal}).")
                : null;
}
