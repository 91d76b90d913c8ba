/*
 * Validates the charge lines sent with a purchase ("PI") or sales ("SI") invoice against the
 * company's setup rows, all inside the caller's transaction, and stops at the first invalid charge
 * with a validation result. Expense type, tax code, supplier, payment mode and reverse-charge
 * category are each looked up by code, without regard to case. On a re-save without chargeLines,
 * the charges kept in the document's extra json are read back and validated again. Each valid
 * charge is written to a stored json array. A charge billed on the invoice itself also becomes a
 * CHARGE line plus a matching json entry, filled in step so that entry n belongs to line n.
 * WithCharge and WithStored merge those json pieces into line and document extra json.
 */
using System.Data;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.Json.Nodes;
using Dapper;
using Microsoft.AspNetCore.Http;
using Npgsql;
using Talroria.Contracts;
using Talroria.Edge.Domain;

namespace Talroria.Edge.Api;

/// <summary>Charges (landed and other costs) on a purchase or sales invoice. Each charge is
/// checked against its expense type and, on a purchase only, may be capitalised into stock.
/// A charge billed on the invoice itself becomes an invoice line; every charge is stored
/// with the document so a later save can read it back.</summary>
internal static class DocCharges
{
    /// <summary>
    /// Returns exactly one of a Resolved or a failure result, never both, and checks each charge in
    /// body order before resolving the next.
    /// </summary>
    public static async Task<(Resolved Resolved, IResult? Fail)> ResolveAsync(NpgsqlConnection conn, NpgsqlTransaction tx,
        Guid companyId, Guid userId, string docType, DocSubmitRequest req, Guid? existingDocId, CancellationToken ct)
    {
        var charges = req.ChargeLines;
        // A null list on an existing invoice means keep what was stored. An empty list is
        // different: it resolves to None, whose empty Stored makes WithStored delete "charges".
        if (charges == null && existingDocId is { } existing && docType is "PI" or "SI")
            charges = await ReadStoredAsync(conn, tx, companyId, existing, ct);

        if (charges == null || charges.Count == 0)
            return (Resolved.None, null);

        // The document type is checked only after the empty case, so other document types with no
        // charges still resolve to None.
        if (docType is not ("PI" or "SI"))
            return (null, ApiErrors.Validation($"chargeLines are supported on purchase and sales invoices only, not {docType}."));

        var kind = docType == "PI" ? "PURCHASE" : "SALES";
        var baseCcy = await conn.ExecuteScalarAsync<string>(
            new CommandDefinition("SELECT base_currency FROM company WHERE id = @Id",
                new { Id = companyId }, tx, cancellationToken: ct));
        var chargeItem = await PostingEngine.EnsureChargeItemAsync(conn, tx, companyId, userId, ct);

        var lines = new List<DocSubmitLine>();
        var lineChargeJson = new List<string>();
        var stored = new JsonArray();
        // Keys are compared without case, so "C1" and "c1" count as the same key.
        var keys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var anyCapitalise = false;

        for (var i = 0; i < charges.Count; i++)
        {
            var c = charges[i];
            var at = $"chargeLines[{i}]";

            if (string.IsNullOrWhiteSpace(c.TypeCode))
                return (null, ApiErrors.Validation($"{at}.typeCode is required."));
            if (c.Amount <= 0)
                return (null, ApiErrors.Validation($"{at}.amount must be greater than zero."));

            // The type must belong to this company and match the invoice side: PURCHASE for PI,
            // SALES for SI.
            var type = await conn.QuerySingleOrDefaultAsync<TypeRow>(new CommandDefinition(
                """
SELECT id AS Id, code AS Code, name AS Name, account_id AS AccountId, tax_code_id AS TaxCodeId, vat_recovery AS VatRecovery,
       vat_recovery_pct AS VatRecoveryPct, allocate_to_landed AS AllocateToLanded, alloc_basis AS AllocBasis
FROM expense_type
WHERE company_id = @CompanyId AND kind = @Kind AND upper(code) = upper(@Code) AND is_active AND NOT is_deleted
""",
                new { CompanyId = companyId, Kind = kind, Code = c.TypeCode.Trim() }, tx, cancellationToken: ct));
            if (type == null)
                return (null, ApiErrors.Validation($"{at}.typeCode '{c.TypeCode.Trim()}' is not an active {kind.ToLowerInvariant()} expense type (Settings > Expense Types)."));

            // A blank payer means SAME, a charge billed on this invoice. OTHER and CASH mean
            // another supplier billed it.
            var payer = string.IsNullOrWhiteSpace(c.Payer) ? "SAME" : c.Payer.Trim().ToUpperInvariant();
            if (payer is not ("SAME" or "OTHER" or "CASH"))
                return (null, ApiErrors.Validation($"{at}.payer must be SAME, OTHER or CASH."));
            if (docType == "SI" && payer != "SAME")
                return (null, ApiErrors.Validation($"{at}: a sales charge is always billed on the invoice."));

            // Only a purchase can capitalise. An explicit flag overrides the type's
            // AllocateToLanded, so an SI charge sent with capitalise true still resolves to false.
            var capitalise = docType == "PI" && (c.Capitalise ?? type.AllocateToLanded);
            // The raw basis is checked first. A blank one then takes the type's AllocBasis before
            // being normalised.
            if (!DocumentCharges.IsKnownBasis(c.Basis))
                return (null, ApiErrors.Validation($"{at}.basis must be VALUE, QTY, WEIGHT, VOLUME or EQUAL."));
            var basis = DocumentCharges.NormalizeBasis(string.IsNullOrWhiteSpace(c.Basis) ? type.AllocBasis : c.Basis);

            // A sales charge is always 100. On a purchase, an explicit value wins; otherwise NONE
            // gives 0, PARTIAL gives the type's percentage (for example 40), and any other setting
            // gives 100.
            decimal recoverablePct;
            if (docType == "SI")
                recoverablePct = 100m;
            else if (c.RecoverablePct is { } p)
                recoverablePct = p;
            else
                recoverablePct = type.VatRecovery switch { "NONE" => 0m, "PARTIAL" => type.VatRecoveryPct, _ => 100m };
            // The range check also covers explicit values, so 120 or -5 is rejected.
            if (recoverablePct is < 0m or > 100m)
                return (null, ApiErrors.Validation($"{at}.recoverablePct must be between 0 and 100."));

            TaxRow? tax = null;
            var taxCodeStr = string.IsNullOrWhiteSpace(c.TaxCode) ? null : c.TaxCode.Trim();
            // An explicit tax code is matched by code. Without one, the type's default tax code is
            // fetched by id, and the SQL CASE picks which test applies.
            if (taxCodeStr != null || type.TaxCodeId != null)
            {
                tax = await conn.QuerySingleOrDefaultAsync<TaxRow>(new CommandDefinition(
                    """
SELECT id AS Id, code AS Code, kind AS Kind FROM tax_code
WHERE NOT is_deleted AND is_active AND (CASE WHEN @Code::text IS NULL THEN id = @Id ELSE upper(code) = upper(@Code) END)
""",
                    new { Code = taxCodeStr, Id = type.TaxCodeId }, tx, cancellationToken: ct));
                if (tax == null)
                    return (null, ApiErrors.Validation($"{at}.taxCode '{taxCodeStr}' is not an active tax code."));
            }

            Guid? supplierId = null;
            string? supplierCode = null, supplierName = null;
            Guid? payModeId = null;
            string? payModeCode = null;
            // OTHER needs a supplier; CASH needs a supplier and also a payment mode. The currency,
            // rate and date checks below apply only to these two payers.
            if (payer is "OTHER" or "CASH")
            {
                if (string.IsNullOrWhiteSpace(c.SupplierCode))
                    return (null, ApiErrors.Validation($"{at}.supplierCode is required: who billed the charge."));
                var party = await conn.QuerySingleOrDefaultAsync<(Guid Id, string Code, string Name)?>(new CommandDefinition(
                    """
SELECT id, code, name FROM party
WHERE company_id = @CompanyId AND upper(code) = upper(@Code) AND kind IN ('SUPPLIER', 'BOTH') AND is_active AND NOT is_deleted
""",
                    new { CompanyId = companyId, Code = c.SupplierCode.Trim() }, tx, cancellationToken: ct));
                if (party == null)
                    return (null, ApiErrors.Validation($"{at}.supplierCode '{c.SupplierCode.Trim()}' is not an active supplier."));
                (supplierId, supplierCode, supplierName) = (party.Value.Id, party.Value.Code, party.Value.Name);

                if (payer == "CASH")
                {
                    if (string.IsNullOrWhiteSpace(c.PayModeCode))
                        return (null, ApiErrors.Validation($"{at}.payModeCode is required: how the charge was paid."));
                    var pm = await conn.QuerySingleOrDefaultAsync<(Guid Id, string Code)?>(new CommandDefinition(
                        "SELECT id, code FROM payment_mode WHERE company_id = @CompanyId AND upper(code) = upper(@Code) AND is_active AND NOT is_deleted",
                        new { CompanyId = companyId, Code = c.PayModeCode.Trim() }, tx, cancellationToken: ct));
                    if (pm == null)
                        return (null, ApiErrors.Validation($"{at}.payModeCode '{c.PayModeCode.Trim()}' is not an active payment mode."));
                    (payModeId, payModeCode) = (pm.Value.Id, pm.Value.Code);
                }

                // A blank currency means the company's base currency. A different currency needs a
                // positive rate: with base EUR and currency USD, a null or 0 fxRate fails because
                // "is not > 0" holds for both.
                var currency = string.IsNullOrWhiteSpace(c.Currency) ? baseCcy : c.Currency.Trim().ToUpperInvariant();
                if (!string.Equals(currency, baseCcy, StringComparison.OrdinalIgnoreCase) && c.FxRate is not > 0)
                    return (null, ApiErrors.Validation($"{at}.fxRate is required: the rate to {baseCcy} for a charge in {currency}."));
                // The date is only tested for parsing with the invariant culture. The stored value
                // is the trimmed text as sent.
                if (!string.IsNullOrWhiteSpace(c.Date) && !DateTime.TryParse(c.Date, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out _))
                    return (null, ApiErrors.Validation($"{at}.date is not a date."));
            }

            // A missing key defaults to "c" plus the 1-based position, so the third charge gets
            // "c3". An explicit "c3" on an earlier charge would then collide and fail.
            var key = string.IsNullOrWhiteSpace(c.Key) ? $"c{i + 1}" : c.Key.Trim();
            if (!keys.Add(key))
                return (null, ApiErrors.Validation($"{at}.key '{key}' is used twice."));

            // The expense type's name is used when no description is given.
            var desc = string.IsNullOrWhiteSpace(c.Description) ? type.Name : c.Description.Trim();
            // Ends true once any single charge is capitalised.
            anyCapitalise |= capitalise;

            // A reverse-charge tax on a charge billed on the invoice needs a reverse-charge category.
            string? rcmCategoryCode = null;
            // Only a charge billed on this invoice whose tax code has kind RCM needs a category.
            // When none is given, the company's first active category by code is taken.
            if (payer == "SAME" && string.Equals(tax?.Kind, "RCM", StringComparison.OrdinalIgnoreCase))
            {
                rcmCategoryCode = string.IsNullOrWhiteSpace(c.RcmCategoryCode)
                    ? await conn.ExecuteScalarAsync<string>(new CommandDefinition(
                        "SELECT code FROM rcm_category WHERE company_id = @CompanyId AND is_active AND NOT is_deleted ORDER BY code LIMIT 1",
                        new { CompanyId = companyId }, tx, cancellationToken: ct))
                    : c.RcmCategoryCode.Trim();
                if (rcmCategoryCode == null)
                    return (null, ApiErrors.Validation($"{at}: a reverse-charge charge needs a reverse-charge category (Settings > RCM categories)."));
            }

            // Holds the resolved values, such as the type's own code and the tax code found, under
            // the same names that ReadStoredAsync reads back. A later save therefore rebuilds an
            // equivalent request.
            var stmt = new JsonObject
            {
                ["key"] = key,
                ["typeId"] = type.Id.ToString(),
                ["typeCode"] = type.Code,
                ["typeName"] = type.Name,
                ["accountId"] = type.AccountId.ToString(),
                ["description"] = desc,
                ["amount"] = c.Amount,
                ["taxCode"] = tax?.Code,
                ["taxCodeId"] = tax?.Id.ToString(),
                ["payer"] = payer,
                ["capitalise"] = capitalise,
                ["basis"] = basis,
                ["recoverablePct"] = recoverablePct,
                ["rcmCategoryCode"] = rcmCategoryCode
            };
            // Supplier, payment and currency details are written only for OTHER and CASH, which
            // are also the only payers validated against them.
            if (payer != "SAME")
            {
                // Who billed the charge and how it was settled.
                stmt["supplierId"] = supplierId.ToString();
                stmt["supplierCode"] = supplierCode;
                stmt["supplierName"] = supplierName;
                stmt["supplierInvoiceNo"] = NullIfBlank(c.SupplierInvoiceNo);
                stmt["supplierInvoiceDate"] = NullIfBlank(c.SupplierInvoiceDate);
                stmt["date"] = NullIfBlank(c.Date);
                // Holds the currency as sent, or null when blank, not the base-currency default
                // chosen above.
                stmt["currency"] = NullIfBlank(c.Currency)?.ToUpperInvariant();
                stmt["fxRate"] = c.FxRate;
                stmt["payModeId"] = payModeId?.ToString();
                stmt["payModeCode"] = payModeCode;
            }
            stored.Add(stmt);

            // The line's total equals the charge amount because it is one unit at that price.
            if (payer == "SAME")
            {
                // The charge as a line of the invoice itself.
                lines.Add(new DocSubmitLine(
                    LineKind: "CHARGE",
                    LineText: desc,
                    Qty: 1m,
                    UnitPrice: c.Amount,
                    DocTaxCode: tax?.Code,
                    RcmCategoryCode: rcmCategoryCode));

                // Kept in step with the line just added. "alloc" carries the capitalise decision
                // for that line.
                lineChargeJson.Add(JsonSerializer.Serialize(new
                {
                    charge = new
                    {
                        key,
                        typeId = type.Id,
                        accountId = type.AccountId,
                        alloc = capitalise,
                        basis,
                        recoverablePct
                    }
                }));
            }
        }

        // Lines and LineChargeJson cover only SAME charges, while Stored holds every charge.
        return (new Resolved(lines, lineChargeJson, stored, anyCapitalise), null);
    }

