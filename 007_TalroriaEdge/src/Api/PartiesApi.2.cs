/*
 * Serves the customer and supplier (party) master over HTTP: a filtered, searchable list and an
 * update of one party. Each request checks the plan feature for the party kind first, then user
 * permissions, but permissions only when the permission catalog exists. Listing also builds the
 * user's view rights into the SQL, so kinds the user may not view are never returned. Update
 * validates and normalizes the body, reads the stored row, applies the ID and insurer-tag rules,
 * resolves codes to ids, and then writes. The write can carry a row-version check, and the
 * reloaded row comes back through the same SelectParties projection. The helpers return an IResult
 * error or null, and each caller stops at the first error.
 */
using System.Data.Common;
using System.Globalization;
using System.Text.Json;
using Dapper;
using Microsoft.AspNetCore.Http;
using Npgsql;
using Talroria.Contracts;
using Talroria.Edge.Security;
using Talroria.Edge.Api.Garage;
using MasterActive = Talroria.Edge.Api.Garage.MasterActive;

namespace Talroria.Edge.Api;

internal static class PartiesApi
{
    /// <summary>
    /// Its column aliases match the PartyDto properties Dapper fills. The LEFT JOINs keep a party
    /// whose related row is missing, deleted or in another company, leaving that code null. It ends
    /// in a WHERE clause, so callers append further "AND ..." conditions.
    /// </summary>
    private const string SelectParties = """
        SELECT p.id           AS Id,
               p.code         AS Code,
               p.name         AS Name,
               p.name_ar      AS NameAr,
               p.kind         AS Kind,
               p.type         AS Type,
               p.trn          AS Trn,
               p.tin          AS Tin,
               p.legal_name   AS LegalName,
               p.peppol_participant_id AS PeppolParticipantId,
               p.endpoint_scheme_id AS EndpointSchemeId,
               p.phone        AS Phone,
               p.mobile       AS Mobile,
               p.email        AS Email,
               p.address->>'line1' AS AddressLine1,
               p.address->>'city' AS City,
               p.address->>'emirate' AS Emirate,
               p.address->>'country' AS Country,
               p.po_box       AS PoBox,
               p.contact_person AS ContactPerson,
               p.credit_limit AS CreditLimit,
               p.credit_days  AS CreditDays,
               p.payment_terms AS PaymentTerms,
               ter.code       AS TerritoryCode,
               ter.name       AS TerritoryName,
               pl.code        AS PriceListCode,
               sm.code        AS SalesmanCode,
               sm.name        AS SalesmanName,
               ra.code        AS ReceivableAccountCode,
               pa.code        AS PayableAccountCode,
               p.tax_treatment AS TaxTreatment,
               p.rcm_applicable AS RcmApplicable,
               p.trade_license_no AS TradeLicenseNo,
               p.trade_license_expiry::text AS TradeLicenseExpiry,
               p.emirates_id  AS EmiratesId,
               p.emirates_id_expiry::text AS EmiratesIdExpiry,
               p.bank_details->>'bankName' AS BankName,
               p.bank_details->>'accountNo' AS BankAccountNo,
               p.bank_details->>'iban' AS Iban,
               p.bank_details->>'swift' AS Swift,
               p.bank_details->>'branch' AS BankBranch,
               p.is_active    AS IsActive,
               p.garage_is_insurer AS IsInsurer,
               p.row_version  AS RowVersion
        FROM party p
        LEFT JOIN territory ter ON ter.id = p.territory_id AND ter.company_id = p.company_id AND NOT ter.is_deleted
        LEFT JOIN price_list pl ON pl.id = p.price_list_id AND pl.company_id = p.company_id AND NOT pl.is_deleted
        LEFT JOIN employee sm ON sm.id = p.salesman_id AND sm.company_id = p.company_id AND NOT sm.is_deleted
        LEFT JOIN account ra ON ra.id = p.receivable_account AND ra.company_id = p.company_id AND NOT ra.is_deleted
        LEFT JOIN account pa ON pa.id = p.payable_account AND pa.company_id = p.company_id AND NOT pa.is_deleted
        WHERE p.company_id = @CompanyId AND NOT p.is_deleted
        """;

    /// <summary>
    /// Permission needed to tag or untag a party as an insurer.
    /// </summary>
    private const string InsurerManageKey = "garage.insurance.manage";

    private const string TaxTreatmentError =
        "taxTreatment must be one of NA, VAT_REGISTERED, NON_VAT_REGISTERED, GCC_VAT_REGISTERED, GCC_NON_VAT_REGISTERED, NON_GCC.";

    /// <summary>
    /// Web defaults write camelCase names, so the address JSON keys are line1, city, emirate and
    /// country. The bank JSON keys are bankName, accountNo, iban, swift and branch. These are the
    /// keys the -&gt;&gt; lookups in SelectParties read back.
    /// </summary>
    private static readonly JsonSerializerOptions WebJson = new(JsonSerializerDefaults.Web);

