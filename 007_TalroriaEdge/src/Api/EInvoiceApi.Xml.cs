/*
 * Reads values out of inbound UBL invoice XML, matches inbound units, tax codes and open
 * goods-receipt lines against the database, and builds outbound invoice or credit note XML for a
 * UAE profile. The lookup queries run on the caller's connection and transaction. The XML readers
 * match elements by local name only, so any namespace prefix is accepted. The outbound path fills
 * in missing TINs and participant addresses from the TRN, merges saved e-invoice settings with the
 * company profile, and lists plain-language problems before a document is sent.
 */
using System.Data.Common;
using System.Security.Cryptography;
using System.Text;
using System.Globalization;
using System.Xml.Linq;
using Dapper;
using Npgsql;
using Talroria.Contracts;
using Talroria.Edge.Security;
using static Microsoft.AspNetCore.Http.Results;
using static Talroria.Edge.Api.EInvoiceApi;

namespace Talroria.Edge.Api;

internal static partial class EInvoiceApi {
    /// <summary>
    /// Matches the trimmed, upper-cased code against either the unit code or its UNECE code, and
    /// prefers the fallback unit when it is among the matches. A blank code becomes "", which
    /// matches any active unit that has no UNECE code. The factor is always 1.
    /// </summary>
    private static async Task<InboundUom> ResolveInboundUomAsync(NpgsqlConnection conn, NpgsqlTransaction tx, string? unitCode, Guid fallbackUomId, CancellationToken ct) {
        var code = NormalizeCodeOrEmpty(unitCode);
        var found = await conn.QuerySingleOrDefaultAsync<InboundUom>(new CommandDefinition("""
SELECT id AS Id, 1::numeric AS Factor
FROM uom
WHERE (code = @Code OR COALESCE(unece_code, '') = @Code)
  AND is_active AND NOT is_deleted
ORDER BY CASE WHEN id = @Fallback THEN 0 ELSE 1 END, code
LIMIT 1
""", new { Code = code, Fallback = fallbackUomId }, tx, cancellationToken: ct));
        // When no unit matches, the fallback id is used with factor 1, so this method always
        // returns a unit.
        return found ?? new InboundUom(fallbackUomId, 1m);
    }

    /// <summary>
    /// A tax code matches on its category or on its rate alone. A row with no category counts as
    /// "Z" at rate 0 and "S" otherwise. For example, rate 5 with a blank category becomes "S", and
    /// any active 5% code qualifies. Unlike the unit lookup, this returns null when nothing
    /// matches.
    /// </summary>
    private static async Task<InboundTax?> ResolveInboundTaxAsync(NpgsqlConnection conn, NpgsqlTransaction tx, decimal rate, string? category, Guid? fallbackTaxId, CancellationToken ct) {
        var cat = NormalizeTaxCategory(category);
        return await conn.QuerySingleOrDefaultAsync<InboundTax>(new CommandDefinition("""
SELECT id AS Id, rate AS Rate
FROM tax_code
WHERE is_active AND NOT is_deleted
  AND (
        COALESCE(tax_category_code, CASE WHEN rate = 0 THEN 'Z' ELSE 'S' END) = @Category
     OR rate = @Rate
  )
ORDER BY CASE WHEN id = @Fallback THEN 0 ELSE 1 END, code
LIMIT 1
""", new { Category = cat, Rate = rate, Fallback = fallbackTaxId }, tx, cancellationToken: ct));
    }

