/*
 * Turns company rows, app settings, ledger entries and the JSON kept in company and document extra
 * columns into the string-keyed dictionaries that print templates bind to. Every JSON reader
 * follows the same rule: blank or malformed input gives a block of blank defaults rather than an
 * exception, so a template always finds the keys it names. Company data flows through
 * CompanyBlockAsync, which cleans the identity, picks a bank line and, when images are asked for,
 * passes the same dictionary to ApplyCompanyImagesAsync to add data URIs and stationery settings.
 * The document helpers each read one part of a document: its extra JSON (extras, allocations, next
 * service) or its ledger lines. ApplyDiscountTotals rewrites an existing totals dictionary in
 * place and reads its rounding entry, so it must run after the normal totals are filled.
 */
using System.Globalization;
using System.Text;
using System.Text.Json;
using Dapper;
using Npgsql;
using Talroria.Contracts;
using Talroria.Edge.Api;
using Talroria.Edge.Api.Garage;
using Talroria.Edge.Domain;

namespace Talroria.Edge.Printing;

/// <summary>Assembles the named-field blocks shared print templates are written against: the company block
/// (identity, bank line, images and stationery), header extras, next-service lines, item custom values,
/// text variables, allocation rows, journal lines and the discount lines of the totals block.</summary>
public static partial class TemplatePayload
{
    /// <summary>
    /// Dapper fills these properties by matching the column aliases of the company query in
    /// CompanyBlockAsync. Address arrives already joined from the address JSON, and BaseCurrency is
    /// the fallback currency for the bank account lookup.
    /// </summary>
    private sealed class CompanyRow
    {
        public string? Name { get; set; }
        public string? NameAr { get; set; }
        public string? LegalName { get; set; }
        public string? Trn { get; set; }
        public string? Address { get; set; }
        public string? Phone { get; set; }
        public string? Email { get; set; }
        public string? Website { get; set; }
        public string? BankDetails { get; set; }
        public string? BaseCurrency { get; set; }
    }

    /// <summary>
    /// Each image has its own MIME column, and Data needs both values, so an image stored without
    /// its MIME type prints as blank.
    /// </summary>
    private sealed class ImageRow
    {
        public byte[]? Logo { get; set; }
        public string? LogoMime { get; set; }
        public byte[]? HeaderImage { get; set; }
        public string? HeaderImageMime { get; set; }
        public byte[]? FooterImage { get; set; }
        public string? FooterImageMime { get; set; }
        public byte[]? Stamp { get; set; }
        public string? StampMime { get; set; }
        public byte[]? Signature { get; set; }
        public string? SignatureMime { get; set; }
    }

    /// <summary>
    /// All members are nullable, so SQL nulls map without error and stay apart from zero amounts.
    /// </summary>
    private sealed class BaseTaxRow
    {
        public string? BaseCurrency { get; set; }
        public decimal? Taxable { get; set; }
        public decimal? Vat { get; set; }
        public decimal? Grand { get; set; }
    }

    /// <summary>
    /// The non-nullable strings start empty and Currency starts as "AED", so those properties hold
    /// a value even when nothing is assigned. DueLine reads PaymentTermsDays, DueDate and the
    /// payment-term code and name from this row, and date columns are carried as text, so any
    /// formatting must parse them first.
    /// </summary>
    private sealed class HeadRow
    {
        public Guid Id { get; set; }
        public string DocNo { get; set; } = "";
        public string? PartyExtraJson { get; set; }
        public string Date { get; set; } = "";
        public string? SupplyDate { get; set; }
        public string? LpoNo { get; set; }
        public string? LpoDate { get; set; }
        public string? ManualRef { get; set; }
        public string? Location { get; set; }
        public string? WarehouseCode { get; set; }
        public string? Notes { get; set; }
        public int PaymentTermsDays { get; set; }
        public string? DueDate { get; set; }
        public string? PaymentTermCode { get; set; }
        public string? PaymentTermName { get; set; }
        public string? SalesmanCode { get; set; }
        public string? SalesmanName { get; set; }
        public string? ExpectedDate { get; set; }
        public string Status { get; set; } = "";
        public string? SupplierInvoiceNo { get; set; }
        public string? SupplierInvoiceDate { get; set; }
        public string? ContactPerson { get; set; }
        public string? ContactPhone { get; set; }
        public string Currency { get; set; } = "AED";
        public decimal FxRate { get; set; }
        public decimal Subtotal { get; set; }
        public decimal DocDiscount { get; set; }
        public decimal Taxable { get; set; }
        public decimal VatTotal { get; set; }
        public decimal Rounding { get; set; }
        public decimal GrandTotal { get; set; }
        public string DocType { get; set; } = "";
        public string? RcmStatementEn { get; set; }
        public string? RcmStatementAr { get; set; }
        public string? PartyCode { get; set; }
        public string? PartyPrintDiscount { get; set; }
        public string? PartyName { get; set; }
        public string? PartyNameAr { get; set; }
        public string? PartyTrn { get; set; }
        public string? PartyLegalName { get; set; }
        public string? PartyAddress { get; set; }
        public string? CompanyName { get; set; }
        public string? CompanyNameAr { get; set; }
        public string? CompanyTrn { get; set; }
        public string? CompanyLegalName { get; set; }
        public string? CompanyBankDetails { get; set; }
        public string? CompanyAddress { get; set; }
        public string? CompanyPhone { get; set; }
        public string? CompanyEmail { get; set; }
        public string? CompanyWebsite { get; set; }
        public bool RcmApplied { get; set; }
        public string? ExtraJson { get; set; }
        public string? BranchName { get; set; }
        public string? PriceListCode { get; set; }
        public string? PartyPhone { get; set; }
        public string? PartyEmail { get; set; }
        public string? PartyCtTrn { get; set; }
        public string? PartyTradeLicence { get; set; }
    }

