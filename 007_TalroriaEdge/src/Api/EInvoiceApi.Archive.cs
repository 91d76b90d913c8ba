/*
 * Handles UAE e-invoicing persistence and parsing: it loads per-company settings and queueable
 * documents from PostgreSQL through Dapper, checks both against the required fields, archives
 * generated, inbound and provider artifacts in einvoice_archive, and turns inbound invoice XML
 * into lines matched to local suppliers and items. Every query is scoped by company_id and skips
 * soft-deleted rows. The transaction-bound methods run on the caller's connection and transaction,
 * so their reads, row lock and archive writes commit or roll back together. Settings and document
 * validators return the first error message found, or null when everything passes.
 */
using System.Data;
using System.Xml;
using System.Xml.Linq;
using Dapper;
using Npgsql;
using Talroria.Contracts;

namespace Talroria.Edge.Api;

internal static partial class EInvoiceApi
{
    /// <summary>
    /// Reads the company's "einvoice.uae" JSON setting and falls back to
    /// EInvoiceSettingsDto.Defaults when the setting is absent, blank, JSON null or malformed. The
    /// result then passes through WithCompanyIdentityAsync. This query runs outside any
    /// transaction.
    /// </summary>
    private static async Task<EInvoiceSettingsDto> LoadSettingsAsync(NpgsqlConnection conn, Guid companyId, CancellationToken ct)
    {
        // ExecuteScalarAsync yields null when no live row exists, and that null takes the Defaults
        // branch below.
        var raw = await conn.ExecuteScalarAsync<string?>(new CommandDefinition(
            """
            SELECT value::text
            FROM app_setting
            WHERE company_id = @CompanyId AND key = @Key AND NOT is_deleted
            """,
            new { CompanyId = companyId, Key = "einvoice.uae" }, cancellationToken: ct));

        EInvoiceSettingsDto parsed;
        try
        {
            // Normalized() is applied only to deserialized settings; Defaults is returned as it
            // is.
            parsed = string.IsNullOrWhiteSpace(raw)
                ? EInvoiceSettingsDto.Defaults
                : (System.Text.Json.JsonSerializer.Deserialize<EInvoiceSettingsDto>(raw, JsonOpts) ?? EInvoiceSettingsDto.Defaults).Normalized();
        }
        catch (System.Text.Json.JsonException)
        {
            // Unparsable stored JSON does not fail the caller; it behaves exactly like a missing
            // setting.
            parsed = EInvoiceSettingsDto.Defaults;
        }

        return await WithCompanyIdentityAsync(conn, companyId, parsed, ct);
    }

    /// <summary>
    /// Checks run in a fixed order and only the first failure is reported. A missing Asp or
    /// Identity block becomes an all-blank record, so the caller gets a field message instead of a
    /// null dereference. Because the blank identity already carries country "AE", it fails on
    /// legalName first.
    /// </summary>
    private static string? ValidateSettings(EInvoiceSettingsDto settings)
    {
        var asp = settings.Asp ?? new EInvoiceAspSettingsDto("", "", "", "", true);
        var identity = settings.Identity ?? new EInvoiceIdentitySettingsDto("", "", "", "", "", "DU", "AE");

        if (string.IsNullOrWhiteSpace(asp.Code))
            return "asp.code is required when UAE e-invoicing is enabled.";
        // Only ParkMode relaxes the base URL requirement here; a future GoLiveDate, which
        // ShouldPark also honours, does not.
        if (!settings.ParkMode && string.IsNullOrWhiteSpace(asp.BaseUrl))
            return "asp.baseUrl is required when park mode is off.";
        if (string.IsNullOrWhiteSpace(identity.LegalName))
            return "identity.legalName is required when UAE e-invoicing is enabled.";
        // Either identifier is enough, but a TRN that is supplied must still pass the 15-digit
        // check that follows.
        if (string.IsNullOrWhiteSpace(identity.Tin) && string.IsNullOrWhiteSpace(identity.Trn))
            return "identity.tin or identity.trn is required when UAE e-invoicing is enabled.";
        if (!string.IsNullOrWhiteSpace(identity.Trn) && !IsDigits(identity.Trn, 15))
            return "identity.trn must contain exactly 15 digits when supplied.";
        if (string.IsNullOrWhiteSpace(identity.PeppolParticipantId))
            return "identity.peppolParticipantId is required when UAE e-invoicing is enabled.";
        if (string.IsNullOrWhiteSpace(identity.EndpointSchemeId))
            return "identity.endpointSchemeId is required when UAE e-invoicing is enabled.";
        // This comparison is exact and case-sensitive, unlike the buyer country check, which
        // ignores case.
        if (identity.CountryCode != "AE")
            return "identity.countryCode must be AE for the UAE e-invoicing profile.";

        return null;
    }

