using System.Globalization;
using System.Text;
using System.Text.Json;
using Dapper;
using Npgsql;
using Talroria.Contracts;

namespace Talroria.Edge.Api;

/// <summary>
/// FAF — the FTA's "Audit File" — DRAFT layout.
///
/// The FTA's FAF specification has not been obtained, so this file was never matched against it. The
/// layout below is our own reading of the six FAF sections, and a different shape is expected once the
/// spec is to hand. Because of that it is labelled "draft layout" on every page and every section — that
/// label must not be removed until the shape is confirmed.
///
/// Honest about what is held, including what FAF itself presumably mandates but the product does not
/// currently store: the tax agency / tax agent block (agency name, TAN, agent name, TAAN) is blank —
/// the company row has no such columns — and payment dates per invoice are not present in the data, so
/// "paid date" is left out. Every value that would silently have to be invented is left blank instead,
/// and every assumption is listed in Unknowns.
///
/// Currency: everything that is "amount" is written in AED — the company's base currency. The document
/// currency is carried alongside. Nothing here is converted a second time at today's rate.
///
/// A section with nothing in the period still appears, as a header over an empty data area, so the
/// absence is stated rather than implied.
/// </summary>
internal static class VatFaf
{
    public const string LayoutName = "FAF (draft layout)";

    /// <summary>What this draft does not yet know — returned with the export so the page can show it.</summary>
    public static readonly string[] Unknowns =
    {
        "The FTA's official field names, column order and mandatory/optional rules were not available, so the column names are plain descriptive ones.",
        "Whether the FTA wants one file or one file per section, and whether a TXT variant exists, is not confirmed.",
        "Tax agency / tax agent details (agency name, TAN, agent name, TAAN) are not held by the product and are written blank.",
        "Payment dates per invoice are not included in this draft.",
        "Amounts are in the company's base currency (AED); the document currency and total are shown beside each invoice.",
    };