    /// <summary>
    /// The only values NormalizeTaxTreatment accepts. They must match the list spelled out in
    /// TaxTreatmentError.
    /// </summary>
    private static readonly string[] TaxTreatments =
        ["NA", "VAT_REGISTERED", "NON_VAT_REGISTERED", "GCC_VAT_REGISTERED", "GCC_NON_VAT_REGISTERED", "NON_GCC"];

    /// <summary>
    /// Checks run in a fixed order: status syntax, kind syntax, plan feature, then view permission.
    /// Only after all of them pass is a connection opened. Without q the rows come in code order;
    /// with q they are filtered and ranked.
    /// </summary>
    public static async Task<IResult> ListAsync(
        string? kind,
        string? q,
        int? limit,
        IEntitlements ent,
        NpgsqlDataSource db,
        RequestScope scope,
        IUserContextAccessor users,
        SecuritySchema schema,
        CancellationToken ct,
        bool? insurer = null,
        string? status = null)
    {
        // A missing status is treated as "ALL", and a bad status returns the parser's own error
        // unchanged. The parsed value is bound below as Status, next to the MasterActive clause.
        var (statusFilter, statusErr) = MasterActive.ParseStatus(status, "ALL");
        if (statusErr is not null) return statusErr;
        string? kindFilter = null;
        if (!string.IsNullOrWhiteSpace(kind))
        {
            // The filter is case-insensitive, so " customer " becomes "CUSTOMER". BOTH is refused
            // as a filter, but filtering by either kind also returns BOTH rows.
            kindFilter = kind.Trim().ToUpperInvariant();
            if (kindFilter is not ("CUSTOMER" or "SUPPLIER"))
                return ApiErrors.Validation("kind must be 'CUSTOMER' or 'SUPPLIER'.");
        }

        // The feature gate comes before the permission check, so a plan without the module gets
        // the feature error even when the user holds the permission.
        var feature = FeatureGateForPartyKind(ent, kindFilter);
        if (feature is not null) return feature;

        var access = await ResolveViewAccessAsync(users, schema, ct);
        var denied = DenyView(kindFilter, access);
        if (denied is not null) return denied;

        // Every query in this class is limited to this company id.
        var companyId = await scope.CompanyIdAsync(ct);
        var normalizedQuery = NullIfBlank(q);
        // The escaped term is used for LIKE patterns. Backslash is doubled first, so the escapes
        // added for % and _ are not doubled again: "50%_off" becomes "50\%\_off". Exact uses the
        // plain lower-cased text, because = treats those characters literally.
        var lookup = normalizedQuery is null ? null : LookupTerm(normalizedQuery);
        // A search with no limit gets 50, no search and no limit gets no LIMIT, and any given
        // limit is clamped to 1–500.
        var take = ClampLookupLimit(normalizedQuery, limit);
        // Only fixed SQL fragments are joined here, and all values go in as parameters. With q, an
        // exact match on code, TRN, TIN or phone ranks 0, a prefix match on code, name or phone
        // ranks 1, and everything else ranks 2, with ties ordered by code. For q "ab", code "AB"
        // ranks 0, "ABX" ranks 1 and name "Cab" ranks 2.
        var sql = SelectParties
                  + (kindFilter is null ? "" : "\n  AND (p.kind = @Kind OR p.kind = 'BOTH')")
                  + (insurer is null ? "" : "\n  AND p.garage_is_insurer = @Insurer")
                  + "\n  AND " + MasterActive.Clause("p.is_active")
                  + ViewPredicate(kindFilter, access)
                  + (normalizedQuery is null
                      ? """

                        ORDER BY p.code
                        """
                      : """

                        AND (
                              lower(p.code) LIKE @Contains ESCAPE '\'
                           OR lower(p.name) LIKE @Contains ESCAPE '\'
                           OR lower(coalesce(p.name_ar, '')) LIKE @Contains ESCAPE '\'
                           OR lower(coalesce(p.trn, '')) LIKE @Contains ESCAPE '\'
                           OR lower(coalesce(p.tin, '')) LIKE @Contains ESCAPE '\'
                           OR lower(coalesce(p.peppol_participant_id, '')) LIKE @Contains ESCAPE '\'
                           OR lower(coalesce(p.phone, '')) LIKE @Contains ESCAPE '\'
                           OR lower(coalesce(p.email, '')) LIKE @Contains ESCAPE '\'
                        )
                        ORDER BY CASE
                                   WHEN lower(p.code) = @Exact
                                     OR lower(coalesce(p.trn, '')) = @Exact
                                     OR lower(coalesce(p.tin, '')) = @Exact
                                     OR lower(coalesce(p.phone, '')) = @Exact THEN 0
                                   WHEN lower(p.code) LIKE @Prefix ESCAPE '\'
                                     OR lower(p.name) LIKE @Prefix ESCAPE '\'
                                     OR lower(coalesce(p.phone, '')) LIKE @Prefix ESCAPE '\' THEN 1
                                   ELSE 2
                                 END, p.code
                        """)
                  + (take is null ? "" : "\nLIMIT @Limit");

        await using var conn = await db.OpenConnectionAsync(ct);
        // The anonymous object always carries every parameter. A value stays null when its
        // fragment was left out of the SQL.
        var rows = await conn.QueryAsync<PartyDto>(new CommandDefinition(sql, new
        {
            CompanyId = companyId,
            Kind = kindFilter,
            Insurer = insurer,
            Status = statusFilter,
            Contains = lookup is null ? null : "%" + lookup + "%",
            Exact = normalizedQuery?.ToLowerInvariant(),
            Prefix = lookup is null ? null : lookup + "%",
            Limit = take
        }, cancellationToken: ct));
        return Results.Ok(rows.AsList());
    }

