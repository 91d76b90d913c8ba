/*
 * Serves a garage's per-party identity record (licences, passports, signatory ID, insurer claims
 * contacts) over HTTP. It also serves a per-company switch for strict checking and a report of
 * party documents that have expired or expire soon. A save runs in this order: Prepare cleans the
 * request and finds errors, AccessAsync checks that the party exists and that the user may touch
 * it, the strict setting decides whether soft problems block the save, then an upsert writes the
 * row and LoadAsync reads it back. Each handler opens its own connection and passes no
 * transaction.
 */
using Dapper;
using Npgsql;
using Talroria.Contracts;
using Talroria.Edge.Domain;
using Talroria.Edge.Domain.Garage;
using Talroria.Edge.Security;

namespace Talroria.Edge.Api.Garage;

/// <summary>
/// A garage party's legal identity. <c>garage_party_ids</c> gives every party at most one record with the driving licence, the passport and the
/// signatory's Emirates ID, plus an insurer's claims contact, claim e-mail and claims portal.
///
/// <para><b>Who reads it.</b> garage.customers.view, sales.view or purchase.view. A request without a user (a job token) passes.</para>
///
/// <para><b>Changing it.</b> A customer needs sales.amend, a supplier purchase.amend, a party that is both needs both. Entering nothing where there is no
/// record writes nothing — it does not invent an empty row.</para>
///
/// <para><b>Strictness.</b> A <c>garage.partyIds</c> row in <c>app_setting</c>: off, a TRN, Emirates ID, e-mail or address that looks wrong is kept; on,
/// it is refused. A value that is too long or a date that is not yyyy-MM-dd is always refused.</para>
/// </summary>
public static class GaragePartyIdsApi
{
    /// <summary>
    /// DefaultWindowDays applies when the report is called without days. MaxWindowDays is the
    /// largest window accepted. MaxRows becomes the SQL LIMIT of the report.
    /// </summary>
    public const int DefaultWindowDays = 60;
    public const int MaxWindowDays = 366;
    public const int MaxRows = 500;

    /// <summary>
    /// Dates are cast to text so Row receives them as strings. Rows marked is_deleted are filtered
    /// out, so a deleted record reads exactly like a missing one.
    /// </summary>
    private const string SelectRow = """
SELECT ct_trn AS CtTrn, licence_authority AS LicenceAuthority, driving_licence_no AS DrivingLicenceNo, driving_licence_expiry::text AS DrivingLicenceExpiry,
       nationality AS Nationality, passport_no AS PassportNo, passport_expiry::text AS PassportExpiry, signatory_name AS SignatoryName,
       signatory_eid AS SignatoryEid, signatory_eid_expiry::text AS SignatoryEidExpiry, bank_account_name AS BankAccountName, short_name AS ShortName,
       claims_contact_name AS ClaimsContactName, claims_contact_phone AS ClaimsContactPhone, claims_contact_email AS ClaimsContactEmail,
       claims_contact_whatsapp AS ClaimsContactWhatsapp, claim_email AS ClaimEmail, claim_portal_url AS ClaimPortalUrl, pay_days AS PayDays, notes AS Notes
FROM garage_party_ids
WHERE company_id = @CompanyId AND party_id = @PartyId AND NOT is_deleted
""";

    /// <summary>
    /// The {id:guid} constraint means a non-GUID id never reaches GetAsync or PutAsync; the router
    /// rejects it first.
    /// </summary>
    public static void Map(IEndpointRouteBuilder api)
    {
        api.MapGet("/garage/party-ids/{id:guid}", GetAsync);
        api.MapPut("/garage/party-ids/{id:guid}", PutAsync);
        api.MapGet("/garage/party-documents/expiring", ExpiringAsync);
        api.MapGet("/garage/party-id-settings", GetSettingsAsync);
        api.MapPut("/garage/party-id-settings", PutSettingsAsync);
    }

