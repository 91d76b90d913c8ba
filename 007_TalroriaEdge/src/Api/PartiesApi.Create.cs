/*
 * Creates a party in stages, returning the first failing check. Checks that need no database run
 * first: name, kind, feature and permission gates, the insurer tag gate, numeric and text limits,
 * normalised type and tax treatment, and dates. A connection is then opened for the ID rules, the
 * duplicate check, code allocation, the code clash check and reference lookups. Finally the row is
 * inserted and read back for a 201 response. No transaction is opened here, so each step sees what
 * is already committed.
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

/// <summary>
/// Party create (POST /parties and the garage importer call it); moved here from the repeat PartiesApi.2.cs, which stays out of the build (README) and was the only copy holding it.
/// </summary>
internal static partial class PartiesApi
{

    public static async Task<IResult> CreateAsync(
        CreatePartyRequest req,
        IEntitlements ent,
        NpgsqlDataSource db,
        RequestScope scope,
        IUserContextAccessor users,
        SecuritySchema schema,
        CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(req.Name)) return ApiErrors.Validation("name is required.");
        // Kind is trimmed and upper-cased, so " customer " becomes CUSTOMER; a null kind stays
        // null and fails the check below.
        var kind = req.Kind?.Trim().ToUpperInvariant();
        if (kind is not ("CUSTOMER" or "SUPPLIER" or "BOTH"))
            return ApiErrors.Validation("kind must be 'CUSTOMER', 'SUPPLIER' or 'BOTH'.");

        // Each gate returns an error result to send back, or null to carry on; feature gating
        // comes before the user permission check.
        var feature = FeatureGateForPartyKind(ent, kind);
        if (feature is not null) return feature;
        var permissionDenied = await DenyMutationAsync(users, schema, kind, "create", ct);
        if (permissionDenied is not null) return permissionDenied;
        // IsInsurer has three states. Only true triggers the extra insurer-tag gate; false and
        // null (not sent) skip it.
        var insurerState = req.IsInsurer;
        if (insurerState == true)
        {
            var gatedTags = await DenyInsurerTagAsync(ent, users, schema, kind, ct);
            if (gatedTags is not null) return gatedTags;
        }
        // A null limit or day count passes these pattern checks. The FieldLimits calls return a
        // message string only when a value breaks a limit.
        if (req.CreditLimit is < 0) return ApiErrors.Validation("creditLimit cannot be negative.");
        if (req.CreditDays is < 0) return ApiErrors.Validation("creditDays cannot be negative.");
        if (FieldLimits.CreditLimit(req.CreditLimit) is { } climLimit) return ApiErrors.Validation(climLimit);
        if (FieldLimits.CreditDays(req.CreditDays) is { } cdayLimit) return ApiErrors.Validation(cdayLimit);
        if (FieldLimits.Text("name", req.Name, 200) is { } nameLimit) return ApiErrors.Validation(nameLimit);
        if (FieldLimits.Text("nameAr", req.NameAr, 200) is { } nameArLimit) return ApiErrors.Validation(nameArLimit);
        var type = NormalizeType(req.Type);
        if (type is null) return ApiErrors.Validation("type must be 'CASH' or 'CREDIT'.");
        var taxTreatment = NormalizeTaxTreatment(req.TaxTreatment);
        if (taxTreatment is null) return ApiErrors.Validation(TaxTreatmentError);
        var (tradeExpiry, idExpiry, dateErr) = ParsePartyDates(req.TradeLicenseExpiry, req.EmiratesIdExpiry);
        if (dateErr is not null) return dateErr;
        // Code is optional — a blank code is assigned from the master-code rule below.
        var code = req.Code?.Trim() ?? "";

        var companyId = await scope.CompanyIdAsync(ct);
        var userId = await scope.UserIdAsync(ct);
        var addressJson = AddressJson(req.AddressLine1, req.City, req.Emirate, req.Country);

        // One form of each governed ID, stored.
        var nums = GaragePartyIdRules.Tidy(req.Trn, req.EmiratesId, req.Iban);
        // The bank details take the tidied IBAN, so the stored JSON matches the normalised form.
        var bankJson = BankDetailsJson(req.BankName, req.BankAccountNo, nums.Iban, req.Swift, req.BankBranch);

        // The basic TRN and mobile check needs no connection, so it runs before one is opened.
        if (GaragePartyIdRules.BasicProblem(nums.Trn, req.Mobile) is (var basicCode, var basicMessage))
            return GarageErrors.Validation(basicCode, basicMessage);

        await using var conn = await db.OpenConnectionAsync(ct);

        // PartyProblem is evaluated first, and StrictAsync is only queried when it reports a
        // problem. A problem rejects the save only when StrictAsync returns true; otherwise the
        // party is saved as is.
        if (GaragePartyIdRules.PartyProblem(nums) is (var idCode, var idMessage)
            && await GaragePartyIdRules.StrictAsync(conn, null, companyId, ct))
            return GarageErrors.Validation(idCode, idMessage);

        // Mobile and name, TRN or Emirates ID that an existing party already has — stopped unless the
        // caller confirms the duplicate.
        if (!req.ConfirmDuplicate
            && await FindDuplicateAsync(conn, companyId, req.Name, req.Mobile, nums.Trn, nums.EmiratesId, ct)
            is { } dupMsg)
            return ApiErrors.Conflict("DUPLICATE_PARTY", dupMsg);

        // A blank code is taken from the kind's master-code rule (a supplier's or a customer's).
        if (code.Length == 0)
        {
            // Only a SUPPLIER uses the supplier rule; CUSTOMER and BOTH both take the customer
            // code rule.
            var decision = await MasterCodes.ResolveStandaloneAsync(conn, companyId, await scope.BranchIdAsync(ct),
                kind == "SUPPLIER" ? "SUPPLIER" : "CUSTOMER", null, userId, default(ImportMode), ct);
            if (decision.Error is not null) return decision.Error;
            // The code is taken as non-null whenever the decision carries no error.
            code = decision.Code!;
        }

        // A code already used by a live party is named up front; the catch below covers a unique
        // violation raised at insert time.
        if (await conn.ExecuteScalarAsync<bool>(new CommandDefinition(
                "SELECT EXISTS (SELECT 1 FROM party WHERE company_id = @CompanyId AND code = @Code AND NOT is_deleted)",
                new { CompanyId = companyId, Code = code }, cancellationToken: ct)))
            return ApiErrors.Validation($"Party code '{code}' already exists in this company.");

        // Resolve the optional references (territory, price list, salesman, accounts) by code.
        var (territoryId, terrErr) = await SettingsMastersApi.ResolveTerritoryAsync(conn, companyId, req.TerritoryCode, ct);
        if (terrErr is not null) return terrErr;
        // The price list, salesman and the two accounts are resolved together; any failure comes
        // back as relErr and ends the create.
        var ((priceListId, salesmanId, receivableId, payableId), relErr) =
            await ResolveRelationsAsync(conn, companyId, req.PriceListCode, req.SalesmanCode, req.ReceivableAccountCode, req.PayableAccountCode, ct);
        if (relErr is not null) return relErr;

        // Declared outside the try so the id can be used after it.
        Guid id;
        try
        {
            // The SQL sets null credit limit and credit days to 0, null address or bank JSON to
            // NULL (otherwise cast to jsonb), and null IsInsurer to false. It always creates the
            // party active, and the name is stored trimmed.
            id = await conn.ExecuteScalarAsync<Guid>(new CommandDefinition("""
                INSERT INTO party
                  (company_id, kind, code, name, name_ar, trn, tin, legal_name,
                   peppol_participant_id, endpoint_scheme_id, type, phone, mobile, email, address,
                   po_box, contact_person, credit_limit, credit_days, payment_terms, territory_id,
                   price_list_id, salesman_id, receivable_account, payable_account,
                   tax_treatment, rcm_applicable, trade_license_no, trade_license_expiry,
                   emirates_id, emirates_id_expiry, bank_details, is_active, updated_by, garage_is_insurer)
                VALUES
                  (@CompanyId, @Kind, @Code, @Name, @NameAr, @Trn, @Tin, @LegalName,
                   @PeppolParticipantId, @EndpointSchemeId, @Type, @Phone, @Mobile, @Email,
                   CASE WHEN @AddressJson IS NULL THEN NULL ELSE @AddressJson::jsonb END,
                   @PoBox, @ContactPerson, COALESCE(@CreditLimit, 0), COALESCE(@CreditDays, 0),
                   @PaymentTerms, @TerritoryId, @PriceListId, @SalesmanId, @ReceivableAccount,
                   @PayableAccount, @TaxTreatment, @RcmApplicable, @TradeLicenseNo,
                   @TradeLicenseExpiry::date, @EmiratesId, @EmiratesIdExpiry::date,
                   CASE WHEN @BankJson IS NULL THEN NULL ELSE @BankJson::jsonb END, true, @UserId,
                   COALESCE(@IsInsurer, false))
                RETURNING id
                """, new
            {
                CompanyId = companyId,
                Kind = kind,
                Code = code,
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
                UserId = userId,
                // true/false from the form; null = not sent (API callers) → column default false
                IsInsurer = insurerState
            }, cancellationToken: ct));
        }
        catch (PostgresException e) when (e.SqlState == PostgresErrorCodes.UniqueViolation)
        {
            // Any unique violation from the insert is answered with DeletedCodeConflict for this
            // code; the pre-check above only looks at live parties.
            return ApiErrors.DeletedCodeConflict("party", code);
        }

        // The response body is the stored row read back, not the request, and the Location header
        // points at /api/v1/parties/{id}.
        var dto = await LoadByIdAsync(conn, companyId, id, ct);
        return Results.Created($"/api/v1/parties/{id}", dto);
    }
}