    // Resolves the optional price list, salesman and account codes to ids; an unknown code is a validation error.
    private static async Task<(
        (Guid? PriceListId, Guid? SalesmanId, Guid? ReceivableAccountId, Guid? PayableAccountId) Ids,
        IResult? Error)>
        ResolveRelationsAsync(
            NpgsqlConnection conn,
            Guid companyId,
            string? priceListCode,
            string? salesmanCode,
            string? receivableCode,
            string? payableCode,
            CancellationToken ct)
    {
        // The codes are resolved one at a time and the first unknown code is returned, so later
        // codes are not looked up. Receivable and payable both resolve against the account table.
        var (priceListId, plErr) = await ResolveByCodeAsync(conn, companyId, "price_list", priceListCode, "price list", ct);
        if (plErr is not null) return ((null, null, null, null), plErr);
        var (salesmanId, smErr) = await ResolveByCodeAsync(conn, companyId, "employee", salesmanCode, "salesman", ct);
        if (smErr is not null) return ((null, null, null, null), smErr);
        var (receivable, raErr) = await ResolveByCodeAsync(conn, companyId, "account", receivableCode, "receivable account", ct);
        if (raErr is not null) return ((null, null, null, null), raErr);
        var (payable, paErr) = await ResolveByCodeAsync(conn, companyId, "account", payableCode, "payable account", ct);
        if (paErr is not null) return ((null, null, null, null), paErr);
        return ((priceListId, salesmanId, receivable, payable), null);
    }

    /// <summary>
    /// The table name is placed into the SQL text, not bound as a parameter, so callers pass fixed
    /// table names such as the literals used above. A blank code means "not set" and yields (null,
    /// null), which clears the link on update.
    /// </summary>
    private static async Task<(Guid? Id, IResult? Error)> ResolveByCodeAsync(
        NpgsqlConnection conn,
        Guid companyId,
        string table,
        string? code,
        string label,
        CancellationToken ct)
    {
        if (NullIfBlank(code) is not { } present) return (null, null); // treat empty as "not set"
        // Both sides are compared upper-cased, so "pl-01" finds a stored "PL-01". The error echoes
        // the upper-cased code.
        var upper = present.Trim().ToUpperInvariant();
        var id = await conn.ExecuteScalarAsync<Guid?>(
            new CommandDefinition($"SELECT id FROM {table} WHERE company_id = @CompanyId AND UPPER(code) = @Code AND NOT is_deleted",
                new { CompanyId = companyId, Code = upper },
                cancellationToken: ct));
        return id is null ? (null, ApiErrors.Validation($"{label} code '{upper}' not found.")) : (id, null);
    }