    /// <summary>
    /// Picks the oldest submitted GRN line from this supplier for this item whose unconsumed
    /// quantity covers the whole qty. Quantities are never split across lines: for qty 10, with
    /// lines of 8 and 12 remaining, only the 12 line can match. Returns null when no single line is
    /// large enough.
    /// </summary>
    private static async Task<GrnMatch?> MatchOpenGrnLineAsync(NpgsqlConnection conn, NpgsqlTransaction tx, Guid companyId, Guid supplierId, Guid itemId, decimal qty, CancellationToken ct)
        => await conn.QuerySingleOrDefaultAsync<GrnMatch>(new CommandDefinition("""
SELECT d.id AS SourceDocId, l.id AS SourceLineId
FROM doc_line l
JOIN doc d ON d.id = l.doc_id
WHERE d.company_id = @CompanyId
  AND d.party_id = @SupplierId
  AND d.doc_type = 'GRN'
  AND d.status = 'SUBMITTED'
  AND NOT d.is_deleted
  AND l.item_id = @ItemId
  AND NOT l.is_deleted
  AND l.qty - l.consumed_qty >= @Qty
ORDER BY d.doc_date, d.row_version, l.line_no
LIMIT 1
""", new { CompanyId = companyId, SupplierId = supplierId, ItemId = itemId, Qty = qty }, tx, cancellationToken: ct));

    // ------------------------------------------------------------ reading inbound XML

    private static XElement? FirstDesc(XElement? node, string localName)
        => node?.Descendants().FirstOrDefault(e => e.Name.LocalName == localName);

    /// <summary>
    /// Looks at direct children first and then at all descendants. A direct child that exists but
    /// is empty yields "" rather than falling through to the descendant search.
    /// </summary>
    private static string? Text(XElement? node, string localName)
        => node?.Elements().FirstOrDefault(e => e.Name.LocalName == localName)?.Value.Trim()
           ?? FirstDesc(node, localName)?.Value.Trim();

    /// <summary>
    /// Blank or whitespace text counts as missing, and the exception message is built from label.
    /// </summary>
    private static string RequiredText(XElement? node, string localName, string label)
        => NullIfBlank(Text(node, localName)) ?? throw new InvalidOperationException(label + " is required.");

    /// <summary>
    /// The legal entity's RegistrationName wins over any Name element. The error text always says
    /// supplier, whichever party is passed.
    /// </summary>
    private static string PartyName(XElement? party)
        => NullIfBlank(FirstDesc(FirstDesc(party, "PartyLegalEntity"), "RegistrationName")?.Value)
           ?? NullIfBlank(Text(party, "Name"))
           ?? throw new InvalidOperationException("supplier legal name is required.");

    /// <summary>
    /// Reads CompanyID only under PartyTaxScheme, so a CompanyID elsewhere in the party is ignored.
    /// Returns null when blank.
    /// </summary>
    private static string? PartyTaxId(XElement? party)
        => NullIfBlank(FirstDesc(FirstDesc(party, "PartyTaxScheme"), "CompanyID")?.Value);

    /// <summary>
    /// Uses the invariant culture with NumberStyles.Number, so "1,234.50" parses to 1234.50, but
    /// "1.234,50" fails. Null or blank input also throws.
    /// </summary>
    private static decimal RequiredDecimal(string? raw, string label) {
        if (!decimal.TryParse(raw, NumberStyles.Number, CultureInfo.InvariantCulture, out var value))
            throw new InvalidOperationException(label + " must be numeric.");
        return value;
    }

    /// <summary>
    /// Same parsing rules as RequiredDecimal, but returns fallback instead of throwing.
    /// </summary>
    private static decimal DecimalOrDefault(string? raw, decimal fallback)
        => decimal.TryParse(raw, NumberStyles.Number, CultureInfo.InvariantCulture, out var value) ? value : fallback;

    /// <summary>
    /// Integers only: "3.0" fails and yields fallback.
    /// </summary>
    private static int IntOrDefault(string? raw, int fallback)
        => int.TryParse(raw, NumberStyles.Integer, CultureInfo.InvariantCulture, out var value) ? value : fallback;

    // ------------------------------------------------------------ building the XML