    /// <summary>
    /// A party with no live record yields Empty(partyId) rather than not-found, so callers always
    /// get a complete DTO. The optional transaction lets the read join a caller's transaction; the
    /// handlers in this class pass null.
    /// </summary>
    internal static async Task<GaragePartyIdsDto> LoadAsync(NpgsqlConnection conn, NpgsqlTransaction? tx, Guid companyId, Guid partyId, CancellationToken ct)
    {
        var sql = SelectRow;
        var row = await conn.QuerySingleOrDefaultAsync<Row>(new CommandDefinition(sql, new { CompanyId = companyId, PartyId = partyId }, transaction: tx, cancellationToken: ct));
        return row is null
            ? Empty(partyId)
            : new GaragePartyIdsDto(partyId, row.CtTrn, row.LicenceAuthority, row.DrivingLicenceNo, row.DrivingLicenceExpiry, row.Nationality,
                row.PassportNo, row.PassportExpiry, row.SignatoryName, row.SignatoryEid, row.SignatoryEidExpiry, row.BankAccountName, row.ShortName,
                row.ClaimsContactName, row.ClaimsContactPhone, row.ClaimsContactEmail, row.ClaimsContactWhatsapp, row.ClaimEmail, row.ClaimPortalUrl,
                row.PayDays, row.Notes);
    }

    /// <summary>
    /// Every field is null except ClaimsContactWhatsapp, which is false. This matches the defaults
    /// PutAsync uses for a missing body.
    /// </summary>
    public static GaragePartyIdsDto Empty(Guid partyId) => new(partyId, null, null, null, null, null, null, null, null, null, null, null, null, null,
        null, null, false, null, null, null, null);

    // ---- One payer's identity ---- //

    private static async Task<(string? Kind, IResult? Error)> AccessAsync(NpgsqlConnection conn, NpgsqlTransaction? tx, RequestScope scope,
        Guid companyId, Guid partyId, bool write, CancellationToken ct)
    {
        // Existence is checked before any permission, so an unknown party gives not-found whatever
        // the caller's rights. The party's kind is returned for the write check.
        const string exists = "SELECT kind FROM party WHERE id = @Id AND company_id = @C AND NOT is_deleted";
        var kind = await conn.ExecuteScalarAsync<string?>(new CommandDefinition(exists, new { Id = partyId, C = companyId }, transaction: tx, cancellationToken: ct));
        if (kind is null) return (null, ApiErrors.NotFound($"Party {partyId} not found."));

        var user = await scope.UserAsync(ct);
        // A request with no user gets through for both reads and writes.
        if (user is null) return (kind, null);                                       // A job token.

        if (!write)
        {
            const string view = "garage.customers.view";
            // Any one of the three view permissions is enough to read.
            return user.Has(view) || user.Has("sales.view") || user.Has("purchase.view")
                ? (kind, null)
                : (kind, ApiErrors.Forbidden($"Missing permission {view} (FX-B: the legal IDs of a customer are contact details)."));
        }

        // Any kind other than SUPPLIER or BOTH, including an unexpected value, needs sales.amend.
        // FirstOrDefault names only the first missing permission: a BOTH party whose user lacks
        // both is told about sales.amend.
        string[] need = kind switch { "SUPPLIER" => ["purchase.amend"], "BOTH" => ["sales.amend", "purchase.amend"], _ => ["sales.amend"] };
        var miss = need.FirstOrDefault(k => !user.Has(k));
        return miss is null ? (kind, null) : (kind, ApiErrors.Forbidden($"Missing permission {miss}."));
    }

    public static async Task<IResult> GetAsync(Guid id, IEntitlements ent, NpgsqlDataSource db, RequestScope scope, CancellationToken ct)
    {
        // Gate returns a ready result when the garage feature is unavailable. That ends the
        // request before any database work.
        if (GarageAccess.Gate(ent) is { } no) return no;
        var companyId = await scope.CompanyIdAsync(ct);

        await using var conn = await db.OpenConnectionAsync(ct);
        // Only the error matters when reading; the party's kind is thrown away.
        var (_, err) = await AccessAsync(conn, null, scope, companyId, id, write: false, ct);
        if (err is not null) return err;

        var dto = await LoadAsync(conn, null, companyId, id, ct);
        return Results.Ok(dto);
    }