    /// <summary>
    /// The body is validated and normalized before any database work. After that come the ID rules,
    /// the read of the stored row, the feature and permission gates for the stored kind, the
    /// insurer-tag rules, and code resolution. Every check finishes before the single UPDATE, so a
    /// refusal writes nothing. In the UPDATE a null credit limit or credit days becomes 0, a null
    /// IsInsurer keeps the stored tag, and all-blank address or bank fields clear the column.
    /// </summary>
    public static async Task<IResult> UpdateAsync(
        Guid id,
        UpdatePartyRequest req,
        IEntitlements ent,
        NpgsqlDataSource db,
        RequestScope scope,
        IUserContextAccessor users,
        SecuritySchema schema,
        CancellationToken ct)
    {
        // Negative credit values are refused here, and FieldLimits then applies its own limits to
        // credit and to both names.
        if (string.IsNullOrWhiteSpace(req.Name)) return ApiErrors.Validation("name is required.");
        if (req.CreditLimit is < 0) return ApiErrors.Validation("creditLimit cannot be negative.");
        if (req.CreditDays is < 0) return ApiErrors.Validation("creditDays cannot be negative.");
        if (FieldLimits.CreditLimit(req.CreditLimit) is { } uclimLimit) return ApiErrors.Validation(uclimLimit);
        if (FieldLimits.CreditDays(req.CreditDays) is { } ucdayLimit) return ApiErrors.Validation(ucdayLimit);
        if (FieldLimits.Text("name", req.Name, 200) is { } uNameLimit) return ApiErrors.Validation(uNameLimit);
        if (FieldLimits.Text("nameAr", req.NameAr, 200) is { } uNameArLimit) return ApiErrors.Validation(uNameArLimit);

        // A blank type becomes CREDIT and a blank tax treatment becomes NA, so an update that
        // omits them stores those defaults.
        var type = NormalizeType(req.Type);
        if (type is null) return ApiErrors.Validation("type must be 'CASH' or 'CREDIT'.");
        var taxTreatment = NormalizeTaxTreatment(req.TaxTreatment);
        if (taxTreatment is null) return ApiErrors.Validation(TaxTreatmentError);
        // Dates leave here as yyyy-MM-dd strings and are cast to date in the UPDATE.
        var (tradeExpiry, idExpiry, dateErr) = ParsePartyDates(req.TradeLicenseExpiry, req.EmiratesIdExpiry);
        if (dateErr is not null) return dateErr;
        var companyId = await scope.CompanyIdAsync(ct);
        var userId = await scope.UserIdAsync(ct);
        var addressJson = AddressJson(req.AddressLine1, req.City, req.Emirate, req.Country);
        var nums = GaragePartyIdRules.Tidy(req.Trn, req.EmiratesId, req.Iban); // one form of each ID, stored
        var bankJson = BankDetailsJson(req.BankName, req.BankAccountNo, nums.Iban, req.Swift, req.BankBranch);

        await using var conn = await db.OpenConnectionAsync(ct);
        // Problems that PartyProblem finds in the tidied IDs block the save only when StrictAsync
        // reports strict mode for the company. Otherwise they are stored as given.
        if (GaragePartyIdRules.PartyProblem(nums) is (var idCode, var idMessage)
            && await GaragePartyIdRules.StrictAsync(conn, null, companyId, ct))
            return GarageErrors.Validation(idCode, idMessage);

        // Reading the row is always allowed — only changing it is gated.
        var current = await conn.QuerySingleOrDefaultAsync<CurrentPartyRow>(new CommandDefinition("""
            SELECT kind AS Kind, garage_is_insurer AS IsInsurer, trn AS Trn, mobile AS Mobile
            FROM party WHERE id = @Id AND company_id = @CompanyId AND NOT is_deleted
            """, new { Id = id, CompanyId = companyId }, cancellationToken: ct));
        if (current is null) return ApiErrors.NotFound($"Party {id} not found.");
        // Only a TRN or mobile that this save changes is checked again.
        var trnTouched = GaragePartyIdRules.NormalizeTrn(current.Trn) != nums.Trn;
        var mobileTouched = (current.Mobile ?? "").Trim() != (req.Mobile ?? "").Trim();
        // An untouched value is passed as null and skips its check, so an old stored value that
        // fails the rules does not block unrelated edits.
        if (GaragePartyIdRules.BasicProblem(trnTouched ? nums.Trn : null, mobileTouched ? req.Mobile : null) is (var touchedCode, var touchedMsg))
            return GarageErrors.Validation(touchedCode, touchedMsg);

        // The kind is never changed on update, so the gates check the saved kind, not one the caller posted.
        var currentKind = current.Kind;
        // Feature and permission both follow the stored kind. Amending a BOTH party therefore
        // needs both modules and both amend permissions.
        var ownedFeature = FeatureGateForPartyKind(ent, currentKind);
        if (ownedFeature is not null) return ownedFeature;
        var denied = await DenyMutationAsync(users, schema, currentKind, "amend", ct);
        if (denied is not null) return denied;
        // The insurer rules run only when the request sends a value that differs from the stored
        // tag. Sending null or the same value skips them.
        if (req.IsInsurer is { } wantInsurer && wantInsurer != current.IsInsurer)
        {
            if (wantInsurer)
            {
                // Tagging needs the insurance feature, the manage permission and a kind other than
                // SUPPLIER.
                if (await DenyInsurerTagAsync(ent, users, schema, currentKind, ct) is { } gatedTag)
                    return gatedTag;
            }
            else
            {
                // Untagging needs the manage permission and is then refused while any live claim
                // names this party as insurer.
                if (await DenyInsurerManageAsync(users, schema, ct) is { } denyManage)
                    return denyManage;
                if (await InsurerInUseAsync(conn, companyId, id, ct) is { } inUse)
                    return inUse;
            }
        }

        // The territory is resolved by the settings module before the other relation codes, and
        // any unknown code stops the update before the write.
        var (territoryId, terrErr) = await SettingsMastersApi.ResolveTerritoryAsync(conn, companyId, req.TerritoryCode, ct);
        if (terrErr is not null) return terrErr;
        var ((priceListId, salesmanId, receivableId, payableId), relErr) =
            await ResolveRelationsAsync(conn, companyId, req.PriceListCode, req.SalesmanCode, req.ReceivableAccountCode, req.PayableAccountCode, ct);
        if (relErr is not null) return relErr;

        // kind is deliberately NOT updated — it is immutable once the party is saved.
        var rows = await conn.ExecuteAsync(new CommandDefinition("""
            UPDATE party
            SET name = @Name,
                name_ar = @NameAr,
                trn = @Trn,
                tin = @Tin,
                legal_name = @LegalName,
                peppol_participant_id = @PeppolParticipantId,
                endpoint_scheme_id = @EndpointSchemeId,
                type = @Type,
                phone = @Phone,
                mobile = @Mobile,
                email = @Email,
                address = CASE WHEN @AddressJson IS NULL THEN NULL ELSE @AddressJson::jsonb END,
                po_box = @PoBox,
                contact_person = @ContactPerson,
                credit_limit = COALESCE(@CreditLimit, 0),
                credit_days = COALESCE(@CreditDays, 0),
                payment_terms = @PaymentTerms,
                territory_id = @TerritoryId,
                price_list_id = @PriceListId,
                salesman_id = @SalesmanId,
                receivable_account = @ReceivableAccount,
                payable_account = @PayableAccount,
                tax_treatment = @TaxTreatment,
                rcm_applicable = @RcmApplicable,
                trade_license_no = @TradeLicenseNo,
                trade_license_expiry = @TradeLicenseExpiry::date,
                emirates_id = @EmiratesId,
                emirates_id_expiry = @EmiratesIdExpiry::date,
                bank_details = CASE WHEN @BankJson IS NULL THEN NULL ELSE @BankJson::jsonb END,
                is_active = @IsActive,
                garage_is_insurer = COALESCE(@IsInsurer, garage_is_insurer),
                updated_by = @UserId
            WHERE id = @Id AND company_id = @CompanyId AND NOT is_deleted
              AND (@ExpectedRowVersion::bigint IS NULL OR row_version = @ExpectedRowVersion::bigint)
            """, new
        {
            req.ExpectedRowVersion,
            Id = id,
            CompanyId = companyId,
            Name = req.Name.Trim(),
            req.NameAr,
            Trn = nums.Trn,
            req.Tin,
            req.LegalName,
            req.PeppolParticipantId,
            req.EndpointSchemeId,
            Type = type,
            req.Phone,
            req.Mobile,
            req.Email,
            AddressJson = addressJson,
            req.PoBox,
            req.ContactPerson,
            req.CreditLimit,
            req.CreditDays,
            req.PaymentTerms,
            TerritoryId = territoryId,
            PriceListId = priceListId,
            SalesmanId = salesmanId,
            ReceivableAccount = receivableId,
            PayableAccount = payableId,
            TaxTreatment = taxTreatment,
            req.RcmApplicable,
            req.TradeLicenseNo,
            TradeLicenseExpiry = tradeExpiry,
            EmiratesId = nums.EmiratesId,
            EmiratesIdExpiry = idExpiry,
            BankJson = bankJson,
            req.IsActive,
            UserId = userId,
            // true/false from the form; null = not sent (API callers leave the tag untouched)
            IsInsurer = req.IsInsurer
        }, cancellationToken: ct));

        // The row count is zero when the id is gone or deleted, belongs to another company, or has
        // a row_version that differs from the given ExpectedRowVersion.
        if (rows == 0)
            // 409 only when the caller asserted a version. A null expected-version (API callers) means the
            // party genuinely isn't there — those get the plain 404.
            return req.ExpectedRowVersion.HasValue
                ? ApiErrors.Conflict("ROW_VERSION_CONFLICT", "This customer or supplier was changed by someone else. Reload it and try again.")
                : ApiErrors.NotFound($"Party {id} not found.");

        // Reloading returns the joined codes and the new row_version. QuerySingleAsync throws if
        // the row vanished between the update and this read.
        var dto = await LoadByIdAsync(conn, companyId, id, ct);
        return Results.Ok(dto);
    }