    /// <summary>
    /// One document line: quantities and money are decimals, while the discount percent, discount
    /// amount and VAT rate are nullable, so an absent value stays apart from zero. The item extra
    /// and garage JSON are kept as raw text.
    /// </summary>
    private sealed class LineRow
    {
        public string ItemCode { get; set; } = "";
        public string? ItemExtraJson { get; set; }
        public Guid? ItemId { get; set; }
        public int LineNo { get; set; }
        public string Description { get; set; } = "";
        public decimal Qty { get; set; }
        public string Uom { get; set; } = "";
        public decimal Rate { get; set; }
        public decimal? DiscPct { get; set; }
        public decimal? DiscAmt { get; set; }
        public Guid? DiscountRuleId { get; set; }
        public string? DiscountRuleCode { get; set; }
        public string? DiscountRuleName { get; set; }
        public string? CostCenterCode { get; set; }
        public string? JobCenterCode { get; set; }
        public string? ProjectCenterCode { get; set; }
        public string? DiscountDetailId { get; set; }
        public string? DiscountReason { get; set; }
        public string TaxCode { get; set; } = "";
        public decimal? VatRate { get; set; }
        public decimal Taxable { get; set; }
        public decimal VatAmt { get; set; }
        public decimal LineTotal { get; set; }
        public string? SourceDocNo { get; set; }
        public string? SourceDocType { get; set; }
        public string? SourceDocDate { get; set; }
        public int? SourceLineNo { get; set; }
        public string? SourceLpoNo { get; set; }
        public string? SourceLpoDate { get; set; }
        public string? SourceLocation { get; set; }
        public string? WarehouseCode { get; set; }
        public string? RackCode { get; set; }
        public string? BatchNo { get; set; }
        public string? ExpiryDate { get; set; }
        public string? SerialNos { get; set; }
        public string? RcmCategoryCode { get; set; }
        public decimal? RcmTaxableValue { get; set; }
        public string? RcmStatementEn { get; set; }
        public string? RcmStatementAr { get; set; }
        public string? ItemType { get; set; }
        public string? ItemGroupCode { get; set; }
        public string? ItemGarageJson { get; set; }
        public bool AddedAtBilling { get; set; }
    }

    private sealed class PaymentRow
    {
        public string Mode { get; set; } = "";
        public string? RefNo { get; set; }
        public decimal Amount { get; set; }
        public string? ModeCode { get; set; }
        public string? ModeName { get; set; }
    }

    private sealed class CurrencyWordsRow
    {
        public string? UnitName { get; set; }
        public string? UnitNamePlural { get; set; }
        public string? UnitNameAr { get; set; }
        public string? SubunitName { get; set; }
        public string? SubunitNamePlural { get; set; }
        public string? SubunitNameAr { get; set; }
        public int SubunitRatio { get; set; }
        public int? Decimals { get; set; }
    }

    /// <summary>
    /// These are the money and rate keys of a line dictionary, including the debit and credit keys
    /// that JournalLinesAsync emits for ledger lines.
    /// </summary>
    private static readonly string[] MaskedLineKeys = [
        "rate", "discPct", "discAmt", "taxable", "vatRate", "vatAmt", "lineTotal",
        "vatDisplay", "rcmTaxableValue", "debit", "credit"];

    /// <summary>Header <c>extra</c> keys copied onto the doc block: the extra path, the doc key, and whether
    /// the value is a boolean (absent or unreadable reads as <c>false</c> rather than blank).</summary>
    private static readonly (string Path, string Key, bool IsTrue, bool DefaultFalse)[] DocExtraKeys = [
        ("driverName", "driverName", false, false), ("driverMobile", "driverMobile", false, false),
        ("vehicleNo", "vehicleNo", false, false), ("gatePassNo", "gatePassNo", false, false), ("receivedBy", "receivedBy", false, false),
        ("validUntil", "validUntil", true, false), ("quoteStatus", "quoteStatus", false, false),
        ("lostReason", "lostReason", false, false), ("followUpDate", "followUpDate", true, false),
        ("probability", "probability", false, false),
        ("reserveStock", "reserveStock", false, true), ("advanceRequired", "advanceRequired", false, true),
        ("advancePct", "advancePct", false, false), ("showBankDetails", "showBankDetails", false, true),
        ("qcPassed", "qcPassed", false, true), ("supplierCreditRef", "supplierCreditRef", false, false),
        ("costCenterCode", "costCenter", false, false), ("jobCenterCode", "jobCenter", false, false), ("projectCenterCode", "projectCenter", false, false)];

    /// <summary>The three centre keys a form's dimension rule can keep off the print (<c>noPrint</c>).</summary>
    private static readonly HashSet<string> CentrePaths = new(StringComparer.Ordinal) { "costCenter", "jobCenter", "projectCenter" };