    private static string BuildXml(EInvoiceSettingsDto settings, EInvoiceDoc doc) {
        // The root namespace depends on the document type. The cbc and cac namespaces are shared
        // by both document kinds.
        XNamespace inv = "urn:oasis:names:specification:ubl:schema:xsd:Invoice-2";
        XNamespace cn = "urn:oasis:names:specification:ubl:schema:xsd:CreditNote-2";
        XNamespace cbc = "urn:oasis:names:specification:ubl:schema:xsd:CommonBasicComponents-2";
        XNamespace cac = "urn:oasis:names:specification:ubl:schema:xsd:CommonAggregateComponents-2";
        var h = doc.Header;
        // Only doc type "SR" produces a credit note. Every other type is written as an invoice.
        var isCredit = h.DocType == "SR";
        var ns = isCredit ? cn : inv;
        var id = settings.Identity;
        // LINQ to XML skips null content, so the conditional null children here simply leave out
        // DueDate, payment means and payment terms on credit notes. Type codes follow UNCL1001:
        // 380 is an invoice and 381 is a credit note.
        var root = new XElement(ns + (isCredit ? "CreditNote" : "Invoice"),
            new XAttribute(XNamespace.Xmlns + "cbc", cbc),
            new XAttribute(XNamespace.Xmlns + "cac", cac),
            new XAttribute("profile", "PINT-AE-DRAFT"),
            new XElement(cbc + "CustomizationID", "urn:peppol:pint:ae:billing-1"),
            new XElement(cbc + "ProfileID", "PINT-AE"),
            new XElement(cbc + "ID", h.DocNo),
            new XElement(cbc + "UUID", h.InvoiceUuid),
            new XElement(cbc + "IssueDate", h.DocDate),
            !isCredit && !string.IsNullOrWhiteSpace(h.DueDate) ? new XElement(cbc + "DueDate", h.DueDate) : null,
            new XElement(cbc + (isCredit ? "CreditNoteTypeCode" : "InvoiceTypeCode"), isCredit ? "381" : "380"),
            new XElement(cbc + "DocumentCurrencyCode", h.Currency.Trim()),
            !isCredit ? BuildPaymentMeans(h.PaymentModes, cac, cbc) : null,
            !isCredit ? PaymentTerms(cac, cbc, h.PaymentTermsDays) : null,
            new XElement(cac + "AccountingSupplierParty",
                Party(cac, cbc, id.LegalName, id.Trn, id.Tin, id.PeppolParticipantId, id.EndpointSchemeId, id.EmirateCode, id.CountryCode)),
            new XElement(cac + "AccountingCustomerParty",
                Party(cac, cbc, h.BuyerLegalName, h.BuyerTrn, h.BuyerTin, h.BuyerPeppolParticipantId, h.BuyerEndpointSchemeId, h.BuyerEmirateCode, h.BuyerCountryCode)),
            new XElement(cac + "TaxTotal", Amount(cbc, "TaxAmount", h.VatTotal, h.Currency)),
            new XElement(cac + "LegalMonetaryTotal",
                Amount(cbc, "LineExtensionAmount", h.Taxable, h.Currency),
                Amount(cbc, "TaxExclusiveAmount", h.Taxable, h.Currency),
                Amount(cbc, "TaxInclusiveAmount", h.GrandTotal, h.Currency),
                Amount(cbc, "PayableAmount", h.GrandTotal, h.Currency)));
        // These optional elements are appended after the totals, so they appear in the output
        // after LegalMonetaryTotal and before the lines.
        if (!string.IsNullOrWhiteSpace(h.LpoNo))
            root.Add(new XElement(cac + "OrderReference", new XElement(cbc + "ID", h.LpoNo)));
        if (!string.IsNullOrWhiteSpace(h.Location))
            root.Add(new XElement(cbc + "Note", "Location: " + h.Location));
        // A billing reference is written only for credit notes that carry an original invoice
        // number. The UUID and date inside it are each optional.
        if (isCredit && !string.IsNullOrWhiteSpace(h.OriginalInvoiceNo)) {
            root.Add(new XElement(cac + "BillingReference",
                new XElement(cac + "InvoiceDocumentReference",
                    new XElement(cbc + "ID", h.OriginalInvoiceNo),
                    h.OriginalInvoiceUuid is null ? null : new XElement(cbc + "UUID", h.OriginalInvoiceUuid),
                    string.IsNullOrWhiteSpace(h.OriginalInvoiceDate) ? null : new XElement(cbc + "IssueDate", h.OriginalInvoiceDate))));
        }
        // Lines are added last, in the order doc.Lines yields them.
        foreach (var line in doc.Lines) root.Add(Line(cac, cbc, isCredit, h.Currency, line));
        // SaveOptions.DisableFormatting writes the XML without indentation or line breaks.
        return new XDocument(new XDeclaration("1.0", "utf-8", null), root).ToString(SaveOptions.DisableFormatting);
    }

