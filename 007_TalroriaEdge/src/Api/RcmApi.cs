/*
 * Serves HTTP handlers that maintain RCM categories and party declarations, decide whether RCM
 * applies to one item line, and report a register of RCM VAT entries, all against PostgreSQL
 * through Dapper. Each public handler checks the VAT feature gate first, then validates and
 * normalizes its input: codes are trimmed and upper-cased, and dates must be exactly yyyy-MM-dd.
 * After that it resolves the company from the request scope and opens a connection. The two save
 * handlers write one row inside a transaction, commit, and then reload the list through the shared
 * loaders, so the response shows what was stored. The private row classes are Dapper targets whose
 * property names match the SQL column aliases, and they are mapped onto contract DTOs with dates
 * turned back into yyyy-MM-dd strings.
 */
using System.Globalization;
using Dapper;
using Npgsql;
using Talroria.Contracts;
using Talroria.Edge;

namespace Talroria.Edge.Api;

internal static class RcmApi
{
    /// <summary>
    /// Dapper target for the category list query. ItemCount counts only non-deleted items whose own
    /// rcm_category_id points here, so items that reach the category only through their item group
    /// are not counted.
    /// </summary>
    private sealed class RcmCategoryRow
    {
        public Guid Id { get; set; }
        public string Code { get; set; } = "";
        public string Name { get; set; } = "";
        public string? NameAr { get; set; }
        public string LegalRef { get; set; } = "";
        public DateTime EffectiveFrom { get; set; }
        public DateTime? EffectiveTo { get; set; }
        public bool AppliesSales { get; set; }
        public bool AppliesPurchase { get; set; }
        public bool RequiresDeclaration { get; set; }
        public bool ExcludeZeroRatedExport { get; set; }
        public string StatementEn { get; set; } = "";
        public string StatementAr { get; set; } = "";
        public string TaxCode { get; set; } = "";
        public short? VatBoxSupply { get; set; }
        public short? VatBoxInput { get; set; }
        public bool IsActive { get; set; }
        public int ItemCount { get; set; }
    }

    /// <summary>
    /// Declaration as listed, with party and category codes taken from joins rather than stored
    /// ids.
    /// </summary>
    private sealed class RcmDeclarationRow
    {
        public Guid Id { get; set; }
        public string PartyCode { get; set; } = "";
        public string PartyName { get; set; } = "";
        public string CategoryCode { get; set; } = "";
        public string Direction { get; set; } = "";
        public string Purpose { get; set; } = "";
        public DateTime ValidFrom { get; set; }
        public DateTime? ValidTo { get; set; }
        public string? DocumentName { get; set; }
        public DateTime? VerifiedOn { get; set; }
        public string Status { get; set; } = "";
        public string? Notes { get; set; }
    }

    /// <summary>
    /// Item facts used by evaluation. CategoryId is already the item's own category or, when that
    /// is null, its group's.
    /// </summary>
    private sealed class RcmItemRow
    {
        public Guid ItemId { get; set; }
        public bool RcmExcluded { get; set; }
        public Guid? CategoryId { get; set; }
    }

    /// <summary>
    /// Party fields needed by evaluation. Trn is nullable because it is checked against IsValidTrn
    /// rather than assumed present.
    /// </summary>
    private sealed class RcmPartyRow
    {
        public Guid Id { get; set; }
        public string Code { get; set; } = "";
        public string? Trn { get; set; }
    }

    /// <summary>
    /// The subset of a category that evaluation needs, with TaxCode resolved to the tax code's text
    /// through a join.
    /// </summary>
    private sealed class RcmEvalCategory
    {
        public Guid Id { get; set; }
        public string Code { get; set; } = "";
        public bool AppliesSales { get; set; }
        public bool AppliesPurchase { get; set; }
        public bool RequiresDeclaration { get; set; }
        public bool ExcludeZeroRatedExport { get; set; }
        public DateTime EffectiveFrom { get; set; }
        public DateTime? EffectiveTo { get; set; }
        public string StatementEn { get; set; } = "";
        public string StatementAr { get; set; } = "";
        public string TaxCode { get; set; } = "";
    }

    /// <summary>
    /// One register line as read from SQL. Date is already text from to_char. VoucherType is an
    /// empty string when the document's extra JSON has no voucherType key, so comparisons on it
    /// never see null.
    /// </summary>
    private sealed class RcmRegisterRaw
    {
        public string Date { get; set; } = "";
        public string DocNo { get; set; } = "";
        public string DocType { get; set; } = "";
        public string? PartyCode { get; set; }
        public string? PartyName { get; set; }
        public string Direction { get; set; } = "";
        public string? CategoryCode { get; set; }
        public string TaxCode { get; set; } = "";
        public short? Box { get; set; }
        public decimal Taxable { get; set; }
        public decimal Vat { get; set; }
        public string VoucherType { get; set; } = "";
    }

