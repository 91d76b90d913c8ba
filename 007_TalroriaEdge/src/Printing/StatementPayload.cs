/*
 * Builds the data for a party account statement print. First it looks up the party by company and
 * trimmed code, and returns null when none matches. PartyStatementApi then computes the ledger
 * lines, balances and bill-wise outstandings. The company's base currency drives the
 * amount-in-words names and the decimals. Regional settings pick the date format and the words
 * style. The result is a nested dictionary (doc, party, company, totals) plus the statement and
 * aging tables, all packed into a TemplateData.
 */
using Dapper;
using Npgsql;
using Talroria.Contracts;
using Talroria.Edge.Domain;

namespace Talroria.Edge.Printing;

public static class StatementPayload
{
    /// <summary>
    /// Phone falls back to mobile when it is empty, and the credit limit becomes 0 when null. The
    /// address joins the non-empty line1, city, emirate and country with ", ", and is NULL if all
    /// are empty. Soft-deleted parties are excluded.
    /// </summary>
    private const string PartySql =
        "SELECT id AS Id, code AS Code, name AS Name, name_ar AS NameAr, trn AS Trn, legal_name AS LegalName,\r\n" +
        "       COALESCE(NULLIF(phone, ''), NULLIF(mobile, '')) AS Phone, email AS Email, contact_person AS ContactPerson, po_box AS PoBox,\r\n" +
        "       COALESCE(credit_limit, 0) AS CreditLimit,\r\n" +
        "       NULLIF(concat_ws(', ', NULLIF(address->>'line1',''), NULLIF(address->>'city',''), NULLIF(address->>'emirate',''), NULLIF(address->>'country','')), '') AS Address\r\n" +
        "FROM party WHERE company_id = @CompanyId AND code = @Code AND NOT is_deleted";

    private const string WordsSql =
        "SELECT unit_name AS UnitName, unit_name_plural AS UnitNamePlural, unit_name_ar AS UnitNameAr, subunit_name AS SubunitName,\r\n" +
        "       subunit_name_plural AS SubunitNamePlural, subunit_name_ar AS SubunitNameAr, subunit_ratio AS SubunitRatio, decimals AS Decimals\r\n" +
        "FROM currency WHERE code = @Code AND NOT is_deleted";

