using System.Globalization;
using System.Text.Json;

namespace Talroria.Edge.Domain;

/// <summary>
/// Validation decoded from a charge line's validator text (the <see cref="PostedLine.LineExtra"/> JSON).
/// It holds which component the line is, whether it is part of the cost of goods, and how it is spread
/// over stock lines. A charge line is an ordinary out-of-stock document line.
/// <c>{"charge":{"key":"HANDLING","typeId":"…","accountId":"…","capitalise":true,"basis":"VALUE","recoverablePct":100}}</c>
/// </summary>
public sealed record ChargeLineInfo(
    string Key,
    System.Guid? TypeId,
    System.Guid? AccountId,
    bool Capitalise,
    string Basis,
    decimal RecoverablePct);

/// <summary>
/// One stock line a charge can be spread over — the identity and the measures the basis rule needs.
/// </summary>
public sealed record ChargeTarget(Guid Key, decimal Value, decimal Qty, decimal? Weight, decimal? Volume);

/// <summary>
/// The pure rules behind charge lines: reading the validation JSON the Angular side produced from the
/// charge type, splitting a VAT charge and spreading a charge over the lines. Everything here is computed
/// on the Edge server — the Angular side only supplies a candidate.
/// </summary>
public static class DocumentCharges
{
    /// <summary>The spreading bases a charge can use (the charge type's basisDefault).</summary>
    public static readonly string[] Bases = ["VALUE", "QTY", "WEIGHT", "VOLUME", "EQUAL"];

    /// <summary>
    /// Anything not one of the four named bases, including null, blank or a misspelling, becomes
    /// VALUE. Callers that must reject an unknown basis check IsKnownBasis first.
    /// </summary>
    public static string NormalizeBasis(string? basis)
    {
        var b = basis?.Trim().ToUpperInvariant();
        return b is "QTY" or "WEIGHT" or "VOLUME" or "EQUAL" ? b : "VALUE";
    }

    /// <summary>
    /// Blank counts as known because NormalizeBasis maps it to VALUE.
    /// </summary>
    public static bool IsKnownBasis(string? basis)
        => string.IsNullOrWhiteSpace(basis) || Array.IndexOf(Bases, basis.Trim().ToUpperInvariant()) >= 0;

    /// <summary>
    /// Decodes a line's validator text; returns null when it is not a charge line (an ordinary line, a
    /// return that carries no validation, or text that is not JSON). A malformed charge object is treated
    /// as "not a charge".
    /// </summary>
    public static ChargeLineInfo? Parse(string? lineExtra)
    {
        if (string.IsNullOrWhiteSpace(lineExtra)) { return null; }
        try
        {
            // The document is disposed at the end of the try, so every element read has to happen
            // inside this block.
            using var doc = JsonDocument.Parse(lineExtra);
            if (doc.RootElement.ValueKind != JsonValueKind.Object
                || !doc.RootElement.TryGetProperty("charge", out var charge)
                || charge.ValueKind != JsonValueKind.Object)
            {
                return null;
            }
            // An absent or unparsable recoverablePct leaves the default of 100. The value may be a
            // JSON number or an invariant-culture numeric string.
            var rec = 100m;
            if (charge.TryGetProperty("recoverablePct", out var rp))
            {
                if (rp.ValueKind == JsonValueKind.Number) { rec = rp.GetDecimal(); }
                else if (rp.ValueKind == JsonValueKind.String
                         && decimal.TryParse(rp.GetString(), NumberStyles.Number, CultureInfo.InvariantCulture, out var r)) { rec = r; }
            }
            // Only a JSON true capitalises; the string "true", 1 or a missing property all give
            // false.
            var capitalise = charge.TryGetProperty("capitalise", out var cap) && cap.ValueKind == JsonValueKind.True;
            return new ChargeLineInfo(
                Key: Str("key") ?? "",
                TypeId: Guid("typeId"),
                AccountId: Guid("accountId"),
                Capitalise: capitalise,
                Basis: NormalizeBasis(Str("basis")),
                RecoverablePct: Math.Clamp(rec, 0m, 100m));

            // Wrong-typed or missing properties read as null. So Key becomes "", and TypeId and
            // AccountId stay null when the text is not a GUID.
            string? Str(string name)
                => charge.TryGetProperty(name, out var el) && el.ValueKind == JsonValueKind.String
                    ? el.GetString() : null;
            Guid? Guid(string name)
                => System.Guid.TryParse(Str(name), out var g) ? g : null;
        }
        catch (JsonException) { return null; }
    }

    /// <summary>
    /// Splits a line's VAT by the type's recoverable %: the Edge recomputes the amounts from the
    /// percentage so the Angular side never has to agree on rounding.
    /// </summary>
    public static (decimal Recoverable, decimal NonRecoverable) SplitVat(decimal vat, decimal recoverablePct, int decimals)
    {
        if (vat <= 0) { return (vat, 0m); }
        if (recoverablePct >= 100m) { return (vat, 0m); }
        if (recoverablePct <= 0m) { return (0m, vat); }
        var rec = MoneyMath.Round(vat * recoverablePct / 100m, decimals);
        return (rec, vat - rec);
    }

    /// <summary>
    /// Spreads <paramref name="amount"/> over the targets by the basis: VALUE is the line's net, QTY the
    /// stock qty, WEIGHT/VOLUME need a unit weight/volume on every stock item, EQUAL counts the lines.
    /// The rounding remainder goes to the last target so the sum is exact.
    /// </summary>
    public static decimal[] Allocate(decimal amount, string? basis, IReadOnlyList<ChargeTarget> targets)
    {
        // With no stock lines there is nothing to carry a capitalised charge, so this is a posting
        // error rather than an empty result.
        if (targets.Count == 0)
        {
            throw new TalroriaPostingException("CHARGE_NO_TARGET",
                "A charge to be added to the cost of goods needs at least one stock line to spread over.");
        }
        var how = NormalizeBasis(basis);
        var raw = new decimal[targets.Count];
        for (var i = 0; i < targets.Count; i++)
        {
            var t = targets[i];
            raw[i] = how switch
            {
                "QTY" => t.Qty,
                "EQUAL" => 1m,
                "WEIGHT" => t.Weight ?? throw new TalroriaPostingException("CHARGE_BASIS_DATA",
                    "Allocation by weight needs a unit weight on every stock item of the invoice (Item master)."),
                "VOLUME" => t.Volume ?? throw new TalroriaPostingException("CHARGE_BASIS_DATA",
                    "Allocation by volume needs a unit volume on every stock item of the invoice (Item master)."),
                _ => t.Value,
            };
        }
        var total = raw.Sum();
        // A zero or negative total, such as all-zero quantities or nets summing to zero, would
        // divide by zero or flip signs, so it is refused.
        if (total <= 0m)
        {
            throw new TalroriaPostingException("CHARGE_BASIS_DATA",
                $"The goods have no {how.ToLowerInvariant()} to spread the charge over (the total is zero).");
        }
        var shares = new decimal[targets.Count];
        var allocated = 0m;
        for (var i = 0; i < targets.Count; i++)
        {
            // Every line but the last gets its rounded proportional share; the last takes whatever
            // is left. For example, 10.00 over three equal lines gives 3.3333, 3.3333 and 3.3334,
            // which sum exactly to 10.
            shares[i] = i == targets.Count - 1
                ? amount - allocated
                : MoneyMath.Round4(amount * raw[i] / total);
            allocated += shares[i];
        }
        return shares;
    }
}