    /// <summary>Validate and normalise a request.</summary>
    public static Prepared Prepare(SaveGaragePartyIdsRequest r)
    {
        (string Code, string Message)? hard = null;

        // S cleans a value, then checks its length. The ??= keeps only the first hard error, so
        // errors surface in the order the fields are built below. The over-long value is still
        // returned, but PutAsync never stores it because it stops on any hard error.
        string? S(string? v, int max, string label)
        {
            var s = GaragePartyIdRules.Clean(v);
            if (s is not null && s.Length > max) hard ??= ("PARTY_IDS_TOO_LONG", $"{label} can have at most {max} characters.");
            return s;
        }

        // On a bad date D records the error and yields null. The returned string is what is later
        // cast to date in SQL.
        string? D(string? v, string label)
        {
            if (!GaragePartyIdRules.TryDate(v, out var d)) { hard ??= ("PARTY_IDS_DATE_INVALID", $"{label} must be a date written yyyy-MM-dd."); return null; }
            return d;
        }

        // The phone is cleaned first because the WhatsApp flag depends on it. A request saying
        // WhatsApp true with a phone that cleans to null stores false.
        var phone = S(r.ClaimsContactPhone, 30, "The claims contact phone");
        // The arguments are positional and must follow the record's constructor order. The TRN and
        // the Emirates ID are length-checked on the cleaned input, before their normalisation
        // runs.
        var v = new SaveGaragePartyIdsRequest(
            GaragePartyIdRules.NormalizeTrn(S(r.CtTrn, 30, "The corporate tax TRN")),
            S(r.LicenceAuthority, 120, "The licence authority"),
            S(r.DrivingLicenceNo, 40, "The driving licence number"),
            D(r.DrivingLicenceExpiry, "The driving licence expiry"),
            S(r.Nationality, 60, "The nationality"),
            S(r.PassportNo, 40, "The passport number"),
            D(r.PassportExpiry, "The passport expiry"),
            S(r.SignatoryName, 120, "The signatory name"),
            GaragePartyIdRules.NormalizeEmiratesId(S(r.SignatoryEid, 30, "The signatory Emirates ID")),
            D(r.SignatoryEidExpiry, "The signatory Emirates ID expiry"),
            S(r.BankAccountName, 120, "The account name"),
            S(r.ShortName, 40, "The short name"),
            S(r.ClaimsContactName, 120, "The claims contact name"),
            phone,
            S(r.ClaimsContactEmail, 160, "The claims contact e-mail"),
            (r.ClaimsContactWhatsapp == true) && phone is not null,
            S(r.ClaimEmail, 160, "The claim e-mail"),
            S(r.ClaimPortalUrl, 300, "The claim portal address"),
            r.PayDays,
            GaragePartyIdRules.Clean(r.Notes));

        // Notes are cleaned without going through S and have a 1000-character limit. Because this
        // check runs after every field, any earlier field error is the one reported.
        if (v.Notes is { Length: > 1000 }) hard ??= ("PARTY_IDS_TOO_LONG", "The notes can have at most 1000 characters.");
        // The range is inclusive at both ends: 0 and 365 pass, and so does a null value. For
        // example, -1 or 366 is refused.
        if (v.PayDays is < 0 or > 365) hard ??= ("PARTY_IDS_PAY_DAYS", "Days to pay is between 0 and 365.");

        // Unlike hard errors, every soft problem is collected. A check returning null means the
        // value is acceptable, which includes an absent value as far as these helpers allow.
        var soft = new List<(string Code, string Message)>();
        Soft("CT_TRN_INVALID", GaragePartyIdRules.TrnProblem(v.CtTrn, "The corporate tax TRN"));
        Soft("SIGNATORY_EID_INVALID", GaragePartyIdRules.EmiratesIdProblem(v.SignatoryEid, "The signatory's Emirates ID"));
        Soft("CLAIMS_EMAIL_INVALID", GaragePartyIdRules.EmailProblem(v.ClaimsContactEmail, "the claims contact"));
        Soft("CLAIM_EMAIL_INVALID", GaragePartyIdRules.EmailProblem(v.ClaimEmail, "claims"));
        Soft("CLAIM_PORTAL_INVALID", GaragePartyIdRules.UrlProblem(v.ClaimPortalUrl, "The claim portal address"));

        return new Prepared(v, hard, soft);

        // This local helper drops the null results, so Soft only holds real problems.
        void Soft(string code, string? message) { if (message is not null) soft.Add((code, message)); }
    }

