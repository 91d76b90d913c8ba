/*
 * Serves the party (customer and supplier) master: a filtered, searchable list, and a full update
 * of one party. Both paths check, in order, the feature modules for the party kind, then the
 * caller's view or amend permissions, and only then touch the company's rows. The list builds its
 * SQL by appending clauses to the shared SELECT. The update first validates and normalizes the
 * request without the database. It then reads the stored row to decide permissions and insurer
 * rules, resolves linked codes to ids, and runs one UPDATE guarded by an optional row version. It
 * finally re-reads the party through the same SELECT, so list and update return the same shape.
 */
using System.Linq;
using System.Text.Json;
using Dapper;
using Npgsql;
using Talroria.Contracts;
using Talroria.Edge.Api.Garage;
using Talroria.Edge.Printing;
using Talroria.Edge.Security;

namespace Talroria.Edge.Api;

/// <summary>
/// The party (customer/supplier) master, read and written against the company Postgres.
/// The list's `kind` (CUSTOMER|SUPPLIER) narrows to a party of that kind or BOTH.
/// </summary>
static partial class PartiesApi
{
    /// <summary>
    /// One matched row from the duplicate lookup, with the code, the name and a label saying which
    /// identifier matched.
    /// </summary>
    private sealed class DuplicateRow
    {
        public string Code { get; set; } = ""; public string Name { get; set; } = ""; public string Why { get; set; } = "";
    }
    /// <summary>
    /// The stored values the update reads before writing: the kind that picks permissions, the
    /// insurer flag, and the TRN and mobile used to detect changed identifiers.
    /// </summary>
    private sealed class CurrentPartyRow
    {
        public string Kind { get; set; } = ""; public bool IsInsurer { get; set; } public string? Trn { get; set; } public string? Mobile { get; set; }
    }