    /// <summary>Data-URI the web side renders with a straight <c>src</c> assignment.
    /// Returns an empty string for a missing image or a missing MIME type.</summary>
    internal static string Data(byte[]? data, string? mime) =>
        data is null || data.Length <= 0 || string.IsNullOrWhiteSpace(mime)
            ? ""
            : "data:" + mime + ";base64," + Convert.ToBase64String(data);

    /// <summary>
    /// Both members are null when the setting row is missing, because RegionalAsync then returns
    /// default.
    /// </summary>
    public readonly record struct RegionalChoices(string? DateFormat, string? AmountWordsStyle);

    /// <summary>The company's printed date format and amount-wording choice, read from the
    /// <c>display.regional</c> app setting. <c>AmountWordsStyle</c> is the raw choice string; parse it with
    /// <see cref="Domain.AmountInWords.ParseStyle"/>.</summary>
    public static async Task<RegionalChoices> RegionalAsync(NpgsqlConnection conn, Guid companyId, CancellationToken ct)
    {
        // The ->> operator reads each JSON field as text and gives null for a missing field. The
        // nullable tuple lets a missing row come back as null, apart from a row whose fields are
        // empty.
        var r = await conn.QuerySingleOrDefaultAsync<(string? DateFormat, string? AmountWordsStyle)?>(new CommandDefinition(
            @"SELECT value->>'dateFormat', value->>'amountWordsStyle' FROM app_setting
WHERE company_id = @CompanyId AND key = @Key AND NOT is_deleted",
            new { CompanyId = companyId, Key = "display.regional" }, cancellationToken: ct));
        // No row gives default, whose two fields are null, so AmountWordsStyleAsync then parses a
        // null choice.
        return r is { } regional ? new RegionalChoices(regional.DateFormat, regional.AmountWordsStyle) : default;
    }

    /// <summary>How the amount in words is worded, parsed from the company's regional choices.</summary>
    public static async Task<Domain.AmountWordsStyle> AmountWordsStyleAsync(NpgsqlConnection conn, Guid companyId, CancellationToken ct) =>
        Domain.AmountInWords.ParseStyle((await RegionalAsync(conn, companyId, ct)).AmountWordsStyle);