    /// <summary>
    /// Returns every non-deleted category of the company, active ones first and then by code.
    /// </summary>
    public static async Task<IResult> ListCategoriesAsync(
        IEntitlements ent, NpgsqlDataSource db, RequestScope scope, CancellationToken ct)
    {
        // A non-null gate result means the VAT feature is unavailable. It is returned unchanged
        // before any database work; every public handler starts with the same check.
        if (ApiErrors.FeatureGate(ent, Feature.Vat) is { } gate)
        {
            return gate;
        }

        var companyId = await scope.CompanyIdAsync(ct);
        await using var conn = await db.OpenConnectionAsync(ct);
        var categories = await LoadCategoriesAsync(conn, null, companyId, ct);
        return Results.Ok(categories);
    }

    /// <summary>
    /// Upserts a category keyed on company and code. Saving an existing code overwrites every
    /// column and also revives a row that was soft-deleted.
    /// </summary>
    public static async Task<IResult> SaveCategoryAsync(
        RcmCategorySaveRequest req, IEntitlements ent, NpgsqlDataSource db, RequestScope scope, CancellationToken ct)
    {
        if (ApiErrors.FeatureGate(ent, Feature.Vat) is { } gate)
        {
            return gate;
        }

        // NormalizeCode turns null or blank into null, so a whitespace-only code fails here, while
        // " elec " is stored as "ELEC".
        var code = NormalizeCode(req.Code);
        if (code is null)
        {
            return ApiErrors.Validation("code is required.");
        }

        if (string.IsNullOrWhiteSpace(req.Name))
        {
            return ApiErrors.Validation("name is required.");
        }

        if (string.IsNullOrWhiteSpace(req.LegalRef))
        {
            return ApiErrors.Validation("legalRef is required.");
        }

        // TryDate accepts only the exact yyyy-MM-dd form, so single-digit months, slashes or
        // trailing times are all rejected.
        if (!TryDate(req.EffectiveFrom, out var effectiveFrom))
        {
            return ApiErrors.Validation("effectiveFrom must be YYYY-MM-DD.");
        }

        // A blank effectiveTo means the category is open-ended, and it is stored as NULL.
        DateOnly? effectiveTo = null;
        if (!string.IsNullOrWhiteSpace(req.EffectiveTo))
        {
            if (!TryDate(req.EffectiveTo, out var value))
            {
                return ApiErrors.Validation("effectiveTo must be YYYY-MM-DD.");
            }

            effectiveTo = value;
        }

        // Only a strictly earlier end is rejected. Equal dates give a window that lasts a single
        // day.
        if (effectiveTo is { } validTo && validTo < effectiveFrom)
        {
            return ApiErrors.Validation("effectiveTo cannot be before effectiveFrom.");
        }

        var companyId = await scope.CompanyIdAsync(ct);
        var userId = await scope.UserIdAsync(ct);
        await using var conn = await db.OpenConnectionAsync(ct);
        // The tax code lookup and the upsert share this transaction, so the id checked is the id
        // written.
        await using var tx = await conn.BeginTransactionAsync(ct);

        // The tax code is matched by code alone, without a company filter, and must be of kind
        // RCM, active and not deleted. A blank req.TaxCode falls back to "RCM-ELEC".
        const string taxSql = """
SELECT id FROM tax_code
WHERE code = @Code AND kind = 'RCM' AND is_active AND NOT is_deleted
""";
        var taxCodeId = await conn.ExecuteScalarAsync<Guid?>(new CommandDefinition(
            taxSql, new { Code = NormalizeCode(req.TaxCode) ?? "RCM-ELEC" }, tx, cancellationToken: ct));
        if (taxCodeId is null)
        {
            return ApiErrors.Validation($"taxCode '{req.TaxCode}' is not an active RCM tax code.");
        }

        // When the company and code already exist, the row is updated in place. is_deleted is
        // reset to false and updated_at is set to now(), while company_id and code stay as they
        // were.
        const string sql = """
INSERT INTO rcm_category
  (company_id, code, name, name_ar, legal_ref, effective_from, effective_to,
   applies_sales, applies_purchase, requires_declaration, exclude_zero_rated_export,
   statement_en, statement_ar, tax_code_id, vat_box_supply, vat_box_input, is_active, updated_by)
VALUES
  (@CompanyId, @Code, @Name, @NameAr, @LegalRef, @EffectiveFrom::date, @EffectiveTo::date,
   @AppliesSales, @AppliesPurchase, @RequiresDeclaration, @ExcludeZeroRatedExport,
   @StatementEn, @StatementAr, @TaxCodeId, @VatBoxSupply, @VatBoxInput, @IsActive, @UserId)
ON CONFLICT (company_id, code) DO UPDATE
SET name = EXCLUDED.name,
    name_ar = EXCLUDED.name_ar,
    legal_ref = EXCLUDED.legal_ref,
    effective_from = EXCLUDED.effective_from,
    effective_to = EXCLUDED.effective_to,
    applies_sales = EXCLUDED.applies_sales,
    applies_purchase = EXCLUDED.applies_purchase,
    requires_declaration = EXCLUDED.requires_declaration,
    exclude_zero_rated_export = EXCLUDED.exclude_zero_rated_export,
    statement_en = EXCLUDED.statement_en,
    statement_ar = EXCLUDED.statement_ar,
    tax_code_id = EXCLUDED.tax_code_id,
    vat_box_supply = EXCLUDED.vat_box_supply,
    vat_box_input = EXCLUDED.vat_box_input,
    is_active = EXCLUDED.is_active,
    updated_by = EXCLUDED.updated_by,
    updated_at = now(),
    is_deleted = false
""";
        // The anonymous object's member names bind to the @ parameters. Dates go in as yyyy-MM-dd
        // strings and are cast with ::date in the SQL.
        await conn.ExecuteAsync(new CommandDefinition(sql, new
        {
            CompanyId = companyId,
            Code = code,
            Name = req.Name.Trim(),
            NameAr = NullIfBlank(req.NameAr),
            LegalRef = req.LegalRef.Trim(),
            EffectiveFrom = Date(effectiveFrom),
            EffectiveTo = effectiveTo is null ? null : Date(effectiveTo.Value),
            req.AppliesSales,
            req.AppliesPurchase,
            req.RequiresDeclaration,
            req.ExcludeZeroRatedExport,
            StatementEn = string.IsNullOrWhiteSpace(req.StatementEn)
                ? "The recipient is required to account for tax under the reverse charge mechanism."
                : req.StatementEn.Trim(),
            StatementAr = string.IsNullOrWhiteSpace(req.StatementAr)
                ? "The recipient is required to account for tax under the reverse charge mechanism."
                : req.StatementAr.Trim(),
            TaxCodeId = taxCodeId,
            req.VatBoxSupply,
            req.VatBoxInput,
            req.IsActive,
            UserId = userId
        }, tx, cancellationToken: ct));

        // The transaction is committed before the reload, and the reload runs without a
        // transaction on the same connection.
        await tx.CommitAsync(ct);
        var categories = await LoadCategoriesAsync(conn, null, companyId, ct);
        // The reload returns non-deleted rows only, and the upsert has just cleared is_deleted for
        // this code. Because ON CONFLICT keys on company and code, Single finds exactly one match.
        return Results.Ok(categories.Single(c => c.Code == code));
    }