    /// <param name="start">Inclusive period start, yyyy-MM-dd.</param>
    /// <param name="endExclusive">Exclusive period end, yyyy-MM-dd (start of the day after the period).</param>
    /// <param name="endInclusive">The last day of the period, yyyy-MM-dd — shown in the header only.</param>
    public static async Task<FafExportDto> BuildAsync(NpgsqlConnection conn, Guid companyId, string label,
        string start, string endExclusive, string endInclusive, DateTime createdUtc, CancellationToken ct)
    {
        // QuerySingleAsync throws when the company id matches no row, so the export fails instead
        // of writing an empty company block.
        var company = await conn.QuerySingleAsync<CompanyRow>(
            """
            SELECT name AS Name, name_ar AS NameAr, legal_name AS LegalName, trn AS Trn, country AS Country,
                   base_currency AS BaseCurrency, emirate_code AS EmirateCode, address::text AS Address
            FROM company WHERE id = @CompanyId
            """, new { CompanyId = companyId }, cancellationToken: ct);

        // End is the exclusive bound, and every date filter below uses doc_date < End. The last
        // day of the period is therefore included without any time-of-day handling.
        var args = new { CompanyId = companyId, Start = start, End = endExclusive };

        // These local functions are declared after the return. C# allows this, and they capture
        // conn, companyId, start, endExclusive and ct from this method.
        var suppliers = await ParticipantsAsync("SUPPLIER");
        var customers = await ParticipantsAsync("CUSTOMER");

        // The two transaction sections. A period with nothing in it still gets its header and an empty data
        // area, so the absence is stated rather than implied.
        var purchases = await TransactionsAsync("INPUT");
        // The direction values INPUT and OUTPUT must match vat_entry.direction exactly. The same
        // words are passed to ToRow so the returned rows carry them.
        var supplies = await TransactionsAsync("OUTPUT");

        // Rows are ordered by account code first, so each account's entries print together after
        // the opening lines and its running balance reads top to bottom. The balance itself is
        // keyed by account id, so it would still add up if the order changed, but the printed
        // lines would interleave.
        var gl = (await conn.QueryAsync<GlRow>(
            """
            SELECT g.account_id AS AccountId, to_char(d.doc_date, 'YYYY-MM-DD') AS Date, d.doc_no AS DocNo, d.doc_type AS DocType,
                   a.code AS AccountCode, a.name AS AccountName, g.narration AS Narration, p.code AS PartyCode,
                   g.debit AS Debit, g.credit AS Credit
            FROM gl_entry g
            JOIN doc d ON d.id = g.doc_id AND NOT d.is_deleted
            JOIN account a ON a.id = g.account_id
            LEFT JOIN party p ON p.id = g.party_id
            WHERE g.company_id = @CompanyId AND NOT g.is_deleted
              AND d.doc_date >= @Start::date AND d.doc_date < @End::date
            ORDER BY a.code, d.doc_date, g.posted_at, d.doc_no, g.entry_no, g.id
            """, args, cancellationToken: ct)).AsList();

        // Opening balance per account = everything before the period, as a single signed net per account.
        var openingRows = (await conn.QueryAsync<OpeningRow>(
            """
            SELECT g.account_id AS AccountId, a.code AS AccountCode, a.name AS AccountName, SUM(g.debit - g.credit) AS Net
            FROM gl_entry g
            JOIN doc d ON d.id = g.doc_id AND NOT d.is_deleted
            JOIN account a ON a.id = g.account_id
            WHERE g.company_id = @CompanyId AND NOT g.is_deleted AND d.doc_date < @Start::date
            GROUP BY g.account_id, a.code, a.name
            HAVING SUM(g.debit - g.credit) <> 0
            ORDER BY a.code
            """, args, cancellationToken: ct)).AsList();

        var csv = new StringBuilder();
        // Calling Line with no cells writes an empty row, which separates the sections. A null
        // cell becomes an empty field.
        void Line(params string?[] cells) => csv.AppendLine(string.Join(",", cells.Select(Csv)));

        // --- The cover-sheet block ---------------------------------------------------------------
        Line(LayoutName + " - layout not confirmed against the FTA specification");
        Line();
        Line("[COMPANY]");
        Line("Field", "Value");
        Line("Taxable person name (English)", company.Name);
        Line("Taxable person name (Arabic)", company.NameAr);
        Line("Legal name", company.LegalName);
        Line("Tax registration number (TRN)", company.Trn);
        Line("Country", company.Country?.Trim());
        Line("Emirate", company.EmirateCode);
        Line("Address", FlattenAddress(company.Address));
        // The tax agency and agent fields are written as empty cells on purpose. The rows are kept
        // so that the field list stays complete.
        Line("Tax agency name", null);
        Line("Tax agency number (TAN)", null);
        Line("Tax agent name", null);
        Line("Tax agent approval number (TAAN)", null);
        Line("Period", label);
        Line("Period start", start);
        Line("Period end", endInclusive);
        Line("Base currency", company.BaseCurrency?.Trim());
        Line("Software name", "Talroria Garage Pro");
        Line("Software version", BuildInfo.ProductVersion);
        Line("File created (UTC)", createdUtc.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture));
        Line("Layout", LayoutName);

        // --- Supplier and customer listings -------------------------------------------------------
        void Participants(string title, List<PartyRow> list)
        {
            Line();
            Line("[" + title + "]");
            Line("Code", "Name", "Name (Arabic)", "TRN", "Country", "Emirate", "Address");
            foreach (var p in list)
                Line(p.Code, p.Name, p.NameAr, p.Trn, null, p.EmirateCode, FlattenAddress(p.Address));
        }
        Participants("SUPPLIER LISTING", suppliers);
        Participants("CUSTOMER LISTING", customers);

