/*
 * Reads and updates the one active, non-deleted company row for the request's company, and
 * presents it as a flat profile whose address and bank fields come from two JSON columns. A save
 * first passes a feature gate and then Validate, which stops at the first failing rule. It then
 * loads the current row and, if the code changes, checks that the new code is unique. The row
 * update and the resync of the currency table's base flag run in one transaction, and after commit
 * the row is read again through LoadAsync so the response shows what was stored.
 */
using Dapper;
using Npgsql;
using Talroria.Contracts;

namespace Talroria.Edge.Api;

/* Company profile: one row in the company table for the request's company.
   ProfileAsync reads it; SaveProfileAsync updates it. Image columns change only when
   their matching *Changed flag is set. */
internal static class CompanyApi
{
    /// <summary>
    /// Upper size limit for each uploaded image: 1,048,576 bytes. Exactly 1 MB passes, and one byte
    /// more fails ValidateAsset.
    /// </summary>
    private const int MaxImageBytes = 1024 * 1024;

    /// <summary>
    /// Returns the profile as 200 OK, or NotFound when the company row is missing, inactive or
    /// soft-deleted. Each JSON key is read with -&gt;&gt;, so a missing key or a JSON null gives a
    /// null property.
    /// </summary>
    public static async Task<IResult> ProfileAsync(NpgsqlDataSource db, RequestScope scope, CancellationToken ct)
    {
        var companyId = await scope.CompanyIdAsync(ct);
        await using var conn = await db.OpenConnectionAsync(ct);
        var p = await conn.QuerySingleOrDefaultAsync<CompanyProfileDto>(new CommandDefinition(
            """
            SELECT code AS Code,
                   name AS Name,
                   name_ar AS NameAr,
                   legal_name AS LegalName,
                   trn AS Trn,
                   tin AS Tin,
                   country AS Country,
                   base_currency AS BaseCurrency,
                   fiscal_start AS FiscalStart,
                   address->>'line1' AS AddressLine1,
                   address->>'line2' AS AddressLine2,
                   address->>'city' AS City,
                   address->>'emirate' AS Emirate,
                   address->>'poBox' AS PoBox,
                   address->>'phone' AS Phone,
                   address->>'email' AS Email,
                   address->>'website' AS Website,
                   bank_details->>'bankName' AS BankName,
                   bank_details->>'accountNo' AS BankAccountNo,
                   bank_details->>'iban' AS Iban,
                   bank_details->>'swift' AS Swift,
                   bank_details->>'branch' AS BankBranch,
                   peppol_participant_id AS PeppolParticipantId,
                   endpoint_scheme_id AS EndpointSchemeId,
                   emirate_code AS EmirateCode,
                   print_header AS PrintHeader,
                   print_footer AS PrintFooter,
                   logo AS Logo,
                   logo_mime AS LogoMime,
                   header_image AS HeaderImage,
                   header_image_mime AS HeaderImageMime,
                   footer_image AS FooterImage,
                   footer_image_mime AS FooterImageMime,
                   stamp AS Stamp,
                   stamp_mime AS StampMime,
                   signature AS Signature,
                   signature_mime AS SignatureMime
            FROM company
            WHERE id = @CompanyId AND is_active AND NOT is_deleted
            """,
            new { CompanyId = companyId },
            cancellationToken: ct));
        // QuerySingleOrDefault gives null for zero rows, and that null becomes the NotFound
        // result.
        return p is null ? ApiErrors.NotFound($"Company {companyId} not found.") : Results.Ok(p);
    }