    /// <summary>
    /// A blank or missing partyCode becomes null, which the loader treats as "all parties".
    /// </summary>
    public static async Task<IResult> ListDeclarationsAsync(
        string? partyCode, IEntitlements ent, NpgsqlDataSource db, RequestScope scope, CancellationToken ct)
    {
        if (ApiErrors.FeatureGate(ent, Feature.Vat) is { } gate)
        {
            return gate;
        }

        var companyId = await scope.CompanyIdAsync(ct);
        await using var conn = await db.OpenConnectionAsync(ct);
        var declarations = await LoadDeclarationsAsync(conn, null, companyId, NormalizeCode(partyCode), ct);
        return Results.Ok(declarations);
    }

    /// <summary>
    /// Always inserts a new declaration row rather than upserting, so saving the same party and
    /// category twice stores two rows. The caller is recorded as the verifier, and verified_on
    /// comes from the database function talroria_local_today().
    /// </summary>
    public static async Task<IResult> SaveDeclarationAsync(
        RcmDeclarationSaveRequest req, IEntitlements ent, NpgsqlDataSource db, RequestScope scope, CancellationToken ct)
    {
        if (ApiErrors.FeatureGate(ent, Feature.Vat) is { } gate)
        {
            return gate;
        }

        // All fields are normalized first, then checked in a fixed order: party, category,
        // direction, purpose, status, then dates. The first failure decides the error message.
        var partyCode = NormalizeCode(req.PartyCode);
        var categoryCode = NormalizeCode(req.CategoryCode);
        var direction = NormalizeEnum(req.Direction, "RECEIVED", "ISSUED");
        var purpose = NormalizeEnum(req.Purpose, "RESELL", "MANUFACTURE");
        // NormalizeEnum returns null for both missing and unknown values, so status has no default
        // and must be sent.
        var status = NormalizeEnum(req.Status, "ACTIVE", "EXPIRED", "REVOKED");
        if (partyCode is null)
        {
            return ApiErrors.Validation("partyCode is required.");
        }

        if (categoryCode is null)
        {
            return ApiErrors.Validation("categoryCode is required.");
        }

        if (direction is null)
        {
            return ApiErrors.Validation("direction must be RECEIVED or ISSUED.");
        }

        if (purpose is null)
        {
            return ApiErrors.Validation("purpose must be RESELL or MANUFACTURE.");
        }

        if (status is null)
        {
            return ApiErrors.Validation("status must be ACTIVE, EXPIRED or REVOKED.");
        }

        if (!TryDate(req.ValidFrom, out var validFrom))
        {
            return ApiErrors.Validation("validFrom must be YYYY-MM-DD.");
        }

        DateOnly? validTo = null;
        if (!string.IsNullOrWhiteSpace(req.ValidTo))
        {
            if (!TryDate(req.ValidTo, out var value))
            {
                return ApiErrors.Validation("validTo must be YYYY-MM-DD.");
            }

            validTo = value;
        }

        if (validTo is { } toDate && toDate < validFrom)
        {
            return ApiErrors.Validation("validTo cannot be before validFrom.");
        }

        var companyId = await scope.CompanyIdAsync(ct);
        var userId = await scope.UserIdAsync(ct);
        await using var conn = await db.OpenConnectionAsync(ct);
        await using var tx = await conn.BeginTransactionAsync(ct);

        // The party must belong to this company and be active and not deleted; otherwise the save
        // stops with a validation error.
        const string partySql = "SELECT id FROM party WHERE company_id = @CompanyId AND code = @Code AND is_active AND NOT is_deleted";
        var partyId = await conn.ExecuteScalarAsync<Guid?>(new CommandDefinition(
            partySql, new { CompanyId = companyId, Code = partyCode }, tx, cancellationToken: ct));
        if (partyId is null)
        {
            return ApiErrors.Validation($"partyCode '{partyCode}' is not active.");
        }

        // The category must likewise be active within the company, so a deactivated category
        // cannot gain new declarations.
        const string categorySql = "SELECT id FROM rcm_category WHERE company_id = @CompanyId AND code = @Code AND is_active AND NOT is_deleted";
        var categoryId = await conn.ExecuteScalarAsync<Guid?>(new CommandDefinition(
            categorySql, new { CompanyId = companyId, Code = categoryCode }, tx, cancellationToken: ct));
        if (categoryId is null)
        {
            return ApiErrors.Validation($"categoryCode '{categoryCode}' is not an active RCM category.");
        }

        const string sql = """
INSERT INTO party_rcm_declaration
  (company_id, party_id, direction, rcm_category_id, purpose, valid_from, valid_to,
   document_name, verified_by, verified_on, status, notes, updated_by)
VALUES
  (@CompanyId, @PartyId, @Direction, @CategoryId, @Purpose, @ValidFrom::date, @ValidTo::date,
   @DocumentName, @UserId, talroria_local_today(), @Status, @Notes, @UserId)
""";
        await conn.ExecuteAsync(new CommandDefinition(sql, new
        {
            CompanyId = companyId,
            PartyId = partyId,
            Direction = direction,
            CategoryId = categoryId,
            Purpose = purpose,
            ValidFrom = Date(validFrom),
            ValidTo = validTo is null ? null : Date(validTo.Value),
            DocumentName = NullIfBlank(req.DocumentName),
            UserId = userId,
            Status = status,
            Notes = NullIfBlank(req.Notes)
        }, tx, cancellationToken: ct));

        await tx.CommitAsync(ct);
        // The response is every declaration of the party, not only the row just inserted.
        var declarations = await LoadDeclarationsAsync(conn, null, companyId, partyCode, ct);
        return Results.Ok(declarations);
    }