    /// <summary>The next-service block read from <c>extra.nextService</c>: the due date in
    /// <paramref name="datePattern"/>, the km reading, and the English and Arabic reminder lines.</summary>
    public static Dictionary<string, object?> NextServiceBlock(string? extraJson, string datePattern)
    {
        // All four keys start as empty strings, so a template sees every key even when the JSON
        // lacks the block or cannot be parsed.
        var block = new Dictionary<string, object?>(StringComparer.Ordinal)
        {
            ["date"] = "", ["km"] = "", ["line"] = "", ["lineAr"] = ""
        };
        if (string.IsNullOrWhiteSpace(extraJson)) return block;
        try
        {
            using var json = JsonDocument.Parse(extraJson);
            // nextService must be a JSON object; if it is an array, a string or missing, the blank
            // block is returned.
            if (json.RootElement.ValueKind != JsonValueKind.Object
                || !json.RootElement.TryGetProperty("nextService", out var next) || next.ValueKind != JsonValueKind.Object)
                return block;

            var date = "";
            // Only an exact yyyy-MM-dd string is accepted. A value with a time part or a one-digit
            // month fails the parse and leaves the date blank. A valid date is rewritten in
            // datePattern using the invariant culture.
            if (next.TryGetProperty("date", out var dateEl) && dateEl.ValueKind == JsonValueKind.String
                && DateOnly.TryParseExact(dateEl.GetString(), "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var due))
                date = due.ToString(datePattern, CultureInfo.InvariantCulture);

            var km = "";
            // Zero, negative and string km values are dropped. The #,0.## format groups thousands
            // and keeps at most two decimals, so 45000 prints 45,000 and 12345.678 prints
            // 12,345.68.
            if (next.TryGetProperty("km", out var kmEl) && kmEl.ValueKind == JsonValueKind.Number
                && kmEl.TryGetDecimal(out var reading) && reading > 0)
                km = reading.ToString("#,0.##", CultureInfo.InvariantCulture);

            block["date"] = date;
            block["km"] = km;
            // With both parts the line reads "<date> or at 45,000 km". With only a date it is the
            // date alone, with only km it is "at 45,000 km", and with neither it is empty.
            block["line"] = date.Length > 0 && km.Length > 0 ? date + " or at " + km + " km"
                : date.Length > 0 ? date
                : km.Length > 0 ? "at " + km + " km" : "";
            // The Arabic line covers the same four cases, using Arabic words for "or at" and "km"
            // around the same formatted values.
            block["lineAr"] = date.Length > 0 && km.Length > 0 ? date + " أو عند " + km + " كم"
                : date.Length > 0 ? date
                : km.Length > 0 ? "عند " + km + " كم" : "";
        }
        catch (JsonException)
        {
        }
        // Malformed JSON reaches here through the empty catch. The block then still holds its four
        // blanks, because the parse fails before any assignment runs.
        return block;
    }

    /// <summary>Whether the company's <c>document.entry</c> dimension rule for <paramref name="docType"/>
    /// keeps the cost/job/project centres off the print (<c>noPrint</c>).</summary>
    private static async Task<bool> CentresHiddenOnPrintAsync(NpgsqlConnection conn, Guid companyId, string docType, CancellationToken ct)
    {
        // Reads the whole document.entry setting as JSON text. A missing row or a null value makes
        // the scalar null, and the centres then count as printed.
        var raw = await conn.ExecuteScalarAsync<string?>(new CommandDefinition(
            "SELECT value::text FROM app_setting WHERE company_id = @CompanyId AND key = 'document.entry' AND NOT is_deleted",
            new { CompanyId = companyId }, cancellationToken: ct));
        if (string.IsNullOrWhiteSpace(raw)) return false;
        try
        {
            using var json = JsonDocument.Parse(raw);
            // Section names are compared case-insensitively by hand, so dimensionRules is found in
            // any casing, which a case-sensitive TryGetProperty lookup would not do.
            foreach (var section in json.RootElement.EnumerateObject())
            {
                if (!string.Equals(section.Name, "dimensionRules", StringComparison.OrdinalIgnoreCase)
                    || section.Value.ValueKind != JsonValueKind.Array)
                    continue;
                foreach (var rule in section.Value.EnumerateArray())
                {
                    string? formKey = null;
                    var noPrint = false;
                    // Inside a rule, a later duplicate formKey or noPrint property overwrites an
                    // earlier one. noPrint counts only when it is the JSON literal true, so the
                    // string "true" reads as false.
                    foreach (var p in rule.EnumerateObject())
                    {
                        if (string.Equals(p.Name, "formKey", StringComparison.OrdinalIgnoreCase))
                            formKey = p.Value.GetString();
                        else if (string.Equals(p.Name, "noPrint", StringComparison.OrdinalIgnoreCase))
                            noPrint = p.Value.ValueKind == JsonValueKind.True;
                    }
                    // The first rule whose formKey equals docType, ignoring case, decides the
                    // answer even when its noPrint is false. Later rules for the same form are
                    // never read.
                    if (string.Equals(formKey, docType, StringComparison.OrdinalIgnoreCase))
                        return noPrint;
                }
            }
        }
        catch (JsonException)
        {
        }
        // No matching rule, no dimensionRules array, or malformed JSON all leave the centres on
        // the print.
        return false;
    }

    /// <summary>Copies the <see cref="DocExtraKeys"/> values from the header <c>extra</c> onto the doc block;
    /// unreadable JSON leaves every key at its blank (or <c>false</c>) default.</summary>
    private static void ApplyDocExtras(Dictionary<string, object?> doc, string? extraJson, bool hideCentres = false)
    {
        // The document is declared outside the try so that finally can dispose it on every path
        // out of the method.
        JsonDocument? json = null;
        try
        {
            // A default JsonElement has ValueKind Undefined. With no extra JSON, every key
            // therefore skips the lookup and keeps its default below.
            var root = default(JsonElement);
            if (!string.IsNullOrWhiteSpace(extraJson))
            {
                json = JsonDocument.Parse(extraJson);
                root = json.RootElement;
            }
            foreach (var (path, key, _, defaultFalse) in DocExtraKeys)
            {
                // Flag keys default to false and all other keys to an empty string, which is
                // exactly what the template gets when the key is absent from extra.
                object value = defaultFalse ? (object)false : "";
                if (root.ValueKind == JsonValueKind.Object && root.TryGetProperty(path, out var v))
                {
                    // Numbers become decimals, or blank if they do not fit a decimal. JSON
                    // booleans become real booleans only for flag keys and the text "true" or
                    // "false" for the others. Null, arrays and objects keep the default.
                    value = v.ValueKind switch
                    {
                        JsonValueKind.String => v.GetString() ?? "",
                        JsonValueKind.Number => v.TryGetDecimal(out var n) ? (object)n : "",
                        JsonValueKind.True => defaultFalse ? (object)true : "true",
                        JsonValueKind.False => defaultFalse ? (object)false : "false",
                        _ => value,
                    };
                }
                // When centres are hidden, costCenter, jobCenter and projectCenter are still
                // written, as empty strings, so the template finds the keys but prints nothing.
                doc[key] = hideCentres && CentrePaths.Contains(key) ? "" : value;
            }
        }
        catch (JsonException)
        {
            // Only a parse failure lands here. Every key, the centre keys included, is reset to
            // its default whatever hideCentres says.
            foreach (var (_, key, _, defaultFalse) in DocExtraKeys)
                doc[key] = defaultFalse ? (object)false : "";
        }
        finally
        {
            json?.Dispose();
        }
    }

    /// <summary>Sell rows listed under <c>allocations</c> in <c>doc.extra</c> (doc id + amount), each with the
    /// allocated document's number, date and total and its job/plate/VIN references.</summary>
    private static async Task<IReadOnlyList<IReadOnlyDictionary<string, object?>>> AllocationRowsAsync(NpgsqlConnection conn, Guid companyId, string? extraJson, CancellationToken ct)
    {
        // Blank extra, a missing or non-array allocations value, or malformed JSON all give an
        // empty list.
        var rows = new List<IReadOnlyDictionary<string, object?>>();
        if (string.IsNullOrWhiteSpace(extraJson)) return rows;

        var allocations = new List<(Guid DocId, decimal Amount)>();
        try
        {
            using var json = JsonDocument.Parse(extraJson);
            if (json.RootElement.ValueKind != JsonValueKind.Object
                || !json.RootElement.TryGetProperty("allocations", out var list) || list.ValueKind != JsonValueKind.Array)
                return rows;
            foreach (var a in list.EnumerateArray())
            {
                // An entry is kept only if it is an object whose docId parses as a GUID and whose
                // amount reads as a decimal. Other entries are skipped without dropping the rest.
                if (a.ValueKind == JsonValueKind.Object
                    && a.TryGetProperty("docId", out var idEl) && idEl.ValueKind == JsonValueKind.String
                    && Guid.TryParse(idEl.GetString(), out var allocDocId)
                    && a.TryGetProperty("amount", out var amountEl) && amountEl.ValueKind == JsonValueKind.Number
                    && amountEl.TryGetDecimal(out var amount))
                    allocations.Add((allocDocId, amount));
            }
        }
        catch (JsonException)
        {
            return rows;
        }
        // With no valid entries, no database query is made.
        if (allocations.Count == 0) return rows;

        // Ids are deduplicated for the query, but the allocation list keeps its duplicates. A
        // document allocated twice therefore gives two rows that share one lookup. Deleted
        // documents and documents of another company are left out of the dictionary.
        var docs = (await conn.QueryAsync<(Guid Id, string? DocNo, string? DocDate, decimal GrandTotal)>(new CommandDefinition(
            @"SELECT id, doc_no, doc_date::text, grand_total FROM doc
WHERE company_id = @CompanyId AND id = ANY(@Ids) AND NOT is_deleted",
            new { CompanyId = companyId, Ids = allocations.Select(x => x.DocId).Distinct().ToArray() }, cancellationToken: ct)))
            .ToDictionary(t => t.Id);
        // Job, plate and VIN references are fetched once for all allocated ids and then picked per
        // row with GarageDocRefs.Of.
        var refs = await GarageDocRefs.ForDocsAsync(conn, companyId, allocations.Select(x => x.DocId), ct);

        var no = 0;
        foreach (var (docId, amount) in allocations)
        {
            // If the document was not found, d is the default tuple. docNo then prints blank,
            // docDate is null, and docTotal is null rather than a zero total, while the allocated
            // amount still prints. lineNo counts allocations from 1 in their JSON order.
            docs.TryGetValue(docId, out var d);
            rows.Add(new Dictionary<string, object?>(StringComparer.Ordinal)
            {
                ["lineNo"] = ++no,
                ["docNo"] = d.DocNo ?? "",
                ["docDate"] = d.DocDate,
                ["docTotal"] = d.DocNo is null ? null : d.GrandTotal,
                ["amount"] = amount,
                ["jobNo"] = GarageDocRefs.Of(refs, docId).JobNo ?? "",
                ["plate"] = GarageDocRefs.Of(refs, docId).Plate ?? "",
                ["vin"] = GarageDocRefs.Of(refs, docId).Vin ?? "",
            });
        }
        return rows;
    }

    /// <summary>
    /// Rewrites a totals dictionary in place for how discounts are shown. It reads the existing
    /// rounding entry, so the normal totals must already be there. RV and PV get
    /// settlement-discount keys. Types where DocDiscountMath.Carries is true and whose profile has
    /// money get before-tax and after-tax discount lines, payable lines and, where needed, replaced
    /// totals.
    /// </summary>
    public static void ApplyDiscountTotals(
        Dictionary<string, object?> totals,
        string docType,
        decimal docDiscount,
        decimal taxable,
        decimal vatTotal,
        decimal grandTotal,
        decimal afterTax,
        GaragePrintDiscountShowDto show,
        decimal? preTaxable = null,
        decimal? preVat = null)
    {
        if (docType == "RV" || docType == "PV")
        {
            // Settlement is shown only when the discount is positive and the switch is on. For
            // example, grand total 950 with discount 50 gives settlementDiscount 50 and settled
            // 1000. Turning settlement display off also clears the plain discount key.
            totals["showSettlementDiscount"] = show.Settlement;
            totals["settlementDiscount"] = docDiscount > 0 && show.Settlement ? docDiscount : null;
            totals["settled"] = docDiscount > 0 && show.Settlement ? grandTotal + docDiscount : null;
            if (!show.Settlement) totals["discount"] = null;
        }

        var profile = Domain.DocDiscountMath.Carries(docType) ? DocProfiles.For(docType) : null;
        if (profile is not null && profile.HasMoney)
        {
            // The after-tax layout needs a positive after-tax discount, the After switch, and both
            // pre-discount figures. If any one is missing, the normal lines are used instead.
            var applyAfterDisplay = afterTax > 0 && show.After && preTaxable is not null && preVat is not null;
            totals["discountBeforeTax"] = docDiscount;
            totals["discountAfterTax"] = afterTax;
            totals["amountPayable"] = grandTotal;
            totals["showDiscountBeforeTax"] = show.Before;
            totals["showDiscountAfterTax"] = show.After;
            totals["afterTaxLine"] = applyAfterDisplay ? afterTax : null;
            totals["payableLine"] = applyAfterDisplay ? grandTotal : null;
            totals["vatIncludedLine"] = applyAfterDisplay ? vatTotal : null;
            // A rounding entry that is missing, or is not a boxed decimal, counts as zero.
            var currentRounding = totals.TryGetValue("rounding", out var roundingRaw) && roundingRaw is decimal r ? r : 0;
            // The rounding line appears only when there is an after-tax discount that is not laid
            // out as separate lines and the rounding is nonzero.
            totals["roundingLine"] = afterTax > 0 && !applyAfterDisplay && currentRounding != 0 ? currentRounding : null;
            var displayTaxable = taxable;
            // With any after-tax discount, grandTotal is set to the payable amount, even when the
            // separate layout is not applied.
            if (afterTax > 0) totals["grandTotal"] = grandTotal;
            // The after-tax layout prints the figures before the discount. For example, preTaxable
            // 1000, preVat 50, afterTax 30 and grandTotal 1020 print taxable 1000, VAT 50 and
            // grand total 1050, then an after-tax line of 30 and a payable line of 1020, with
            // rounding set to zero.
            if (applyAfterDisplay)
            {
                displayTaxable = preTaxable!.Value;
                totals["taxable"] = preTaxable.Value;
                totals["vatTotal"] = preVat!.Value;
                totals["rounding"] = 0m;
                totals["grandTotal"] = grandTotal + afterTax;
            }
            // When the before-tax discount is hidden and a discount exists, subtotal takes the
            // taxable figure, so no hidden step shows between them. For example, subtotal 1100,
            // discount 100 and taxable 1000 print subtotal 1000.
            if (!show.Before)
            {
                if (docDiscount != 0) totals["subtotal"] = displayTaxable;
                totals["discount"] = null;
            }
        }
    }

    /// <summary>
    /// Empty for a blank currency, for AED itself, or at a rate of exactly 1. Otherwise currency
    /// USD at rate 3.5 gives "1 USD = 3.5 AED", with the rate printed with the decimals it is
    /// stored with.
    /// </summary>
    private static string FxNote(string currency, decimal fxRate) =>
        !string.IsNullOrEmpty(currency) && currency != "AED" && fxRate != 1m
            ? $"1 {currency} = {fxRate} AED"
            : "";

    /// <summary>The company block: identity (cleaned for tax printing), contact details, the bank line of the
    /// document currency's account (else the stored bank details), and optionally the images.</summary>
    public static async Task<IReadOnlyDictionary<string, object?>> CompanyBlockAsync(
        NpgsqlConnection conn, Guid companyId, bool includeImages, CancellationToken ct, string? docCurrency = null)
    {
        // The address joins four JSON fields with ", ", skipping blanks through NULLIF, and
        // becomes null when all four are empty. Phone, email and website also come from the
        // address JSON. A deleted company returns no row.
        var row = await conn.QuerySingleOrDefaultAsync<CompanyRow>(new CommandDefinition(
            @"SELECT name AS Name, name_ar AS NameAr, legal_name AS LegalName, trn AS Trn,
       NULLIF(concat_ws(', ',
         NULLIF(address->>'line1',''), NULLIF(address->>'city',''),
         NULLIF(address->>'emirate',''), NULLIF(address->>'country','')), '') AS Address,
       address->>'phone' AS Phone, address->>'email' AS Email, address->>'website' AS Website,
       bank_details AS BankDetails, base_currency AS BaseCurrency
FROM company WHERE id = @CompanyId AND NOT is_deleted",
            new { CompanyId = companyId }, cancellationToken: ct));
        // A missing company falls back to TemplateSamples.DefaultCompany, which skips the identity
        // cleaning, bank lookup and images below.
        if (row is null) return TemplateSamples.DefaultCompany();

        (row.Name, row.NameAr, row.Trn) = await GarageCompanyTaxApi.CleanIdentityAsync(conn, companyId, row.Name, row.NameAr, row.Trn, ct);
        // The account is resolved for the document currency, or the base currency when none is
        // given, with the base currency also passed. When nothing resolves, the stored bank
        // details are flattened into one line by BankLine.
        var bank = await CustomerBankAccounts.ResolveAsync(conn, companyId, docCurrency ?? row.BaseCurrency, row.BaseCurrency, ct);

        // The image keys start empty, so a block built without images still has them. addressAr is
        // always empty here.
        var block = new Dictionary<string, object?>(StringComparer.Ordinal)
        {
            ["name"] = row.Name ?? "",
            ["nameAr"] = row.NameAr ?? "",
            ["legalName"] = row.LegalName ?? "",
            ["trn"] = row.Trn ?? "",
            ["address"] = row.Address ?? "",
            ["phone"] = row.Phone ?? "",
            ["email"] = row.Email ?? "",
            ["website"] = row.Website ?? "",
            ["bankDetails"] = bank?.Details ?? BankLine(row.BankDetails),
            ["logo"] = "",
            ["headerImage"] = "",
            ["footerImage"] = "",
            ["stamp"] = "",
            ["signature"] = "",
            ["addressAr"] = "",
        };
        // Images, and the stationery keys with them, are loaded only on request. A block built
        // without images therefore has no stationery keys at all.
        if (includeImages)
            await ApplyCompanyImagesAsync(conn, companyId, block, ct);
        return block;
    }

    private static async Task ApplyCompanyImagesAsync(NpgsqlConnection conn, Guid companyId, Dictionary<string, object?> company, CancellationToken ct)
    {
        // A missing row leaves images null, and Data then returns an empty string for every image.
        var images = await conn.QuerySingleOrDefaultAsync<ImageRow>(new CommandDefinition(
            @"SELECT logo AS Logo, logo_mime AS LogoMime, header_image AS HeaderImage, header_image_mime AS HeaderImageMime,
       footer_image AS FooterImage, footer_image_mime AS FooterImageMime,
       stamp AS Stamp, stamp_mime AS StampMime, signature AS Signature, signature_mime AS SignatureMime
FROM company WHERE id = @CompanyId",
            new { CompanyId = companyId }, cancellationToken: ct));
        company["logo"] = Data(images?.Logo, images?.LogoMime);
        company["headerImage"] = Data(images?.HeaderImage, images?.HeaderImageMime);
        company["footerImage"] = Data(images?.FooterImage, images?.FooterImageMime);
        company["stamp"] = Data(images?.Stamp, images?.StampMime);
        company["signature"] = Data(images?.Signature, images?.SignatureMime);

        // Stationery is read as raw JSON and parsed by AppSettingsApi.ParsePrintStationery. The
        // hide-identity flag is written as the text "true" or "false", not as a boolean.
        var stationeryJson = await conn.ExecuteScalarAsync<string?>(new CommandDefinition(
            "SELECT value::text FROM app_setting WHERE company_id = @CompanyId AND key = @Key AND NOT is_deleted",
            new { CompanyId = companyId, Key = "print.stationery" }, cancellationToken: ct));
        var stationery = AppSettingsApi.ParsePrintStationery(stationeryJson);
        company["stationeryMode"] = stationery.Mode;
        company["stationeryHeaderMm"] = stationery.HeaderHeightMm;
        company["stationeryFooterMm"] = stationery.FooterHeightMm;
        company["stationeryHeaderPages"] = stationery.HeaderPages;
        company["stationeryHideIdentity"] = stationery.HideCompanyBlock ? "true" : "false";
    }

    /// <summary>The item's <c>extra.custom</c> values by name: strings, numbers and booleans as they are,
    /// anything else blank.</summary>
    internal static Dictionary<string, object?> CustomValues(string? extraJson)
    {
        // Names keep their JSON casing, and a repeated name keeps its last value. A number too
        // large for decimal keeps its raw JSON text, while null, arrays and objects print blank.
        var values = new Dictionary<string, object?>(StringComparer.Ordinal);
        if (string.IsNullOrWhiteSpace(extraJson)) return values;
        try
        {
            using var json = JsonDocument.Parse(extraJson);
            if (json.RootElement.ValueKind != JsonValueKind.Object
                || !json.RootElement.TryGetProperty("custom", out var custom) || custom.ValueKind != JsonValueKind.Object)
                return values;
            foreach (var p in custom.EnumerateObject())
            {
                values[p.Name] = p.Value.ValueKind switch
                {
                    JsonValueKind.String => p.Value.GetString() ?? "",
                    JsonValueKind.Number => p.Value.TryGetDecimal(out var n) ? (object)n : p.Value.GetRawText(),
                    JsonValueKind.True => (object)true,
                    JsonValueKind.False => (object)false,
                    _ => "",
                };
            }
        }
        catch (JsonException)
        {
        }
        return values;
    }

    /// <summary>
    /// Maps each active variable key to its value; a later duplicate key overwrites an earlier one.
    /// </summary>
    internal static async Task<Dictionary<string, object?>> TextVariableValuesAsync(
        NpgsqlConnection conn, Guid companyId, CancellationToken ct)
    {
        var map = new Dictionary<string, object?>(StringComparer.Ordinal);
        try
        {
            // 42P01 is the PostgreSQL undefined-table code. Only that error is swallowed, and
            // every other failure still propagates.
            foreach (var variable in await TextVariablesApi.ActiveAsync(conn, companyId, false, ct))
                map[variable.Key] = variable.Value;
        }
        catch (PostgresException ex) when (ex.SqlState == "42P01")
        {
            // No text-variable table in this database: print without the variables.
        }
        return map;
    }

    /// <summary>
    /// Drops blank entries and repeats that differ only in case, keeping the first spelling and the
    /// original order. For example, "A1", "a1", null and "B2" give "A1, B2".
    /// </summary>
    private static string CompactRefs(IEnumerable<string?> refs) =>
        string.Join(", ", refs.Where(r => !string.IsNullOrWhiteSpace(r)).Select(r => r!).Distinct(StringComparer.OrdinalIgnoreCase));

    /// <summary>
    /// No number gives null. A date is cut to its first ten characters, so a 19-character timestamp
    /// shows only its first ten characters inside the parentheses after the number.
    /// </summary>
    private static string? RefText(string? docNo, string? date) => string.IsNullOrWhiteSpace(docNo)
        ? null
        : docNo + (string.IsNullOrWhiteSpace(date) ? "" : " (" + date!.Substring(0, Math.Min(10, date.Length)) + ")");

    /// <summary>
    /// Reads one string field and trims it. A blank, malformed or non-object JSON, a missing key,
    /// or a non-string value all give an empty string.
    /// </summary>
    internal static string BankPart(string? bankJson, string key)
    {
        if (string.IsNullOrWhiteSpace(bankJson)) return "";
        try
        {
            using var json = JsonDocument.Parse(bankJson);
            return json.RootElement.ValueKind == JsonValueKind.Object
                && json.RootElement.TryGetProperty(key, out var v) && v.ValueKind == JsonValueKind.String
                ? (v.GetString() ?? "").Trim()
                : "";
        }
        catch (JsonException)
        {
            return "";
        }
    }

    /// <summary>
    /// Builds one captioned line per filled field, in fixed order, joined with newlines. For
    /// example, with only bankName and iban filled it gives "Bank: …" and "IBAN: …". Each field
    /// parses the JSON again through BankPart.
    /// </summary>
    internal static string BankBlock(string? bankJson)
    {
        var lines = new List<string>();
        void Add(string caption, string key)
        {
            var part = BankPart(bankJson, key);
            if (part.Length > 0) lines.Add(caption + ": " + part);
        }
        Add("Bank", "bankName");
        Add("Branch", "branch");
        Add("Account no.", "accountNo");
        Add("IBAN", "iban");
        Add("SWIFT", "swift");
        return string.Join("\n", lines);
    }

    /// <summary>
    /// The single-line form joins parts with " · " in the order bank, branch, IBAN, account, SWIFT,
    /// with the account labelled A/C. Unlike BankBlock, values are not trimmed.
    /// </summary>
    internal static string BankLine(string? bankJson)
    {
        if (string.IsNullOrWhiteSpace(bankJson)) return "";
        try
        {
            using var json = JsonDocument.Parse(bankJson);
            // Valid JSON that is not an object, such as a quoted string, is printed as its trimmed
            // raw text, quotes included.
            if (json.RootElement.ValueKind != JsonValueKind.Object) return bankJson.Trim();
            string? Part(string key) =>
                json.RootElement.TryGetProperty(key, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;
            var bankName = Part("bankName");
            var branch = Part("branch");
            var iban = Part("iban");
            var accountNo = Part("accountNo");
            var swift = Part("swift");
            string?[] parts =
            [
                bankName,
                branch,
                string.IsNullOrEmpty(iban) ? null : "IBAN " + iban,
                string.IsNullOrEmpty(accountNo) ? null : "A/C " + accountNo,
                string.IsNullOrEmpty(swift) ? null : "SWIFT " + swift,
            ];
            // Bank and branch print bare, while the other three carry a prefix. Blank parts are
            // dropped, so an object holding only iban gives "IBAN …".
            return string.Join(" · ", parts.Where(p => !string.IsNullOrWhiteSpace(p)));
        }
        catch (JsonException)
        {
            return "";
        }
    }

    private static async Task<List<IReadOnlyDictionary<string, object?>>> JournalLinesAsync(
        NpgsqlConnection conn, Guid companyId, Guid docId, CancellationToken ct)
    {
        // Deleted and reversal entries are left out. Lines are ordered by entry number, then
        // posting time, then id, so ties print in the same order every time.
        var rows = (await conn.QueryAsync<(string Code, string Name, decimal Debit, decimal Credit, string? Narration)>(new CommandDefinition(
            @"SELECT a.code, a.name, g.debit, g.credit, g.narration
FROM gl_entry g
JOIN account a ON a.id = g.account_id
WHERE g.doc_id = @DocId AND g.company_id = @CompanyId AND NOT g.is_deleted AND NOT g.is_reversal
ORDER BY g.entry_no, g.posted_at, g.id",
            new { DocId = docId, CompanyId = companyId }, cancellationToken: ct))).ToList();

        var no = 0;
        // description falls back to the account name when narration is null, while the narration
        // key itself prints blank. lineNo numbers lines from 1 in query order.
        return rows.Select(r => (IReadOnlyDictionary<string, object?>)new Dictionary<string, object?>(StringComparer.Ordinal)
        {
            ["lineNo"] = ++no, ["accountCode"] = r.Code, ["accountName"] = r.Name,
            ["narration"] = r.Narration ?? "", ["description"] = r.Narration ?? r.Name,
            ["debit"] = r.Debit, ["credit"] = r.Credit,
        }).ToList();
    }

    /// <summary>
    /// Returns the first non-blank value, trimmed, or an empty string when all values are blank.
    /// </summary>
    private static string FirstFilled(params string?[] values) => values.FirstOrDefault(v => !string.IsNullOrWhiteSpace(v))?.Trim() ?? "";

    /// <summary>
    /// The dated bilingual line needs both a positive number of term days and a due date. Otherwise
    /// it falls back to the term name, then the term code, then "N days".
    /// </summary>
    private static string DueLine(HeadRow head)
    {
        if (head.PaymentTermsDays > 0 && !string.IsNullOrWhiteSpace(head.DueDate))
        {
            // A due date longer than ten characters is cut to its date part. If it then parses as
            // yyyy-MM-dd it is shown as dd/MM/yyyy; otherwise it prints as stored.
            var dueSource = head.DueDate!.Length >= 10 ? head.DueDate.Substring(0, 10) : head.DueDate!;
            if (DateTime.TryParseExact(dueSource, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var d))
            {
                dueSource = d.ToString("dd/MM/yyyy", CultureInfo.InvariantCulture);
            }
            var days = head.PaymentTermsDays;
            // "day" is singular only for exactly 1, so 30 gives "(30 days)" in English and the
            // Arabic plural word in the Arabic half.
            return $"Due on {dueSource} ({days} {(days == 1 ? "day" : "days")}) / مستحق بتاريخ {dueSource} ({days} {(days == 1 ? "يوم" : "أيام")})";
        }

        // Zero days with no term name or code gives an empty string.
        return FirstFilled(head.PaymentTermName, head.PaymentTermCode, head.PaymentTermsDays > 0 ? $"{head.PaymentTermsDays} days" : "");
    }
}