    /// <summary>
    /// Header checks come first, then each line in order. Every message is prefixed with DocNo, and
    /// line messages also carry LineNo. A document with no lines passes the line loop.
    /// </summary>
    private static string? ValidateDocumentForPintAe(EInvoiceDoc doc)
    {
        var h = doc.Header;
        // "Cash Customer" is the fallback name LoadDocForQueueAsync selects when the document has
        // no party or the party has no name, so such documents are rejected here.
        if (string.IsNullOrWhiteSpace(h.BuyerLegalName) || h.BuyerLegalName == "Cash Customer")
            return $"{h.DocNo}: buyer legal name is required for UAE e-invoicing.";
        if (string.IsNullOrWhiteSpace(h.BuyerTin) && string.IsNullOrWhiteSpace(h.BuyerTrn))
            return $"{h.DocNo}: buyer TIN or TRN is required for UAE e-invoicing; B2C simplified invoices are not enabled yet.";
        if (!string.IsNullOrWhiteSpace(h.BuyerTrn) && !IsDigits(h.BuyerTrn, 15))
            return $"{h.DocNo}: buyer TRN must contain exactly 15 digits.";
        if (string.IsNullOrWhiteSpace(h.BuyerPeppolParticipantId))
            return $"{h.DocNo}: buyer Peppol participant ID is required for UAE e-invoicing.";
        if (string.IsNullOrWhiteSpace(h.BuyerEndpointSchemeId))
            return $"{h.DocNo}: buyer endpoint scheme ID is required for UAE e-invoicing.";
        // LoadDocForQueueAsync selects the literal 'AE' for this field.
        if (!string.Equals(h.BuyerCountryCode, "AE", StringComparison.OrdinalIgnoreCase))
            return $"{h.DocNo}: buyer country code must be AE for the UAE e-invoicing profile.";

        foreach (var line in doc.Lines)
        {
            if (line.Qty <= 0)
                return $"{h.DocNo} line {line.LineNo}: quantity must be greater than zero.";
            if (string.IsNullOrWhiteSpace(line.Description))
                return $"{h.DocNo} line {line.LineNo}: description is required.";
            if (string.IsNullOrWhiteSpace(line.UnitCode))
                return $"{h.DocNo} line {line.LineNo}: UNECE unit code is required.";
            var category = NormalizeTaxCategory(line.TaxCategoryCode);
            // The raw code is normalized first, so the allowed set is compared against
            // NormalizeTaxCategory's output.
            if (category is not ("S" or "Z" or "E" or "O" or "AE"))
                return $"{h.DocNo} line {line.LineNo}: tax category must be S, Z, E, O or AE.";
            // The net base is LineTotal minus VatAmt, which treats LineTotal as VAT-inclusive, and
            // the value computed is the expected VAT. Example: LineTotal 105.00, VatAmt 5.00, rate
            // 5 gives 100.00 × 5 / 100 = 5.00, which passes. At rate 0 the expected VAT is 0, so
            // any VatAmt above 0.01 fails.
            var taxable = decimal.Round((line.LineTotal - line.VatAmt) * line.TaxRate / 100m,
                2, MidpointRounding.AwayFromZero);
            if (Math.Abs(taxable - line.VatAmt) > 0.01m)
                return $"{h.DocNo} line {line.LineNo}: VAT amount does not match taxable amount and tax rate.";
        }

        return null;
    }

    /// <summary>
    /// Parks when park mode is on or the go-live date is still after today's server-local date; on
    /// the go-live day itself documents are not parked.
    /// </summary>
    private static bool ShouldPark(EInvoiceSettingsDto settings)
        => settings.ParkMode || (settings.GoLiveDate is { } d && d > DateOnly.FromDateTime(DateTime.Today));