        // --- The two transaction listings --------------------------------------------------------
        void Transactions(string title, string partyWord, List<TxRow> list)
        {
            Line();
            Line("[" + title + "]");
            Line("Date", "Document no", "Document type", partyWord + " code", partyWord + " name",
                partyWord + " TRN", partyWord + " emirate", "VAT code", "VAT201 box", "Supply emirate",
                "Amount excl. VAT (AED)", "VAT (AED)", "Document currency", "Document total (document currency)");
            foreach (var r in list)
                Line(r.Date, r.DocNo, r.DocType, r.PartyCode, r.PartyName, r.PartyTrn, r.PartyEmirate,
                    r.TaxCode, r.Box?.ToString(CultureInfo.InvariantCulture), r.Emirate,
                    Money(r.Taxable), Money(r.Vat), r.DocCurrency?.Trim(), Money(r.DocTotal));
        }
        // The party word sets the column headers, for example "Supplier code" and "Supplier TRN".
        Transactions("PURCHASES LISTING", "Supplier", purchases);
        Transactions("SUPPLY LISTING", "Customer", supplies);

        // --- The general ledger -------------------------------------------------------------------
        Line();
        Line("[GENERAL LEDGER LISTING]");
        Line("Date", "Document no", "Document type", "Account code", "Account name", "Description",
            "Party code", "Debit", "Credit", "Running balance");

        // Running balance resumes from the opening balance per account, and is reported as a signed
        // debit - credit figure (negative means credit) so no separate debit/credit sign convention is
        // needed on the balance itself.
        var running = new Dictionary<Guid, decimal>();
        // Every opening line prints before any period entry, one per account with a non-zero prior
        // net, in account-code order.
        foreach (var o in openingRows)
        {
            // The opening balance is rounded to two places before it seeds the running balance.
            // That way each running figure equals the printed opening plus the printed debits
            // minus the printed credits, with no hidden fractions carried along.
            var bal = Math.Round(o.Net, 2, MidpointRounding.AwayFromZero);   // already debit - credit
            running[o.AccountId] = bal;
            // The opening balance is a debit - credit sum, so its columns are blank: the BALANCE carries the value.
            Line(start, "OPENING BALANCE", null, o.AccountCode, o.AccountName, "Balance brought forward", null, null, null, Money(running[o.AccountId]));
        }

        decimal glDebit = 0, glCredit = 0;
        foreach (var g in gl)
        {
            // Each debit and credit is rounded before it is added to the totals. The control
            // totals then equal the sum of the printed cells, not of unrounded stored values.
            var debit = Math.Round(g.Debit, 2, MidpointRounding.AwayFromZero);
            var credit = Math.Round(g.Credit, 2, MidpointRounding.AwayFromZero);
            glDebit += debit;
            glCredit += credit;
            // An account with no opening row starts at zero. This covers accounts with no earlier
            // entries, and also those whose earlier net was exactly zero, because the HAVING
            // clause drops those. Example: opening 100.00, debit 20.00, credit 50.00 gives 70.00.
            var bal = running.GetValueOrDefault(g.AccountId) + debit - credit;
            running[g.AccountId] = bal;
            Line(g.Date, g.DocNo, g.DocType, g.AccountCode, g.AccountName, g.Narration, g.PartyCode,
                Money(debit), Money(credit), Money(bal));
        }

        // --- Control totals -----------------------------------------------------------------------
        decimal purchaseTaxable = purchases.Sum(r => Math.Round(r.Taxable, 2, MidpointRounding.AwayFromZero));
        decimal purchaseVat = purchases.Sum(r => Math.Round(r.Vat, 2, MidpointRounding.AwayFromZero));
        decimal supplyTaxable = supplies.Sum(r => Math.Round(r.Taxable, 2, MidpointRounding.AwayFromZero));
        decimal supplyVat = supplies.Sum(r => Math.Round(r.Vat, 2, MidpointRounding.AwayFromZero));

        Line();
        Line("[CONTROL TOTALS]");
        Line("Item", "Rows", "Amount excl. VAT (AED)", "VAT / Debit (AED)", "Credit (AED)");
        // Purchases and supplies put their VAT in the shared "VAT / Debit" column and leave Credit
        // empty. The ledger line uses the same column for its debit total.
        Line("Purchases listing", purchases.Count.ToString(CultureInfo.InvariantCulture), Money(purchaseTaxable), Money(purchaseVat), null);
        Line("Supply listing", supplies.Count.ToString(CultureInfo.InvariantCulture), Money(supplyTaxable), Money(supplyVat), null);
        Line("General ledger listing", gl.Count.ToString(CultureInfo.InvariantCulture), null, Money(glDebit), Money(glCredit));