    /// <summary>True when the request carries nothing at all.</summary>
    private static bool IsBlank(SaveGaragePartyIdsRequest v)
        => v.CtTrn is null && v.LicenceAuthority is null && v.DrivingLicenceNo is null && v.DrivingLicenceExpiry is null && v.Nationality is null
           && v.PassportNo is null && v.PassportExpiry is null && v.SignatoryName is null && v.SignatoryEid is null && v.SignatoryEidExpiry is null
           && v.BankAccountName is null && v.ShortName is null && v.ClaimsContactName is null && v.ClaimsContactPhone is null && v.ClaimsContactEmail is null
           && v.ClaimEmail is null && v.ClaimPortalUrl is null && v.PayDays is null && v.Notes is null;

    /// <summary>
    /// A missing body is treated as an empty request, the same shape as Empty. Prepare needs no
    /// database, so malformed input is refused before a connection is opened.
    /// </summary>
    public static async Task<IResult> PutAsync(Guid id, SaveGaragePartyIdsRequest? req, IEntitlements ent, NpgsqlDataSource db,
        RequestScope scope, CancellationToken ct)
    {
        if (GarageAccess.Gate(ent) is { } no) return no;

        var prepared = Prepare(req ?? new SaveGaragePartyIdsRequest(null, null, null, null, null, null, null, null, null, null, null, null, null, null,
            null, false, null, null, null, null));
        // Hard errors refuse the save whatever the strict setting is.
        if (prepared.Hard is (var code, var message)) return GarageErrors.Validation(code, message);

        var companyId = await scope.CompanyIdAsync(ct);
        var userId = await scope.UserIdAsync(ct);
        await using var conn = await db.OpenConnectionAsync(ct);

        var (_, err) = await AccessAsync(conn, null, scope, companyId, id, write: true, ct);
        if (err is not null) return err;

        // The setting is read only when there is a soft problem, because && short-circuits. When
        // strict is on, only the first soft problem found is reported.
        if (prepared.Soft.Count > 0 && await GaragePartyIdRules.StrictAsync(conn, null, companyId, ct))
            return GarageErrors.Validation(prepared.Soft[0].Code, prepared.Soft[0].Message);

        var v = prepared.Value;

        const string hasRow = "SELECT EXISTS (SELECT 1 FROM garage_party_ids WHERE party_id = @PartyId AND NOT is_deleted)";
        // This looks for a live record for the party, to decide whether a blank request may write
        // anything.
        var exists = await conn.ExecuteScalarAsync<bool>(new CommandDefinition(hasRow, new { PartyId = id }, cancellationToken: ct));

        // A blank request where a record exists is not stopped here. It goes on to the upsert and
        // overwrites every column with null, clearing the record rather than deleting it.
        if (!exists && IsBlank(v)) return Results.Ok(Empty(id));                     // Saving "nothing" is not an empty row.

        // The conflict target is party_id among rows that are not deleted. The update copies every
        // column from the new values, so any field left out of the request is cleared. company_id
        // is set only on insert. The date strings from Prepare are cast to date here.
        const string upsert = """
INSERT INTO garage_party_ids
  (company_id, party_id, ct_trn, licence_authority, driving_licence_no, driving_licence_expiry, nationality, passport_no, passport_expiry,
   signatory_name, signatory_eid, signatory_eid_expiry, bank_account_name, short_name, claims_contact_name, claims_contact_phone,
   claims_contact_email, claims_contact_whatsapp, claim_email, claim_portal_url, pay_days, notes, updated_by)
VALUES
  (@CompanyId, @PartyId, @CtTrn, @LicenceAuthority, @DrivingLicenceNo, @DrivingLicenceExpiry::date, @Nationality, @PassportNo, @PassportExpiry::date,
   @SignatoryName, @SignatoryEid, @SignatoryEidExpiry::date, @BankAccountName, @ShortName, @ClaimsContactName, @ClaimsContactPhone,
   @ClaimsContactEmail, @ClaimsContactWhatsapp, @ClaimEmail, @ClaimPortalUrl, @PayDays, @Notes, @UserId)
ON CONFLICT (party_id) WHERE NOT is_deleted DO UPDATE SET
   ct_trn = EXCLUDED.ct_trn, licence_authority = EXCLUDED.licence_authority, driving_licence_no = EXCLUDED.driving_licence_no,
   driving_licence_expiry = EXCLUDED.driving_licence_expiry, nationality = EXCLUDED.nationality, passport_no = EXCLUDED.passport_no,
   passport_expiry = EXCLUDED.passport_expiry, signatory_name = EXCLUDED.signatory_name, signatory_eid = EXCLUDED.signatory_eid,
   signatory_eid_expiry = EXCLUDED.signatory_eid_expiry, bank_account_name = EXCLUDED.bank_account_name, short_name = EXCLUDED.short_name,
   claims_contact_name = EXCLUDED.claims_contact_name, claims_contact_phone = EXCLUDED.claims_contact_phone,
   claims_contact_email = EXCLUDED.claims_contact_email, claims_contact_whatsapp = EXCLUDED.claims_contact_whatsapp,
   claim_email = EXCLUDED.claim_email, claim_portal_url = EXCLUDED.claim_portal_url, pay_days = EXCLUDED.pay_days, notes = EXCLUDED.notes,
   updated_by = EXCLUDED.updated_by
""";
        await conn.ExecuteAsync(new CommandDefinition(upsert, new
        {
            CompanyId = companyId, PartyId = id, UserId = userId, v.CtTrn, v.LicenceAuthority,
            v.DrivingLicenceNo, v.DrivingLicenceExpiry, v.Nationality, v.PassportNo, v.PassportExpiry,
            v.SignatoryName, v.SignatoryEid, v.SignatoryEidExpiry, v.BankAccountName, v.ShortName,
            v.ClaimsContactName, v.ClaimsContactPhone, v.ClaimsContactEmail, v.ClaimsContactWhatsapp, v.ClaimEmail, v.ClaimPortalUrl,
            v.PayDays, v.Notes
        }, cancellationToken: ct));

        // Reading back returns what the database actually holds, including the date text produced
        // by the cast.
        var saved = await LoadAsync(conn, null, companyId, id, ct);
        return Results.Ok(saved);
    }