    /// <summary>
    /// partyCode must not be null, since it is trimmed before the query. The ap flag is passed into
    /// the statement computation and also sets the doc kind to "AP" or "AR".
    /// </summary>
    public static async Task<TemplateData> BuildAsync(NpgsqlConnection conn, Guid companyId, string partyCode, DateOnly from, DateOnly to, bool ap, string printedBy, CancellationToken ct, bool includeImages = true)
    {
        PartyHead party = await conn.QuerySingleOrDefaultAsync<PartyHead>(
            new CommandDefinition(PartySql, new { CompanyId = companyId, Code = partyCode.Trim() }, cancellationToken: ct));
        if (party == null)
        {
            return null;
        }

        PartyStatementResult st = await Talroria.Edge.Api.PartyStatementApi.ComputeAsync(conn, companyId, party.Id, party.Code, party.Name, party.CreditLimit, from, to, ap, ct, false);

        // A company with no base currency falls back to "AED".
        string currency = await conn.ExecuteScalarAsync<string>(
            new CommandDefinition("SELECT base_currency FROM company WHERE id = @CompanyId", new { CompanyId = companyId }, cancellationToken: ct)) ?? "AED";

        // words is null when the currency row is missing or deleted, and every null-conditional
        // below then supplies defaults.
        WordsRow words = await conn.QuerySingleOrDefaultAsync<WordsRow>(
            new CommandDefinition(WordsSql, new { Code = currency }, cancellationToken: ct));
        // The ratio falls back to 100 when words is null or the ratio is 0 or less, because a
        // lifted comparison with null is false. A stored ratio of 1000 is kept, while 0 becomes
        // 100.
        var wordsCurrency = new MoneyWordsCurrency(currency, words?.UnitName, words?.UnitNamePlural, words?.UnitNameAr, words?.SubunitName, words?.SubunitNamePlural, words?.SubunitNameAr,
            words?.SubunitRatio > 0 ? words.SubunitRatio : 100);
        // Missing decimals default to 2 before normalization.
        int dp = MoneyMath.NormalizeDecimals(words?.Decimals ?? 2);

        TemplatePayload.RegionalChoices regional = await TemplatePayload.RegionalAsync(conn, companyId, ct);
        // Only a format listed in DisplaySettingsDto.Allowed is accepted; anything else uses the
        // default.
        string dateFormat = Array.IndexOf(DisplaySettingsDto.Allowed, regional.DateFormat) >= 0 ? regional.DateFormat : DisplaySettingsDto.Defaults.DateFormat;
        AmountWordsStyle wordsStyle = AmountInWords.ParseStyle(regional.AmountWordsStyle);

        IReadOnlyDictionary<string, object> companyBlock = await TemplatePayload.CompanyBlockAsync(conn, companyId, includeImages, ct, null);
        // The block is copied into a new dictionary so dateFormat can be added without writing
        // into the returned block.
        var company = new Dictionary<string, object>(companyBlock, StringComparer.Ordinal);
        company["dateFormat"] = dateFormat;

        // The lambda captures the counter, so numbering starts at 1 and follows the enumeration
        // order that ToList drives.
        int lineNo = 0;
        List<IReadOnlyDictionary<string, object>> lines = st.Lines.Select(l => Cells(
            ("lineNo", ++lineNo),
            ("date", l.Date),
            ("docType", l.DocType),
            ("docNo", l.DocNo),
            ("description", l.Narration),
            ("reference", l.RefLpo),
            ("debit", l.Debit),
            ("credit", l.Credit),
            ("balance", l.Balance))).ToList();

        // Sums the outstanding amounts of bills whose DaysOverdue matches the predicate.
        decimal Bucket(Func<int, bool> pick) => st.Billwise.Where(b => pick(b.DaysOverdue)).Sum(b => b.Outstanding);

        // The five day ranges cover every integer exactly once, so their sum equals the bill-wise
        // total. A bill 45 days overdue lands in days60. The total also adds advances.
        var aging = new List<IReadOnlyDictionary<string, object>>
        {
            Cells(
                ("current", Bucket(d => d <= 0)),
                ("days30", Bucket(d => d >= 1 && d <= 30)),
                ("days60", Bucket(d => d >= 31 && d <= 60)),
                ("days90", Bucket(d => d >= 61 && d <= 90)),
                ("over90", Bucket(d => d > 90)),
                ("advance", st.Advances),
                ("total", st.Billwise.Sum(b => b.Outstanding) + st.Advances))
        };

        // Dates are formatted ISO yyyy-MM-dd regardless of dateFormat, and the statement date is
        // the period end.
        var doc = new Dictionary<string, object>(StringComparer.Ordinal)
        {
            ["doc"] = new Dictionary<string, object>(StringComparer.Ordinal)
            {
                ["docNo"] = "STMT-" + party.Code,
                ["date"] = to.ToString("yyyy-MM-dd"),
                ["status"] = "SUBMITTED",
                ["periodFrom"] = from.ToString("yyyy-MM-dd"),
                ["periodTo"] = to.ToString("yyyy-MM-dd"),
                ["currency"] = currency,
                ["decimals"] = dp,
                ["printedBy"] = printedBy ?? "",
                ["watermark"] = "",
                ["notes"] = "",
                ["kind"] = ap ? "AP" : "AR"
            },
            ["party"] = new Dictionary<string, object>(StringComparer.Ordinal)
            {
                ["code"] = party.Code,
                ["name"] = party.Name,
                ["nameAr"] = party.NameAr ?? "",
                ["legalName"] = party.LegalName ?? "",
                ["trn"] = party.Trn ?? "",
                ["address"] = party.Address ?? "",
                ["phone"] = party.Phone ?? "",
                ["email"] = party.Email ?? "",
                ["contactPerson"] = party.ContactPerson ?? "",
                ["poBox"] = party.PoBox ?? "",
                ["tradeLicense"] = ""
            },
            ["company"] = company,
            ["totals"] = new Dictionary<string, object>(StringComparer.Ordinal)
            {
                ["opening"] = st.Opening,
                ["debits"] = lines.Sum(r => (decimal)r["debit"]),
                ["credits"] = lines.Sum(r => (decimal)r["credit"]),
                ["closing"] = st.Closing,
                ["overdue"] = st.Overdue,
                ["amountInWordsEn"] = AmountInWords.English(Math.Abs(st.Closing), wordsCurrency, wordsStyle),
                ["amountInWordsAr"] = AmountInWords.Arabic(Math.Abs(st.Closing), wordsCurrency)
            }
        };

        // Table keys carry a "[]" suffix. The statement lines are passed both here and as
        // TemplateData's second argument.
        var tables = new Dictionary<string, IReadOnlyList<IReadOnlyDictionary<string, object>>>(StringComparer.Ordinal)
        {
            ["statement[]"] = lines,
            ["aging[]"] = aging
        };

        return new TemplateData(doc, lines, tables);
    }

    /// <summary>
    /// Later duplicate keys overwrite earlier ones, and keys are compared ordinally.
    /// </summary>
    internal static IReadOnlyDictionary<string, object> Cells(params (string Key, object Value)[] cells)
    {
        var row = new Dictionary<string, object>(StringComparer.Ordinal);
        foreach (var (key, value) in cells)
        {
            row[key] = value;
        }
        return row;
    }

    /// <summary>
    /// Dapper fills these properties through the column aliases in PartySql. Code and Name start as
    /// empty strings.
    /// </summary>
    private sealed class PartyHead
    {
        public Guid Id { get; set; }
        public string NameAr { get; set; }
        public string Trn { get; set; }
        public string LegalName { get; set; }
        public string Phone { get; set; }
        public string Email { get; set; }
        public string ContactPerson { get; set; }
        public string PoBox { get; set; }
        public decimal CreditLimit { get; set; }
        public string Address { get; set; }
        public string Code { get; set; } = "";
        public string Name { get; set; } = "";
    }

    /// <summary>
    /// Decimals is nullable so a NULL column value can fall back to 2 in BuildAsync.
    /// </summary>
    private sealed class WordsRow
    {
        public string UnitName { get; set; }
        public string UnitNamePlural { get; set; }
        public string UnitNameAr { get; set; }
        public string SubunitName { get; set; }
        public string SubunitNamePlural { get; set; }
        public string SubunitNameAr { get; set; }
        public int SubunitRatio { get; set; }
        public int? Decimals { get; set; }
    }
}