    /// <summary>
    /// Validates the date and side, then delegates to the private overload with no transaction; the
    /// decision is returned with an Ok status even when RCM does not apply.
    /// </summary>
    public static async Task<IResult> EvaluateAsync(
        RcmEvaluateRequest req, IEntitlements ent, NpgsqlDataSource db, RequestScope scope, CancellationToken ct)
    {
        if (ApiErrors.FeatureGate(ent, Feature.Vat) is { } gate)
        {
            return gate;
        }

        if (!TryDate(req.Date, out var docDate))
        {
            return ApiErrors.Validation("date must be YYYY-MM-DD.");
        }

        var side = NormalizeEnum(req.Side, "SALES", "PURCHASE");
        if (side is null)
        {
            return ApiErrors.Validation("side must be SALES or PURCHASE.");
        }

        var companyId = await scope.CompanyIdAsync(ct);
        await using var conn = await db.OpenConnectionAsync(ct);
        return Results.Ok(await EvaluateAsync(conn, null, companyId, req, side, docDate, ct));
    }

    /// <summary>
    /// Without query values, the range runs from the first of January of the current year to today,
    /// both taken from the server's local clock.
    /// </summary>
    public static async Task<IResult> RegisterAsync(
        string? from, string? to, IEntitlements ent, NpgsqlDataSource db, RequestScope scope, CancellationToken ct)
    {
        if (ApiErrors.FeatureGate(ent, Feature.Vat) is { } gate)
        {
            return gate;
        }

        var today = DateOnly.FromDateTime(DateTime.Today);
        var fromRaw = from ?? new DateOnly(today.Year, 1, 1).ToString("yyyy-MM-dd");
        var toRaw = to ?? today.ToString("yyyy-MM-dd");
        if (!TryDate(fromRaw, out var fromDate))
        {
            return ApiErrors.Validation("from must be YYYY-MM-DD.");
        }

        if (!TryDate(toRaw, out var toDate))
        {
            return ApiErrors.Validation("to must be YYYY-MM-DD.");
        }

        if (toDate < fromDate)
        {
            return ApiErrors.Validation("to cannot be before from.");
        }

        var companyId = await scope.CompanyIdAsync(ct);
        await using var conn = await db.OpenConnectionAsync(ct);
        // Only entries whose tax code is of kind RCM are read, and a missing party yields null
        // party fields. The lateral subquery prefers the category linked on the entry itself.
        // Otherwise it takes any non-deleted category of the same company with the same tax code,
        // lowest code first. For example, an entry with no category whose tax code is shared by
        // "A1" and "B2" shows "A1".
        const string registerSql = """
SELECT to_char(d.doc_date, 'YYYY-MM-DD') AS Date,
       d.doc_no AS DocNo, d.doc_type AS DocType,
       p.code AS PartyCode, p.name AS PartyName,
       v.direction AS Direction, rc.code AS CategoryCode,
       t.code AS TaxCode, v.vat201_box AS Box,
       v.taxable AS Taxable, v.vat AS Vat,
       COALESCE(d.extra->>'voucherType', '') AS VoucherType
FROM vat_entry v
JOIN doc d ON d.id = v.doc_id AND NOT d.is_deleted
JOIN tax_code t ON t.id = v.tax_code_id AND t.kind = 'RCM'
LEFT JOIN party p ON p.id = d.party_id AND NOT p.is_deleted
LEFT JOIN LATERAL (
  SELECT c.code FROM rcm_category c
  WHERE c.id = v.rcm_category_id
     OR (c.company_id = v.company_id AND c.tax_code_id = v.tax_code_id AND NOT c.is_deleted)
  ORDER BY CASE WHEN c.id = v.rcm_category_id THEN 0 ELSE 1 END, c.code
  LIMIT 1) rc ON true
WHERE v.company_id = @CompanyId AND NOT v.is_deleted
  AND d.doc_date >= @From::date AND d.doc_date <= @To::date
ORDER BY d.doc_date, d.doc_no, v.direction
""";
        // The rows are materialized once, because the list is walked several times below.
        var raw = (await conn.QueryAsync<RcmRegisterRaw>(new CommandDefinition(registerSql, new
        {
            CompanyId = companyId,
            From = Date(fromDate),
            To = Date(toDate)
        }, cancellationToken: ct))).AsList();
        // Every RCM entry goes out as a row, but VoucherType is used only for the split below and
        // is not copied into the DTO.
        var rows = raw.Select(r => new RcmRegisterRowDto(
                r.Date, r.DocNo, r.DocType, r.PartyCode, r.PartyName, r.Direction, r.CategoryCode,
                r.TaxCode, r.Box, r.Taxable, r.Vat))
            .ToList();

        // The document separates the two OUTPUT kinds. OUTPUT rows on a purchase invoice or return,
        // or on an RCM voucher, are self-assessed tax on purchases, and every other OUTPUT row is a
        // reverse-charge sale. Only the purchase side adds to the payable and recoverable totals below.
        static bool Purchase(RcmRegisterRaw r) => r.VoucherType == "RCM" || r.DocType is "PI" or "PR";
        // Each OUTPUT row lands in exactly one of purchaseOutput and salesOutput. INPUT rows count
        // as recovered whatever their document type.
        var purchaseOutput = raw.Where(r => r.Direction == "OUTPUT" && Purchase(r)).ToList();
        var recoveredInput = raw.Where(r => r.Direction == "INPUT").ToList();
        var salesOutput = raw.Where(r => r.Direction == "OUTPUT" && !Purchase(r)).ToList();
        // Counts customer parties (kind CUSTOMER or BOTH) that have a TRN but no active RECEIVED
        // declaration overlapping the range. The overlap test is valid_from no later than To and
        // valid_to open or no earlier than From. Party is_active is not checked here.
        const string missingSql = """
SELECT COUNT(*)
FROM party p
WHERE p.company_id = @CompanyId AND p.kind IN ('CUSTOMER','BOTH') AND p.trn IS NOT NULL
  AND NOT p.is_deleted
  AND NOT EXISTS (
    SELECT 1
    FROM party_rcm_declaration d
    WHERE d.company_id = p.company_id AND d.party_id = p.id
      AND d.direction = 'RECEIVED' AND d.status = 'ACTIVE' AND NOT d.is_deleted
      AND d.valid_from <= @To::date AND (d.valid_to IS NULL OR d.valid_to >= @From::date))
""";
        var missing = await conn.ExecuteScalarAsync<int>(new CommandDefinition(missingSql, new
        {
            CompanyId = companyId,
            From = Date(fromDate),
            To = Date(toDate)
        }, cancellationToken: ct));
        // The arguments are, in order: sales taxable, purchase taxable, self-assessed output VAT,
        // recovered input VAT, their difference, and the missing-declaration count. For example,
        // an output VAT of 500 and an input VAT of 450 give a net of 50. Sales rows add taxable
        // amounts only.
        var summary = new RcmRegisterSummaryDto(
            salesOutput.Sum(r => r.Taxable),
            purchaseOutput.Sum(r => r.Taxable),
            purchaseOutput.Sum(r => r.Vat),
            recoveredInput.Sum(r => r.Vat),
            purchaseOutput.Sum(r => r.Vat) - recoveredInput.Sum(r => r.Vat),
            missing);

        return Results.Ok(new RcmRegisterDto(Date(fromDate), Date(toDate), summary, rows));
    }