    /// <summary>The charge json merged into a line's extra json as "charge".</summary>
    public static string WithCharge(string lineExtra, string chargeJson)
    {
        var o = JsonNode.Parse(string.IsNullOrWhiteSpace(lineExtra) ? "{}" : lineExtra)?.AsObject() ?? new JsonObject();
        var charge = JsonNode.Parse(chargeJson)?["charge"]?.DeepClone();
        if (charge != null) o["charge"] = charge;
        return o.ToJsonString();
    }

    /// <summary>The stored charges into the document's extra json as "charges", so a later save
    /// can read them back; removed when there are none.</summary>
    public static string WithStored(string extraJson, Resolved resolved)
    {
        // Blank extra json starts as an empty object, and its other properties are kept.
        var o = JsonNode.Parse(string.IsNullOrWhiteSpace(extraJson) ? "{}" : extraJson)?.AsObject() ?? new JsonObject();
        if (resolved.Stored.Count == 0)
            o.Remove("charges");
        else
            o["charges"] = resolved.Stored.DeepClone();
        return o.ToJsonString();
    }

    /// <summary>
    /// Returns null when the document is not found, has no "charges", or holds malformed json.
    /// ResolveAsync then treats the document as having no charges.
    /// </summary>
    private static async Task<List<DocChargeRequest>?> ReadStoredAsync(NpgsqlConnection conn, NpgsqlTransaction tx,
        Guid companyId, Guid docId, CancellationToken ct)
    {
        var js = await conn.ExecuteScalarAsync<string?>(new CommandDefinition(
            "SELECT extra->'charges' FROM doc WHERE id = @Id AND company_id = @CompanyId",
            new { Id = docId, CompanyId = companyId }, tx, cancellationToken: ct));
        if (string.IsNullOrWhiteSpace(js)) return null;
        try
        {
            var list = new List<DocChargeRequest>();
            using var doc = JsonDocument.Parse(js);
            foreach (var e in doc.RootElement.EnumerateArray())
                list.Add(new DocChargeRequest(
                    TypeCode: StringOf("typeCode", e) ?? "",
                    Amount: DecimalOf("amount", e) ?? 0m,
                    Description: StringOf("description", e),
                    TaxCode: StringOf("taxCode", e),
                    Payer: StringOf("payer", e),
                    Capitalise: BoolOf("capitalise", e),
                    Basis: StringOf("basis", e),
                    RecoverablePct: DecimalOf("recoverablePct", e),
                    SupplierCode: StringOf("supplierCode", e),
                    SupplierInvoiceNo: StringOf("supplierInvoiceNo", e),
                    SupplierInvoiceDate: StringOf("supplierInvoiceDate", e),
                    Date: StringOf("date", e),
                    Currency: StringOf("currency", e),
                    FxRate: DecimalOf("fxRate", e),
                    PayModeCode: StringOf("payModeCode", e),
                    Key: StringOf("key", e),
                    RcmCategoryCode: StringOf("rcmCategoryCode", e)));
            return list;
        }
        catch (JsonException) { return null; }
    }

