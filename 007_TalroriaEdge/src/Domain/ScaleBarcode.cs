namespace Talroria.Edge.Domain;

/// <summary>What the measurement in a weighing-machine barcode stands for.</summary>
public enum ScaleValueKind
{
    /// <summary>The measurement is a weight.</summary>
    Weight,
    /// <summary>The measurement is a price.</summary>
    Price
}

/// <summary>How to take a weighing-machine code apart: the prefix, how wide the item
/// code is, how wide the measurement is, whether it's weight or price, how many decimals it has, and
/// whether there is a check digit.
///
/// The defaults are prefix <c>20</c>, 5 item digits, 5 value digits, weight to
/// three decimals, check digit on.</summary>
public sealed record ScaleBarcodeLayout(
    string Prefix = "20",
    int ItemDigits = 5,
    int ValueDigits = 5,
    ScaleValueKind Kind = ScaleValueKind.Weight,
    int ValueDecimals = 3,
    bool HasCheckDigit = true)
{
    /// <summary>
    /// This is the full width of an EAN-13 code. Validate requires the layout parts to add up to
    /// it.
    /// </summary>
    public const int Length = 13;

    /// <summary>Checks the layout's numbers; returns an error message, or null when the layout is valid.</summary>
    public string? Validate()
    {
        // A null prefix is treated as empty, so it is rejected as a bad prefix instead of
        // throwing.
        string prefix = Prefix ?? "";
        if (prefix.Length == 0 || prefix.Length > 3 || !prefix.All(char.IsAsciiDigit))
            return "prefix must be 1 to 3 digits.";
        if (ItemDigits is < 1 or > 9) return "item code digits must be between 1 and 9.";
        if (ValueDigits is < 1 or > 9) return "value digits must be between 1 and 9.";
        // The decimals set where the decimal point goes in the value digits. Example: 01250 with 3
        // decimals reads as 1.250.
        if (ValueDecimals is < 0 or > 5) return "value decimals must be between 0 and 5.";
        // Example: with the defaults, 2 + 5 + 5 + 1 = 13.
        int total = prefix.Length + ItemDigits + ValueDigits + (HasCheckDigit ? 1 : 0);
        if (total != Length)
            return $"prefix + item digits + value digits"
                 + $"{(HasCheckDigit ? " + check digit" : "")} must add up to {Length} (it adds up to {total}).";
        return null;
    }
}

/// <summary>A weighing-machine barcode taken apart: the item key, the measured value
/// and what that value stands for.</summary>
public sealed record ScaleBarcodeScan(string ItemKey, decimal Value, ScaleValueKind Kind);