    /// <summary>
    /// The three item-level failures return at once through Decision. Once a category is found,
    /// every later check runs and adds its message to issues, and RCM applies only if the list
    /// stays empty.
    /// </summary>
    private static async Task<RcmDecisionDto> EvaluateAsync(
        NpgsqlConnection conn, NpgsqlTransaction? tx, Guid companyId, RcmEvaluateRequest req, string side,
        DateOnly docDate, CancellationToken ct)
    {
        var issues = new List<string>();
        // The item's own rcm_category_id takes precedence over its group's. Deleted groups are
        // left out of the join, so an item relying on a deleted group gets a null category.
        const string itemSql = """
SELECT i.id AS ItemId, i.code AS ItemCode, i.rcm_excluded AS RcmExcluded,
       COALESCE(i.rcm_category_id, g.rcm_category_id) AS CategoryId
FROM item i
LEFT JOIN item_group g ON g.id = i.group_id AND NOT g.is_deleted
WHERE i.company_id = @CompanyId AND i.code = @ItemCode AND i.is_active AND NOT i.is_deleted
""";
        // QuerySingleOrDefaultAsync returns null when no row matches and throws when several do,
        // so item codes are expected to be unique per company among active items.
        var item = await conn.QuerySingleOrDefaultAsync<RcmItemRow>(new CommandDefinition(
            itemSql,
            new { CompanyId = companyId, ItemCode = NormalizeCode(req.ItemCode) ?? "" },
            tx,
            cancellationToken: ct));

        if (item is null)
        {
            return Decision("item not found.");
        }

        if (item.RcmExcluded)
        {
            return Decision("item is explicitly excluded from RCM.");
        }

        if (item.CategoryId is null)
        {
            return Decision("item is not assigned to an RCM category.");
        }

        // The tax code join does not filter by kind or status, so the category's linked code is
        // returned as stored.
        const string categorySql = """
SELECT rc.id AS Id, rc.code AS Code, rc.applies_sales AS AppliesSales,
       rc.applies_purchase AS AppliesPurchase, rc.requires_declaration AS RequiresDeclaration,
       rc.exclude_zero_rated_export AS ExcludeZeroRatedExport,
       rc.effective_from AS EffectiveFrom, rc.effective_to AS EffectiveTo,
       rc.statement_en AS StatementEn, rc.statement_ar AS StatementAr, t.code AS TaxCode
FROM rcm_category rc
JOIN tax_code t ON t.id = rc.tax_code_id
WHERE rc.id = @Id AND rc.company_id = @CompanyId AND rc.is_active AND NOT rc.is_deleted
""";
        var category = await conn.QuerySingleOrDefaultAsync<RcmEvalCategory>(new CommandDefinition(
            categorySql,
            new { Id = item.CategoryId, CompanyId = companyId },
            tx,
            cancellationToken: ct));
        // Null also covers a category that is deleted or belongs to another company, and every
        // such case reports "inactive".
        if (category is null)
        {
            return Decision("RCM category is inactive.");
        }

        if (side == "SALES" && !category.AppliesSales)
        {
            issues.Add($"{category.Code} is not enabled for sales.");
        }

        if (side == "PURCHASE" && !category.AppliesPurchase)
        {
            issues.Add($"{category.Code} is not enabled for purchase.");
        }

        // Both ends of the effective window are inclusive. A document dated on effective_to
        // passes, and one dated the day after fails.
        var effectiveFrom = DateOnly.FromDateTime(category.EffectiveFrom);
        DateOnly? effectiveTo = category.EffectiveTo is { } effective ? DateOnly.FromDateTime(effective) : null;
        if (docDate < effectiveFrom || (effectiveTo is { } to && docDate > to))
        {
            issues.Add($"{category.Code} is not effective on {Date(docDate)}.");
        }

        // The supply type is trimmed and compared without regard to case, and it matters only when
        // the category sets the export exclusion.
        if (category.ExcludeZeroRatedExport
            && req.SupplyType.Trim().Equals("ZERO_RATED_EXPORT", StringComparison.OrdinalIgnoreCase))
        {
            issues.Add("zero-rated exports are excluded from domestic RCM.");
        }

        const string partySql = """
SELECT id AS Id, code AS Code, name AS Name, trn AS Trn
FROM party
WHERE company_id = @CompanyId AND code = @PartyCode AND is_active AND NOT is_deleted
""";
        var party = await conn.QuerySingleOrDefaultAsync<RcmPartyRow>(new CommandDefinition(
            partySql,
            new { CompanyId = companyId, PartyCode = NormalizeCode(req.PartyCode) ?? "" },
            tx,
            cancellationToken: ct));
        // A missing party adds an issue but does not end the evaluation. Its declaration check is
        // skipped below because party is null.
        if (party is null)
        {
            issues.Add("party not found.");
        }
        else if (!IsValidTrn(party.Trn))
        {
            issues.Add($"{party.Code} is not VAT-registered with a valid 15-digit TRN.");
        }

        if (category.RequiresDeclaration && party is not null)
        {
            // On sales the declaration is the customer's, stored as RECEIVED, and on purchases it
            // is the one issued to the supplier, stored as ISSUED. It must name this exact
            // category, be ACTIVE, and cover the document date at both inclusive ends.
            var declarationDirection = side == "SALES" ? "RECEIVED" : "ISSUED";
            const string declarationSql = """
SELECT EXISTS (
  SELECT 1
  FROM party_rcm_declaration d
  WHERE d.company_id = @CompanyId AND d.party_id = @PartyId
    AND d.rcm_category_id = @CategoryId AND d.direction = @Direction
    AND d.status = 'ACTIVE' AND NOT d.is_deleted
    AND d.valid_from <= @DocDate::date AND (d.valid_to IS NULL OR d.valid_to >= @DocDate::date))
""";
            var hasDeclaration = await conn.ExecuteScalarAsync<bool>(new CommandDefinition(declarationSql, new
            {
                CompanyId = companyId,
                PartyId = party.Id,
                CategoryId = category.Id,
                Direction = declarationDirection,
                DocDate = Date(docDate)
            }, tx, cancellationToken: ct));
            if (!hasDeclaration)
            {
                issues.Add(side == "SALES"
                    ? "customer declaration is missing or expired."
                    : "supplier declaration issued by you is missing or expired.");
            }
        }

        // A negative decision still carries the category code, but no tax code or statements. A
        // positive one carries the statements and an empty issue list, and its message is fixed.
        return issues.Count > 0
            ? new RcmDecisionDto(false, string.Join(" ", issues), category.Code, null, null, null, issues)
            : new RcmDecisionDto(
                true,
                $"Reverse charge applies - {category.Code}.",
                category.Code,
                category.TaxCode,
                category.StatementEn,
                category.StatementAr,
                issues);
    }