    /// <summary>
    /// Loads the header and then its lines inside the caller's transaction, and returns null when
    /// the document is missing, deleted or owned by another company. With lockRow true, FOR UPDATE
    /// OF d locks only the doc row, not the joined company, party or payment rows, until the
    /// transaction ends. Callers that just read can pass false to skip the lock.
    /// </summary>
    private static async Task<EInvoiceDoc?> LoadDocForQueueAsync(
        NpgsqlConnection conn,
        NpgsqlTransaction tx,
        Guid companyId,
        Guid docId,
        CancellationToken ct,
        bool lockRow = true)
    {
        // The original-invoice fields are filled only when ref_doc_id points at a live SI of the
        // same company. Otherwise they come back null. Payment modes are distinct and sorted,
        // joined by commas, and are an empty string when there are no payments. Dates are cast to
        // text.
        var header = await conn.QuerySingleOrDefaultAsync<EInvoiceDocHeader>(new CommandDefinition(
            """
            SELECT d.id AS Id, d.doc_no AS DocNo, d.doc_type AS DocType, d.doc_date::text AS DocDate,
                   d.status AS Status, d.currency AS Currency, d.invoice_uuid AS InvoiceUuid,
                   d.subtotal AS Subtotal, d.taxable AS Taxable, d.vat_total AS VatTotal,
                   d.grand_total AS GrandTotal, d.lpo_no AS LpoNo, d.lpo_date::text AS LpoDate,
                   d.location AS Location, d.payment_terms_days AS PaymentTermsDays,
                   d.due_date::text AS DueDate, COALESCE(pay.payment_modes, '') AS PaymentModes,
                   od.doc_no AS OriginalInvoiceNo, od.doc_date::text AS OriginalInvoiceDate,
                   od.invoice_uuid AS OriginalInvoiceUuid,
                   COALESCE(c.legal_name, c.name) AS SellerLegalName, c.trn AS SellerTrn,
                   c.tin AS SellerTin, c.peppol_participant_id AS SellerPeppolParticipantId,
                   c.endpoint_scheme_id AS SellerEndpointSchemeId,
                   COALESCE(c.emirate_code, '') AS SellerEmirateCode, c.country AS SellerCountryCode,
                   COALESCE(p.legal_name, p.name, 'Cash Customer') AS BuyerLegalName,
                   p.trn AS BuyerTrn, p.tin AS BuyerTin,
                   p.peppol_participant_id AS BuyerPeppolParticipantId,
                   p.endpoint_scheme_id AS BuyerEndpointSchemeId,
                   COALESCE(p.emirate_code, '') AS BuyerEmirateCode,
                   'AE' AS BuyerCountryCode
            FROM doc d
            JOIN company c ON c.id = d.company_id
            LEFT JOIN party p ON p.id = d.party_id
            LEFT JOIN doc od ON od.id = d.ref_doc_id
                            AND od.company_id = d.company_id
                            AND od.doc_type = 'SI'
                            AND NOT od.is_deleted
            LEFT JOIN LATERAL (
              SELECT string_agg(DISTINCT dp.mode, ',' ORDER BY dp.mode) AS payment_modes
              FROM doc_payment dp
              WHERE dp.doc_id = d.id AND NOT dp.is_deleted
            ) pay ON true
            WHERE d.id = @DocId AND d.company_id = @CompanyId AND NOT d.is_deleted
            """
            + (lockRow ? "\n            FOR UPDATE OF d" : ""),
            new { DocId = docId, CompanyId = companyId },
            transaction: tx, cancellationToken: ct));
        if (header is null) return null;
        // The header returned by DeriveParticipants replaces the one read from the query before
        // the lines are loaded.
        header = DeriveParticipants(header);

        // Lines are filtered by doc_id alone, since the header query already scoped the document
        // to the company. The unit falls back to the unit's own code and then to EA. The tax
        // category falls back from the tax code to the item, then to Z at a zero rate or S
        // otherwise. A line with no tax code gets rate 0.
        var lines = (await conn.QueryAsync<EInvoiceLine>(new CommandDefinition(
            """
            SELECT l.line_no AS LineNo, i.code AS ItemCode, COALESCE(l.description, i.name) AS Description,
                   l.qty AS Qty, COALESCE(u.unece_code, u.code, 'EA') AS UnitCode,
                   l.rate AS Rate, l.vat_amt AS VatAmt, l.line_total AS LineTotal,
                   COALESCE(tc.tax_category_code, i.tax_category_code,
                            CASE WHEN COALESCE(tc.rate, 0) = 0 THEN 'Z' ELSE 'S' END) AS TaxCategoryCode,
                   COALESCE(tc.rate, 0) AS TaxRate
            FROM doc_line l
            JOIN item i ON i.id = l.item_id
            LEFT JOIN uom u ON u.id = l.uom_id
            LEFT JOIN tax_code tc ON tc.id = l.tax_code_id
            WHERE l.doc_id = @DocId AND NOT l.is_deleted
            ORDER BY l.line_no
            """,
            new { DocId = docId }, transaction: tx, cancellationToken: ct))).AsList();

        return new EInvoiceDoc(header, lines);
    }