    /// <summary>Finds an existing party with the same mobile and name, TRN or Emirates ID and returns the
    /// message to show, or null when there is none.</summary>
    private static async Task<string?> FindDuplicateAsync(
        NpgsqlConnection conn, Guid companyId, string name, string? mobile, string? trn,
        string? emiratesId, CancellationToken ct)
    {
        // The SQL compares Key with the last nine digits of the stored mobile, after stripping
        // non-digits, and counts it only together with a name match that ignores case and outer
        // spaces. TRN compares digits only, and an empty TRN key turns that test off. The Emirates
        // ID must match exactly.
        var key = GaragePartyIdRules.MobileKey(mobile);
        var trnKey = GaragePartyIdRules.DigitsOf(trn);
        // The CASE repeats the WHERE tests in the same order to name the reason. A row that
        // matches several tests reports "mobile and name" before "TRN". A row that reaches ELSE
        // can only have matched the Emirates ID test. When several parties match, the one with the
        // lowest code is reported.
        const string sql = """
            SELECT p.code AS Code, p.name AS Name,
                   CASE WHEN @Key::text IS NOT NULL AND right(regexp_replace(COALESCE(p.mobile, ''), '\D', '', 'g'), 9) = @Key::text
                             AND lower(btrim(p.name)) = lower(btrim(@Name)) THEN 'mobile and name'
                        WHEN @Trn <> '' AND regexp_replace(COALESCE(p.trn, ''), '\D', '', 'g') = @Trn THEN 'TRN'
                        ELSE 'Emirates ID' END AS Why
            FROM party p
            WHERE p.company_id = @CompanyId AND NOT p.is_deleted
              AND ((@Key::text IS NOT NULL AND right(regexp_replace(COALESCE(p.mobile, ''), '\D', '', 'g'), 9) = @Key::text AND lower(btrim(p.name)) = lower(btrim(@Name)))
                OR (@Trn <> '' AND regexp_replace(COALESCE(p.trn, ''), '\D', '', 'g') = @Trn)
                OR (@Eid::text IS NOT NULL AND p.emirates_id = @Eid::text))
            ORDER BY p.code LIMIT 1
            """;
        var hit = await conn.QueryFirstOrDefaultAsync<DuplicateRow>(new CommandDefinition(
            sql, new { CompanyId = companyId, Key = key, Name = name, Trn = trnKey, Eid = emiratesId }, cancellationToken: ct));
        // For example, a match on TRN produces "C001 Acme is already on file with the same TRN.
        // …".
        return hit is null
            ? null
            : $"{hit.Code} {hit.Name} is already on file with the same {hit.Why}. Open that one, or save this as a new one anyway.";
    }