    /// <summary>
    /// The inner join on tax_code means a category whose tax code row cannot be found is left out
    /// of the list. The tx parameter lets callers read inside a transaction.
    /// </summary>
    private static async Task<List<RcmCategoryDto>> LoadCategoriesAsync(
        NpgsqlConnection conn, NpgsqlTransaction? tx, Guid companyId, CancellationToken ct)
    {
        const string sql = """
SELECT rc.id AS Id, rc.code AS Code, rc.name AS Name, rc.name_ar AS NameAr,
       rc.legal_ref AS LegalRef, rc.effective_from AS EffectiveFrom, rc.effective_to AS EffectiveTo,
       rc.applies_sales AS AppliesSales, rc.applies_purchase AS AppliesPurchase,
       rc.requires_declaration AS RequiresDeclaration, rc.exclude_zero_rated_export AS ExcludeZeroRatedExport,
       rc.statement_en AS StatementEn, rc.statement_ar AS StatementAr,
       t.code AS TaxCode, rc.vat_box_supply AS VatBoxSupply, rc.vat_box_input AS VatBoxInput,
       rc.is_active AS IsActive,
       COALESCE((SELECT COUNT(*) FROM item i WHERE i.company_id = rc.company_id AND i.rcm_category_id = rc.id AND NOT i.is_deleted), 0) AS ItemCount
FROM rcm_category rc
JOIN tax_code t ON t.id = rc.tax_code_id
WHERE rc.company_id = @CompanyId AND NOT rc.is_deleted
ORDER BY rc.is_active DESC, rc.code
""";
        var rows = (await conn.QueryAsync<RcmCategoryRow>(new CommandDefinition(
            sql, new { CompanyId = companyId }, tx, cancellationToken: ct))).AsList();
        return rows.Select(r => new RcmCategoryDto(
            r.Id,
            r.Code,
            r.Name,
            r.NameAr,
            r.LegalRef,
            Date(r.EffectiveFrom),
            r.EffectiveTo is { } dt ? Date(dt) : null,
            r.AppliesSales,
            r.AppliesPurchase,
            r.RequiresDeclaration,
            r.ExcludeZeroRatedExport,
            r.StatementEn,
            r.StatementAr,
            r.TaxCode,
            r.VatBoxSupply,
            r.VatBoxInput,
            r.IsActive,
            r.ItemCount)).ToList();
    }