    /// <summary>
    /// Stores generated XML at most once per company, queue and content hash. A repeat call with
    /// identical XML returns the existing row's id. Changed XML for the same queue gets a new row.
    /// </summary>
    private static async Task<ArchiveStored> EnsureXmlArchiveAsync(
        NpgsqlConnection conn,
        NpgsqlTransaction tx,
        Guid companyId,
        Guid docId,
        Guid userId,
        Guid queueId,
        string xml,
        string hash,
        CancellationToken ct)
    {
        var existing = await conn.QuerySingleOrDefaultAsync<ArchiveStored>(new CommandDefinition(
            """
            SELECT id AS Id, content_hash AS ContentHash
            FROM einvoice_archive
            WHERE company_id = @CompanyId AND queue_id = @QueueId
              AND artifact_type = 'XML' AND content_hash = @Hash AND NOT is_deleted
            """,
            new { CompanyId = companyId, QueueId = queueId, Hash = hash }, transaction: tx, cancellationToken: ct));
        // This fast path returns before any insert when a live row with this hash is already
        // archived.
        if (existing is not null) return existing;

        // This id is used only if the insert below actually adds the row. After a conflict the id
        // returned comes from the re-read.
        var id = Guid.NewGuid();
        await conn.ExecuteAsync(new CommandDefinition(
            """
            INSERT INTO einvoice_archive
                (id, company_id, queue_id, doc_id, artifact_type, content_type, content,
                 content_hash, updated_by)
            VALUES
                (@Id, @CompanyId, @QueueId, @DocId, 'XML', 'application/xml', @Content,
                 @Hash, @UserId)
            ON CONFLICT (company_id, queue_id, artifact_type, content_hash) DO NOTHING
            """,
            new
            {
                Id = id, CompanyId = companyId, QueueId = queueId, DocId = docId,
                Content = xml, Hash = hash, UserId = userId
            }, transaction: tx, cancellationToken: ct));

        // The row is re-read rather than assuming the new id, so an insert skipped by ON CONFLICT
        // (for example, after a concurrent transaction archived the same hash) still returns that
        // row.
        return await conn.QuerySingleAsync<ArchiveStored>(new CommandDefinition(
            """
            SELECT id AS Id, content_hash AS ContentHash
            FROM einvoice_archive
            WHERE company_id = @CompanyId AND queue_id = @QueueId
              AND artifact_type = 'XML' AND content_hash = @Hash AND NOT is_deleted
            ORDER BY archived_at DESC
            LIMIT 1
            """,
            new { CompanyId = companyId, QueueId = queueId, Hash = hash }, transaction: tx, cancellationToken: ct));
    }