    /// <summary>
    /// A save replaces every scalar field from the request, so a blank optional field is stored as
    /// NULL and is not left as it was. Images are the exception: each one is written only when its
    /// Changed flag is set.
    /// </summary>
    public static async Task<IResult> SaveProfileAsync(UpdateCompanyProfileRequest req, IEntitlements ent,
        NpgsqlDataSource db, RequestScope scope, CancellationToken ct)
    {
        // The feature gate and validation both run before any database work, so a rejected request
        // never opens a connection.
        if (ApiErrors.FeatureGate(ent, Feature.AdminOps) is { } g) return g;
        var invalid = Validate(req);
        if (invalid is not null) return ApiErrors.Validation(invalid);

        var companyId = await scope.CompanyIdAsync(ct);
        var userId = await scope.UserIdAsync(ct);
        // The current row supplies the fallback code and the existing image values for any image
        // whose flag is unset.
        var cur = await LoadAsync(db, companyId, ct);
        if (cur is null) return ApiErrors.NotFound($"Company {companyId} not found.");
        // A blank code keeps the stored one. Otherwise the code is trimmed and uppercased, so "
        // ab1 " becomes "AB1". The null-forgiving operator holds because Clean returns null only
        // for blank input, and blank input took the other branch.
        var code = string.IsNullOrWhiteSpace(req.Code) ? cur.Code : Clean(req.Code)!.ToUpperInvariant();
        // The length and uniqueness checks run only when the code actually differs by ordinal
        // comparison. An unchanged code is never re-checked, even if it is longer than 20
        // characters.
        if (!string.Equals(code, cur.Code, StringComparison.Ordinal))
        {
            if (code.Length is < 1 or > 20) return ApiErrors.Validation("code must be 1-20 characters.");
            await using var checkConn = await db.OpenConnectionAsync(ct);
            // The uniqueness check leaves out this company's own row and soft-deleted rows. A
            // deleted company's code can therefore be reused.
            var taken = await checkConn.ExecuteScalarAsync<bool>(new CommandDefinition(
                "SELECT EXISTS(SELECT 1 FROM company WHERE code = @Code AND id <> @CompanyId AND NOT is_deleted)",
                new { Code = code, CompanyId = companyId }, cancellationToken: ct));
            if (taken) return ApiErrors.Validation($"Company code '{code}' is already in use.");
        }
        // Blank parts are written as JSON null rather than left out, because the Web defaults do
        // not skip nulls. ->> then reads them back as SQL NULL.
        var address = System.Text.Json.JsonSerializer.Serialize(new
        {
            line1 = Clean(req.AddressLine1), line2 = Clean(req.AddressLine2), city = Clean(req.City),
            emirate = Clean(req.Emirate), poBox = Clean(req.PoBox), phone = Clean(req.Phone),
            email = Clean(req.Email), website = Clean(req.Website)
        }, JsonOpts);
        var bank = System.Text.Json.JsonSerializer.Serialize(new
        {
            bankName = Clean(req.BankName), accountNo = Clean(req.BankAccountNo), iban = Clean(req.Iban),
            swift = Clean(req.Swift), branch = Clean(req.BankBranch)
        }, JsonOpts);

        await using var conn = await db.OpenConnectionAsync(ct);
        await using var tx = await conn.BeginTransactionAsync(ct);
        // The base currency is computed once, so the company row and the currency flag update
        // below always agree on the same trimmed, uppercase code.
        var baseCurrency = CleanRequired(req.BaseCurrency).ToUpperInvariant();
        // The WHERE clause repeats the active, non-deleted filter. A row deactivated after
        // LoadAsync is therefore not updated, and the reload after commit returns NotFound.
        await conn.ExecuteAsync(new CommandDefinition(
            """
            UPDATE company
            SET code = @Code,
                name = @Name,
                name_ar = @NameAr,
                legal_name = @LegalName,
                trn = @Trn,
                tin = @Tin,
                country = @Country,
                base_currency = @BaseCurrency,
                fiscal_start = @FiscalStart,
                address = @Address::jsonb,
                bank_details = @BankDetails::jsonb,
                peppol_participant_id = @PeppolParticipantId,
                endpoint_scheme_id = @EndpointSchemeId,
                emirate_code = @EmirateCode,
                print_header = @PrintHeader,
                print_footer = @PrintFooter,
                logo = CASE WHEN @LogoChanged THEN @Logo ELSE logo END,
                logo_mime = CASE WHEN @LogoChanged THEN @LogoMime ELSE logo_mime END,
                header_image = CASE WHEN @HeaderImageChanged THEN @HeaderImage ELSE header_image END,
                header_image_mime = CASE WHEN @HeaderImageChanged THEN @HeaderImageMime ELSE header_image_mime END,
                footer_image = CASE WHEN @FooterImageChanged THEN @FooterImage ELSE footer_image END,
                footer_image_mime = CASE WHEN @FooterImageChanged THEN @FooterImageMime ELSE footer_image_mime END,
                stamp = CASE WHEN @StampChanged THEN @Stamp ELSE stamp END,
                stamp_mime = CASE WHEN @StampChanged THEN @StampMime ELSE stamp_mime END,
                signature = CASE WHEN @SignatureChanged THEN @Signature ELSE signature END,
                signature_mime = CASE WHEN @SignatureChanged THEN @SignatureMime ELSE signature_mime END,
                updated_by = @UserId
            WHERE id = @CompanyId AND is_active AND NOT is_deleted
            """,
            new
            {
                CompanyId = companyId,
                UserId = userId,
                Code = code,
                Name = CleanRequired(req.Name),
                NameAr = Clean(req.NameAr),
                LegalName = Clean(req.LegalName),
                Trn = Clean(req.Trn),
                Tin = Clean(req.Tin),
                Country = CleanRequired(req.Country).ToUpperInvariant(),
                BaseCurrency = baseCurrency,
                req.FiscalStart,
                Address = address,
                BankDetails = bank,
                PeppolParticipantId = Clean(req.PeppolParticipantId),
                EndpointSchemeId = Clean(req.EndpointSchemeId)?.ToUpperInvariant(),
                EmirateCode = EmirateCodeFor(req),
                PrintHeader = Clean(req.PrintHeader),
                PrintFooter = Clean(req.PrintFooter),
                req.LogoChanged,
                Logo = req.LogoChanged ? req.Logo : cur.Logo,
                LogoMime = req.LogoChanged ? Clean(req.LogoMime) : cur.LogoMime,
                req.HeaderImageChanged,
                HeaderImage = req.HeaderImageChanged ? req.HeaderImage : cur.HeaderImage,
                HeaderImageMime = req.HeaderImageChanged ? Clean(req.HeaderImageMime) : cur.HeaderImageMime,
                req.FooterImageChanged,
                FooterImage = req.FooterImageChanged ? req.FooterImage : cur.FooterImage,
                FooterImageMime = req.FooterImageChanged ? Clean(req.FooterImageMime) : cur.FooterImageMime,
                req.StampChanged,
                Stamp = req.StampChanged ? req.Stamp : cur.Stamp,
                StampMime = req.StampChanged ? Clean(req.StampMime) : cur.StampMime,
                req.SignatureChanged,
                Signature = req.SignatureChanged ? req.Signature : cur.Signature,
                SignatureMime = req.SignatureChanged ? Clean(req.SignatureMime) : cur.SignatureMime
            },
            tx,
            cancellationToken: ct));

        /* The profile's base currency also marks the matching currency row as is_base;
           any other currency flagged as base is cleared. */
        await conn.ExecuteAsync(new CommandDefinition(
            """
            WITH cleared AS (
                UPDATE currency
                SET    is_base = false, updated_by = @UserId
                WHERE  is_base AND NOT is_deleted AND code <> @BaseCurrency
                RETURNING id
            )
            UPDATE currency
            SET    is_base = true, updated_by = @UserId
            WHERE  code = @BaseCurrency AND NOT is_deleted AND NOT is_base
            """,
            new { BaseCurrency = baseCurrency, UserId = userId },
            tx,
            cancellationToken: ct));

        // The company update and the currency base flag commit together or not at all. Disposing
        // the transaction without a commit rolls both back.
        await tx.CommitAsync(ct);
        // The reload uses a new connection after commit, so the response carries the values as
        // stored, such as the cleaned and uppercased ones.
        var p = await LoadAsync(db, companyId, ct);
        return p is null ? ApiErrors.NotFound($"Company {companyId} not found.") : Results.Ok(p);
    }