    /// <summary>
    /// Fills blanks with defaults: emirate "DU", country "AE", and legal name "Unknown". The
    /// schemeID attribute is written only when both a participant id and a scheme are present.
    /// </summary>
    private static XElement Party(XNamespace cac, XNamespace cbc, string? legalName, string? trn, string? tin,
        string? participantId, string? schemeId, string? emirateCode, string? countryCode) {
        var party = new XElement(cac + "Party",
            string.IsNullOrWhiteSpace(participantId) ? null : new XElement(cbc + "EndpointID",
                string.IsNullOrWhiteSpace(schemeId) ? null : new XAttribute("schemeID", schemeId),
                participantId),
            new XElement(cac + "PostalAddress",
                new XElement(cbc + "CountrySubentityCode", string.IsNullOrWhiteSpace(emirateCode) ? "DU" : emirateCode),
                new XElement(cac + "Country", new XElement(cbc + "IdentificationCode", string.IsNullOrWhiteSpace(countryCode) ? "AE" : countryCode))),
            new XElement(cac + "PartyLegalEntity", new XElement(cbc + "RegistrationName", string.IsNullOrWhiteSpace(legalName) ? "Unknown" : legalName)));
        // A TRN is preferred over a TIN for CompanyID. The tax scheme block is left out when both
        // are blank.
        if (!string.IsNullOrWhiteSpace(trn) || !string.IsNullOrWhiteSpace(tin)) {
            party.Add(new XElement(cac + "PartyTaxScheme",
                new XElement(cbc + "CompanyID", string.IsNullOrWhiteSpace(trn) ? tin : trn),
                new XElement(cac + "TaxScheme", new XElement(cbc + "ID", "VAT"))));
        }
        return party;
    }

    /// <summary>
    /// LineExtensionAmount is LineTotal minus VatAmt, so LineTotal is treated as VAT-inclusive. For
    /// example, a total of 105 with VAT of 5 is written as 100.00.
    /// </summary>
    private static XElement Line(XNamespace cac, XNamespace cbc, bool isCredit, string currency, EInvoiceLine line) {
        var el = new XElement(cac + (isCredit ? "CreditNoteLine" : "InvoiceLine"),
            new XElement(cbc + "ID", line.LineNo),
            new XElement(cbc + (isCredit ? "CreditedQuantity" : "InvoicedQuantity"),
                new XAttribute("unitCode", NormalizeUnit(line.UnitCode)),
                line.Qty),
            Amount(cbc, "LineExtensionAmount", line.LineTotal - line.VatAmt, currency),
            new XElement(cac + "Item",
                new XElement(cbc + "Description", line.Description),
                new XElement(cbc + "Name", line.Description),
                new XElement(cac + "ClassifiedTaxCategory",
                    new XElement(cbc + "ID", NormalizeTaxCategory(line.TaxCategoryCode)),
                    new XElement(cbc + "Percent", line.TaxRate),
                    new XElement(cac + "TaxScheme", new XElement(cbc + "ID", "VAT")))),
            new XElement(cac + "Price", Amount(cbc, "PriceAmount", line.Rate, currency)));
        // The seller item id is added inside the Item element, after its tax category.
        if (!string.IsNullOrWhiteSpace(line.ItemCode))
            el.Element(cac + "Item")?.Add(new XElement(cac + "SellersItemIdentification", new XElement(cbc + "ID", line.ItemCode)));
        return el;
    }

