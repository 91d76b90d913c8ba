using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace Talroria.Edge.Domain.Garage.Import;

/// <summary>
/// Whole-row identity hash — the duplicate-outcome ledger key and the
/// intake-identity hash: SHA-256 over the row's non-empty cells,
/// length-prefixed and paired with their own column names in ordinal column order.
/// Empty values are excluded.
/// </summary>
public static class ImportRowHash
{
    public static string Of(IReadOnlyDictionary<string, string> cells)
    {
        var sb = new StringBuilder();
        foreach (var e in cells.Keys.OrderBy(k => k, StringComparer.Ordinal))
        {
            // Values are trimmed first, so cells differing only in surrounding spaces hash the
            // same, and blank cells are skipped as if absent.
            var v = cells[e]?.Trim() ?? "";
            if (v.Length is 0)
            {
                continue;
            }

            // Length prefixes make the encoding unambiguous: a value containing '=' or ';' cannot
            // shift into the next pair, and ordinal sorting makes the result independent of
            // dictionary order.
            sb.Append(e.Length).Append(':').Append(e).Append('=').Append(v.Length).Append(':').Append(v).Append(';');
        }

        return Hex(sb.ToString());
    }

    /// <summary>The payload digest: the per-row hash plus the further values, joined with <c>|</c> and hashed.</summary>
    public static string Combine(string first, IEnumerable<string> rest) => Hex(first + "|" + string.Join("|", rest));

    internal static string Hex(string text) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(text))).ToLowerInvariant();
}