    /// <summary>
    /// Same projection as ProfileAsync, with the id passed in. It returns null when no active,
    /// non-deleted row matches.
    /// </summary>
    private static async Task<CompanyProfileDto?> LoadAsync(NpgsqlDataSource db, Guid companyId, CancellationToken ct)
    {
        await using var conn = await db.OpenConnectionAsync(ct);
        return await conn.QuerySingleOrDefaultAsync<CompanyProfileDto>(new CommandDefinition(
            """
            SELECT code AS Code,
                   name AS Name,
                   name_ar AS NameAr,
                   legal_name AS LegalName,
                   trn AS Trn,
                   tin AS Tin,
                   country AS Country,
                   base_currency AS BaseCurrency,
                   fiscal_start AS FiscalStart,
                   address->>'line1' AS AddressLine1,
                   address->>'line2' AS AddressLine2,
                   address->>'city' AS City,
                   address->>'emirate' AS Emirate,
                   address->>'poBox' AS PoBox,
                   address->>'phone' AS Phone,
                   address->>'email' AS Email,
                   address->>'website' AS Website,
                   bank_details->>'bankName' AS BankName,
                   bank_details->>'accountNo' AS BankAccountNo,
                   bank_details->>'iban' AS Iban,
                   bank_details->>'swift' AS Swift,
                   bank_details->>'branch' AS BankBranch,
                   peppol_participant_id AS PeppolParticipantId,
                   endpoint_scheme_id AS EndpointSchemeId,
                   emirate_code AS EmirateCode,
                   print_header AS PrintHeader,
                   print_footer AS PrintFooter,
                   logo AS Logo,
                   logo_mime AS LogoMime,
                   header_image AS HeaderImage,
                   header_image_mime AS HeaderImageMime,
                   footer_image AS FooterImage,
                   footer_image_mime AS FooterImageMime,
                   stamp AS Stamp,
                   stamp_mime AS StampMime,
                   signature AS Signature,
                   signature_mime AS SignatureMime
            FROM company
            WHERE id = @CompanyId AND is_active AND NOT is_deleted
            """,
            new { CompanyId = companyId },
            cancellationToken: ct));
    }