    private static async Task<List<RcmDeclarationDto>> LoadDeclarationsAsync(
        NpgsqlConnection conn, NpgsqlTransaction? tx, Guid companyId, string? partyCode, CancellationToken ct)
    {
        // One query serves both cases: a null @PartyCode disables the filter. The party and
        // category joins do not check is_deleted, so declarations on soft-deleted parties or
        // categories still appear.
        const string sql = """
SELECT d.id AS Id, p.code AS PartyCode, p.name AS PartyName, rc.code AS CategoryCode,
       d.direction AS Direction, d.purpose AS Purpose, d.valid_from AS ValidFrom,
       d.valid_to AS ValidTo, d.document_name AS DocumentName, d.verified_on AS VerifiedOn,
       d.status AS Status, d.notes AS Notes
FROM party_rcm_declaration d
JOIN party p ON p.id = d.party_id
JOIN rcm_category rc ON rc.id = d.rcm_category_id
WHERE d.company_id = @CompanyId AND NOT d.is_deleted
  AND (@PartyCode IS NULL OR p.code = @PartyCode)
ORDER BY d.valid_from DESC, p.code, rc.code
""";
        var rows = (await conn.QueryAsync<RcmDeclarationRow>(new CommandDefinition(sql, new
        {
            CompanyId = companyId,
            PartyCode = partyCode
        }, tx, cancellationToken: ct))).AsList();
        return rows.Select(r => new RcmDeclarationDto(
            r.Id,
            r.PartyCode,
            r.PartyName,
            r.CategoryCode,
            r.Direction,
            r.Purpose,
            Date(r.ValidFrom),
            r.ValidTo is { } dt ? Date(dt) : null,
            r.DocumentName,
            r.VerifiedOn is { } dt2 ? Date(dt2) : null,
            r.Status,
            r.Notes)).ToList();
    }

