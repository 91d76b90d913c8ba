namespace Talroria.Edge.Domain;

public static class ScaleBarcode
{
    /// <summary>The 13th (check) digit of an EAN-13 code, given its first 12 digits.</summary>
    public static int Ean13CheckDigit(string first12)
    {
        // A null, short or non-digit input throws here, while HasValidCheckDigit returns false for
        // the same input.
        if (first12 == null || first12.Length != 12 || !first12.All(char.IsAsciiDigit))
            throw new ArgumentException("EAN-13 check digit needs exactly 12 digits.", nameof(first12));
        int sum = 0;
        for (int i = 0; i < 12; i++)
            sum += (first12[i] - '0') * (i % 2 == 0 ? 1 : 3);
        // The outer % 10 maps a sum that is already a multiple of 10 to 0 rather than 10. Example:
        // sum 40 gives (10 - 0) % 10 = 0, and sum 37 gives 3.
        return (10 - sum % 10) % 10;
    }

    /// <summary>True when the code is 13 digits and its last digit is the EAN-13
    /// check digit of the first 12.</summary>
    public static bool HasValidCheckDigit(string ean13)
        => ean13 != null && ean13.Length == 13 && ean13.All(char.IsAsciiDigit)
           && Ean13CheckDigit(ean13[..12]) == ean13[12] - '0';

    /// <summary>True when a scanned code is shaped like a scale label - 13 digits
    /// starting with the scale prefix. Cheap guard so a normal 13-digit barcode
    /// never falls into the scale path.</summary>
    public static bool LooksLikeScaleLabel(string? code, ScaleBarcodeLayout layout)
    {
        var t = code?.Trim();
        return t != null && t.Length == ScaleBarcodeLayout.Length && t.All(char.IsAsciiDigit)
               && t.StartsWith(layout.Prefix, StringComparison.Ordinal);
    }

    /// <summary>Decodes a 13-digit scale label. Returns false with a reason
    /// when the code is not a well-formed scale label (wrong length/prefix) or its
    /// check digit fails. The check digit is only checked when the layout has one.</summary>
    public static bool TryParse(string? code, ScaleBarcodeLayout layout, out ScaleBarcodeScan? scan, out string? reason)
    {
        scan = null;
        // The layout is validated before it is used, so the Substring and Parse offsets below stay
        // inside the 13 digits.
        var bad = layout.Validate();
        if (bad != null) { reason = "scale layout is invalid: " + bad; return false; }

        // A null code becomes empty here, so it fails the length check with the usual reason.
        var t = code?.Trim() ?? "";
        if (t.Length != ScaleBarcodeLayout.Length || !t.All(char.IsAsciiDigit))
        { reason = "a scale label is exactly 13 digits."; return false; }
        if (!t.StartsWith(layout.Prefix, StringComparison.Ordinal))
        { reason = "label does not start with the scale prefix '" + layout.Prefix + "'."; return false; }
        // Layouts with no check digit accept any last digit. A misread label then still parses.
        if (layout.HasCheckDigit && !HasValidCheckDigit(t))
        { reason = "label check digit is wrong - rescan it."; return false; }

        int off = layout.Prefix.Length;
        string item = t.Substring(off, layout.ItemDigits);
        // NumberStyles.None takes digits only, with no sign or spaces, so the value is never
        // negative.
        long v = long.Parse(t.AsSpan(off + layout.ItemDigits, layout.ValueDigits),
                            System.Globalization.NumberStyles.None,
                            System.Globalization.CultureInfo.InvariantCulture);
        // 10^decimals of a value under 10^11: exact in decimal.
        decimal val = v;
        // Dividing by 10 once per decimal keeps the value exact. Example: 01234 with 3 decimals
        // gives 1.234.
        for (int i = 0; i < layout.ValueDecimals; i++) val /= 10m;

        scan = new ScaleBarcodeScan(item, val, layout.Kind);
        reason = null;
        return true;
    }

    /// <summary>Weight in kg from a label price and the item's per-kg unit price,
    /// rounded to 3 decimals like the scale does. Null when the division is not
    /// possible (unit price unknown or zero).</summary>
    public static decimal? QtyFromPrice(decimal price, decimal unitPrice)
        => unitPrice > 0m && price > 0m ? Math.Round(price / unitPrice, 3, MidpointRounding.AwayFromZero) : null;
}
