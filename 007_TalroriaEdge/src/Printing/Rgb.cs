using System.Globalization;

namespace Talroria.Edge.Printing;

/// <summary>
/// A 0–1 RGB triple, parsed from <c>#RGB</c> or <c>#RRGGBB</c>.
/// </summary>
public readonly record struct Rgb(double R, double G, double B)
{
    /// <summary>The colour black (the default text colour).</summary>
    public static readonly Rgb Black = new(0, 0, 0);

    /// <summary>Parses a hex colour into a 0–1 <see cref="Rgb"/>; returns null when invalid.</summary>
    public static Rgb? Parse(string? hex)
    {
        // Anything without a leading '#' is rejected, so bare "FF0000" or a named colour yields
        // null rather than a guess.
        if (string.IsNullOrEmpty(hex) || hex[0] != '#') return null;
        var body = hex[1..];
        // Shorthand "#abc" doubles each digit to "aabbcc", so "#f80" reads as 255, 136, 0.
        if (body.Length == 3) body = $"{body[0]}{body[0]}{body[1]}{body[1]}{body[2]}{body[2]}";
        if (body.Length != 6) return null;
        // Invariant culture keeps parsing independent of the server locale; a non-hex pair such as
        // "zz" fails the whole colour.
        if (!int.TryParse(body.AsSpan(0, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var r) ||
            !int.TryParse(body.AsSpan(2, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var g) ||
            !int.TryParse(body.AsSpan(4, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var b))
            return null;
        // Each channel is scaled to 0–1, e.g. 0x80 = 128 gives 128/255 ≈ 0.502.
        return new Rgb(r / 255.0, g / 255.0, b / 255.0);
    }
}