    /// <summary>
    /// Same idempotent store as EnsureXmlArchiveAsync, under artifact type INBOUND_XML, but with no
    /// pre-check: it inserts with DO NOTHING and then re-reads. The hash comes from the caller and
    /// is not recomputed here.
    /// </summary>
    private static async Task<ArchiveStored> EnsureInboundArchiveAsync(
        NpgsqlConnection conn,
        NpgsqlTransaction tx,
        Guid companyId,
        Guid docId,
        Guid userId,
        Guid queueId,
        string xml,
        string hash,
        CancellationToken ct)
    {
        var id = Guid.NewGuid();
        await conn.ExecuteAsync(new CommandDefinition(
            """
            INSERT INTO einvoice_archive
                (id, company_id, queue_id, doc_id, artifact_type, content_type, content,
                 content_hash, updated_by)
            VALUES
                (@Id, @CompanyId, @QueueId, @DocId, 'INBOUND_XML', 'application/xml', @Content,
                 @Hash, @UserId)
            ON CONFLICT (company_id, queue_id, artifact_type, content_hash) DO NOTHING
            """,
            new
            {
                Id = id,
                CompanyId = companyId,
                QueueId = queueId,
                DocId = docId,
                Content = xml,
                Hash = hash,
                UserId = userId
            }, transaction: tx, cancellationToken: ct));

        return await conn.QuerySingleAsync<ArchiveStored>(new CommandDefinition(
            """
            SELECT id AS Id, content_hash AS ContentHash
            FROM einvoice_archive
            WHERE company_id = @CompanyId AND queue_id = @QueueId
              AND artifact_type = 'INBOUND_XML' AND content_hash = @Hash AND NOT is_deleted
            ORDER BY archived_at DESC
            LIMIT 1
            """,
            new { CompanyId = companyId, QueueId = queueId, Hash = hash }, transaction: tx, cancellationToken: ct));
    }

    /// <summary>
    /// Archives any provider artifact under a caller-chosen type, hashing the content itself with
    /// Sha256. On a repeat of the same content, an existing provider_msg_id is kept and only filled
    /// when it was null, while updated_by always takes the latest user.
    /// </summary>
    private static async Task<ArchiveStored> EnsureArtifactArchiveAsync(
        NpgsqlConnection conn,
        NpgsqlTransaction tx,
        Guid companyId,
        Guid docId,
        Guid userId,
        Guid queueId,
        string artifactType,
        string contentType,
        string content,
        string providerMessageId,
        CancellationToken ct)
    {
        var hash = Sha256(content);
        var id = Guid.NewGuid();
        await conn.ExecuteAsync(new CommandDefinition(
            """
            INSERT INTO einvoice_archive
                (id, company_id, queue_id, doc_id, artifact_type, content_type, content,
                 content_hash, provider_msg_id, updated_by)
            VALUES
                (@Id, @CompanyId, @QueueId, @DocId, @ArtifactType, @ContentType, @Content,
                 @Hash, @ProviderMessageId, @UserId)
            ON CONFLICT (company_id, queue_id, artifact_type, content_hash) DO UPDATE
              SET provider_msg_id = COALESCE(einvoice_archive.provider_msg_id, EXCLUDED.provider_msg_id),
                  updated_by = EXCLUDED.updated_by
            """,
            new
            {
                Id = id,
                CompanyId = companyId,
                QueueId = queueId,
                DocId = docId,
                ArtifactType = artifactType,
                ContentType = contentType,
                Content = content,
                Hash = hash,
                ProviderMessageId = providerMessageId,
                UserId = userId
            }, transaction: tx, cancellationToken: ct));

        // The id tie-break makes the chosen row stable when archived_at values are equal.
        return await conn.QuerySingleAsync<ArchiveStored>(new CommandDefinition(
            """
            SELECT id AS Id, content_hash AS ContentHash
            FROM einvoice_archive
            WHERE company_id = @CompanyId AND queue_id = @QueueId
              AND artifact_type = @ArtifactType AND content_hash = @Hash AND NOT is_deleted
            ORDER BY archived_at DESC, id
            LIMIT 1
            """,
            new { CompanyId = companyId, QueueId = queueId, ArtifactType = artifactType, Hash = hash }, transaction: tx, cancellationToken: ct));
    }

