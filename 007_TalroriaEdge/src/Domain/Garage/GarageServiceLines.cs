/*
 * Hashes a service line's terms with SHA-256. Lines with the same ids, normalized description,
 * rounded amounts and currency get equal lowercase hex digests.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace Talroria.Edge.Domain.Garage;

public sealed record ServiceLineTerms(
    Guid? ItemId, string? Description, decimal Qty, Guid? UomId,
    decimal Rate, decimal DiscPct, Guid? TaxCodeId, string? Currency = null);

public static class ServiceLineHash
{
    /// <summary>
    /// Matches any run of whitespace, including tabs and newlines, so it can be collapsed to one
    /// space.
    /// </summary>
    private static readonly Regex Whitespace = new(@"\s+", RegexOptions.CultureInvariant);

    /// <summary>
    /// UTF-8 lowercase hex SHA-256 over
    /// {item_id | desc_norm | qty(F4) | uom | rate(F4) | disc(F3) | tax | currency}
    /// joined by U+007C. Missing ids are written as empty.
    /// </summary>
    public static string Compute(ServiceLineTerms t)
    {
        // Invariant culture keeps '.' as the decimal separator under any thread culture. Qty
        // 2.50005 rounds away from zero to "2.5001".
        var inv = System.Globalization.CultureInfo.InvariantCulture;
        var joined = string.Join('|',
            t.ItemId?.ToString("D") ?? "",
            NormalizeDescription(t.Description),
            Math.Round(t.Qty, 4, MidpointRounding.AwayFromZero).ToString("F4", inv),
            t.UomId?.ToString("D") ?? "",
            Math.Round(t.Rate, 4, MidpointRounding.AwayFromZero).ToString("F4", inv),
            Math.Round(t.DiscPct, 3, MidpointRounding.AwayFromZero).ToString("F3", inv),
            t.TaxCodeId?.ToString("D") ?? "",
            (t.Currency ?? "").Trim().ToUpperInvariant());
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(joined))).ToLowerInvariant();
    }

    /// <summary>
    /// Trims, collapses inner whitespace and uppercases, so " oil  change " becomes "OIL CHANGE".
    /// </summary>
    public static string NormalizeDescription(string? s)
        => Whitespace.Replace((s ?? "").Trim(), " ").ToUpperInvariant();
}
