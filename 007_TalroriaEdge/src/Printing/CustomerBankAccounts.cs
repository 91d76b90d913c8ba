using Dapper;
using Npgsql;

namespace Talroria.Edge.Printing;

/// <summary>
/// The bank details a customer document prints as "please remit to":
/// <b>exactly the bank accounts the tenant flagged</b>
/// (<c>bank_account.show_on_customer_documents</c>), with precedence only
/// among the flagged set — per document currency, then base currency, then
/// all flagged. No flagged account means the document carries none.
/// </summary>
internal static class CustomerBankAccounts
{
    /// <summary>The composed bank details: the inline <see cref="Details"/>
    /// lines, the captioned <see cref="Block"/>, and the sub-values of the
    /// single account when exactly one account prints (<c>Accounts == 1</c>);
    /// otherwise those sub-values are empty.</summary>
    internal sealed record Fields(string Details, string Block, string? Name, string? Branch,
        string? AccountNo, string? Iban, string? Swift, int Accounts);

    /// <summary>Raw account rows: the explicit projection's target.
    /// <see cref="PrintOrder"/> and <see cref="PrintLabel"/> are print keys.</summary>
    internal sealed class Row
    {
        public string Code { get; set; } = "";
        public string Name { get; set; } = "";
        public string? Bank { get; set; }
        public string? BranchName { get; set; }
        public string? AccountNo { get; set; }
        public string? Iban { get; set; }
        public string? Swift { get; set; }
        public string Currency { get; set; } = "";
        public int PrintOrder { get; set; }
        public string? PrintLabel { get; set; }
    }

    /// <summary>The flagged accounts that may print for a document in
    /// <paramref name="docCurrency"/>: prefer accounts whose currency
    /// matches — document currency, then (with a non-blank
    /// <paramref name="baseCurrency"/> only) the tenant's base currency —
    /// falling back to <b>all</b> flagged accounts. Output order is
    /// <c>(print_order, code)</c>, code compared ordinally.
    /// </summary>
    internal static List<Row> Select(IEnumerable<Row> flagged, string docCurrency,
        string baseCurrency)
    {
        // Sorting happens before filtering, so every subset returned keeps the (print_order, code)
        // order. Ordinal comparison puts "B" before "a".
        var all = flagged.OrderBy(r => r.PrintOrder)
                         .ThenBy(r => r.Code, StringComparer.Ordinal).ToList();
        var inDocCurr = all.Where(r => CurrencyMatches(r, docCurrency)).ToList();
        // Document-currency accounts win outright, even when only one matches and other flagged
        // accounts exist.
        if (inDocCurr.Count > 0) return inDocCurr;
        var inBaseCurr = all.Where(r => CurrencyMatches(r, baseCurrency)).ToList();
        // A blank baseCurrency matches nothing, so the result falls straight through to every
        // flagged account. A non-empty input therefore never yields an empty result.
        return inBaseCurr.Count > 0 ? inBaseCurr : all;
    }

    /// <summary>Read the flagged accounts, select by currency and compose.
    /// No flag → <c>null</c>: the caller renders no bank block.</summary>
    internal static async Task<Fields?> ResolveAsync(NpgsqlConnection conn, Guid companyId,
        string docCurrency, string baseCurrency, CancellationToken ct)
    {
        var flagged = await LoadFlaggedAsync(conn, companyId, ct);
        // Null means that nothing is flagged. Any flagged account guarantees at least one row
        // reaches Compose.
        return flagged.Count == 0 ? null : Compose(Select(flagged, docCurrency, baseCurrency));
    }

    /// <summary>All flagged, active, not deleted accounts of the company.</summary>
    internal static async Task<List<Row>> LoadFlaggedAsync(NpgsqlConnection conn,
        Guid companyId, CancellationToken ct) => (await conn.QueryAsync<Row>(
            new CommandDefinition(FlaggedSql, new { CompanyId = companyId }, cancellationToken: ct)))
        .ToList();