    // ---- The switch ---- //

    public static async Task<IResult> GetSettingsAsync(IEntitlements ent, NpgsqlDataSource db, RequestScope scope, CancellationToken ct)
    {
        // The value is read through StrictAsync, the same call PutAsync uses to decide whether
        // soft problems block a save.
        if (GarageAccess.Gate(ent) is { } no) return no;
        var companyId = await scope.CompanyIdAsync(ct);
        await using var conn = await db.OpenConnectionAsync(ct);
        var strict = await GaragePartyIdRules.StrictAsync(conn, null, companyId, ct);
        return Results.Ok(new GaragePartyIdSettingsDto(strict));
    }

    public static async Task<IResult> PutSettingsAsync(GaragePartyIdSettingsDto req, IEntitlements ent, NpgsqlDataSource db, RequestScope scope, CancellationToken ct)
    {
        if (GarageAccess.Gate(ent) is { } no) return no;

        var companyId = await scope.CompanyIdAsync(ct);
        var userId = await scope.UserIdAsync(ct);
        await using var conn = await db.OpenConnectionAsync(ct);

        // The || merge replaces only strictIds and keeps any other keys already stored under
        // garage.partyIds. COALESCE covers a null stored value. A setting row that was
        // soft-deleted is revived.
        const string upsert = """
INSERT INTO app_setting (company_id, key, value, updated_by)
VALUES (@CompanyId, @Key, @Value::jsonb, @UserId)
ON CONFLICT (company_id, key) DO UPDATE
SET value = COALESCE(app_setting.value, '{}'::jsonb) || EXCLUDED.value, is_deleted = false, updated_by = EXCLUDED.updated_by
""";
        await conn.ExecuteAsync(new CommandDefinition(upsert, new
        {
            CompanyId = companyId,
            Key = "garage.partyIds",
            UserId = userId,
            Value = System.Text.Json.JsonSerializer.Serialize(new { strictIds = req.StrictIds })
        }, cancellationToken: ct));

        // The response is read back through StrictAsync, so it shows how the stored value is
        // interpreted, not just what was sent.
        var strict = await GaragePartyIdRules.StrictAsync(conn, null, companyId, ct);
        return Results.Ok(new GaragePartyIdSettingsDto(strict));
    }