    /// <summary>
    /// Receives the Code, Name and Why columns of the duplicate query.
    /// </summary>
    private sealed class DuplicateRow
    {
        public string Code { get; set; } = "";
        public string Name { get; set; } = "";
        public string Why { get; set; } = "";
    }

    /// <summary>
    /// Holds the stored values UpdateAsync compares against: the kind for the gates, the insurer
    /// tag, and the TRN and mobile for the changed-ID checks.
    /// </summary>
    private sealed class CurrentPartyRow
    {
        public bool IsInsurer { get; set; }
        public string? Trn { get; set; }
        public string? Mobile { get; set; }
        public string Kind { get; set; } = "";
    }

    /// <summary>
    /// Sales covers viewing customers and Purchase covers viewing suppliers. BOTH parties are
    /// visible with either one.
    /// </summary>
    private sealed record PartyViewAccess(bool Sales, bool Purchase);

    /// <summary>Tagging or untagging a party as an insurer needs the insurance manage permission.</summary>
    private static async Task<IResult?> DenyInsurerManageAsync(IUserContextAccessor users, SecuritySchema schema, CancellationToken ct)
    {
        // Without a permission catalog nobody is refused, the same rule ResolveViewAccessAsync and
        // DenyMutationAsync follow.
        if (!await schema.HasPermCatalogAsync(ct)) return null;
        var user = await users.GetAsync(ct);
        // A missing user is refused like a user without the key.
        return user is not null && user.Has(InsurerManageKey)
            ? null
            : PermissionDenied(InsurerManageKey, "tag or untag an insurance company");
    }

    /// <summary>Tagging a party as an insurer needs the insurance feature, the insurance manage permission
    /// and a party that is not a supplier only.</summary>
    private static async Task<IResult?> DenyInsurerTagAsync(
        IEntitlements ent, IUserContextAccessor users, SecuritySchema schema, string? kind, CancellationToken ct)
    {
        // Checked in order of feature, then permission, then kind. Only a kind equal to SUPPLIER,
        // in any case, is refused, so CUSTOMER and BOTH can be tagged.
        var gated = ApiErrors.FeatureGate(ent, Talroria.Contracts.Feature.Insurance);
        if (gated is not null) return gated;
        if (await DenyInsurerManageAsync(users, schema, ct) is { } denied) return denied;
        return string.Equals(kind, "SUPPLIER", StringComparison.OrdinalIgnoreCase)
            ? ApiErrors.Validation("Only a customer (or customer+supplier) party can be an insurer.")
            : null;
    }

    /// <summary>Untagging while a claim still names the party as insurer is refused until those claims
    /// are changed.</summary>
    private static async Task<IResult?> InsurerInUseAsync(NpgsqlConnection conn, Guid companyId, Guid partyId, CancellationToken ct)
    {
        // Each row shows the claim number, or the job's document number when the claim number is
        // blank. Six rows are fetched so the message can tell whether more than five exist.
        const string sql = """
            SELECT COALESCE(NULLIF(btrim(c.claim_no), ''), j.doc_no)
            FROM garage_insurance_claim c
            JOIN doc j ON j.id = c.garage_job_id
            WHERE c.company_id = @CompanyId AND c.insurer_party_id = @PartyId AND NOT c.is_deleted
            ORDER BY c.claim_no, j.doc_no
            LIMIT 6
            """;
        var claims = (await conn.QueryAsync<string>(new CommandDefinition(
            sql, new { CompanyId = companyId, PartyId = partyId }, cancellationToken: ct))).AsList();
        if (claims.Count == 0) return null;
        // Six claims show the first five followed by ", …". Three claims show all three.
        var named = string.Join(", ", claims.Take(5)) + (claims.Count > 5 ? ", …" : "");
        return ApiErrors.Conflict("INSURER_IN_USE",
            $"Insurer is on claim(s) {named}; remove it from those jobs first.");
    }

