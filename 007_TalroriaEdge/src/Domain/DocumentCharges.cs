/*
 * Reads a document line's charge declaration from its extra JSON, splits a charge's VAT by a
 * recoverable percentage, and spreads a charge amount over the stock lines it arrived with. Parse
 * hands back a ChargeLineInfo whose Basis has already passed through NormalizeBasis. Allocate
 * normalises whatever basis it is given again, so a blank or unknown basis always ends up as value
 * allocation. No method holds state, and allocation failures surface as TalroriaPostingException
 * with a CHARGE_ code.
 */
using System.Globalization;
using System.Text.Json;

namespace Talroria.Edge.Domain;

/// <summary>
/// Landed cost — the freight, duty, clearing and insurance that make goods cost more than
/// the supplier's price. A charge line declares itself in its extra JSON, and its amount
/// is allocated over the goods it arrived with by a basis chosen per charge.
/// </summary>
/// <remarks>
/// <para>Allocation is by value, quantity, weight, volume or equally over the lines
/// (<see cref="Bases"/>). Shares are rounded to four places as they are computed, and the
/// last target takes the remainder so the shares always add up to the charge.</para>
/// </remarks>
public static class DocumentCharges
{
    /// <summary>The allocation bases a charge line may name. Anything outside this list
    /// is treated as value by <see cref="NormalizeBasis"/>.</summary>
    public static readonly string[] Bases = ["VALUE", "QTY", "WEIGHT", "VOLUME", "EQUAL"];

    /// <summary>The basis in upper case, or "VALUE" for blank and for anything that is
    /// not a recognised basis.</summary>
    public static string? NormalizeBasis(string? basis)
    {
        // Null stays null through the ?. chain and then fails the pattern test, so null, blank and
        // unknown all come back as "VALUE", while " qty " becomes "QTY".
        string? b = basis?.Trim().ToUpperInvariant();
        return b is "QTY" or "WEIGHT" or "VOLUME" or "EQUAL" ? b : "VALUE";
    }

    /// <summary>Blank means value and is accepted (the column default); only a value the
    /// vocabulary does not hold is refused. Comparison is case/space-insensitive so a
    /// form that upper-cases the field is not punished for it.</summary>
    public static bool IsKnownBasis(string? basis)
        => string.IsNullOrWhiteSpace(basis)
           || Array.IndexOf(Bases, basis.Trim().ToUpperInvariant()) >= 0;

    /// <summary>The charge object of a document line's extra JSON, or null when the line
    /// is not a charge (or the JSON is not one of ours).</summary>
    public static ChargeLineInfo? Parse(string? lineExtra)
    {
        // A blank extra means an ordinary line. Malformed JSON is caught at the bottom and also
        // gives null.
        if (string.IsNullOrWhiteSpace(lineExtra)) return null;
        try
        {
            using JsonDocument doc = JsonDocument.Parse(lineExtra);
            // The root must be an object that holds an object named charge. A charge given as a
            // string, array or number makes the line a non-charge.
            if (doc.RootElement.ValueKind != JsonValueKind.Object
                || !doc.RootElement.TryGetProperty("charge", out JsonElement charge)
                || charge.ValueKind != JsonValueKind.Object) return null;

            // A missing or unreadable recoverablePct means fully recoverable. Both 40 and "40"
            // read as 40, parsed in invariant culture, while a string such as "forty" leaves the
            // default of 100.
            decimal recoverablePct = 100m;
            if (charge.TryGetProperty("recoverablePct", out JsonElement pct))
            {
                if (pct.ValueKind == JsonValueKind.Number) recoverablePct = pct.GetDecimal();
                else if (pct.ValueKind == JsonValueKind.String
                         && decimal.TryParse(pct.GetString(), NumberStyles.Number,
                                             CultureInfo.InvariantCulture, out decimal p))
                    recoverablePct = p;
            }

            // Key falls back to an empty string, and the ids are null unless their string parses
            // as a Guid. Capitalise is true only for a JSON true literal, so the string "true"
            // reads as false. The percentage is clamped, so 150 becomes 100 and -5 becomes 0.
            ChargeLineInfo info = new(
                Key: S(charge, "key") ?? "",
                TypeId: Id(charge, "typeId"),
                AccountId: Id(charge, "accountId"),
                Capitalise: charge.TryGetProperty("capitalise", out JsonElement cap)
                            && cap.ValueKind == JsonValueKind.True,
                Basis: NormalizeBasis(S(charge, "basis")),
                RecoverablePct: Math.Clamp(recoverablePct, 0m, 100m));
            return info;
        }
        catch (JsonException) { return null; }
    }