    // ---- The watch ---- //

    /// <summary>The legal documents of the garage's active parties that have expired or expire within the window. For an insurer with a claims contact,
    /// the contact given is the claims contact.</summary>
    public static Task<IResult> ExpiringAsync(int? days, IEntitlements ent, NpgsqlDataSource db, RequestScope scope, CancellationToken ct)
        => ExpiringCoreAsync(days, ent, db, scope, null, ct);

    /// <summary>
    /// clockOverride lets a caller fix "today"; otherwise the company's GarageClock decides it.
    /// Permission is checked only after the window is validated.
    /// </summary>
    internal static async Task<IResult> ExpiringCoreAsync(int? days, IEntitlements ent, NpgsqlDataSource db, RequestScope scope, GarageClock? clockOverride, CancellationToken ct)
    {
        if (GarageAccess.Gate(ent) is { } no) return no;

        // A window of 0 keeps documents that have already expired or that expire today. A value
        // such as 400 is refused with RANGE_TOO_LONG.
        var window = days ?? DefaultWindowDays;
        if (window is < 0 or > MaxWindowDays)
            return GarageErrors.Validation("RANGE_TOO_LONG", $"Ask for 0 to {MaxWindowDays} days.");

        // A request without a user passes; a user needs garage.bookings.view.
        var user = await scope.UserAsync(ct);
        // Unlike the identity endpoints, this report needs garage.bookings.view rather than a
        // customer or sales permission.
        if (user is not null && !user.Has("garage.bookings.view")) return ApiErrors.Forbidden("Missing permission garage.bookings.view.");

        var companyId = await scope.CompanyIdAsync(ct);
        await using var conn = await db.OpenConnectionAsync(ct);
        var clk = clockOverride ?? await GarageClock.CreateAsync(conn, null, companyId, ct: ct);
        var today = clk.Today;

        // The five documents a party may carry — two on party, three on its garage_party_ids record.
        const string sql = """
SELECT p.id AS PartyId, p.code AS Code, p.name AS Name,
       CASE WHEN p.garage_is_insurer THEN 'INSURER' WHEN p.kind = 'SUPPLIER' THEN 'SUPPLIER' ELSE 'CUSTOMER' END AS Role,
       d.doc_kind AS DocKind, d.number AS Number, d.expiry::text AS Expiry,
       CASE WHEN p.garage_is_insurer AND NULLIF(btrim(i.claims_contact_phone), '') IS NOT NULL THEN i.claims_contact_phone
            ELSE COALESCE(NULLIF(btrim(p.mobile), ''), NULLIF(btrim(p.phone), '')) END AS Mobile,
       CASE WHEN p.garage_is_insurer AND NULLIF(btrim(i.claims_contact_phone), '') IS NOT NULL THEN i.claims_contact_whatsapp
            ELSE NULLIF(btrim(p.mobile), '') IS NOT NULL END AS Whatsapp,
       CASE WHEN p.garage_is_insurer AND NULLIF(btrim(i.claims_contact_name), '') IS NOT NULL THEN i.claims_contact_name
            ELSE NULLIF(btrim(p.contact_person), '') END AS ContactName
FROM party p
LEFT JOIN garage_party_ids i ON i.party_id = p.id AND NOT i.is_deleted
CROSS JOIN LATERAL (VALUES
  ('TRADE_LICENCE', p.trade_license_no, p.trade_license_expiry),
  ('EMIRATES_ID', p.emirates_id, p.emirates_id_expiry),
  ('DRIVING_LICENCE', i.driving_licence_no, i.driving_licence_expiry),
  ('PASSPORT', i.passport_no, i.passport_expiry),
  ('SIGNATORY_EID', i.signatory_eid, i.signatory_eid_expiry)
) AS d(doc_kind, number, expiry)
WHERE p.company_id = @CompanyId AND NOT p.is_deleted AND p.is_active AND d.expiry IS NOT NULL AND d.expiry <= @Until
ORDER BY d.expiry, p.name, d.doc_kind
LIMIT @Max
""";
        // The LEFT JOIN keeps parties with no identity record; their three record-based documents
        // have null expiry and are filtered out. Role is INSURER for any party flagged as an
        // insurer, whatever its kind. For an insurer with a non-blank claims phone, both Mobile
        // and Whatsapp come from the claims contact. Otherwise Mobile is the party's mobile or,
        // failing that, its phone, and Whatsapp is true only when a mobile exists. Ordering by
        // expiry before the limit means the earliest expiries are the ones kept when more than
        // MaxRows qualify.
        var rows = await conn.QueryAsync<ExpiryRow>(new CommandDefinition(sql, new { CompanyId = companyId, Until = today.AddDays(window), Max = MaxRows }, cancellationToken: ct));
        var found = rows.ToList();

        var docs = found.Select(r =>
        {
            // The expiry text is parsed as yyyy-MM-dd in invariant culture. DayNumber subtraction
            // gives whole days: an expiry three days before today gives -3, and today itself gives
            // 0.
            var e = DateOnly.ParseExact(r.Expiry, "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);
            return new GaragePartyDocExpiryDto(r.PartyId, r.Code, r.Name, r.Role, r.DocKind, r.Number, r.Expiry, e.DayNumber - today.DayNumber,
                r.Mobile, r.Whatsapp, r.ContactName);
        }).ToList();

        // The response repeats the today and window actually used, so a client can see the default
        // of 60 when it sent no days.
        return Results.Ok(new GaragePartyDocExpiriesDto(today.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture), window, docs));
    }