    /// <summary>
    /// CUSTOMER needs Sales, SUPPLIER needs Purchase, and BOTH needs both, reporting Sales first.
    /// Kind strings other than these pass the gate.
    /// </summary>
    private static IResult? FeatureGateForPartyKind(IEntitlements ent, string? kind)
    {
        var normalized = string.IsNullOrWhiteSpace(kind) ? null : kind.Trim().ToUpperInvariant();
        switch (normalized)
        {
            case "CUSTOMER":
                return ApiErrors.FeatureGate(ent, Talroria.Contracts.Feature.Sales);
            case "SUPPLIER":
                return ApiErrors.FeatureGate(ent, Talroria.Contracts.Feature.Purchase);
            case "BOTH":
                return ApiErrors.FeatureGate(ent, Talroria.Contracts.Feature.Sales)
                       ?? ApiErrors.FeatureGate(ent, Talroria.Contracts.Feature.Purchase);
            // For example, a plan with only Purchase passes, while a plan with neither module gets
            // the Sales gate error.
            case null:
                // No kind filter: either module is enough to see parties.
                if (ent.Has(Talroria.Contracts.Feature.Sales) || ent.Has(Talroria.Contracts.Feature.Purchase)) return null;
                return ApiErrors.FeatureGate(ent, Talroria.Contracts.Feature.Sales);
            default:
                return null;
        }
    }

    private static async Task<PartyViewAccess> ResolveViewAccessAsync(IUserContextAccessor users, SecuritySchema schema, CancellationToken ct)
    {
        // Without a catalog both kinds are viewable.
        if (!await schema.HasPermCatalogAsync(ct)) return new PartyViewAccess(true, true);
        var user = await users.GetAsync(ct);
        // A missing user gets neither right, so DenyView then refuses a list with no kind filter.
        return new PartyViewAccess(user?.Has("sales.view") ?? false, user?.Has("purchase.view") ?? false);
    }

    /// <summary>
    /// The kind arrives already upper-cased by ListAsync. BOTH never reaches here because ListAsync
    /// rejects it.
    /// </summary>
    private static IResult? DenyView(string? kind, PartyViewAccess access)
    {
        switch (kind)
        {
            case "CUSTOMER" when !access.Sales:
                return PermissionDenied("sales.view", "view customers");
            case "SUPPLIER" when !access.Purchase:
                return PermissionDenied("purchase.view", "view suppliers");
            case null when !access.Sales && !access.Purchase:
                return PermissionDenied("sales.view or purchase.view", "view parties");
            default:
                return null;
        }
    }

    // Without a kind filter the list is narrowed to the kinds the user may view.
    private static string ViewPredicate(string? kind, PartyViewAccess access)
    {
        // With a kind filter, DenyView has already checked the matching right, so no extra
        // condition is needed.
        if (kind is not null) return "";
        if (access.Sales && access.Purchase) return "";
        if (access.Sales) return "\n  AND p.kind IN ('CUSTOMER', 'BOTH')";
        if (access.Purchase) return "\n  AND p.kind IN ('SUPPLIER', 'BOTH')";
        // With neither right, the appended condition makes the query return no rows.
        return "\n  AND false";
    }

    /// <summary>
    /// The user needs every permission listed for the kind. For a BOTH party and action "amend",
    /// the error names "sales.amend and purchase.amend" to "amend customer/supplier parties".
    /// </summary>
    private static async Task<IResult?> DenyMutationAsync(
        IUserContextAccessor users, SecuritySchema schema, string kind, string action, CancellationToken ct)
    {
        if (!await schema.HasPermCatalogAsync(ct)) return null;
        var user = await users.GetAsync(ct);
        var required = PartyPermissions(kind, action);
        if (user is not null && required.All(user.Has)) return null;
        return PermissionDenied(string.Join(" and ", required), action + " " + PartyLabel(kind));
    }

    /// <summary>
    /// Any kind it does not recognize falls back to the sales permission.
    /// </summary>
    private static string[] PartyPermissions(string kind, string action) =>
        kind.ToUpperInvariant() switch
        {
            "CUSTOMER" => ["sales." + action],
            "SUPPLIER" => ["purchase." + action],
            "BOTH" => ["sales." + action, "purchase." + action],
            _ => ["sales." + action]
        };

    private static string PartyLabel(string kind) =>
        kind.ToUpperInvariant() switch
        {
            "CUSTOMER" => "customers",
            "SUPPLIER" => "suppliers",
            "BOTH" => "customer/supplier parties",
            _ => "parties"
        };

    /// <summary>
    /// Sends a 403 response whose ApiError body has code PERMISSION_DENIED and names the missing
    /// key and the action.
    /// </summary>
    private static IResult PermissionDenied(string permKey, string action) =>
        Results.Json(
            new ApiError("PERMISSION_DENIED", $"Permission '{permKey}' is required to {action}.", null, null),
            statusCode: StatusCodes.Status403Forbidden);