    /// <summary>
    /// A landed charge's VAT split into its recoverable part and the rest.
    /// <c>recoverablePct</c> is a percentage of the VAT, never of the money.
    /// </summary>
    public static (decimal recoverableVat, decimal nonRecoverableVat) SplitVat(decimal vat, decimal recoverablePct,
        int decimals)
    {
        // The first element is the recoverable share and the second is the rest. Zero or negative
        // VAT passes through whole as the first element.
        if (vat <= 0m) return (vat, 0m);
        if (recoverablePct >= 100m) return (vat, 0m);
        if (recoverablePct <= 0m) return (0m, vat);      // unrecoverable: all cash
        // Example at 2 decimals: vat 50 at 40 percent gives rv = 20.00 and returns (20.00, 30.00).
        // The rest is found by subtraction, so the two parts always add back to vat.
        decimal rv = MoneyMath.Round(vat * recoverablePct / 100m, decimals);
        return (rv, vat - rv);
    }

    /// <summary>
    /// How a charge's amount is spread over the goods it arrives with — by money, by
    /// number, by mass, by bulk, or equally over the lines.
    /// </summary>
    /// <remarks>
    /// Weight and volume need a figure on every target, or the allocation is refused.
    /// A basis whose figures add up to zero is refused too. Each share is rounded to four
    /// places and the last target takes what is left, so the result sums to the amount.
    /// </remarks>
    public static decimal[] Allocate(decimal amount, string? basis,
        IReadOnlyList<ChargeTarget> targets)
    {
        if (targets.Count == 0)
            throw new TalroriaPostingException("CHARGE_NO_TARGET",
                "A charge to be added to the cost of goods needs at least one stock line to spread over.");
        string b = NormalizeBasis(basis)!;
        // share holds each target's raw figure on the basis, not a fraction. The fractions come
        // from dividing by their sum further down.
        decimal[] share = new decimal[targets.Count];
        for (int i = 0; i < targets.Count; i++)
        {
            ChargeTarget t = targets[i];
            switch (b)
            {
                case "QTY":
                    share[i] = t.Qty;
                    break;
                case "EQUAL":
                    // Every line gets the same share.
                    share[i] = 1m;
                    break;
                case "WEIGHT":
                    // One target without the figure refuses the whole allocation, so no partial
                    // spread is ever returned.
                    if (t.Weight is not { } wght)
                        throw new TalroriaPostingException("CHARGE_BASIS_DATA",
                            "Allocation by weight needs a unit weight on every stock item of the invoice (Item master).");
                    share[i] = wght * t.Qty;
                    break;
                case "VOLUME":
                    if (t.Volume is not { } vol)
                        throw new TalroriaPostingException("CHARGE_BASIS_DATA",
                            "Allocation by volume needs a unit volume on every stock item of the invoice (Item master).");
                    share[i] = vol * t.Qty;
                    break;
                default:
                    share[i] = t.Value;
                    break;
            }
        }
        decimal weightSum = share.Sum();
        // Guards the division below. All-zero quantities, or value allocation over free lines,
        // stop here, and the message names the basis.
        if (weightSum <= 0m)
            throw new TalroriaPostingException("CHARGE_BASIS_DATA",
                $"The goods have no {b.ToLowerInvariant()} to spread the charge over (the total is zero).");
        decimal[] alloc = new decimal[targets.Count];
        decimal allocated = 0m;
        for (int i = 0; i < targets.Count; i++)
        {
            // Example: 100 spread EQUAL over three lines gives 33.3333, then 33.3333, then 100 -
            // 66.6666 = 33.3334 for the last. The rounding difference always lands on the final
            // target, so the sum is exactly the amount.
            alloc[i] = i == targets.Count - 1
                ? amount - allocated
                : MoneyMath.Round4(amount * share[i] / weightSum);
            allocated += alloc[i];
        }
        return alloc;
    }

    private static string? S(JsonElement o, string prop)
        => o.TryGetProperty(prop, out JsonElement el) && el.ValueKind == JsonValueKind.String
            ? el.GetString() : null;

    private static Guid? Id(JsonElement o, string prop)
        => Guid.TryParse(S(o, prop), out Guid g) ? g : null;
}

/// <summary>A document line's charge declaration, read from its extra JSON.</summary>
public sealed record ChargeLineInfo(
    string Key,
    Guid? TypeId,
    Guid? AccountId,
    bool Capitalise,
    string? Basis,
    decimal RecoverablePct);

/// <summary>An allocation target — a stock line of the supplier invoice, with its value,
/// quantity and, when its item holds them, unit weight and unit volume. Null marks a
/// line without that figure.</summary>
public sealed record ChargeTarget(decimal Value, decimal Qty, decimal? Weight, decimal? Volume);