    /// <summary>
    /// Parses an inbound invoice or credit note and reports every problem as
    /// InvalidOperationException. The lambdas here match on element local names, so namespace
    /// prefixes do not affect what they find. Whitespace is preserved while parsing, and trimming
    /// happens per field below.
    /// </summary>
    private static InboundInvoice ParseInboundInvoice(string xml)
    {
        XDocument doc;
        try
        {
            doc = XDocument.Parse(xml, LoadOptions.PreserveWhitespace);
        }
        catch (Exception ex) when (ex is XmlException or ArgumentException)
        {
            // XML and argument errors are rethrown under the same exception type as the validation
            // errors below, so callers handle a single kind of failure.
            throw new InvalidOperationException("XML could not be parsed: " + ex.Message);
        }

        var root = doc.Root ?? throw new InvalidOperationException("XML root is missing.");
        var invoiceNo = RequiredText(root, "ID", "invoice ID");
        var issueDate = Text(root, "IssueDate");
        var currency = Text(root, "DocumentCurrencyCode");
        // A missing currency defaults to AED, and any value is trimmed and upper-cased before the
        // length check, so " usd " becomes "USD" and "EURO" is rejected.
        if (string.IsNullOrWhiteSpace(currency)) currency = "AED";
        currency = currency.Trim().ToUpperInvariant();
        if (currency.Length != 3)
            throw new InvalidOperationException("DocumentCurrencyCode must be a 3-letter ISO code.");

        // Takes the first Party element found under the first AccountingSupplierParty.
        var supplier = FirstDesc(root, "AccountingSupplierParty")?.Descendants().FirstOrDefault(e => e.Name.LocalName == "Party")
            ?? throw new InvalidOperationException("AccountingSupplierParty is required.");
        var supplierLegalName = PartyName(supplier);
        var supplierTin = PartyTaxId(supplier);
        // TRN and TIN are both set from the one value PartyTaxId returns, so supplier matching can
        // hit on either column.
        var supplierTrn = supplierTin;
        var uuidText = Text(root, "UUID");
        // A missing or malformed UUID yields null instead of an error.
        Guid? uuid = Guid.TryParse(uuidText, out var parsedUuid) ? parsedUuid : null;

        // Both invoice and credit-note lines are collected from anywhere in the tree, in document
        // order. A document with neither is rejected.
        var rawLines = root.Descendants()
            .Where(e => e.Name.LocalName is "InvoiceLine" or "CreditNoteLine")
            .ToList();
        if (rawLines.Count == 0)
            throw new InvalidOperationException("At least one InvoiceLine is required.");

        var lines = new List<InboundLine>();
        foreach (var raw in rawLines)
        {
            var lineNo = IntOrDefault(Text(raw, "ID"), lines.Count + 1);
            var qtyEl = raw.Descendants().FirstOrDefault(e => e.Name.LocalName is "InvoicedQuantity" or "CreditedQuantity")
                ?? throw new InvalidOperationException($"line {lineNo}: quantity is required.");
            var qty = RequiredDecimal(qtyEl.Value, $"line {lineNo}: quantity");
            // A quantity with no unitCode attribute is recorded in EA.
            var unitCode = qtyEl.Attribute("unitCode")?.Value ?? "EA";
            var priceAmount = RequiredDecimal(FirstDesc(raw, "Price")?.Descendants()
                .FirstOrDefault(e => e.Name.LocalName == "PriceAmount")?.Value,
                $"line {lineNo}: price amount");
            var item = FirstDesc(raw, "Item")
                ?? throw new InvalidOperationException($"line {lineNo}: Item is required.");
            // The description falls back from Description to Name and then to "Imported line N",
            // so every line ends up with a non-blank description.
            var description = Text(item, "Description");
            if (string.IsNullOrWhiteSpace(description)) description = Text(item, "Name");
            if (string.IsNullOrWhiteSpace(description)) description = $"Imported line {lineNo}";
            var itemCode = FirstDesc(item, "SellersItemIdentification")
                ?.Descendants().FirstOrDefault(e => e.Name.LocalName == "ID")?.Value;
            var tax = FirstDesc(item, "ClassifiedTaxCategory");
            var categoryCode = Text(tax, "ID");
            // A missing or unparsable Percent gives a tax rate of 0.
            var taxRate = DecimalOrDefault(Text(tax, "Percent"), 0m);
            lines.Add(new InboundLine(lineNo, NullIfBlank(itemCode), description.Trim(), qty,
                unitCode.Trim(), priceAmount, categoryCode, taxRate));
        }

        return new InboundInvoice(invoiceNo, uuid, issueDate, currency, supplierLegalName,
            supplierTrn, supplierTin, lines);
    }