        // --- Rows for the obligation ledger -------------------------------------------------------
        var rows = purchases.Select(r => ToRow(r, "INPUT"))
            .Concat(supplies.Select(r => ToRow(r, "OUTPUT")))
            .ToList();

        // The file name is built from the label as given, with no characters changed. The row
        // count and sums here come from the returned per-invoice rows.
        return new FafExportDto(
            label, "FAF-draft-" + label + ".csv", rows.Count, rows.Sum(r => r.Taxable), rows.Sum(r => r.Vat),
            csv.ToString(), rows)
        {
            Layout = LayoutName,
            Unknowns = Unknowns.ToList(),
            PurchaseCount = purchases.Count,
            SupplyCount = supplies.Count,
            GlCount = gl.Count,
            SupplierCount = suppliers.Count,
            CustomerCount = customers.Count,
            PurchaseVat = purchaseVat,
            SupplyVat = supplyVat,
            GlDebit = glDebit,
            GlCredit = glCredit,
        };

        // ---- locals ------------------------------------------------------------------------------------

        async Task<List<PartyRow>> ParticipantsAsync(string kind)
        {
            var rows = await conn.QueryAsync<PartyRow>(
                """
                SELECT p.code AS Code, p.name AS Name, p.name_ar AS NameAr, p.trn AS Trn, p.emirate_code AS EmirateCode,
                       p.address::text AS Address
                FROM party p
                WHERE p.company_id = @CompanyId AND NOT p.is_deleted AND p.kind IN (@Kind, 'BOTH')
                  AND EXISTS (SELECT 1 FROM doc d
                              WHERE d.party_id = p.id AND NOT d.is_deleted
                                AND d.doc_date >= @Start::date AND d.doc_date < @End::date)
                ORDER BY p.code
                """, new { CompanyId = companyId, Kind = kind, Start = start, End = endExclusive }, cancellationToken: ct);
            return rows.AsList();
        }

