/*
 * Maps source ledger, tax, party, item, unit and account values to target codes using only the
 * arguments given. The one exception is ItemCode, which records each code it returns in the
 * caller's set so that later calls avoid repeats. Most code mappers pass text through Normalize.
 * Hashing is handed to Hashing.Hash.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text;

namespace Talroria.Migrate.Sources.Selmetix;

/// <summary>Pure, side effect free Selmetix value mapping.</summary>
public static class Mapping
{
    public const string SourceSystem = "SELMETIX";
    public static readonly IReadOnlySet<long> VatLedgers = new HashSet<long> { 816, 817, 818, 819, 820, 821, 822, 1018, 1019 };

    /// <summary>
    /// Any tax id not listed yields null, so callers must handle an unmapped id.
    /// </summary>
    public static string? TaxCode(long taxId) => taxId switch { 0 or 1 => "OOS", 2 => "SR5", 4 => "ZR", 5 => "EX", _ => null };
    /// <summary>
    /// Only id 2 carries a non-zero rate (5); every other id, mapped or not, gives 0.
    /// </summary>
    public static decimal TaxRate(long taxId) => taxId == 2 ? 5 : 0m;

    /// <summary>
    /// Normalize caps length at 30, so only codes under two characters fall back, e.g. customer
    /// code "X" with Id 42 gives "C42".
    /// </summary>
    public static string PartyCode(LedgerInfo l, bool customer)
    { var code = Normalize(l.Code); return code.Length is >= 2 and <= 30 ? code : (customer ? "C" : "S") + l.Id.ToString(CultureInfo.InvariantCulture); }

    /// <summary>
    /// Example: "  ab_c 12#" becomes "AB-C-12": spaces and underscores turn into hyphens, '#' is
    /// dropped.
    /// </summary>
    public static string Normalize(string? text)
    {
        var sb = new StringBuilder(); var s = (text ?? "").Trim().ToUpperInvariant();
        foreach (var ch in s)
        {
            if (char.IsAsciiLetterOrDigit(ch) || ch is '-' or '.' or '/') sb.Append(ch);
            else if (ch is ' ' or '_') sb.Append('-');
            // The cap is checked before the hyphen trim, so the result can end up shorter than 30.
            if (sb.Length == 30) break;
        }
        return sb.ToString().Trim('-');
    }

    public static string ItemCode(long productId, string? productCode, string? productName, ISet<string> taken)
    {
        var code = Normalize(productCode);
        // An all-digit or already taken code falls back to the name, e.g. code "123" with name
        // "Widget A" gives "WIDGET-A".
        if (code.Length == 0 || code.All(char.IsAsciiDigit) || taken.Contains(code))
        {
            var name = Normalize(productName);
            code = name.Length >= 2 && !name.All(char.IsAsciiDigit) && !taken.Contains(name) ? name : "P" + productId.ToString(CultureInfo.InvariantCulture);
        }
        // The set is shared across calls and mutated here, so call order decides which product
        // keeps a contested code.
        taken.Add(code); return code;
    }

    /// <summary>
    /// Slashes are removed first, so "Kg/s" gives "KGS"; input with no usable characters gives
    /// "NA".
    /// </summary>
    public static string UnitCode(string? name) => Normalize(name?.Replace("/", "")) is { Length: > 0 } code ? code : "NA";
    public static string GroupAccountCode(long groupId) => "EG" + groupId.ToString(CultureInfo.InvariantCulture);
    public static string LedgerAccountCode(long ledgerId) => "EL" + ledgerId.ToString(CultureInfo.InvariantCulture);

    /// <summary>
    /// A nature that is missing or not recognised falls to LIABILITY.
    /// </summary>
    public static string Root(string? nature, string? groupName) => (nature ?? "").Trim().ToUpperInvariant() switch
    {
        "ASSETS" => "ASSET",
        "LIABILITIES" => (groupName ?? "").Contains("Capital", StringComparison.OrdinalIgnoreCase) || (groupName ?? "").Contains("Reserve", StringComparison.OrdinalIgnoreCase) ? "EQUITY" : "LIABILITY",
        "INCOME" => "INCOME",
        "EXPENSES" => "EXPENSE",
        _ => "LIABILITY"
    };

    public static string Hash(params object?[] parts) => Hashing.Hash(parts);

    private static string HashOld(params object?[] parts)
    {
        // Null parts become empty strings, and formattable values use invariant culture so numbers
        // hash the same on every locale.
        var raw = string.Join("\u001F", parts.Select(p => p is IFormattable f ? f.ToString(null, CultureInfo.InvariantCulture) : p?.ToString() ?? ""));
        // Keeps the first 32 hex characters of the SHA-256 digest, in lowercase.
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(raw))).Substring(0, 32).ToLowerInvariant();
    }
}

public sealed record SiHeader(long Id, string? VoucherNo, string? InvoiceNo, DateTime? Date, long LedgerId, long SalesAccount, decimal TaxAmount, decimal BillDiscount, decimal AdditionalCost, decimal GrandTotal, string? Status, string? Lpo, DateTime? LpoDate, string? ManualInvNo, string? Narration, string? CustomerName, int CreditPeriod);
public sealed record SiLine(long MasterId, long ProductId, decimal Qty, decimal Rate, decimal Discount, long TaxId, decimal TaxAmount, decimal Gross, decimal Net, decimal Amount, long UnitId, int SlNo, string? Description);