    // Company-scoped. Active, not soft-deleted, flagged-on-customer-documents.
    private const string FlaggedSql =
        """
        SELECT COALESCE(code, '') AS Code, name AS Name, bank AS Bank, branch_name AS BranchName, account_no AS AccountNo, iban AS Iban,
               swift AS Swift, currency AS Currency, print_order AS PrintOrder, print_label AS PrintLabel
        FROM bank_account
        WHERE company_id = @CompanyId AND show_on_customer_documents AND is_active AND NOT is_deleted
        """;

    /// <summary>Case-insensitive ISO-code compare, trimmed. A blank
    /// requested currency never matches.</summary>
    internal static bool CurrencyMatches(Row r, string? c)
        => !string.IsNullOrWhiteSpace(c)
           && string.Equals(r.Currency?.Trim(), c.Trim(), StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Null becomes "", so callers can test Length without a null check.
    /// </summary>
    internal static string Trim(string? s) => (s ?? "").Trim();

    /// <summary>Each account as one inline line: the optional printed label
    /// (<c>print_label</c> followed by ":") and the present sub-values joined
    /// by <c>" · "</c>; lines are separated by a line break. No present
    /// fields → empty <see cref="Fields.Details"/>. The
    /// <see cref="Fields.Block"/> renders each account captioned, one value
    /// per line (the print label first, when present), accounts separated by
    /// a blank line.</summary>
    internal static Fields Compose(IReadOnlyList<Row> accounts)
    {
        // With zero or several accounts, single is null and the sub-values in Fields come out as
        // "", not null.
        var single = accounts.Count == 1 ? accounts[0] : null;
        var blocks = new List<string>();
        var captionLines = new List<string>();
        foreach (var a in accounts)
        {
            var lines = new List<string>();
            // The printed label, when present, is the sole caption.
            var printLabel = Trim(a.PrintLabel);
            // The inline line carries the label with a trailing colon, while the block carries it
            // without one.
            if (printLabel.Length > 0) lines.Add(printLabel + ":");
            // The account name is left out of the inline line and appears only in the captioned
            // block.
            var values = new[]
            {
                Trim(a.Bank),
                Trim(a.BranchName),
                Trim(a.Iban) is { Length: > 0 } i ? "IBAN " + i : "",
                Trim(a.AccountNo) is { Length: > 0 } n ? "A/C " + n : "",
                Trim(a.Swift) is { Length: > 0 } s ? "SWIFT " + s : ""
            }.Where(v => v.Length > 0);
            var detail = string.Join(" · ", values);
            if (detail.Length > 0) lines.Add(detail);
            // Label and details share one line separated by a space, for example "Main: Bank ·
            // IBAN X". An account with no label and no values adds no line.
            if (lines.Count > 0) blocks.Add(string.Join(" ", lines));

            // Captioned rendering: one caption per line, the print label
            // first as its own leading line when present. Absent values
            // emit no caption.
            var captioned = new List<string>();
            // The label is uncaptioned and always comes first, ahead of the fixed caption order.
            if (printLabel.Length > 0) captioned.Add(printLabel);
            Sub(captioned, "Bank", a.Bank);
            Sub(captioned, "Account name", a.Name);
            Sub(captioned, "Branch", a.BranchName);
            Sub(captioned, "Account no.", a.AccountNo);
            Sub(captioned, "IBAN", a.Iban);
            Sub(captioned, "SWIFT", a.Swift);
            // Accounts with nothing to show are skipped, so the blank-line separators are never
            // doubled. For two accounts the Block is "A-lines\n\nB-lines".
            if (captioned.Count > 0) captionLines.Add(string.Join("\n", captioned));
        }
        return new Fields(
            string.Join("\n", blocks),
            string.Join("\n\n", captionLines),
            Trim(single?.Bank), Trim(single?.BranchName),
            Trim(single?.AccountNo), Trim(single?.Iban), Trim(single?.Swift),
            accounts.Count);
    }

    /// <summary>Appends "caption: trimmed-value" when the trimmed value is
    /// non-empty; absent values append nothing.</summary>
    private static void Sub(List<string> a, string caption, string? v)
    {
        var t = Trim(v);
        if (t.Length > 0) a.Add(caption + ": " + t);
    }
}