    /// <summary>
    /// A value of 0 or less gives "DUE ON RECEIPT", and 30 gives "NET 30 DAYS".
    /// </summary>
    private static XElement PaymentTerms(XNamespace cac, XNamespace cbc, int days)
        => new(cac + "PaymentTerms", new XElement(cbc + "Note", days > 0 ? $"NET {days} DAYS" : "DUE ON RECEIPT"));

    /// <summary>
    /// decimal.Round uses banker's rounding, so 2.345 becomes 2.34 and 2.355 becomes 2.36. The
    /// currency is trimmed and upper-cased for every amount.
    /// </summary>
    private static XElement Amount(XNamespace cbc, string name, decimal value, string currency)
        => new(cbc + name, new XAttribute("currencyID", currency.Trim().ToUpperInvariant()), decimal.Round(value, 2));

    /// <summary>
    /// A blank unit becomes "EA".
    /// </summary>
    private static string NormalizeUnit(string? value)
        => string.IsNullOrWhiteSpace(value) ? "EA" : value.Trim().ToUpperInvariant();

    /// <summary>
    /// A blank category becomes "S", which both the XML writer and the tax lookup rely on.
    /// </summary>
    private static string NormalizeTaxCategory(string? value)
        => string.IsNullOrWhiteSpace(value) ? "S" : value.Trim().ToUpperInvariant();

    private static string NormalizeCodeOrEmpty(string? value)
        => string.IsNullOrWhiteSpace(value) ? "" : value.Trim().ToUpperInvariant();

    private static string? NullIfBlank(string? value)
        => string.IsNullOrWhiteSpace(value) ? null : value.Trim();