    /// <summary>
    /// Tries the explicit supplier code first, then falls back to matching by tax number or name.
    /// Only active SUPPLIER or BOTH parties qualify. Returns null when nothing matches.
    /// </summary>
    private static async Task<InboundSupplier?> ResolveInboundSupplierAsync(
        NpgsqlConnection conn,
        NpgsqlTransaction tx,
        Guid companyId,
        string? supplierCode,
        InboundInvoice invoice,
        CancellationToken ct)
    {
        if (!string.IsNullOrWhiteSpace(supplierCode))
        {
            // The code is trimmed and upper-cased before matching. Dapper's QuerySingleOrDefault
            // throws if more than one party shares the code.
            var byCode = await conn.QuerySingleOrDefaultAsync<InboundSupplier>(new CommandDefinition(
                """
                SELECT id AS Id, code AS Code, name AS Name
                FROM party
                WHERE company_id = @CompanyId AND code = @Code
                  AND kind IN ('SUPPLIER','BOTH') AND is_active AND NOT is_deleted
                """,
                new { CompanyId = companyId, Code = supplierCode.Trim().ToUpperInvariant() },
                transaction: tx, cancellationToken: ct));
            if (byCode is not null) return byCode;
        }

        // NULLIF turns an empty TRN or TIN into NULL, so a blank identifier never matches parties
        // whose column is also blank. Tax-number matches rank ahead of name matches, then ties go
        // to the lowest code, so LIMIT 1 picks a single party.
        return await conn.QuerySingleOrDefaultAsync<InboundSupplier>(new CommandDefinition(
            """
            SELECT id AS Id, code AS Code, name AS Name
            FROM party
            WHERE company_id = @CompanyId
              AND kind IN ('SUPPLIER','BOTH') AND is_active AND NOT is_deleted
              AND (
                    (NULLIF(@Trn, '') IS NOT NULL AND trn = @Trn)
                 OR (NULLIF(@Tin, '') IS NOT NULL AND tin = @Tin)
                 OR lower(name) = lower(@Name)
                 OR lower(COALESCE(legal_name, '')) = lower(@Name)
              )
            ORDER BY CASE WHEN (NULLIF(@Trn, '') IS NOT NULL AND trn = @Trn)
                            OR (NULLIF(@Tin, '') IS NOT NULL AND tin = @Tin)
                          THEN 0 ELSE 1 END,
                     code
            LIMIT 1
            """,
            new
            {
                CompanyId = companyId,
                Trn = invoice.SupplierTrn ?? "",
                Tin = invoice.SupplierTin ?? "",
                Name = invoice.SupplierLegalName
            }, transaction: tx, cancellationToken: ct));
    }

    /// <summary>
    /// Finds one active item by exact code or case-insensitive name, preferring a code match and
    /// then the lowest code. Returns null when neither matches.
    /// </summary>
    private static async Task<InboundItem?> ResolveInboundItemAsync(
        NpgsqlConnection conn,
        NpgsqlTransaction tx,
        Guid companyId,
        string? itemCode,
        string description,
        CancellationToken ct)
    {
        // An empty code from NormalizeCodeOrEmpty disables the code branch, leaving only the name
        // match.
        return await conn.QuerySingleOrDefaultAsync<InboundItem>(new CommandDefinition(
            """
            SELECT id AS Id, code AS Code, name AS Name, base_uom AS BaseUomId, vat_code_id AS VatCodeId
            FROM item
            WHERE company_id = @CompanyId AND is_active AND NOT is_deleted
              AND (
                    (NULLIF(@Code, '') IS NOT NULL AND code = @Code)
                 OR lower(name) = lower(@Description)
              )
            ORDER BY CASE WHEN code = @Code THEN 0 ELSE 1 END, code
            LIMIT 1
            """,
            new
            {
                CompanyId = companyId,
                Code = NormalizeCodeOrEmpty(itemCode),
                Description = description.Trim()
            }, transaction: tx, cancellationToken: ct));
    }
}