    /// <summary>
    /// Dapper fills this class by matching the column aliases in SelectRow. Date columns arrive as
    /// the text produced by the casts.
    /// </summary>
    private sealed class Row
    {
        public string? CtTrn { get; set; }
        public string? LicenceAuthority { get; set; }
        public string? DrivingLicenceNo { get; set; }
        public string? DrivingLicenceExpiry { get; set; }
        public string? Nationality { get; set; }
        public string? PassportNo { get; set; }
        public string? PassportExpiry { get; set; }
        public string? SignatoryName { get; set; }
        public string? SignatoryEid { get; set; }
        public string? SignatoryEidExpiry { get; set; }
        public string? BankAccountName { get; set; }
        public string? ShortName { get; set; }
        public string? ClaimsContactName { get; set; }
        public string? ClaimsContactPhone { get; set; }
        public string? ClaimsContactEmail { get; set; }
        public bool ClaimsContactWhatsapp { get; set; }
        public string? ClaimEmail { get; set; }
        public string? ClaimPortalUrl { get; set; }
        public int? PayDays { get; set; }
        public string? Notes { get; set; }
    }

    /// <summary>A normalised request with its first hard error, if any, and the soft problems found in it.</summary>
    public sealed record Prepared(SaveGaragePartyIdsRequest Value, (string Code, string Message)? Hard, IReadOnlyList<(string Code, string Message)> Soft);

    /// <summary>
    /// Role holds one of INSURER, SUPPLIER or CUSTOMER. Expiry is never empty because the query
    /// drops rows with a null expiry.
    /// </summary>
    private sealed class ExpiryRow
    {
        public Guid PartyId { get; set; }
        public string Code { get; set; } = "";
        public string Name { get; set; } = "";
        public string Role { get; set; } = "";
        public string DocKind { get; set; } = "";
        public string? Number { get; set; }
        public string Expiry { get; set; } = "";
        public string? Mobile { get; set; }
        public bool Whatsapp { get; set; }
        public string? ContactName { get; set; }
    }
}