    /// <summary>
    /// Shared by the list and by the single-party reload; callers append further "AND ..." clauses,
    /// so it must end inside its WHERE. Linked masters are LEFT JOINed with their own company and
    /// deletion checks, so a missing, deleted or foreign link shows as null codes and never drops
    /// the party row. Dates come back as text, and the JSON columns are read by the same keys that
    /// AddressJson and BankDetailsJson write.
    /// </summary>
    private const string SelectParties =
        """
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
               COALESCE(p.print_discount, '') AS PrintDiscount,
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
    /// Web defaults give camelCase names; the anonymous objects serialized here already use the
    /// keys the SELECT reads back.
    /// </summary>
    private static readonly JsonSerializerOptions WebJson = new(JsonSerializerDefaults.Web);
    /// <summary>
    /// Used both as the permission that is checked and as the key named in the 403 message.
    /// </summary>
    private const string InsurerManageKey = "garage.insurance.manage";
    /// <summary>
    /// Its list of values must match TaxTreatments, since it is the only feedback a caller gets
    /// when normalization rejects a value.
    /// </summary>
    private const string TaxTreatmentError =
        "taxTreatment must be one of NA, VAT_REGISTERED, NON_VAT_REGISTERED, GCC_VAT_REGISTERED, GCC_NON_VAT_REGISTERED, NON_GCC.";
    /// <summary>
    /// Accepted tax treatments after trimming and upper-casing; a blank value is stored as NA
    /// rather than being looked up here.
    /// </summary>
    private static readonly string[] TaxTreatments =
    [
        "NA",
        "VAT_REGISTERED",
        "NON_VAT_REGISTERED",
        "GCC_VAT_REGISTERED",
        "GCC_NON_VAT_REGISTERED",
        "NON_GCC"
    ];

    /// <summary>
    /// Lists parties for the current company, oldest checks first: the status value, the kind
    /// value, feature modules, view permissions, and only then the query.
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
        // Status is parsed before anything else, with ALL as the default, so a bad status is a 400
        // whatever the other arguments are.
        var (statusFilter, statusError) = MasterActive.ParseStatus(status, "ALL");
        if (statusError is not null) return statusError;

        string? kindFilter = null;
        if (!string.IsNullOrWhiteSpace(kind))
        {
            // Example: " supplier " becomes SUPPLIER; any other value is refused and no BOTH
            // filter can be asked for by name.
            kindFilter = kind.Trim().ToUpperInvariant();
            if (kindFilter is not ("CUSTOMER" or "SUPPLIER"))
                return ApiErrors.Validation("kind must be 'CUSTOMER' or 'SUPPLIER'.");
        }

        // With no kind this passes when either module is licensed.
        if (FeatureGateForPartyKind(ent, kindFilter) is { } gated) return gated;
        var access = await ResolveViewAccessAsync(users, schema, ct);
        // Must run before ViewPredicate, which adds nothing when a kind is given and relies on
        // this refusal when that side is withheld.
        if (DenyView(kindFilter, access) is { } viewDenied) return viewDenied;

        var companyId = await scope.CompanyIdAsync(ct);
        var term = NullIfBlank(q);
        var words = WordQuery.Parse(term, "W");
        // Only a term that yields words switches on the search predicate, the ranked ordering and
        // the 50-row default cap.
        var wordSearch = !words.IsEmpty;
        // Sales/purchase transaction entry searches as you type, so an unbounded
        // roster scan is lag - a typed word narrows it to a sane result window.
        var maxRows = ClampLookupLimit(wordSearch ? term : null, limit);

        // A kind filter also admits BOTH rows, and the insurer filter is added only when the
        // argument is present. A word search orders by rank with code as the tie-break, otherwise
        // by code. LIMIT appears only when ClampLookupLimit returned a number.
        var sql = SelectParties +
            (kindFilter is null ? "" : "\n  AND (p.kind = @Kind OR p.kind = 'BOTH')") +
            (insurer is null ? "" : "\n  AND p.garage_is_insurer = @Insurer") +
            "\n  AND " + MasterActive.Clause("p.is_active") +
            ViewPredicate(kindFilter, access) +
            (!wordSearch ? null : "\n  AND " + words.Predicate(WordQuery.Haystack(
                "p.code", "p.name", "p.name_ar", "p.legal_name", "p.trn", "p.tin",
                "p.peppol_participant_id", "p.phone", "p.mobile", "p.email", "p.contact_person"))) +
            (!wordSearch ? "\nORDER BY p.code" : "\nORDER BY " + words.RankSql(
                ["p.code", "p.trn", "p.tin", "p.phone", "p.mobile"],
                ["p.code", "p.name", "p.phone", "p.mobile"]) + ", p.code") +
            (maxRows is null ? "" : "\nLIMIT @Limit");
        // Kind and Limit are bound whether or not their clauses were appended; a null value is
        // simply unused SQL-side.
        var args = new DynamicParameters();
        args.Add("CompanyId", companyId);
        args.Add("Kind", kindFilter);
        args.Add("Limit", maxRows);
        // Adds the per-word parameters that match the predicate and ranking text built above.
        if (wordSearch) words.Bind(args);
        await using var conn = await db.OpenConnectionAsync(ct);
        args.Add("Insurer", insurer);
        args.Add("Status", statusFilter);
        var rows = await conn.QueryAsync<PartyDto>(new CommandDefinition(sql, args, cancellationToken: ct));
        return Results.Ok(rows.AsList());
    }

    /// <summary>
    /// Resolves salesman/price-list/account codes on a write. A code that
    /// matches nothing in this company is a 400 rather than a silent null.
    /// </summary>
    private static async Task<((Guid? PriceListId, Guid? SalesmanId, Guid? ReceivableAccount,
        Guid? PayableAccount) Ids, IResult? Error)> ResolveRelationsAsync(
        NpgsqlConnection conn, Guid companyId, string? priceListCode, string? salesmanCode,
        string? receivableCode, string? payableCode, CancellationToken ct)
    {
        // Codes resolve in a fixed order (price list, salesman, receivable, payable); the first
        // unknown one ends the method with its 400 and the later codes are not looked up.
        var (priceListId, error) = await ResolveByCodeAsync(conn, companyId, "price_list", priceListCode, "price list", ct);
        if (error is not null) return ((null, null, null, null), error);
        var (salesmanId, error2) = await ResolveByCodeAsync(conn, companyId, "employee", salesmanCode, "salesman", ct);
        if (error2 is not null) return ((null, null, null, null), error2);
        var (receivable, error3) = await ResolveByCodeAsync(conn, companyId, "account", receivableCode, "receivable account", ct);
        if (error3 is not null) return ((null, null, null, null), error3);
        var (payable, error4) = await ResolveByCodeAsync(conn, companyId, "account", payableCode, "payable account", ct);
        if (error4 is not null) return ((null, null, null, null), error4);
        return ((priceListId, salesmanId, receivable, payable), null);
    }

    /// <summary>
    /// Turns an optional code into an id within the company. A blank code returns (null, null),
    /// meaning the link is cleared rather than refused. The table name is interpolated from the
    /// fixed names passed by ResolveRelationsAsync, while the code is a bound parameter.
    /// </summary>
    private static async Task<(Guid? Id, IResult? Error)> ResolveByCodeAsync(
        NpgsqlConnection conn, Guid companyId, string table, string? code, string label, CancellationToken ct)
    {
        var clean = NullIfBlank(code);
        if (clean is null) return (null, null);
        // Both sides are upper-cased, so "pl-01 " matches a stored "PL-01", and the error message
        // echoes the upper-cased form.
        var upper = clean.Trim().ToUpperInvariant();
        var id = await conn.ExecuteScalarAsync<Guid?>(new CommandDefinition(
            $"SELECT id FROM {table} WHERE company_id = @CompanyId AND UPPER(code) = @Code AND NOT is_deleted",
            new { CompanyId = companyId, Code = upper }, cancellationToken: ct));
        return id is null
            ? (null, ApiErrors.Validation($"{label} code '{upper}' not found."))
            : (id, null);
    }

    /// <summary>
    /// Replaces a party's editable fields; nearly every column is overwritten with what was sent,
    /// including nulls, so callers send the whole record. Kind is never changed here.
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
        // These checks need no database and run first, so a malformed request never opens a
        // connection.
        if (string.IsNullOrWhiteSpace(req.Name))
            return ApiErrors.Validation("name is required.");
        // The `is < 0` pattern is false for null, so an absent credit limit or credit days passes
        // and is stored as 0 by the UPDATE.
        if (req.CreditLimit is < 0) return ApiErrors.Validation("creditLimit cannot be negative.");
        if (req.CreditDays is < 0) return ApiErrors.Validation("creditDays cannot be negative.");
        if (FieldLimits.CreditLimit(req.CreditLimit) is { } creditLimitError) return ApiErrors.Validation(creditLimitError);
        if (FieldLimits.CreditDays(req.CreditDays) is { } creditDaysError) return ApiErrors.Validation(creditDaysError);
        if (FieldLimits.Text("name", req.Name, 200) is { } nameError) return ApiErrors.Validation(nameError);
        if (FieldLimits.Text("nameAr", req.NameAr, 200) is { } nameArError) return ApiErrors.Validation(nameArError);
        // Blank type defaults to CREDIT; e.g. " cash" becomes CASH and "debit" becomes null, which
        // is refused.
        var type = NormalizeType(req.Type);
        if (type is null) return ApiErrors.Validation("type must be 'CASH' or 'CREDIT'.");
        // Blank becomes NA; an unlisted value becomes null and gets TaxTreatmentError.
        var taxTreatment = NormalizeTaxTreatment(req.TaxTreatment);
        if (taxTreatment is null) return ApiErrors.Validation(TaxTreatmentError);
        // Both expiry dates come back as yyyy-MM-dd strings or null; the first bad date is the
        // error reported.
        var (tradeLicenseExpiry, emiratesIdExpiry, dateError) =
            ParsePartyDates(req.TradeLicenseExpiry, req.EmiratesIdExpiry);
        if (dateError is not null) return dateError;
        // Null = not sent, so the company-only '' of existing rows is kept.
        var printDiscount = req.PrintDiscount is null ? null : PrintDiscountPolicy.NormalizePartySetting(req.PrintDiscount);
        // A sent value that does not normalize is refused, telling "not sent" (keep) apart from
        // "sent but invalid".
        if (req.PrintDiscount is not null && printDiscount is null)
            return ApiErrors.Validation("printDiscount must be empty (follow the company), 'show' or 'hide'.");

        var companyId = await scope.CompanyIdAsync(ct);
        var userId = await scope.UserIdAsync(ct);
        var addressJson = AddressJson(req.AddressLine1, req.City, req.Emirate, req.Country);
        // The tidied TRN, Emirates ID and IBAN from here are what get checked and stored, not the
        // raw request values.
        var ids = GaragePartyIdRules.Tidy(req.Trn, req.EmiratesId, req.Iban);
        var bankJson = BankDetailsJson(req.BankName, req.BankAccountNo, ids.Iban, req.Swift, req.BankBranch);

        await using var conn = await db.OpenConnectionAsync(ct);
        // An ID-format problem only blocks the save when StrictAsync reports the company as
        // strict; otherwise it is ignored.
        if (GaragePartyIdRules.PartyProblem(ids) is (var idCode, var idMessage)
            && await GaragePartyIdRules.StrictAsync(conn, null, companyId, ct))
            return GarageErrors.Validation(idCode, idMessage);

        // The stored kind decides which entitlement and permissions apply.
        var current = await conn.QuerySingleOrDefaultAsync<CurrentPartyRow>(new CommandDefinition(
            "SELECT kind AS Kind, garage_is_insurer AS IsInsurer, trn AS Trn, mobile AS Mobile FROM party WHERE id = @Id AND company_id = @CompanyId AND NOT is_deleted",
            new { Id = id, CompanyId = companyId }, cancellationToken: ct));
        // A missing or deleted party ends the request with a 404 before any permission checks on
        // its kind.
        if (current is null) return ApiErrors.NotFound($"Party {id} not found.");
        // Only a TRN or mobile that changed is re-checked; what the fields already held is not.
        var trnChanged = GaragePartyIdRules.NormalizeTrn(current.Trn) != ids.Trn;
        // Null and blank count as the same mobile, and surrounding spaces are ignored, so " 050"
        // and "050" are unchanged.
        var mobileChanged = (current.Mobile ?? "").Trim() != (req.Mobile ?? "").Trim();
        // Unchanged fields are passed as null so BasicProblem skips them.
        if (GaragePartyIdRules.BasicProblem(trnChanged ? ids.Trn : null, mobileChanged ? req.Mobile : null)
            is (var dupCode, var dupMessage))
            return GarageErrors.Validation(dupCode, dupMessage);
        var currentKind = current.Kind;
        // Permissions follow the stored kind, so a BOTH party needs both modules and both amend
        // keys.
        if (FeatureGateForPartyKind(ent, currentKind) is { } gated) return gated;
        // The action name "amend" becomes the permission suffix, e.g. sales.amend for a customer.
        if (await DenyMutationAsync(users, schema, currentKind, "amend", ct) is { } denied) return denied;
        // Tagging or untagging an insurer needs the manage permission; untagging
        // is also refused while claims still name the party.
        if (req.IsInsurer is { } wantInsurer && wantInsurer != current.IsInsurer)
        {
            // Only a real change of the flag is checked; resending the current value, or omitting
            // it, needs no insurer permission.
            if (wantInsurer)
            {
                // Tagging runs the full check: insurance feature, manage permission, and a
                // non-supplier kind.
                if (await DenyInsurerTagAsync(ent, users, schema, currentKind, ct) is { } tagDenied)
                    return tagDenied;
            }
            else
            {
                // Untagging needs only the manage permission, not the insurance feature.
                if (await DenyInsurerManageAsync(users, schema, ct) is { } manageDenied)
                    return manageDenied;
                // Untagging is then refused while any claim names this party as insurer.
                if (await InsurerInUseAsync(conn, companyId, id, ct) is { } inUse)
                    return inUse;
            }
        }
        // Territory, like the other links, is resolved after all permission checks, so an
        // unauthorised caller learns nothing about which codes exist.
        var (territoryId, terError) = await SettingsMastersApi.ResolveTerritoryAsync(conn, companyId, req.TerritoryCode, ct);
        if (terError is not null) return terError;
        var (relations, relError) = await ResolveRelationsAsync(
            conn, companyId, req.PriceListCode, req.SalesmanCode,
            req.ReceivableAccountCode, req.PayableAccountCode, ct);
        if (relError is not null) return relError;

        // Fields with special handling: address and bank JSON become SQL NULL when every part was
        // blank; credit values default to 0. PrintDiscount null keeps the stored value and an
        // empty string stores NULL; IsActive and IsInsurer keep the stored value when omitted. The
        // row-version test applies only when ExpectedRowVersion was sent.
        var affected = await conn.ExecuteAsync(new CommandDefinition(
            """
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
                print_discount = CASE WHEN @PrintDiscount IS NULL THEN print_discount ELSE NULLIF(@PrintDiscount, '') END,
                is_active = COALESCE(@IsActive, is_active),
                garage_is_insurer = COALESCE(@IsInsurer, garage_is_insurer),
                updated_by = @UserId
            WHERE id = @Id AND company_id = @CompanyId AND NOT is_deleted
              AND (@ExpectedRowVersion::bigint IS NULL OR row_version = @ExpectedRowVersion::bigint)
            """,
            new
            {
                req.ExpectedRowVersion,
                Id = id, CompanyId = companyId, Name = req.Name.Trim(), req.NameAr,
                Trn = ids.Trn, req.Tin, req.LegalName,
                req.PeppolParticipantId, req.EndpointSchemeId,
                Type = type, req.Phone, req.Mobile, req.Email,
                AddressJson = addressJson, req.PoBox, req.ContactPerson,
                req.CreditLimit, req.CreditDays, req.PaymentTerms,
                TerritoryId = territoryId,
                relations.PriceListId, relations.SalesmanId,
                relations.ReceivableAccount, relations.PayableAccount, TaxTreatment = taxTreatment,
                req.RcmApplicable, req.TradeLicenseNo, TradeLicenseExpiry = tradeLicenseExpiry, EmiratesId = ids.EmiratesId,
                EmiratesIdExpiry = emiratesIdExpiry,
                BankJson = bankJson, PrintDiscount = printDiscount, req.IsActive, UserId = userId,
                req.IsInsurer
            }, cancellationToken: ct));

        // Zero rows with a version sent is read as a lost race and returned as 409. Without a
        // version it can only mean the party vanished since it was read above, so it is a 404.
        if (affected == 0) return req.ExpectedRowVersion.HasValue
            ? ApiErrors.Conflict("ROW_VERSION_CONFLICT", "This customer or supplier was changed by someone else. Reload it and try again.")
            : ApiErrors.NotFound($"Party {id} not found.");

        // Re-reads through SelectParties on the same connection so the response carries the new
        // row_version and resolved codes.
        var dto = await LoadByIdAsync(conn, companyId, id, ct);
        return Results.Ok(dto);
    }

    /// <summary>Finds a party already on file with the same mobile and name, TRN or Emirates ID; null when there is none.</summary>
    private static async Task<string?> FindDuplicateAsync(
        NpgsqlConnection conn, Guid companyId, string name, string? mobile, string? trn, string? emiratesId,
        CancellationToken ct)
    {
        // Only the last nine digits of the mobile are compared, and only together with a
        // case-insensitive, trimmed name match.
        var mobileKey = GaragePartyIdRules.MobileKey(mobile);
        // TRNs are compared as digits only on both sides; an empty digit key skips the TRN test in
        // the SQL.
        var trnKey = GaragePartyIdRules.DigitsOf(trn);
        // The CASE repeats the WHERE tests in priority order, so a row matching several ways is
        // labelled "mobile and name" first, then TRN, then Emirates ID. ORDER BY code with LIMIT 1
        // reports the lowest code. Emirates ID is compared exactly, not by digits.
        var row = await conn.QueryFirstOrDefaultAsync<DuplicateRow>(new CommandDefinition(
            """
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
            """, new { CompanyId = companyId, Key = mobileKey, Name = name, Trn = trnKey, Eid = emiratesId }, cancellationToken: ct));
        // The message names the existing party and offers saving anyway, so it returns text for
        // the caller to show rather than refusing.
        return row is null ? null
            : $"{row.Code} {row.Name} is already on file with the same {row.Why}. Open that one, or save this as a new one anyway.";
    }

    /// <summary>
    /// With the permission catalogue present, tagging or untagging an insurer
    /// needs garage.insurance.manage.
    /// </summary>
    private static async Task<IResult?> DenyInsurerManageAsync(IUserContextAccessor users, SecuritySchema schema, CancellationToken ct)
    {
        // Without a permission catalogue no keys exist to check, so the action is allowed.
        if (!await schema.HasPermCatalogAsync(ct)) return null;
        var user = await users.GetAsync(ct);
        // A missing user is denied, as is one without the key.
        return user is not null && user.Has(InsurerManageKey)
            ? null : PermissionDenied(InsurerManageKey, "tag or untag an insurance company");
    }

    /// <summary>
    /// Tagging an insurer: the insurance feature, then the manage permission,
    /// then a customer (or customer+supplier) party.
    /// </summary>
    private static async Task<IResult?> DenyInsurerTagAsync(IEntitlements ent, IUserContextAccessor users, SecuritySchema schema, string? kind, CancellationToken ct)
    {
        // Order matters: a missing feature is reported before a missing permission, and both
        // before the kind rule.
        if (ApiErrors.FeatureGate(ent, Feature.GarageInsuranceCustomers) is { } gated) return gated;
        if (await DenyInsurerManageAsync(users, schema, ct) is { } denied) return denied;
        // Case-insensitive, so only a supplier-only party is refused; CUSTOMER and BOTH pass.
        return string.Equals(kind, "SUPPLIER", StringComparison.OrdinalIgnoreCase)
            ? ApiErrors.Validation("Only a customer (or customer+supplier) party can be an insurer.") : null;
    }

    /// <summary>
    /// Untagging is refused while insurance claims still name the party; up to
    /// five of them are listed. The check and the caller's update share one connection.
    /// </summary>
    private static async Task<IResult?> InsurerInUseAsync(NpgsqlConnection conn, Guid companyId, Guid partyId, CancellationToken ct)
    {
        // A claim number that is null or blank after trimming falls back to the job's document
        // number. Six rows are fetched so the message can show five and still know there are more.
        var refs = (await conn.QueryAsync<string>(new CommandDefinition(
            """
            SELECT COALESCE(NULLIF(btrim(c.claim_no), ''), j.doc_no)
            FROM garage_insurance_claim c
            JOIN doc j ON j.id = c.garage_job_id
            WHERE c.company_id = @CompanyId AND c.insurer_party_id = @PartyId AND NOT c.is_deleted
            ORDER BY c.claim_no, j.doc_no
            LIMIT 6
            """, new { CompanyId = companyId, PartyId = partyId }, cancellationToken: ct))).AsList();
        if (refs.Count == 0) return null;
        // Example: six references give "a, b, c, d, e, …"; three give "a, b, c" with no ellipsis.
        var listed = string.Join(", ", refs.Take(5)) + (refs.Count > 5 ? ", …" : "");
        return ApiErrors.Conflict("INSURER_IN_USE", "Insurer is on claim(s) " + listed + "; remove it from those jobs first.");
    }

    /// <summary>
    /// Gates a request by the party kind it deals with: a CUSTOMER needs the
    /// customers module, a SUPPLIER the suppliers module, BOTH needs both.
    /// </summary>
    internal static IResult? FeatureGateForPartyKind(IEntitlements ent, string? kind)
    {
        var normalized = string.IsNullOrWhiteSpace(kind) ? null : kind.Trim().ToUpperInvariant();
        // An unrecognised kind is not gated at all.
        return normalized switch
        {
            PartyKinds.Customer => ApiErrors.FeatureGate(ent, Feature.CustomersParty),
            PartyKinds.Supplier => ApiErrors.FeatureGate(ent, Feature.SuppliersParty),
            PartyKinds.Both => ApiErrors.FeatureGate(ent, Feature.CustomersParty)
                ?? ApiErrors.FeatureGate(ent, Feature.SuppliersParty),
            // No kind given (list): want one module at least.
            null => ent.Has(Feature.CustomersParty) || ent.Has(Feature.SuppliersParty)
                ? null
                : ApiErrors.FeatureGate(ent, Feature.CustomersParty),
            _ => null
        };
    }

    /// <summary>Which customer/supplier sides the caller may view.</summary>
    private sealed record PartyViewAccess(bool Sales, bool Purchase);

    /// <summary>
    /// sales.view reads the customer side, purchase.view the supplier side;
    /// a BOTH row shows to either view. No catalogue yet = no rows to enforce - allow.
    /// </summary>
    private static async Task<PartyViewAccess> ResolveViewAccessAsync(IUserContextAccessor users, SecuritySchema schema, CancellationToken ct)
    {
        // No catalogue means both sides are visible.
        if (!await schema.HasPermCatalogAsync(ct)) return new PartyViewAccess(true, true);
        var user = await users.GetAsync(ct);
        // A missing user gets neither side, which DenyView then refuses for an unfiltered list.
        return new PartyViewAccess(user?.Has("sales.view") ?? false, user?.Has("purchase.view") ?? false);
    }

    /// <summary>Only when the whole side is withheld and the caller asks for it up front; the kind filter still narrows within it.</summary>
    private static IResult? DenyView(string? kind, PartyViewAccess access) => kind switch
    {
        PartyKinds.Customer when !access.Sales => PermissionDenied("sales.view", "view customers"),
        PartyKinds.Supplier when !access.Purchase => PermissionDenied("purchase.view", "view suppliers"),
        null when !access.Sales && !access.Purchase => PermissionDenied("sales.view or purchase.view", "view parties"),
        _ => null
    };

    /// <summary>The side filter: the chosen kind's view only, else whichever view the caller holds.</summary>
    private static string ViewPredicate(string? kind, PartyViewAccess access)
    {
        // With a kind given, DenyView has already required that side's view, and the kind clause
        // does the narrowing.
        if (kind is not null) return "";
        if (access.Sales && access.Purchase) return "";
        // Example: sales.view only shows CUSTOMER and BOTH rows.
        if (access.Sales) return "\n  AND p.kind IN ('CUSTOMER', 'BOTH')";
        if (access.Purchase) return "\n  AND p.kind IN ('SUPPLIER', 'BOTH')";
        // Neither view yields no rows rather than an error.
        return "\n  AND false";
    }

    /// <summary>
    /// With the catalogue present every party mutation states its keys - sales
    /// for a customer, purchase for a supplier, the union for a customer+supplier.
    /// </summary>
    /// <param name="action">"create" or "amend"</param>
    internal static async Task<IResult?> DenyMutationAsync(IUserContextAccessor users, SecuritySchema schema, string? kind, string action, CancellationToken ct)
    {
        // Without a catalogue every mutation is allowed.
        if (!await schema.HasPermCatalogAsync(ct)) return null;
        var user = await users.GetAsync(ct);
        var keys = PartyPermissions(kind, action);
        // Every key is required; e.g. amending a BOTH party without purchase.amend gives
        // "Permission 'sales.amend and purchase.amend' is required to amend customer/supplier
        // parties."
        return user is not null && keys.All(user.Has) ? null : PermissionDenied(string.Join(" and ", keys), action + " " + PartyLabel(kind));
    }

    /// <summary>
    /// Callers pass a non-null kind; it is upper-cased here, so any casing matches. An unrecognised
    /// kind falls back to the sales key alone.
    /// </summary>
    private static string[] PartyPermissions(string? kind, string action) => kind!.ToUpperInvariant() switch
    {
        PartyKinds.Customer => ["sales." + action],
        PartyKinds.Supplier => ["purchase." + action],
        PartyKinds.Both => ["sales." + action, "purchase." + action],
        _ => ["sales." + action]
    };

    /// <summary>
    /// Produces the noun used after the action in the 403 message, upper-casing the kind as
    /// PartyPermissions does.
    /// </summary>
    private static string PartyLabel(string? kind) => kind!.ToUpperInvariant() switch
    {
        PartyKinds.Customer => "customers",
        PartyKinds.Supplier => "suppliers",
        PartyKinds.Both => "customer/supplier parties",
        _ => "parties"
    };

    /// <summary>
    /// All permission refusals share this 403 body with code PERMISSION_DENIED and the key or keys
    /// that were needed.
    /// </summary>
    private static IResult PermissionDenied(string permKey, string action) => Results.Json(
        new ApiError("PERMISSION_DENIED", $"Permission '{permKey}' is required to {action}."),
        statusCode: 403);

    /// <summary>
    /// QuerySingleAsync expects exactly one row; after a successful update on the same connection
    /// the party is present.
    /// </summary>
    private static Task<PartyDto> LoadByIdAsync(
        NpgsqlConnection conn,
        Guid companyId,
        Guid id,
        CancellationToken ct) =>
        conn.QuerySingleAsync<PartyDto>(new CommandDefinition(
            SelectParties + "\n  AND p.id = @Id",
            new
            {
                CompanyId = companyId,
                Id = id
            }, cancellationToken: ct));

    /// <summary>
    /// Normalizes the wire `type` (CASH | CREDIT; defaults to CREDIT
    /// when omitted) to the upper-cased value stored in the column, or null if
    /// it is not one of the two accepted values.
    /// </summary>
    private static string? NormalizeType(string? value)
    {
        var normalized = string.IsNullOrWhiteSpace(value) ? "CREDIT" : value.Trim().ToUpperInvariant();
        return normalized is "CASH" or "CREDIT" ? normalized : null;
    }

    private static string? NormalizeTaxTreatment(string? value)
    {
        // Example: " vat_registered" becomes VAT_REGISTERED; a null or blank value becomes NA.
        var normalized = string.IsNullOrWhiteSpace(value) ? "NA" : value.Trim().ToUpperInvariant();
        return TaxTreatments.Contains(normalized) ? normalized : null;
    }

    private static (string? TradeLicenseExpiry, string? EmiratesIdExpiry, IResult? Error) ParsePartyDates(
        string? tradeLicenseExpiry, string? emiratesIdExpiry)
    {
        // The licence date is checked first; any error returns nulls for both dates so no partial
        // result is used.
        var (license, licenseError) = ParseDate(tradeLicenseExpiry, "tradeLicenseExpiry");
        if (licenseError is not null) return (null, null, licenseError);
        var (emirates, emiratesError) = ParseDate(emiratesIdExpiry, "emiratesIdExpiry");
        return emiratesError is null ? (license, emirates, null) : (null, null, emiratesError);
    }

    private static (string? Value, IResult? Error) ParseDate(string? value, string field)
    {
        // A blank date is not an error and clears the stored expiry.
        if (string.IsNullOrWhiteSpace(value)) return (null, null);
        // Parsing uses the invariant culture, and the result is re-emitted as yyyy-MM-dd so the
        // SQL ::date cast gets one fixed format.
        return DateOnly.TryParse(value.Trim(), System.Globalization.CultureInfo.InvariantCulture,
                   System.Globalization.DateTimeStyles.None, out var date)
            ? (date.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture), null)
            : (null, ApiErrors.Validation($"{field} must be a valid date."));
    }

    private static string? BankDetailsJson(string? bankName, string? accountNo, string? iban, string? swift, string? branch)
    {
        // All parts blank returns null, which the UPDATE stores as SQL NULL instead of an object
        // of nulls.
        if (string.IsNullOrWhiteSpace(bankName)
            && string.IsNullOrWhiteSpace(accountNo)
            && string.IsNullOrWhiteSpace(iban)
            && string.IsNullOrWhiteSpace(swift)
            && string.IsNullOrWhiteSpace(branch)) return null;
        // Individual blank parts become JSON nulls and the others are trimmed; the keys must match
        // the ->> keys read in SelectParties.
        return JsonSerializer.Serialize(new
        {
            bankName = NullIfBlank(bankName),
            accountNo = NullIfBlank(accountNo),
            iban = NullIfBlank(iban),
            swift = NullIfBlank(swift),
            branch = NullIfBlank(branch)
        }, WebJson);
    }

    /// <summary>
    /// Serializes the flat address fields into the `address` JSONB column's
    /// `{line1, city, emirate, country}` shape, or null when every field is
    /// blank (so an optional/absent address stays SQL NULL rather than `{}`).
    /// </summary>
    private static string? AddressJson(string? line1, string? city, string? emirate, string? country)
    {
        if (string.IsNullOrWhiteSpace(line1)
            && string.IsNullOrWhiteSpace(city)
            && string.IsNullOrWhiteSpace(emirate)
            && string.IsNullOrWhiteSpace(country)) return null;
        // Keys line1, city, emirate and country must stay in step with the address ->> reads in
        // SelectParties.
        return JsonSerializer.Serialize(new
        {
            line1 = NullIfBlank(line1),
            city = NullIfBlank(city),
            emirate = NullIfBlank(emirate),
            country = NullIfBlank(country)
        }, WebJson);
    }

    /// <summary>
    /// Trims what it keeps, so callers get both the blank test and trimmed text.
    /// </summary>
    private static string? NullIfBlank(string? value) => string.IsNullOrWhiteSpace(value) ? null : value.Trim();

    /// <summary>
    /// Lower-cases and escapes the backslash first, then % and _, so they match literally in a
    /// LIKE; e.g. "50%_off" becomes "50\%\_off". Doing the backslash last would double the escapes
    /// just added.
    /// </summary>
    private static string LookupTerm(string value) =>
        value.Trim().ToLowerInvariant()
            .Replace("\\", "\\\\", StringComparison.Ordinal)
            .Replace("%", "\\%", StringComparison.Ordinal)
            .Replace("_", "\\_", StringComparison.Ordinal);

    /// <summary>Bounds a roster pull: an explicit `limit` (transaction-entry pickers) wins, clamped to 1..500; otherwise search mode caps at 50 and a blank filter returns the full roster.</summary>
    private static int? ClampLookupLimit(string? query, int? limit) =>
        limit is { } n ? Math.Clamp(n, 1, 500) : query is not null ? 50 : null;
}
