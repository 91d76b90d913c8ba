namespace Talroria.Edge.Api;

// Friendly names for transaction doc_types, shared by the account ledger and the daybook. A GL voucher stores its type as a short
// code (RV/PV/JV/CONTRA/…); these are the human labels. Keep in step with the voucher doc_types the service posts.
internal static class DocTypeNames
{
    public static readonly IReadOnlyDictionary<string, string> Names =
        new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["SQ"] = "Quotation", ["SO"] = "Sales Order", ["DN"] = "Delivery Note", ["PFI"] = "Proforma Invoice", ["SI"] = "Sales Invoice", ["SR"] = "Sales Return",
            ["PO"] = "Purchase Order", ["GRN"] = "Goods Receipt", ["PI"] = "Purchase Invoice", ["PR"] = "Purchase Return",
            ["POS"] = "POS Sale", ["RV"] = "Receipt Voucher", ["PV"] = "Payment Voucher", ["JV"] = "Journal Voucher", ["EXP"] = "Expense Voucher",
            ["CONTRA"] = "Contra Voucher", ["ADR"] = "Advance Receipt", ["ADP"] = "Advance Payment", ["CN"] = "Credit Note", ["AP"] = "Asset Purchase",
            ["STN"] = "Stock Transfer", ["ADJ"] = "Stock Adjustment", ["OST"] = "Opening Stock", ["RECON"] = "Stock Reconciliation", ["REPACK"] = "Repack",
            ["IMR"] = "IMEI Replacement", ["WRJ"] = "Warranty Job", ["MFG"] = "Production Entry", ["LCV"] = "Landed Cost", ["CTU"] = "Cost True-up",
            ["SE"] = "Stock Entry", ["AOB"] = "Opening Fixed Assets", ["DEP"] = "Depreciation Run", ["ASD"] = "Asset Disposal", ["YEC"] = "Year-end Closing",
            ["ATI"] = "Tax Invoice (Advance)", ["ATP"] = "Tax Invoice (Advance Purchase)", ["ACN"] = "Credit Note (Advance Received)", ["ADN"] = "Debit Note (Advance Paid)",
        };

    // The saved narration's first token is the doc_type whose series it carries; give that part a friendly name and
    // keep the doc-no part as-is. A reversal is stored as "Reversal <prefix> <doc_no>", so it keeps its own prefix.
    // Generic posting families carry a subtype in extra (e.g. contra source BANK_ENTRY + kind DEPOSIT); show that
    // real-world type for legacy rows instead of the family's generic "Contra Voucher" name. Full names (incl. subtype)
    // live in the Sql() CASE expression used by the ledger and account book.
    public static string NameOf(string docType)
    {
        if (docType is not null && Names.TryGetValue(docType, out var n))
        {
            return n;
        }

        // Unknown codes are shown as they are; a null code gives an empty string.
        return docType ?? "";
    }

    public static string NameOf(string docType, string? extraJson)
    {
        // Only CONTRA carries a subtype, and empty or blank extra has none to read.
        if (!string.Equals(docType, "CONTRA", StringComparison.OrdinalIgnoreCase) || string.IsNullOrWhiteSpace(extraJson))
        {
            return NameOf(docType);
        }

        try
        {
            using var doc = System.Text.Json.JsonDocument.Parse(extraJson);
            string? Str(string name) =>
                doc.RootElement.TryGetProperty(name, out var e) && e.ValueKind == System.Text.Json.JsonValueKind.String
                    ? e.GetString()
                    : null;

            var source = Str("source")?.Trim().ToUpperInvariant();
            // Source and kind are trimmed and upper-cased here, while the SQL branch compares them
            // exactly as stored.
            if (source is "IAT" or "PCV_REPLENISH")
            {
                return "Inter-Account Transfer";
            }

            if (source == "BANK_ENTRY")
            {
                // An unknown or missing kind falls back to the family label.
                return Str("kind")?.Trim().ToUpperInvariant() switch
                {
                    "DEPOSIT" => "Bank Deposit",
                    "WITHDRAWAL" => "Bank Withdrawal",
                    "CHARGE" => "Bank Charges",
                    "CONTRA" => "Bank Transfer",
                    _ => "Contra Voucher",
                };
            }
        }
        catch (System.Text.Json.JsonException)
        {
            // Keep the legacy family label when subtype metadata cannot be parsed.
        }

        return NameOf(docType);
    }

    public static string NarrationSql(string col)
    {
        var sb = new System.Text.StringBuilder("(CASE");
        // Longest codes go first so a longer code wins over a shorter one that might share its
        // start, since CASE takes the first WHEN that matches.
        foreach (var kv in Names.OrderByDescending(k => k.Key.Length))
        {
            // Quotes are doubled so the codes and labels stay valid SQL string literals.
            var t = kv.Key.Replace("'", "''");
            var nm = kv.Value.Replace("'", "''");
            // skip "<PREFIX> " (PREFIX = token length + the separating space)
            sb.Append($" WHEN {col} LIKE '{t} %' THEN '{nm}' || SUBSTR({col}, {kv.Key.Length + 1})");
            // The offset is the token length plus 10, which skips "Reversal " and the separating
            // space because SUBSTR is 1-based; for "Reversal JV 12" that is 2 + 10 = 12, leaving "
            // 12".
            sb.Append($" WHEN {col} LIKE 'Reversal {t} %' THEN 'Reversal of {nm}' || SUBSTR({col}, {kv.Key.Length + 10})");
        }
        sb.Append($" ELSE {col} END)");
        return sb.ToString();
    }

    public static string FriendlyNarration(string narration)
    {
        if (string.IsNullOrEmpty(narration))
        {
            // A null narration becomes an empty string, so callers never receive null.
            return narration ?? "";
        }

        var reversal = narration.StartsWith("Reversal ", StringComparison.Ordinal);
        var rest = reversal ? narration["Reversal ".Length..] : narration;
        var sp = rest.IndexOf(' ');
        // With no space, or a space at index 0, there is no token to look up, so the narration is
        // returned unchanged.
        if (sp <= 0)
        {
            return narration;
        }

        var token = rest[..sp];
        if (!Names.TryGetValue(token, out var friendly))
        {
            return narration;
        }

        // rest[sp..] keeps the leading space, so "SI 001" becomes "Sales Invoice 001".
        return (reversal ? "Reversal of " : "") + friendly + rest[sp..];
    }

    // OST voucher rows share doc_type='OST' between opening-stock GL and a later adjustment, so
    // the human label follows the display types. Projections that only reach doc_type (not extra/voucher) pass it.
    public static string Sql(string d)
    {
        // The opening-stock branch comes first so it takes precedence over the plain OST label.
        var ostOverride = Domain.OpeningStock.DisplayTypeSql(d);
        // CONTRA is left out here because it gets its own branch built from extra, and a simple
        // CASE would stop at the first WHEN that matches.
        var names = string.Join(" ", Names.Where(kv => kv.Key != "CONTRA").Select(kv => $"WHEN '{kv.Key}' THEN '{kv.Value.Replace("'", "''")}'"));
        // This mirrors the subtype rules in NameOf(docType, extraJson), so SQL and C# give the
        // same labels; change both together.
        var contra = $"WHEN 'CONTRA' THEN (CASE WHEN {d}.extra->>'source' IN ('IAT', 'PCV_REPLENISH') THEN 'Inter-Account Transfer' " +
            $"WHEN {d}.extra->>'source' = 'BANK_ENTRY' THEN (CASE {d}.extra->>'kind' WHEN 'DEPOSIT' THEN 'Bank Deposit' WHEN 'WITHDRAWAL' THEN 'Bank Withdrawal' " +
            "WHEN 'CHARGE' THEN 'Bank Charges' WHEN 'CONTRA' THEN 'Bank Transfer' ELSE 'Contra Voucher' END) ELSE 'Contra Voucher' END)";
        // Codes not in Names fall through and show as the raw doc_type.
        return $"(CASE {ostOverride} {names} {contra} ELSE {d}.doc_type END)";
    }
}