    /// <summary>
    /// Returns the SHA-256 hash of the UTF-8 bytes as 64 lowercase hex characters.
    /// </summary>
    private static string Sha256(string content)
        => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(content))).ToLowerInvariant();

    /// <summary>
    /// char.IsDigit also accepts non-ASCII Unicode decimal digits.
    /// </summary>
    private static bool IsDigits(string value, int length)
        => value.Length == length && value.All(char.IsDigit);

    /// <summary>
    /// Always creates the sandbox connector. Missing ASP settings are replaced with empty strings
    /// and a true flag.
    /// </summary>
    private static IAspConnector CreateConnector(EInvoiceSettingsDto settings)
        => new SandboxAspConnector(settings.Asp ?? new EInvoiceAspSettingsDto("", "", "", "", true));

    /// <summary>
    /// Registers three read endpoints and one write endpoint on the supplied route group.
    /// </summary>
    public static void MapTalroriaEInvoiceReadiness(this IEndpointRouteBuilder api) {
        api.MapGet("e-invoices/readiness", ReadinessAsync);
        api.MapGet("e-invoices/invoices", InvoicesAsync);
        api.MapGet("e-invoices/draft/{docId:guid}/xml", DraftXmlAsync);
        api.MapPost("e-invoices/use-company-details", UseCompanyDetailsAsync);
    }

    /// <summary>The TIN is the first 10 digits of a 15-digit TRN — no second number is needed.</summary>
    internal static string? TinFromTrn(string? trn, string? tin = null) {
        // An explicit TIN is used only when it has exactly 10 digits after non-digits are
        // stripped. Otherwise a 15-digit TRN supplies its first 10 digits. For example,
        // "100-123-456-700-003" gives "1001234567". Anything else returns null.
        var digits = new string((tin ?? "").Where(char.IsDigit).ToArray());
        if (digits.Length == 10) return digits;
        var fromTrn = new string((trn ?? "").Where(char.IsDigit).ToArray());
        return fromTrn.Length == 15 ? fromTrn[..10] : null;
    }

    /// <summary>
    /// The standard UAE receiving scheme is 0235, and the e-invoice address is the TIN.
    /// An address set by hand wins over this.
    /// </summary>
    internal static (string? Id, string? Scheme) DeriveParticipant(string? id, string? scheme, string? trn, string? tin) {
        // A blank scheme falls back to UaeEndpointScheme. A hand-set id keeps its scheme, and when
        // no TIN can be derived, both values are null.
        var sch = string.IsNullOrWhiteSpace(scheme) ? UaeEndpointScheme : scheme.Trim();
        if (!string.IsNullOrWhiteSpace(id)) return (id.Trim(), sch);
        var derived = TinFromTrn(trn, tin);
        return derived != null ? (derived, sch) : (null, null);
    }

    /// <summary>
    /// Returns a copy of the header with the participant fields of both parties replaced. The
    /// derived values can be null, which overwrites any earlier values.
    /// </summary>
    private static EInvoiceDocHeader DeriveParticipants(EInvoiceDocHeader h) {
        var (bId, bScheme) = DeriveParticipant(h.BuyerPeppolParticipantId, h.BuyerEndpointSchemeId, h.BuyerTrn, h.BuyerTin);
        var (sId, sScheme) = DeriveParticipant(h.SellerPeppolParticipantId, h.SellerEndpointSchemeId, h.SellerTrn, h.SellerTin);
        return h with { BuyerPeppolParticipantId = bId, BuyerEndpointSchemeId = bScheme, SellerPeppolParticipantId = sId, SellerEndpointSchemeId = sScheme };
    }

    /// <summary>
    /// Dapper's QuerySingleAsync throws unless exactly one company row is found. This query runs
    /// outside any transaction.
    /// </summary>
    private static async Task<CompanyIdentityRow> CompanyIdentityAsync(NpgsqlConnection conn, Guid companyId, CancellationToken ct)
        => await conn.QuerySingleAsync<CompanyIdentityRow>(new CommandDefinition("""
SELECT name AS Name, legal_name AS LegalName, trn AS Trn, tin AS Tin, emirate_code AS EmirateCode,
       address::text AS Address,
       peppol_participant_id AS PeppolParticipantId, endpoint_scheme_id AS EndpointSchemeId
FROM company WHERE id = @CompanyId
""", new { CompanyId = companyId }, cancellationToken: ct));

    /// <summary>
    /// Saved details with the gaps filled in from the company profile — legal name, TRN, emirate.
    /// </summary>
    private static EInvoiceIdentitySettingsDto IdentityFrom(CompanyIdentityRow c, EInvoiceIdentitySettingsDto have) {
        // A saved TRN is kept exactly as typed, while the company TRN is stripped down to digits.
        var trn = !string.IsNullOrWhiteSpace(have.Trn)
            ? have.Trn
            : new string((c.Trn ?? "").Where(char.IsDigit).ToArray());
        // An empty string, not null, is stored when no TIN can be derived.
        var tin = string.IsNullOrWhiteSpace(have.Tin) ? TinFromTrn(c.Trn, c.Tin) ?? "" : have.Tin;
        var (pid, scheme) = DeriveParticipant(
            string.IsNullOrWhiteSpace(have.PeppolParticipantId) ? c.PeppolParticipantId : have.PeppolParticipantId,
            string.IsNullOrWhiteSpace(have.EndpointSchemeId) ? c.EndpointSchemeId : have.EndpointSchemeId,
            trn, tin);
        // An emirate from the company profile overrides the saved one whenever it normalizes to a
        // value. The country is always forced to "AE".
        var emirate = UaeEmirates.Normalize(c.EmirateCode);
        return have with {
            LegalName = string.IsNullOrWhiteSpace(have.LegalName) ? (c.LegalName ?? c.Name) : have.LegalName,
            Trn = trn, Tin = tin,
            PeppolParticipantId = pid ?? have.PeppolParticipantId,
            EndpointSchemeId = scheme ?? have.EndpointSchemeId,
            EmirateCode = emirate ?? have.EmirateCode,
            CountryCode = "AE"
        };
    }

    /// <summary>
    /// When nothing has been saved yet, the merge starts from blank identity settings that default
    /// to emirate "DU" and country "AE".
    /// </summary>
    private static async Task<EInvoiceSettingsDto> WithCompanyIdentityAsync(NpgsqlConnection conn, Guid companyId, EInvoiceSettingsDto saved, CancellationToken ct) {
        var c = await CompanyIdentityAsync(conn, companyId, ct);
        return saved with { Identity = IdentityFrom(c, saved.Identity ?? new("", "", "", "", "", "DU", "AE")).Normalized() };
    }

    // ------------------------------------------------------------ the invoice list

    public static async Task<IResult> InvoicesAsync(int? limit, IEntitlements ent, NpgsqlDataSource db,
        RequestScope scope, CancellationToken ct) {
        // Returns the gate's deny result before opening any connection.
        if (ApiErrors.FeatureGate(ent, Feature.EInvoicing) is { } deny) return deny;
        var companyId = await scope.CompanyIdAsync(ct);
        await using var conn = await db.OpenConnectionAsync(ct);
        // The limit defaults to 100 and is clamped to the range 1–300, so 500 becomes 300 and 0
        // becomes 1.
        return Ok(await BuildInvoiceListAsync(conn, companyId, Math.Clamp(limit ?? 100, 1, 300), ct));
    }

    /// <summary>
    /// Collects every problem rather than stopping at the first, so one call reports all issues
    /// that can be fixed.
    /// </summary>
    private static List<string> PlainProblems(EInvoiceDoc doc) {
        var problems = new List<string>();
        var h = doc.Header;
        if (doc.Lines.Count == 0) problems.Add("The invoice has no lines.");

        // The customer checks form an else-if chain, so at most one customer problem is reported.
        // The name "Cash Customer" counts as having no name.
        if (string.IsNullOrWhiteSpace(h.BuyerLegalName) || h.BuyerLegalName == "Cash Customer")
            problems.Add("The customer has no name on the invoice.");
        else if (string.IsNullOrWhiteSpace(h.BuyerTin) && string.IsNullOrWhiteSpace(h.BuyerTrn))
            problems.Add(PrivateCustomerProblem);
        else if (!string.IsNullOrWhiteSpace(h.BuyerTrn) && !IsDigits(h.BuyerTrn, 15))
            problems.Add("The customer's TRN must be 15 digits.");

        // The seller TRN must be exactly 15 digits, and a blank TRN gives the same message.
        if (string.IsNullOrWhiteSpace(h.SellerTrn) || !IsDigits(h.SellerTrn, 15))
            problems.Add("Your company's TRN is missing or is not 15 digits (Company Profile).");
        if (string.IsNullOrWhiteSpace(h.SellerEmirateCode)) problems.Add("Your company's emirate is not set (Company Profile).");
        foreach (var line in doc.Lines) {
            var cat = NormalizeTaxCategory(line.TaxCategoryCode);
            // Any category outside S, Z, E, O and AE is reported, after blanks default to "S".
            if (cat is not ("S" or "Z" or "E" or "O" or "AE")) problems.Add($"Line {line.LineNo}: the VAT code is not one e-invoicing knows.");
            if (line.Qty <= 0) problems.Add($"Line {line.LineNo}: the quantity must be more than zero.");
            // Recomputes VAT from the net amount, rounding away from zero. For example, a net of
            // 100 at 5% gives 5.00, so a stored VAT of 5.02 differs by 0.02 and is flagged, while
            // 5.01 passes.
            var calc = Math.Round((line.LineTotal - line.VatAmt) * line.TaxRate / 100, 2, MidpointRounding.AwayFromZero);
            if (Math.Abs(calc - line.VatAmt) > 0.01m) problems.Add($"Line {line.LineNo}: the VAT does not match the VAT rate.");
        }
        // Removes repeated messages. Line messages repeat only when two lines share a line number.
        return problems.Distinct().ToList();
    }
}