    /// <summary>
    /// Uses the same projection as the list, so the update response has the same shape as a list
    /// row.
    /// </summary>
    private static Task<PartyDto> LoadByIdAsync(NpgsqlConnection conn, Guid companyId, Guid id, CancellationToken ct) =>
        conn.QuerySingleAsync<PartyDto>(new CommandDefinition(
            SelectParties + "\n  AND p.id = @Id",
            new { CompanyId = companyId, Id = id },
            cancellationToken: ct));

    /// <summary>
    /// Returns null for anything other than CASH or CREDIT after trimming and upper-casing, and the
    /// caller turns null into a validation error.
    /// </summary>
    private static string? NormalizeType(string? value)
    {
        var normalized = string.IsNullOrWhiteSpace(value) ? "CREDIT" : value.Trim().ToUpperInvariant();
        return normalized is "CASH" or "CREDIT" ? normalized : null;
    }

    /// <summary>
    /// Blank becomes NA. Any other value must match an entry of TaxTreatments after upper-casing.
    /// </summary>
    private static string? NormalizeTaxTreatment(string? value)
    {
        var normalized = string.IsNullOrWhiteSpace(value) ? "NA" : value.Trim().ToUpperInvariant();
        return TaxTreatments.Contains(normalized) ? normalized : null;
    }

    /// <summary>
    /// The trade licence date is checked first, so when both dates are bad only its error is
    /// reported.
    /// </summary>
    private static (string? TradeLicenseExpiry, string? EmiratesIdExpiry, IResult? Error) ParsePartyDates(
        string? tradeLicenseExpiry, string? emiratesIdExpiry)
    {
        var trade = ParseDate(tradeLicenseExpiry, "tradeLicenseExpiry");
        if (trade.Error is not null) return (null, null, trade.Error);
        var emiratesId = ParseDate(emiratesIdExpiry, "emiratesIdExpiry");
        if (emiratesId.Error is not null) return (null, null, emiratesId.Error);
        return (trade.Value, emiratesId.Value, null);
    }

    private static (string? Value, IResult? Error) ParseDate(string? value, string field)
    {
        if (string.IsNullOrWhiteSpace(value)) return (null, null);
        // Parsing uses the invariant culture, and an accepted date is written back as yyyy-MM-dd
        // whatever form it arrived in.
        if (!DateOnly.TryParse(value.Trim(), CultureInfo.InvariantCulture, DateTimeStyles.None, out var date))
            return (null, ApiErrors.Validation(field + " must be a valid date."));
        return (date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture), null);
    }

    /// <summary>
    /// Returns null when every field is blank, so the UPDATE sets bank_details to NULL. Otherwise
    /// each blank field is written as a JSON null and the others are trimmed.
    /// </summary>
    private static string? BankDetailsJson(string? bankName, string? accountNo, string? iban, string? swift, string? branch)
    {
        if (string.IsNullOrWhiteSpace(bankName) && string.IsNullOrWhiteSpace(accountNo) && string.IsNullOrWhiteSpace(iban)
            && string.IsNullOrWhiteSpace(swift) && string.IsNullOrWhiteSpace(branch))
            return null;
        return JsonSerializer.Serialize(new
        {
            BankName = NullIfBlank(bankName),
            AccountNo = NullIfBlank(accountNo),
            Iban = NullIfBlank(iban),
            Swift = NullIfBlank(swift),
            Branch = NullIfBlank(branch)
        }, WebJson);
    }

    /// <summary>
    /// Follows the same rule as BankDetailsJson: all blank gives a NULL column, and otherwise each
    /// blank part is written as a JSON null.
    /// </summary>
    private static string? AddressJson(string? line1, string? city, string? emirate, string? country)
    {
        if (string.IsNullOrWhiteSpace(line1) && string.IsNullOrWhiteSpace(city) && string.IsNullOrWhiteSpace(emirate)
            && string.IsNullOrWhiteSpace(country))
            return null;
        return JsonSerializer.Serialize(new
        {
            Line1 = NullIfBlank(line1),
            City = NullIfBlank(city),
            Emirate = NullIfBlank(emirate),
            Country = NullIfBlank(country)
        }, WebJson);
    }

    /// <summary>
    /// Trims non-blank text and turns empty or whitespace-only text into null.
    /// </summary>
    private static string? NullIfBlank(string? value) =>
        string.IsNullOrWhiteSpace(value) ? null : value.Trim();

    // Lower-cases the search text and escapes the LIKE wildcards.
    private static string LookupTerm(string value) =>
        value.Trim().ToLowerInvariant()
            .Replace("\\", "\\\\", StringComparison.Ordinal)
            .Replace("%", "\\%", StringComparison.Ordinal)
            .Replace("_", "\\_", StringComparison.Ordinal);

    /// <summary>
    /// For example, q with limit 1000 gives 500, q with limit 0 gives 1, and no q with no limit
    /// gives null, so no LIMIT is added.
    /// </summary>
    private static int? ClampLookupLimit(string? query, int? limit)
    {
        if (limit is null)
        {
            if (query is not null) return 50;
            return null;
        }
        return Math.Clamp(limit.Value, 1, 500);
    }
}