    /// <summary>
    /// Returns the first failing rule's message, or null when all pass. Country " ae " trims to
    /// length 2 and passes; the uppercasing happens later in SaveProfileAsync.
    /// </summary>
    private static string? Validate(UpdateCompanyProfileRequest req)
    {
        if (string.IsNullOrWhiteSpace(req.Name))
            return "name is required.";
        if (CleanRequired(req.Country).Length != 2)
            return "country must be a 2-letter ISO code.";
        if (CleanRequired(req.BaseCurrency).Length != 3)
            return "baseCurrency must be a 3-letter currency code.";
        if (req.FiscalStart is < 1 or > 12)
            return "fiscalStart must be a month number from 1 to 12.";
        // The emirate is checked only for UAE companies with a non-blank code, so other countries
        // keep free text.
        if (IsUae(req) && !string.IsNullOrWhiteSpace(req.EmirateCode) && UaeEmirates.Normalize(req.EmirateCode) is null)
            return "emirateCode must be one of the seven UAE emirates (Abu Dhabi, Dubai, Sharjah, Ajman, Umm Al Quwain, Ras Al Khaimah, Fujairah).";
        // The TRN is trimmed before the check. char.IsDigit also accepts non-ASCII decimal digits.
        if (!string.IsNullOrWhiteSpace(req.Trn) && !IsDigits(req.Trn.Trim(), 15))
            return "trn must contain exactly 15 digits.";
        if (!string.IsNullOrWhiteSpace(req.Email) && !req.Email.Contains('@'))
            return "email must contain @.";
        // The asset checks run in a fixed order, and ?? returns the first error found.
        return ValidateAsset("logo", req.LogoChanged, req.Logo, req.LogoMime)
            ?? ValidateAsset("headerImage", req.HeaderImageChanged, req.HeaderImage, req.HeaderImageMime)
            ?? ValidateAsset("footerImage", req.FooterImageChanged, req.FooterImage, req.FooterImageMime)
            ?? ValidateAsset("stamp", req.StampChanged, req.Stamp, req.StampMime)
            ?? ValidateAsset("signature", req.SignatureChanged, req.Signature, req.SignatureMime);
    }

    /// <summary>
    /// Content is checked only when its flag is set and the content is non-empty. Clearing an
    /// image, or sending an empty array, skips the size and type checks.
    /// </summary>
    private static string? ValidateAsset(string field, bool changed, byte[]? content, string? mime)
    {
        if (!changed || content is null || content.Length == 0) return null;
        if (content.Length > MaxImageBytes) return $"{field} must be 1 MB or smaller.";
        var cleanMime = Clean(mime) ?? "";
        // The MIME match is exact after trimming, so "image/PNG" or "image/jpg" is rejected.
        return cleanMime is ("image/png" or "image/jpeg" or "image/webp") ? null : $"{field} must be PNG, JPEG or WebP.";
    }

    /// <summary>
    /// Compares the trimmed country code without regard to case, so "ae" and " AE " both count.
    /// </summary>
    private static bool IsUae(UpdateCompanyProfileRequest req) =>
        string.Equals(CleanRequired(req.Country), "AE", StringComparison.OrdinalIgnoreCase);

    /* UAE emirates are fixed seven-code ISO 3166-2:AE keys; store the normalised code and
       keep non-UAE free text as the uppercased user input. */
    private static string? EmirateCodeFor(UpdateCompanyProfileRequest req)
    {
        if (!IsUae(req))
            return Clean(req.EmirateCode)?.ToUpperInvariant();
        // For non-blank input that reaches this line, Validate has already confirmed that
        // Normalize maps it. The fallback therefore covers blank input, which Clean turns into
        // null.
        return UaeEmirates.Normalize(req.EmirateCode) ?? Clean(req.EmirateCode)?.ToUpperInvariant();
    }

    /// <summary>
    /// Never returns null: null becomes "", which keeps the length checks in Validate safe.
    /// </summary>
    private static string CleanRequired(string? value) => (value ?? "").Trim();

    /// <summary>
    /// Maps null, empty and whitespace-only strings to null. Otherwise it returns the trimmed text.
    /// </summary>
    private static string? Clean(string? value)
    {
        var trimmed = value?.Trim();
        return string.IsNullOrEmpty(trimmed) ? null : trimmed;
    }

    /// <summary>
    /// Requires exactly the given length with every character a digit. A 14-digit TRN fails.
    /// </summary>
    private static bool IsDigits(string value, int length) => value.Length == length && value.All(char.IsDigit);
    /// <summary>
    /// Web defaults write camelCase property names. The anonymous objects already use the key names
    /// that ProfileAsync reads with -&gt;&gt;.
    /// </summary>
    private static readonly System.Text.Json.JsonSerializerOptions JsonOpts = new(System.Text.Json.JsonSerializerDefaults.Web);
}