        // Rows come back ordered by date, document number, box, tax code and id. A document split
        // across several VAT boxes or codes therefore prints as adjacent lines in a stable order.
        async Task<List<TxRow>> TransactionsAsync(string direction)
        {
            // Party and tax code use LEFT JOINs, so a VAT line with no party or no tax code is
            // still listed, with those cells empty.
            var rows = await conn.QueryAsync<TxRow>(
                """
                SELECT to_char(d.doc_date, 'YYYY-MM-DD') AS Date, d.doc_no AS DocNo, d.doc_type AS DocType,
                       p.code AS PartyCode, p.name AS PartyName, p.trn AS PartyTrn, p.emirate_code AS PartyEmirate,
                       t.code AS TaxCode, v.vat201_box AS Box, v.emirate_code AS Emirate,
                       v.taxable AS Taxable, v.vat AS Vat, d.currency AS DocCurrency, d.grand_total AS DocTotal
                FROM vat_entry v
                JOIN doc d ON d.id = v.doc_id AND NOT d.is_deleted
                LEFT JOIN party p ON p.id = d.party_id
                LEFT JOIN tax_code t ON t.id = v.tax_code_id
                WHERE v.company_id = @CompanyId AND NOT v.is_deleted AND v.direction = @Direction
                  AND d.doc_date >= @Start::date AND d.doc_date < @End::date
                ORDER BY d.doc_date, d.doc_no, v.vat201_box, t.code, v.id
                """, new { CompanyId = companyId, Direction = direction, Start = start, End = endExclusive }, cancellationToken: ct);
            return rows.AsList();
        }
    }

    /// <summary>
    /// The address column is a JSONB holding an arbitrary object — its keys are not dictated. Taking every
    /// value in order is the most that can be honestly asserted; nothing is guessed at about which key is
    /// the street and which is the emirate.
    /// </summary>
    private static string? FlattenAddress(string? json)
    {
        // Null, empty or whitespace-only input gives an empty cell. Text that is not valid JSON
        // falls through to the catch and is written unchanged.
        if (string.IsNullOrWhiteSpace(json)) return null;
        try
        {
            using var doc = JsonDocument.Parse(json);
            // A JSON value that is not an object, such as a plain string or an array, is written
            // out as its raw text, not dropped.
            if (doc.RootElement.ValueKind != JsonValueKind.Object) return json;
            var parts = doc.RootElement.EnumerateObject()
                .Where(p => p.Value.ValueKind == JsonValueKind.String && !string.IsNullOrWhiteSpace(p.Value.GetString()))
                .Select(p => p.Value.GetString()!.Trim());
            var joined = string.Join(", ", parts);
            // An object with no non-blank string values yields null, so the cell is empty instead
            // of holding a lone separator. Nested objects and numbers are skipped.
            return joined.Length == 0 ? null : joined;
        }
        catch (JsonException) { return json; }
    }

    /// <summary>Two decimal places, no thousands separator.</summary>
    internal static string Money(decimal v) => Math.Round(v, 2, MidpointRounding.AwayFromZero).ToString("0.00", CultureInfo.InvariantCulture);

    /// <summary>Quote a cell unless it needs none — commas, quotes or line breaks inside a name or narration must not split the row.</summary>
    static string Csv(string? value)
    {
        var v = value ?? "";
        // A cell is quoted only when it holds a quote, comma, CR or LF, and inner quotes are
        // doubled. Example: a "b" becomes "a ""b""". Other cells are written as they are.
        return (v.Contains('"') || v.Contains(',') || v.Contains('\n') || v.Contains('\r'))
            ? "\"" + v.Replace("\"", "\"\"") + "\""
            : v;
    }

    /// <summary>
    /// TxRow does not carry the direction, so the caller supplies it. The amounts are passed on as
    /// stored, without rounding.
    /// </summary>
    private static FafRowDto ToRow(TxRow r, string direction) => new(
        r.Date, r.DocNo, r.DocType, r.PartyName, r.PartyTrn, direction, r.Box, r.TaxCode, r.Emirate, r.Taxable, r.Vat);

    private sealed class CompanyRow
    {
        public string Name { get; set; } = "";
        public string? NameAr { get; set; }
        public string? LegalName { get; set; }
        public string? Trn { get; set; }
        public string? Country { get; set; } = "AE";
        public string? BaseCurrency { get; set; } = "AED";
        public string? EmirateCode { get; set; }
        public string? Address { get; set; }
    }

    private sealed class PartyRow
    {
        public string Code { get; set; } = "";
        public string Name { get; set; } = "";
        public string? NameAr { get; set; }
        public string? Trn { get; set; }
        public string? EmirateCode { get; set; }
        public string? Address { get; set; }
    }

    /// <summary>
    /// The Box column is nullable, so a VAT line without a VAT201 box maps to null and prints as an
    /// empty cell.
    /// </summary>
    private sealed class TxRow
    {
        // Columns are aliased PascalCase so the Dapper mapping does not depend on a name matcher.
        public string Date { get; set; } = "";
        public string DocNo { get; set; } = "";
        public string DocType { get; set; } = "";
        public string? PartyCode { get; set; }
        public string? PartyName { get; set; }
        public string? PartyTrn { get; set; }
        public string? PartyEmirate { get; set; }
        public string? TaxCode { get; set; }
        public short? Box { get; set; }
        public string? Emirate { get; set; }
        public decimal Taxable { get; set; }
        public decimal Vat { get; set; }
        public string? DocCurrency { get; set; }
        public decimal DocTotal { get; set; }
    }

    private sealed class GlRow
    {
        public Guid AccountId { get; set; }
        public string Date { get; set; } = "";
        public string DocNo { get; set; } = "";
        public string DocType { get; set; } = "";
        public string AccountCode { get; set; } = "";
        public string AccountName { get; set; } = "";
        public string? Narration { get; set; }
        public string? PartyCode { get; set; }
        public decimal Debit { get; set; }
        public decimal Credit { get; set; }
    }

    private sealed class OpeningRow
    {
        public Guid AccountId { get; set; }
        public string AccountCode { get; set; } = "";
        public string AccountName { get; set; } = "";
        public decimal Net { get; set; }
    }
}