    /// <summary>
    /// Trims a value that has content; blank or null gives null.
    /// </summary>
    private static string? NullIfBlank(string? v) => string.IsNullOrWhiteSpace(v) ? null : v.Trim();

    /// <summary>
    /// Yields a value only for a json string, so a number stored under this name reads as null.
    /// </summary>
    private static string? StringOf(string n, JsonElement e) => e.TryGetProperty(n, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;

    /// <summary>
    /// Yields a value only for a json number, so "12.5" stored as text reads as null.
    /// </summary>
    private static decimal? DecimalOf(string n, JsonElement e) => e.TryGetProperty(n, out var v) && v.ValueKind == JsonValueKind.Number ? v.GetDecimal() : null;

    /// <summary>
    /// Accepts only json true or false; any other kind gives null.
    /// </summary>
    private static bool? BoolOf(string n, JsonElement e) => e.TryGetProperty(n, out var v) && v.ValueKind is JsonValueKind.True or JsonValueKind.False ? v.GetBoolean() : null;

    /// <summary>The resolved charges of a body: their invoice lines and the line json each
    /// carries, in body order. A document without charges resolves to none.</summary>
    internal sealed record Resolved(List<DocSubmitLine> Lines, List<string> LineChargeJson, JsonArray Stored, bool AnyCapitalise)
    {
        /// <summary>
        /// One shared empty instance, returned whenever a document has no charges.
        /// </summary>
        public static Resolved None { get; } = new([], [], new JsonArray(), false);
    }

    /// <summary>
    /// Dapper fills this from the column aliases in the expense_type query.
    /// </summary>
    private sealed class TypeRow
    {
        public Guid Id { get; set; }
        public string Code { get; set; } = "";
        public string Name { get; set; } = "";
        public Guid AccountId { get; set; }
        public Guid? TaxCodeId { get; set; }
        /// <summary>
        /// VatRecovery is read as NONE, PARTIAL, or anything else meaning full recovery;
        /// VatRecoveryPct matters only for PARTIAL.
        /// </summary>
        public string VatRecovery { get; set; } = "FULL";
        public decimal VatRecoveryPct { get; set; } = 100m;
        public bool AllocateToLanded { get; set; }
        public string AllocBasis { get; set; } = "VALUE";
    }

    /// <summary>
    /// Kind is compared with "RCM", ignoring case, to decide whether a reverse-charge category is
    /// needed.
    /// </summary>
    private sealed class TaxRow
    {
        public Guid Id { get; set; }
        public string Code { get; set; } = "";
        public string Kind { get; set; } = "";
    }
}