    /// <summary>
    /// Parses with the invariant culture after trimming, so surrounding spaces are accepted but any
    /// other layout fails.
    /// </summary>
    private static bool TryDate(string raw, out DateOnly date) =>
        DateOnly.TryParseExact(raw.Trim(), "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out date);

    /// <summary>
    /// Renders dates built in this class as yyyy-MM-dd with the invariant culture, so the output
    /// does not depend on the server's culture.
    /// </summary>
    private static string Date(DateOnly date) => date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);

    /// <summary>
    /// Same format for DateTime values that Dapper reads from date columns, where the time part is
    /// dropped.
    /// </summary>
    private static string Date(DateTime date) => date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);

    private static string? NormalizeCode(string? raw) =>
        string.IsNullOrWhiteSpace(raw) ? null : raw.Trim().ToUpperInvariant();

    /// <summary>
    /// Returns the upper-cased value only when it is one of the allowed words. For example, "
    /// resell " becomes "RESELL", while "RESOLD" or null gives null.
    /// </summary>
    private static string? NormalizeEnum(string? raw, params string[] allowed)
    {
        var value = raw?.Trim().ToUpperInvariant();
        return value is not null && allowed.Contains(value, StringComparer.OrdinalIgnoreCase) ? value : null;
    }

    /// <summary>
    /// Trims kept values, so optional text is stored either trimmed or as NULL, never as
    /// whitespace.
    /// </summary>
    private static string? NullIfBlank(string? value) => string.IsNullOrWhiteSpace(value) ? null : value.Trim();

    /// <summary>
    /// A TRN passes only when it is exactly 15 characters and each one is a digit; null fails.
    /// </summary>
    private static bool IsValidTrn(string? value) =>
        value is { Length: 15 } && value.All(char.IsDigit);

    /// <summary>
    /// Builds a negative decision whose reason is both the message and the single issue, with no
    /// category, tax code or statements.
    /// </summary>
    internal static RcmDecisionDto Decision(string reason) =>
        new(false, reason, null, null, null, null, new List<string> { reason });
}
