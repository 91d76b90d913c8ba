/*
 * Stores and serves the files filed against an employee, a vehicle, a party or the company itself,
 * and keeps the per-company list of document types they are filed under. Each owner-document
 * endpoint runs the same checks in order: the garage entitlement gate, the owner kind normalised
 * by KindOf, the role check in Can, and then a lookup scoped to the caller's company.
 * EnsureTypesAsync seeds the built-in types before any step that reads them, and TypeCheckAsync
 * tells a write whether an expiry date is required. CollectAsync merges uploaded documents with
 * the expiry columns on employee rows into one alert list, which ExpiringAsync trims to what the
 * caller may see. Handlers that change documents or types call GarageExpiryAlerts.Touch with the
 * company id.
 */
using System.Data;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using Dapper;
using Microsoft.AspNetCore.Http.HttpResults;
using Npgsql;
using Talroria.Contracts;
using Talroria.Edge.Domain.Garage;
using Talroria.Edge.Security;

namespace Talroria.Edge.Api.Garage;

// The documents that belong to a PERSON or the BUSINESS itself: the
// Emirates ID / passport / visa that must not lapse on an employee; the Mulkiya and insurance on a
// van; the trade licence, tenancy contract and fire-safety (Civil Defence) certificate on the company.
// The same table carries the "Documents" tab on a staff member, a party and a vehicle card.
// The type list is per company (Settings ▸ Workshop ▸ Document types); Expiry / Compliance read it.
public static class GarageOwnerDocsApi
{
    /// <summary>
    /// The four owner kinds, spelled as stored in owner_kind. KindOf maps any casing of a route
    /// value onto one of these, and both Can and OwnerAsync treat every kind other than EMPLOYEE,
    /// VEHICLE or COMPANY as a party.
    /// </summary>
    public static readonly string[] Kinds = { "EMPLOYEE", "VEHICLE", "COMPANY", "PARTY" };

    // 10 MB a file.
    public const int MaxBytes = 10 * 1024 * 1024;
    /// <summary>
    /// Upload refuses once an owner already holds this many non-deleted documents. Soft-deleted
    /// rows are not counted, so deleting one frees a slot: a count of 39 passes, and the insert
    /// makes 40.
    /// </summary>
    public const int MaxPerOwner = 40;
    /// <summary>Expiry's own default horizon (documents 60 days before they lapse); the caller can
    /// ask for 0 up to <see cref="MaxWindowDays"/>.</summary>
    public const int DefaultWindowDays = 60;
    /// <summary>
    /// ExpiringAsync rejects a window outside 0..366 before it opens a connection.
    /// </summary>
    public const int MaxWindowDays = 366;
    /// <summary>
    /// Sent as LIMIT to the expiry query after ordering by expiry, so the soonest rows are kept.
    /// The per-user permission filter in ExpiringAsync runs after this cap, so a caller can receive
    /// fewer rows than this.
    /// </summary>
    public const int MaxRows = 500;

    /// <summary>
    /// Built-in types seeded for each company: owner kind, code, English name, Arabic name, default
    /// reminder lead in days, and whether an expiry date is required. Array position fixes
    /// sort_order (first entry 10, second 20, and so on). EnsureTypesAsync only inserts codes that
    /// are missing, so editing this table does not change rows a company already has.
    /// </summary>
    private static readonly (string Kind, string Code, string Name, string? Ar, int Lead, bool Expires)[] Defaults =
    {
        ("EMPLOYEE", "EMIRATES_ID", "Emirates ID", "الهوية الإماراتية", 30, true),
        ("EMPLOYEE", "PASSPORT", "Passport", "جواز السفر", 90, true),
        ("EMPLOYEE", "VISA", "Residence visa", "تأشيرة الإقامة", 60, true),
        ("EMPLOYEE", "LABOUR_CARD", "Labour card", "بطاقة العمل", 30, true),
        ("EMPLOYEE", "DRIVING_LICENCE", "Driving licence", "رخصة القيادة", 30, true),
        ("EMPLOYEE", "CERTIFICATE", "Trade / skill certificate", "شهادة مهنية", 30, false),
        ("EMPLOYEE", "OTHER", "Other document", "مستند آخر", 30, true),
        ("VEHICLE", "MULKIYA", "Mulkiya (registration card)", "الملكية (بطاقة التسجيل)", 30, true),
        ("VEHICLE", "INSURANCE", "Insurance policy", "وثيقة التأمين", 30, true),
        ("VEHICLE", "OTHER", "Other document", "مستند آخر", 30, true),
        ("COMPANY", "TRADE_LICENCE", "Trade licence", "الرخصة التجارية", 60, true),
        ("COMPANY", "VAT_CERTIFICATE", "VAT / tax registration certificate", "شهادة التسجيل الضريبي", 30, false),
        ("COMPANY", "INSURANCE_POLICY", "Insurance policy (garage, liability, fire)", "وثيقة التأمين (ورشة، مسؤولية، حريق)", 45, true),
        ("COMPANY", "MUNICIPALITY_PERMIT", "Municipality permit", "تصريح البلدية", 45, true),
        ("COMPANY", "CIVIL_DEFENCE", "Civil defence certificate", "شهادة الدفاع المدني", 45, true),
        ("COMPANY", "RTA_PERMIT", "RTA / workshop permit", "تصريح هيئة الطرق / الورشة", 45, true),
        ("COMPANY", "EJARI", "Tenancy contract / Ejari", "عقد الإيجار / إيجاري", 60, true),
        ("COMPANY", "OTHER", "Other document", "مستند آخر", 30, true),
        // A customer's / lender's / insurer's own file — the trade licence behind an account,
        // the Emirates ID of the person who signs.
        ("PARTY", "TRADE_LICENCE", "Trade licence", "الرخصة التجارية", 45, true),
        ("PARTY", "EMIRATES_ID", "Emirates ID", "الهوية الإماراتية", 30, true),
        ("PARTY", "OTHER", "Other document", "مستند آخر", 30, true)
    };

    /// <summary>
    /// Every type code must match this: 2 to 30 upper-case letters, digits or underscores. Callers
    /// upper-case their input before testing, so 'visa' passes as VISA.
    /// </summary>
    private static readonly Regex Code = new("^[A-Z0-9_]{2,30}$", RegexOptions.CultureInvariant);

    /// <summary>
    /// The five owner-doc routes share the {kind}/{ownerId} prefix, so each handler receives the
    /// owner from the path. The guid constraints keep malformed ids from reaching a handler.
    /// </summary>
    public static void Map(IEndpointRouteBuilder api)
    {
        api.MapGet("/garage/owner-docs/{kind}/{ownerId:guid}", ListAsync);
        api.MapPost("/garage/owner-docs/{kind}/{ownerId:guid}", UploadAsync);
        api.MapGet("/garage/owner-docs/{kind}/{ownerId:guid}/{docId:guid}/file", DownloadAsync);
        api.MapPut("/garage/owner-docs/{kind}/{ownerId:guid}/{docId:guid}", UpdateAsync);
        api.MapDelete("/garage/owner-docs/{kind}/{ownerId:guid}/{docId:guid}", DeleteAsync);

        // Company-wide rather than per owner; the rows are filtered by the caller's permissions
        // inside the handler.
        api.MapGet("/garage/owner-documents/expiring", ExpiringAsync);
        // The signature block: the company's own printed name on garage print-outs.
        api.MapGet("/garage/company-ref", CompanyRefAsync);
        // The type routes take no owner in the path. The kind comes from the query string or the
        // request body.
        api.MapGet("/garage/doc-types", TypesAsync);
        api.MapPost("/garage/doc-types", CreateTypeAsync);
        api.MapPut("/garage/doc-types/{id:guid}", UpdateTypeAsync);
    }

    /// <summary>Seeds the standard types of a company on first use.</summary>
    internal static Task EnsureTypesAsync(NpgsqlConnection conn, Guid companyId, CancellationToken ct)
    {
        // ON CONFLICT DO NOTHING against the unique index: concurrent first calls race, and a default
        // that lost the race must be dropped, not error.
        const string Sql = """
INSERT INTO garage_doc_type (company_id, owner_kind, code, name, name_ar, lead_days, needs_expiry, sort_order, is_builtin)
SELECT @CompanyId, d.kind, d.code, d.name, d.name_ar, d.lead, d.expires, d.ord, true
FROM unnest(@Kinds::text[], @Codes::text[], @Names::text[], @Ars::text[], @Leads::int[], @Expires::bool[], @Ords::int[])
     AS d(kind, code, name, name_ar, lead, expires, ord)
WHERE NOT EXISTS (SELECT 1 FROM garage_doc_type t WHERE t.company_id = @CompanyId AND t.owner_kind = d.kind AND t.code = d.code)
ON CONFLICT DO NOTHING
""";
        // The defaults go in as seven parallel arrays, which unnest zips back into rows. NOT
        // EXISTS skips any code the company already has, soft-deleted or inactive ones included,
        // so a removed built-in is not brought back. Running this on every request therefore only
        // adds what is missing.
        return conn.ExecuteAsync(new CommandDefinition(Sql, new
        {
            CompanyId = companyId,
            Kinds = Defaults.Select(d => d.Kind).ToArray(),
            Codes = Defaults.Select(d => d.Code).ToArray(),
            Names = Defaults.Select(d => d.Name).ToArray(),
            Ars = Defaults.Select(d => d.Ar).ToArray(),
            Leads = Defaults.Select(d => d.Lead).ToArray(),
            Expires = Defaults.Select(d => d.Expires).ToArray(),
            Ords = Defaults.Select((d, i) => (i + 1) * 10).ToArray()
        }, cancellationToken: ct));
    }

    /// <summary>
    /// Returns the canonical upper-case kind, or null for anything else, including null input. For
    /// example, 'vehicle' gives VEHICLE and 'truck' gives null.
    /// </summary>
    private static string? KindOf(string? kind) => Kinds.FirstOrDefault(k => string.Equals(k, kind, StringComparison.OrdinalIgnoreCase));

    // These documents carry personal numbers (an Emirates ID, a passport, a residence visa), so the
    // gate is the module-AND-role of vehicles on a van, employees on a staff member, sales/purchase
    // on a customer or lender — or the settings screen for the company itself.
    internal static IResult? Can(TalroriaUser? user, string kind, bool write, bool delete = false)
    {
        // A null user yields no refusal and the call proceeds; only a resolved user is tested
        // against permissions.
        if (user is null) return null;
        // For vehicles, writing splits in two: adding needs create or amend, while removing
        // (delete = true) needs amend alone. The other kinds ignore delete.
        bool ok = kind switch
        {
            "EMPLOYEE" => user.Has(write ? "employees.amend" : "employees.view"),
            "VEHICLE" => write ? (delete ? user.Has("garage.vehicles.amend") : user.Has("garage.vehicles.create") || user.Has("garage.vehicles.amend")) : user.Has("garage.vehicles.view"),
            "COMPANY" => write ? user.Has("settings.amend") : user.Has("garage.view") || user.Has("settings.amend"),
            // A party's papers travel with the account: sales or purchase writes them, and a member who
            // may see customers, sales or purchases may see them.
            _ => write ? (user.Has("sales.amend") || user.Has("purchase.amend")) : (user.Has("garage.customers.view") || user.Has("sales.view") || user.Has("purchase.view"))
        };
        // Null means allowed and a 403 result means refused, which lets callers return early with
        // the 'is { } refused' pattern.
        return ok ? null : ApiErrors.Forbidden($"You are not allowed to {(write ? "change" : "see")} the documents of this record.");
    }

    /// <summary>
    /// Confirms that the owner exists in the caller's company and returns its code and display
    /// name, or null. Deleted employees, vehicles and parties count as missing. A company owner
    /// only matches when ownerId is the caller's own company id.
    /// </summary>
    private static Task<OwnerRow?> OwnerAsync(NpgsqlConnection conn, Guid companyId, string kind, Guid ownerId, CancellationToken ct)
    {
        // The statement is picked from fixed literals by kind, so the kind string never enters the
        // SQL text. A vehicle with no plate_display shows its code as its name.
        string sql =
            kind == "EMPLOYEE" ? "SELECT code AS Code, name AS Name FROM employee WHERE id = @Id AND company_id = @C AND NOT is_deleted" :
            kind == "VEHICLE" ? "SELECT code AS Code, COALESCE(plate_display, code) AS Name FROM garage_vehicle WHERE id = @Id AND company_id = @C AND NOT is_deleted" :
            kind == "COMPANY" ? "SELECT 'CO' AS Code, name AS Name FROM company WHERE id = @Id AND id = @C" :
            "SELECT code AS Code, name AS Name FROM party WHERE id = @Id AND company_id = @C AND NOT is_deleted";
        return conn.QuerySingleOrDefaultAsync<OwnerRow>(new CommandDefinition(sql, new { Id = ownerId, C = companyId }, cancellationToken: ct));
    }

    /// <summary>
    /// Accepts only the exact yyyy-MM-dd form after trimming. A one-digit month, a trailing time or
    /// null input all yield null.
    /// </summary>
    private static DateOnly? ParseDate(string? s) =>
        DateOnly.TryParseExact(s?.Trim(), "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out DateOnly d) ? d : null;

    // The document listing — one owner's papers, with the uploader (and nothing of the file itself
    // but its size, which only the file endpoint serves).
    private const string DocSelect = """
SELECT o.id AS Id, o.owner_kind AS OwnerKind, o.owner_id AS OwnerId, o.doc_type AS DocType, o.doc_no AS DocNo,
       o.issued_on::text AS IssuedOn, o.expires_on::text AS ExpiresOn, o.remind_days AS RemindDays,
       o.filename AS Filename, o.mime AS Mime, octet_length(o.bytes) AS Size, o.notes AS Notes,
       o.uploaded_at AS UploadedAt, COALESCE(NULLIF(btrim(u.full_name), ''), u.username) AS UploadedBy
FROM garage_owner_doc o
LEFT JOIN app_user u ON u.id = o.uploaded_by
WHERE o.company_id = @CompanyId AND NOT o.is_deleted
""";

    /// <summary>
    /// Maps a listing row to the API shape. The upload time goes out through GarageAccess.Iso,
    /// while the issue and expiry dates stay as the text the query cast them to.
    /// </summary>
    private static GarageOwnerDocDto ToDto(DocRow r) => new(
        r.Id, r.OwnerKind, r.OwnerId, r.DocType, r.DocNo, r.IssuedOn, r.ExpiresOn, r.RemindDays,
        r.Filename, r.Mime, r.Size, r.Notes, GarageAccess.Iso(r.UploadedAt), r.UploadedBy);

    /// <summary>The type must exist and be active for that owner; on the way
    /// it tells the caller whether that type expires at all.</summary>
    private static async Task<(bool NeedsExpiry, IResult? Error)> TypeCheckAsync(NpgsqlConnection conn, Guid companyId, string kind, string code, CancellationToken ct)
    {
        // Seeding here means a company that has never opened its types list can still file
        // documents under a built-in code.
        await EnsureTypesAsync(conn, companyId, ct);
        // Codes are scoped by owner kind, so OTHER under VEHICLE and OTHER under COMPANY are
        // separate rows with their own flags.
        TypeFlags? t = await conn.QuerySingleOrDefaultAsync<TypeFlags>(new CommandDefinition("""
SELECT needs_expiry AS NeedsExpiry, is_active AS IsActive FROM garage_doc_type
WHERE company_id = @C AND owner_kind = @K AND code = @Code AND NOT is_deleted
""", new { C = companyId, K = kind, Code = code }, cancellationToken: ct));
        // Unknown and deactivated types are refused alike. The true returned alongside the error
        // is ignored, because callers check the error first.
        if (t is null || !t.IsActive)
            return (true, GarageErrors.Validation("DOC_TYPE_UNKNOWN", "Choose one of the document types in the list (Settings ▸ Workshop ▸ Document types adds more)."));
        // Only the flag comes back; each caller decides whether a missing expiry is an error.
        return (t.NeedsExpiry, null);
    }

    /// <summary>
    /// Lists one owner's documents. Entitlement, kind and permission are checked before the owner
    /// lookup, so a caller without rights gets 403 before learning whether the record exists.
    /// </summary>
    public static async Task<IResult> ListAsync(string kind, Guid ownerId, IEntitlements ent, NpgsqlDataSource db, RequestScope scope, CancellationToken ct)
    {
        if (GarageAccess.Gate(ent) is { } denied) return denied;
        string? k = KindOf(kind);
        if (k is null) return GarageErrors.Validation("DOC_OWNER_KIND", "The owner must be EMPLOYEE, VEHICLE, COMPANY or PARTY.");
        TalroriaUser? user = await scope.UserAsync(ct);
        if (Can(user, k, false) is { } refused) return refused;
        Guid companyId = await scope.CompanyIdAsync(ct);
        await using NpgsqlConnection conn = await db.OpenConnectionAsync(ct);
        // An owner in another company, or one that has been deleted, gives 404 here.
        if (await OwnerAsync(conn, companyId, k, ownerId, ct) is null) return ApiErrors.NotFound("This record was not found.");
        // Today comes from GarageClock for this company and is sent with the list, so the client
        // counts days to expiry from the same date the server uses.
        GarageClock clock = await GarageClock.CreateAsync(conn, null, companyId, null, null, ct);
        // Soonest expiry first, documents with no expiry last, and the newest upload first among
        // equal expiries.
        var rows = await conn.QueryAsync<DocRow>(new CommandDefinition(DocSelect + " AND o.owner_kind = @Kind AND o.owner_id = @OwnerId ORDER BY o.expires_on NULLS LAST, o.uploaded_at DESC", new { CompanyId = companyId, Kind = k, OwnerId = ownerId }, cancellationToken: ct));
        return Results.Ok(new GarageOwnerDocListDto(clock.Today.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture), rows.Select(ToDto).ToList()));
    }

    /// <summary>
    /// Checks everything that needs no database first: code shape, file name, bytes, dates,
    /// reminder and lengths. It then opens a connection, checks owner, type and count, inserts, and
    /// returns the new row read back through DocSelect.
    /// </summary>
    public static async Task<IResult> UploadAsync(string kind, Guid ownerId, GarageOwnerDocUploadRequest req, IEntitlements ent, NpgsqlDataSource db, RequestScope scope, CancellationToken ct)
    {
        if (GarageAccess.Gate(ent) is { } denied) return denied;
        string? k = KindOf(kind);
        if (k is null) return GarageErrors.Validation("DOC_OWNER_KIND", "The owner must be EMPLOYEE, VEHICLE, COMPANY or PARTY.");
        TalroriaUser? user = await scope.UserAsync(ct);
        if (Can(user, k, true) is { } refused) return refused;
        // A null type becomes empty, fails the pattern below, and gets the same message as no
        // choice at all.
        string code = (req.DocType ?? "").Trim().ToUpperInvariant();
        if (!Code.IsMatch(code)) return GarageErrors.Validation("DOC_TYPE_UNKNOWN", "Choose the type of document.");
        // GetFileName keeps only the last path segment, so a name sent as 'a/b/scan.pdf' is stored
        // as 'scan.pdf'.
        string filename = Path.GetFileName((req.Filename ?? "").Trim());
        if (string.IsNullOrWhiteSpace(filename)) return GarageErrors.Validation("DOC_FILE_REQUIRED", "Choose the file to attach.");
        // Long names are cut to 180 characters rather than refused. The stored mime is sniffed
        // from the bytes, so it does not depend on the extension.
        if (filename.Length > 180) filename = filename[..180];
        (byte[]? bytes, IResult? bad) = Decode(req.Base64);
        // Decode returns null bytes only together with an error, so the null-forgiving use below
        // always sees a decoded array.
        if (bad is not null) return bad;
        // The type the client claims is never consulted. Only a PDF header or a picture format
        // recognised by GarageAttachments.SniffPhoto is accepted, and that sniffed value is what
        // gets stored and later served.
        string? realMime = Sniff(bytes!);
        if (realMime is null) return GarageErrors.Validation("DOC_FILE_TYPE", "A document must be a PDF or a picture (jpeg, png, webp, heic or gif).");
        (DateOnly? issued, DateOnly? expires, IResult? dateError) = Dates(req.IssuedOn, req.ExpiresOn);
        if (dateError is not null) return dateError;
        // A null RemindDays passes this test, and the expiry query then falls back to the type's
        // lead_days. Only a given value outside 0..365 is refused.
        if (req.RemindDays is < 0 or > 365) return GarageErrors.Validation("DOC_REMIND_DAYS", "Remind between 0 and 365 days before the expiry.");
        // Blank document numbers and notes are stored as NULL, not as empty strings.
        string? docNo = string.IsNullOrWhiteSpace(req.DocNo) ? null : req.DocNo.Trim();
        if (docNo is not null && docNo.Length > 60) return GarageErrors.Validation("DOC_NO_LONG", "The document number is too long.");
        string? note = string.IsNullOrWhiteSpace(req.Notes) ? null : req.Notes.Trim();
        if (note is not null && note.Length > 500) return GarageErrors.Validation("DOC_NOTE_LONG", "The note is too long (500 characters).");
        Guid companyId = await scope.CompanyIdAsync(ct);
        Guid userId = await scope.UserIdAsync(ct);
        await using NpgsqlConnection conn = await db.OpenConnectionAsync(ct);
        // The owner check runs before the type check, so a missing record reports 404 even when
        // the type is also wrong.
        if (await OwnerAsync(conn, companyId, k, ownerId, ct) is null) return ApiErrors.NotFound("This record was not found.");
        (bool needsExpiry, IResult? typeError) = await TypeCheckAsync(conn, companyId, k, code, ct);
        if (typeError is not null) return typeError;
        // Types with needs_expiry false, such as CERTIFICATE or VAT_CERTIFICATE by default, may be
        // stored without an expiry. The alert query requires expires_on, so those rows never
        // appear in it.
        if (needsExpiry && expires is null) return GarageErrors.Validation("DOC_EXPIRY_REQUIRED", "Enter the expiry date of this document.");
        // Bounded, so a staff ID card cannot turn into a file store.
        int count = await conn.ExecuteScalarAsync<int>(new CommandDefinition("SELECT count(*)::int FROM garage_owner_doc WHERE company_id = @C AND owner_kind = @K AND owner_id = @O AND NOT is_deleted", new { C = companyId, K = k, O = ownerId }, cancellationToken: ct));
        // With 40 live documents already on the owner, the next upload is refused here.
        if (count >= MaxPerOwner) return GarageErrors.Validation("DOC_LIMIT", $"This record already holds {MaxPerOwner} documents. Remove an old one first.");

        // DateOnly values are passed as midnight DateTime values. uploaded_by and updated_by both
        // start as the uploading user.
        Guid id = await conn.ExecuteScalarAsync<Guid>(new CommandDefinition("""
INSERT INTO garage_owner_doc (company_id, owner_kind, owner_id, doc_type, doc_no, issued_on, expires_on, remind_days, filename, mime, bytes, notes, uploaded_by, updated_by)
VALUES (@C, @K, @O, @Type, @No, @Issued, @Expires, @Remind, @File, @Mime, @Bytes, @Note, @User, @User)
RETURNING id
""", new { C = companyId, K = k, O = ownerId, Type = code, No = docNo, Issued = (DateTime?)issued?.ToDateTime(TimeOnly.MinValue), Expires = (DateTime?)expires?.ToDateTime(TimeOnly.MinValue), Remind = req.RemindDays, File = filename, Mime = realMime, Bytes = bytes, Note = note, User = userId }, cancellationToken: ct));
        // Signals GarageExpiryAlerts that this company's documents changed.
        GarageExpiryAlerts.Touch(companyId);
        // Read back through DocSelect to get the uploader's display name and the byte size
        // computed by the database.
        DocRow? row = await conn.QuerySingleAsync<DocRow>(new CommandDefinition(DocSelect + " AND o.id = @Id", new { CompanyId = companyId, Id = id }, cancellationToken: ct));
        // The Location header points at the new document's file endpoint, under the /api/v1
        // prefix.
        return Results.Created($"/api/v1/garage/owner-docs/{k}/{ownerId}/{id}/file", ToDto(row!));
    }

    // Base-64 with the size cap; a data URL wrapper is accepted and stripped.
    private static (byte[]? Bytes, IResult? Error) Decode(string? base64)
    {
        // Null, empty and whitespace input all report a missing file.
        if (string.IsNullOrWhiteSpace(base64)) return (null, GarageErrors.Validation("DOC_FILE_REQUIRED", "Choose the file to attach."));
        try
        {
            string s = base64.Trim();
            // A data URL such as 'data:application/pdf;base64,....' is cut after its first comma,
            // and the media type declared in it is discarded. Plain base-64 contains no comma, so
            // it is left whole.
            int comma = s.IndexOf(',');
            if (s.StartsWith("data:", StringComparison.OrdinalIgnoreCase) && comma >= 0) s = s[(comma + 1)..];
            // Bad characters or wrong padding throw FormatException, which the catch below turns
            // into a validation error.
            byte[] b = Convert.FromBase64String(s);
            if (b.Length == 0) return (null, GarageErrors.Validation("DOC_FILE_REQUIRED", "The file is empty."));
            // The cap applies to the decoded byte count: 10 MB is 10,485,760 bytes, not the length
            // of the base-64 text.
            if (b.Length > MaxBytes) return (null, GarageErrors.Validation("DOC_FILE_BIG", "The file is bigger than 10 MB."));
            return (b, null);
        }
        catch (FormatException) { return (null, GarageErrors.Validation("DOC_FILE_TYPE", "The file could not be read.")); }
    }

    /// <summary>What the bytes are, by their own magic — PDF or a picture.</summary>
    internal static string? Sniff(byte[] b)
    {
        // Needs the five bytes '%PDF-' at offset 0. Anything shorter or different falls through to
        // the photo sniffer, which decides the picture formats and returns null for the rest.
        if (b.Length >= 5 && b[0] == '%' && b[1] == 'P' && b[2] == 'D' && b[3] == 'F' && b[4] == '-') return "application/pdf";
        return GarageAttachments.SniffPhoto(b);
    }

    /// <summary>
    /// Both dates are optional. A non-blank value that fails ParseDate stops with DOC_DATE. Equal
    /// dates pass; only an expiry strictly before the issue date is refused.
    /// </summary>
    private static (DateOnly? Issued, DateOnly? Expires, IResult? Error) Dates(string? issued, string? expires)
    {
        DateOnly? i = null, x = null;
        // The assignment inside the condition runs only for non-blank input, so a blank date
        // leaves i null without raising an error.
        if (!string.IsNullOrWhiteSpace(issued) && (i = ParseDate(issued)) is null) return (null, null, GarageErrors.Validation("DOC_DATE", "Dates are written yyyy-mm-dd."));
        if (!string.IsNullOrWhiteSpace(expires) && (x = ParseDate(expires)) is null) return (null, null, GarageErrors.Validation("DOC_DATE", "Dates are written yyyy-mm-dd."));
        if (i is not null && x is not null && x < i) return (null, null, GarageErrors.Validation("DOC_DATE_ORDER", "The expiry date is before the issue date."));
        return (i, x, null);
    }

    /// <summary>
    /// Serves the stored bytes. The WHERE repeats owner kind, owner and company, so a document id
    /// only matches under its own owner's route. No owner lookup is made, so the document of a
    /// deleted owner is still served while its own row is not deleted.
    /// </summary>
    public static async Task<IResult> DownloadAsync(string kind, Guid ownerId, Guid docId, IEntitlements ent, NpgsqlDataSource db, RequestScope scope, CancellationToken ct)
    {
        if (GarageAccess.Gate(ent) is { } denied) return denied;
        string? k = KindOf(kind);
        if (k is null) return GarageErrors.Validation("DOC_OWNER_KIND", "The owner must be EMPLOYEE, VEHICLE, COMPANY or PARTY.");
        TalroriaUser? user = await scope.UserAsync(ct);
        if (Can(user, k, false) is { } refused) return refused;
        Guid companyId = await scope.CompanyIdAsync(ct);
        await using NpgsqlConnection conn = await db.OpenConnectionAsync(ct);
        FileRow? f = await conn.QuerySingleOrDefaultAsync<FileRow>(new CommandDefinition("SELECT filename AS Filename, mime AS Mime, bytes AS Bytes FROM garage_owner_doc WHERE id = @Id AND owner_kind = @K AND owner_id = @O AND company_id = @C AND NOT is_deleted", new { Id = docId, K = k, O = ownerId, C = companyId }, cancellationToken: ct));
        // A stored null mime falls back to application/octet-stream. Passing the filename makes
        // the response a download under that name.
        return f is null ? ApiErrors.NotFound("This document was not found.") : Results.File(f.Bytes, f.Mime ?? "application/octet-stream", f.Filename);
    }

    /// <summary>
    /// Overwrites every metadata field of one document, so a field missing from the request is
    /// cleared. The bytes, filename and mime cannot be changed here; a new file needs an upload.
    /// </summary>
    public static async Task<IResult> UpdateAsync(string kind, Guid ownerId, Guid docId, GarageOwnerDocUpdateRequest req, IEntitlements ent, NpgsqlDataSource db, RequestScope scope, CancellationToken ct)
    {
        if (GarageAccess.Gate(ent) is { } denied) return denied;
        string? k = KindOf(kind);
        if (k is null) return GarageErrors.Validation("DOC_OWNER_KIND", "The owner must be EMPLOYEE, VEHICLE, COMPANY or PARTY.");
        TalroriaUser? user = await scope.UserAsync(ct);
        if (Can(user, k, true) is { } refused) return refused;
        string code = (req.DocType ?? "").Trim().ToUpperInvariant();
        if (!Code.IsMatch(code)) return GarageErrors.Validation("DOC_TYPE_UNKNOWN", "Choose the type of document.");
        (DateOnly? issued, DateOnly? expires, IResult? dateError) = Dates(req.IssuedOn, req.ExpiresOn);
        if (dateError is not null) return dateError;
        if (req.RemindDays is < 0 or > 365) return GarageErrors.Validation("DOC_REMIND_DAYS", "Remind between 0 and 365 days before the expiry.");
        string? docNo = string.IsNullOrWhiteSpace(req.DocNo) ? null : req.DocNo.Trim();
        if (docNo is not null && docNo.Length > 60) return GarageErrors.Validation("DOC_NO_LONG", "The document number is too long.");
        string? note = string.IsNullOrWhiteSpace(req.Notes) ? null : req.Notes.Trim();
        if (note is not null && note.Length > 500) return GarageErrors.Validation("DOC_NOTE_LONG", "The note is too long (500 characters).");
        Guid companyId = await scope.CompanyIdAsync(ct);
        Guid userId = await scope.UserIdAsync(ct);
        await using NpgsqlConnection conn = await db.OpenConnectionAsync(ct);
        (bool needsExpiry, IResult? typeError) = await TypeCheckAsync(conn, companyId, k, code, ct);
        if (typeError is not null) return typeError;
        if (needsExpiry && expires is null) return GarageErrors.Validation("DOC_EXPIRY_REQUIRED", "Enter the expiry date of this document.");
        // row_version is bumped from the shared sequence on every change.
        int n = await conn.ExecuteAsync(new CommandDefinition("""
UPDATE garage_owner_doc SET doc_type = @Type, doc_no = @No, issued_on = @Issued, expires_on = @Expires, remind_days = @Remind, notes = @Note,
       updated_at = now(), updated_by = @User, row_version = nextval('talroria_row_version_seq')
WHERE id = @Id AND owner_kind = @K AND owner_id = @O AND company_id = @C AND NOT is_deleted
""", new { Id = docId, K = k, O = ownerId, C = companyId, Type = code, No = docNo, Issued = (DateTime?)issued?.ToDateTime(TimeOnly.MinValue), Expires = (DateTime?)expires?.ToDateTime(TimeOnly.MinValue), Remind = req.RemindDays, Note = note, User = userId }, cancellationToken: ct));
        // Zero rows covers a wrong id, a different owner, another company or an already-deleted
        // row, and all of them give the same 404.
        if (n == 0) return ApiErrors.NotFound("This document was not found.");
        GarageExpiryAlerts.Touch(companyId);
        DocRow? row = await conn.QuerySingleAsync<DocRow>(new CommandDefinition(DocSelect + " AND o.id = @Id", new { CompanyId = companyId, Id = docId }, cancellationToken: ct));
        return Results.Ok(ToDto(row!));
    }

    /// <summary>
    /// Soft-deletes the row: the bytes stay in place, but each query in this class filters NOT
    /// is_deleted, so the document leaves lists, downloads, counts and alerts.
    /// </summary>
    public static async Task<IResult> DeleteAsync(string kind, Guid ownerId, Guid docId, IEntitlements ent, NpgsqlDataSource db, RequestScope scope, CancellationToken ct)
    {
        if (GarageAccess.Gate(ent) is { } denied) return denied;
        string? k = KindOf(kind);
        if (k is null) return GarageErrors.Validation("DOC_OWNER_KIND", "The owner must be EMPLOYEE, VEHICLE, COMPANY or PARTY.");
        TalroriaUser? user = await scope.UserAsync(ct);
        // delete = true only matters for vehicles, where removing needs amend rather than create.
        if (Can(user, k, true, true) is { } refused) return refused;
        Guid companyId = await scope.CompanyIdAsync(ct);
        Guid userId = await scope.UserIdAsync(ct);
        await using NpgsqlConnection conn = await db.OpenConnectionAsync(ct);
        int n = await conn.ExecuteAsync(new CommandDefinition("UPDATE garage_owner_doc SET is_deleted = true, updated_at = now(), updated_by = @User, row_version = nextval('talroria_row_version_seq') WHERE id = @Id AND owner_kind = @K AND owner_id = @O AND company_id = @C AND NOT is_deleted", new { Id = docId, K = k, O = ownerId, C = companyId, User = userId }, cancellationToken: ct));
        GarageExpiryAlerts.Touch(companyId);
        return n == 0 ? ApiErrors.NotFound("This document was not found.") : Results.Ok(new { id = docId });
    }

    /// <summary>Owner documents closing within <paramref name="days"/> days or within their own
    /// reminder lead.</summary>
    internal static async Task<List<ExpiryRow>> CollectAsync(NpgsqlConnection conn, Guid companyId, DateOnly today, int days, CancellationToken ct)
    {
        // Seeded first so that the join to garage_doc_type finds names and lead days for the
        // built-in codes.
        await EnsureTypesAsync(conn, companyId, ct);
        // The personal cards: an employee's Emirates ID / passport / visa /
        // labour card get a line here while they stand on an active employee record.
        //
        // Several documents of one type may coexist (the old passports of an employee) — the ALERT
        // shows the LATEST one of a type, so renewing a document through the "Documents" tab closes
        // its own alert.
        const string Sql = """
WITH src AS (
  SELECT 'EMPLOYEE'::text AS kind, e.id AS owner_id, e.code AS owner_code, e.name AS owner_name, d.doc_type, d.no AS doc_no, d.expiry, NULL::uuid AS doc_id, NULL::int AS remind
  FROM employee e
  CROSS JOIN LATERAL (VALUES ('EMIRATES_ID', e.emirates_id, e.emirates_id_expiry), ('PASSPORT', e.passport_no, e.passport_expiry),
                             ('VISA', NULL::text, e.visa_expiry), ('LABOUR_CARD', NULL::text, e.labour_card_expiry)) AS d(doc_type, no, expiry)
  WHERE e.company_id = @CompanyId AND NOT e.is_deleted AND e.is_active AND d.expiry IS NOT NULL
  UNION ALL
  SELECT o.owner_kind, o.owner_id,
         CASE o.owner_kind WHEN 'EMPLOYEE' THEN e.code WHEN 'VEHICLE' THEN v.code WHEN 'COMPANY' THEN 'CO' ELSE p.code END,
         CASE o.owner_kind WHEN 'EMPLOYEE' THEN e.name WHEN 'VEHICLE' THEN COALESCE(v.plate_display, v.code) WHEN 'COMPANY' THEN c.name ELSE p.name END,
         o.doc_type, o.doc_no, o.expires_on, o.id, o.remind_days
  FROM garage_owner_doc o
  LEFT JOIN employee e ON o.owner_kind = 'EMPLOYEE' AND e.id = o.owner_id
  LEFT JOIN garage_vehicle v ON o.owner_kind = 'VEHICLE' AND v.id = o.owner_id
  LEFT JOIN company c ON o.owner_kind = 'COMPANY' AND c.id = o.owner_id
  LEFT JOIN party p ON o.owner_kind = 'PARTY' AND p.id = o.owner_id
  WHERE o.company_id = @CompanyId AND NOT o.is_deleted AND o.expires_on IS NOT NULL
    AND CASE o.owner_kind WHEN 'EMPLOYEE' THEN e.id IS NOT NULL AND NOT e.is_deleted AND e.is_active
                          WHEN 'VEHICLE' THEN v.id IS NOT NULL AND NOT v.is_deleted AND v.is_active
                          WHEN 'COMPANY' THEN c.id IS NOT NULL
                          ELSE p.id IS NOT NULL AND NOT p.is_deleted AND p.is_active END
), latest AS (
  SELECT DISTINCT ON (kind, owner_id, doc_type) * FROM src ORDER BY kind, owner_id, doc_type, expiry DESC
)
SELECT l.kind AS OwnerKind, l.owner_id AS OwnerId, l.owner_code AS OwnerCode, l.owner_name AS OwnerName, l.doc_type AS DocType,
       COALESCE(t.name, initcap(replace(lower(l.doc_type), '_', ' '))) AS DocTypeName, l.doc_no AS DocNo, l.expiry::text AS Expiry, l.doc_id AS DocId,
       COALESCE(l.remind, t.lead_days, 30) AS LeadDays
FROM latest l
LEFT JOIN garage_doc_type t ON t.company_id = @CompanyId AND t.owner_kind = l.kind AND t.code = l.doc_type AND NOT t.is_deleted
WHERE (t.id IS NULL OR t.is_active)
  AND (l.expiry <= @Until::date OR l.expiry <= @Today::date + COALESCE(l.remind, t.lead_days, 30))
ORDER BY l.expiry, l.owner_name, l.doc_type
LIMIT @Max
""";
        // The src step unions two sources. The first is four expiry columns on each active
        // employee row, which carry no document id and no own reminder. The second is uploaded
        // documents whose owner still exists and, for every kind except the company, is active and
        // not deleted. The latest step keeps one row per owner and type: the one with the furthest
        // expiry. Types that are deactivated drop out, while codes with no type row still show,
        // named by initcap of the code.
        var rows = await conn.QueryAsync<ExpiryRow>(new CommandDefinition(Sql, new
        {
            CompanyId = companyId,
            Today = today.ToDateTime(TimeOnly.MinValue),
            Until = today.AddDays(days).ToDateTime(TimeOnly.MinValue),
            Max = MaxRows
        }, cancellationToken: ct));
        // The query has no lower bound, so an already lapsed document stays listed until it is
        // renewed or deleted.
        return rows.ToList();
    }

    public static async Task<IResult> ExpiringAsync(int? days, IEntitlements ent, NpgsqlDataSource db, RequestScope scope, CancellationToken ct)
    {
        if (GarageAccess.Gate(ent) is { } denied) return denied;
        // A missing days value means 60. A value of 0 still returns everything already lapsed or
        // inside each document's own lead.
        int window = days ?? DefaultWindowDays;
        if (window < 0 || window > MaxWindowDays) return GarageErrors.Validation("RANGE_TOO_LONG", $"Ask for 0 to {MaxWindowDays} days.");
        TalroriaUser? user = await scope.UserAsync(ct);
        // The list as a whole needs garage.bookings.view. As in Can, a null user skips this check.
        if (user is not null && !user.Has("garage.bookings.view")) return ApiErrors.Forbidden("Missing permission garage.bookings.view.");
        Guid companyId = await scope.CompanyIdAsync(ct);
        await using NpgsqlConnection conn = await db.OpenConnectionAsync(ct);
        GarageClock clock = await GarageClock.CreateAsync(conn, null, companyId, null, null, ct);
        DateOnly today = clock.Today;
        // The rows this user cannot see are dropped by THEIR permission, not by who typed them.
        List<ExpiryRow> rows = await CollectAsync(conn, companyId, today, window, ct);
        // Each row is kept only if Can lets this user read that owner kind, so one response can
        // hold vehicle rows and no employee rows. Days left is expiry minus today in calendar
        // days: tomorrow gives 1 and yesterday gives -1.
        List<GarageOwnerDocExpiryDto> shown = rows
            .Where(r => Can(user, r.OwnerKind, false) is null)
            .Select(r => { DateOnly e = DateOnly.ParseExact(r.Expiry, "yyyy-MM-dd", CultureInfo.InvariantCulture); return new GarageOwnerDocExpiryDto(r.OwnerKind, r.OwnerId, r.OwnerCode, r.OwnerName, r.DocType, r.DocTypeName, r.DocNo, r.Expiry, e.DayNumber - today.DayNumber, r.DocId); })
            .ToList();
        // The window is echoed back so the client knows which horizon it received.
        return Results.Ok(new GarageOwnerDocExpiriesDto(today.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture), window, shown));
    }

    /// <summary>The company's own printed name — the "Company Ref" of the signature block on a
    /// print-out.</summary>
    public static async Task<IResult> CompanyRefAsync(IEntitlements ent, NpgsqlDataSource db, RequestScope scope, CancellationToken ct)
    {
        if (GarageAccess.Gate(ent) is { } denied) return denied;
        Guid companyId = await scope.CompanyIdAsync(ct);
        await using NpgsqlConnection conn = await db.OpenConnectionAsync(ct);
        string? name = await conn.ExecuteScalarAsync<string?>(new CommandDefinition("SELECT name FROM company WHERE id = @C", new { C = companyId }, cancellationToken: ct));
        // A missing company row gives an empty name, not a 404.
        return Results.Ok(new GarageCompanyRefDto(companyId, name ?? ""));
    }

    /// <summary>
    /// Lists document types, either for one owner kind or for all of them. Inactive types are left
    /// out unless all is true.
    /// </summary>
    public static async Task<IResult> TypesAsync(string? ownerKind, bool? all, IEntitlements ent, NpgsqlDataSource db, RequestScope scope, CancellationToken ct)
    {
        if (GarageAccess.Gate(ent) is { } denied) return denied;
        Guid companyId = await scope.CompanyIdAsync(ct);
        // A blank or absent ownerKind means every kind. A value that is present but unknown is an
        // error, not an empty list.
        string? k = string.IsNullOrWhiteSpace(ownerKind) ? null : KindOf(ownerKind);
        if (!string.IsNullOrWhiteSpace(ownerKind) && k is null) return GarageErrors.Validation("DOC_OWNER_KIND", "The owner must be EMPLOYEE, VEHICLE, COMPANY or PARTY.");
        await using NpgsqlConnection conn = await db.OpenConnectionAsync(ct);
        await EnsureTypesAsync(conn, companyId, ct);
        // '@K::text IS NULL' makes the kind filter optional within one statement. Results are
        // ordered by kind, then sort_order, then name.
        var rows = await conn.QueryAsync<GarageDocTypeDto>(new CommandDefinition("""
SELECT id AS Id, owner_kind AS OwnerKind, code AS Code, name AS Name, name_ar AS NameAr, lead_days AS LeadDays, needs_expiry AS NeedsExpiry,
       sort_order AS SortOrder, is_active AS IsActive, is_builtin AS IsBuiltin
FROM garage_doc_type
WHERE company_id = @C AND NOT is_deleted AND (@K::text IS NULL OR owner_kind = @K) AND (@All OR is_active)
ORDER BY owner_kind, sort_order, name
""", new { C = companyId, K = k, All = all ?? false }, cancellationToken: ct));
        return Results.Ok(rows.ToList());
    }

    /// <summary>A code from the name when none is given.</summary>
    private static string CodeFrom(string name)
    {
        // Upper-cases the name, turns each run of other characters into one underscore, and trims
        // underscores at both ends: 'Gas cylinder cert.' becomes GAS_CYLINDER_CERT. Letters
        // outside A-Z are dropped this way, so an Arabic-only name collapses to nothing.
        string s = Regex.Replace(name.ToUpperInvariant(), "[^A-Z0-9]+", "_").Trim('_');
        // When fewer than two characters remain, the code becomes DOC_ plus six upper-cased hex
        // characters from a new Guid. That still passes the code pattern, but the result is
        // random.
        if (s.Length < 2) s = "DOC_" + Guid.NewGuid().ToString("N")[..6].ToUpperInvariant();
        // A result over 30 characters is cut at 30, and any trailing underscore left by the cut is
        // dropped.
        return s.Length > 30 ? s[..30].TrimEnd('_') : s;
    }

    /// <summary>
    /// Creates a company-specific type. The code is taken from the request or derived from the
    /// name, and sort_order is set 10 past the kind's current highest, so new types list last.
    /// </summary>
    public static async Task<IResult> CreateTypeAsync(GarageDocTypeRequest req, IEntitlements ent, NpgsqlDataSource db, RequestScope scope, CancellationToken ct)
    {
        if (GarageAccess.Gate(ent) is { } denied) return denied;
        // A null kind is passed as empty and rejected like an unknown one.
        string? k = KindOf(req.OwnerKind ?? "");
        if (k is null) return GarageErrors.Validation("DOC_OWNER_KIND", "The owner must be EMPLOYEE, VEHICLE, COMPANY or PARTY.");
        string name = (req.Name ?? "").Trim();
        // The name must be 1 to 80 characters after trimming.
        if (name.Length is > 80 or 0) return GarageErrors.Validation("DOC_TYPE_NAME", "Give the document type a name (up to 80 characters).");
        if (req.LeadDays is < 0 or > 365) return GarageErrors.Validation("DOC_REMIND_DAYS", "Remind between 0 and 365 days before the expiry.");
        string code = string.IsNullOrWhiteSpace(req.Code) ? CodeFrom(name) : req.Code.Trim().ToUpperInvariant();
        if (!Code.IsMatch(code)) return GarageErrors.Validation("DOC_TYPE_CODE", "The code is letters, digits and underscores (2 to 30).");
        Guid companyId = await scope.CompanyIdAsync(ct);
        Guid userId = await scope.UserIdAsync(ct);
        await using NpgsqlConnection conn = await db.OpenConnectionAsync(ct);
        // Seeding runs before the duplicate check, so a new code that matches a built-in code for
        // the same kind is reported as already existing.
        await EnsureTypesAsync(conn, companyId, ct);
        // This check does not filter is_deleted, so the code of a deleted type cannot be created
        // again.
        if (await conn.ExecuteScalarAsync<bool>(new CommandDefinition("SELECT EXISTS (SELECT 1 FROM garage_doc_type WHERE company_id = @C AND owner_kind = @K AND code = @Code)", new { C = companyId, K = k, Code = code }, cancellationToken: ct)))
            return ApiErrors.Conflict("DOC_TYPE_EXISTS", "That document type already exists.");
        string? ar = string.IsNullOrWhiteSpace(req.NameAr) ? null : req.NameAr.Trim();
        Guid id = await conn.ExecuteScalarAsync<Guid>(new CommandDefinition("""
INSERT INTO garage_doc_type (company_id, owner_kind, code, name, name_ar, lead_days, needs_expiry, sort_order, is_active, updated_by)
VALUES (@C, @K, @Code, @Name, @Ar, @Lead, @Needs, (SELECT COALESCE(max(sort_order), 0) + 10 FROM garage_doc_type WHERE company_id = @C AND owner_kind = @K), @Active, @User)
RETURNING id
""", new { C = companyId, K = k, Code = code, Name = name, Ar = ar, Lead = req.LeadDays, Needs = req.NeedsExpiry, Active = req.IsActive, User = userId }, cancellationToken: ct));
        // The new row is read back through TypeAsync for the response body.
        return Results.Created($"/api/v1/garage/doc-types/{id}", await TypeAsync(conn, companyId, id, ct));
    }

    /// <summary>
    /// Owner kind and code are fixed once created; only the names, lead, expiry requirement and
    /// active flag change. Deactivating a type stops new uploads under it and hides its documents
    /// from the alerts, while the stored documents keep the code.
    /// </summary>
    public static async Task<IResult> UpdateTypeAsync(Guid id, GarageDocTypeRequest req, IEntitlements ent, NpgsqlDataSource db, RequestScope scope, CancellationToken ct)
    {
        if (GarageAccess.Gate(ent) is { } denied) return denied;
        string name = (req.Name ?? "").Trim();
        if (name.Length is > 80 or 0) return GarageErrors.Validation("DOC_TYPE_NAME", "Give the document type a name (up to 80 characters).");
        if (req.LeadDays is < 0 or > 365) return GarageErrors.Validation("DOC_REMIND_DAYS", "Remind between 0 and 365 days before the expiry.");
        Guid companyId = await scope.CompanyIdAsync(ct);
        Guid userId = await scope.UserIdAsync(ct);
        await using NpgsqlConnection conn = await db.OpenConnectionAsync(ct);
        int n = await conn.ExecuteAsync(new CommandDefinition("""
UPDATE garage_doc_type SET name = @Name, name_ar = @Ar, lead_days = @Lead, needs_expiry = @Needs, is_active = @Active,
       updated_at = now(), updated_by = @User, row_version = nextval('talroria_row_version_seq')
WHERE id = @Id AND company_id = @C AND NOT is_deleted
""", new { Id = id, C = companyId, Name = name, Ar = string.IsNullOrWhiteSpace(req.NameAr) ? null : req.NameAr.Trim(), Lead = req.LeadDays, Needs = req.NeedsExpiry, Active = req.IsActive, User = userId }, cancellationToken: ct));
        // Lead days and the active flag feed the expiry query, hence the Touch here. It runs
        // whether or not a row matched.
        GarageExpiryAlerts.Touch(companyId);
        if (n == 0) return ApiErrors.NotFound("This document type was not found.");
        return Results.Ok(await TypeAsync(conn, companyId, id, ct));
    }

    /// <summary>
    /// Reads one type back for a response. QuerySingle throws if no row matches, and both callers
    /// reach it only after inserting or updating that id.
    /// </summary>
    private static Task<GarageDocTypeDto> TypeAsync(NpgsqlConnection conn, Guid companyId, Guid id, CancellationToken ct) =>
        conn.QuerySingleAsync<GarageDocTypeDto>(new CommandDefinition("""
SELECT id AS Id, owner_kind AS OwnerKind, code AS Code, name AS Name, name_ar AS NameAr, lead_days AS LeadDays, needs_expiry AS NeedsExpiry,
       sort_order AS SortOrder, is_active AS IsActive, is_builtin AS IsBuiltin
FROM garage_doc_type WHERE id = @Id AND company_id = @C
""", new { Id = id, C = companyId }, cancellationToken: ct));

    /// <summary>
    /// Filled by OwnerAsync. Callers here only test it for null.
    /// </summary>
    private sealed class OwnerRow { public string Code { get; set; } = ""; public string Name { get; set; } = ""; }

    /// <summary>
    /// The two flags TypeCheckAsync needs: whether a type requires an expiry, and whether it is
    /// still offered.
    /// </summary>
    private sealed class TypeFlags { public bool NeedsExpiry { get; set; } public bool IsActive { get; set; } }

    /// <summary>
    /// Dapper fills these by the column aliases in DocSelect. The dates arrive as text from the
    /// ::text casts.
    /// </summary>
    private sealed class DocRow
    {
        public Guid Id { get; set; }
        public string OwnerKind { get; set; } = "";
        public Guid OwnerId { get; set; }
        public string DocType { get; set; } = "";
        public string? DocNo { get; set; }
        public string? IssuedOn { get; set; }
        public string? ExpiresOn { get; set; }
        /// <summary>
        /// Null means the type's lead_days, then 30, applies in the expiry query.
        /// </summary>
        public int? RemindDays { get; set; }
        public string Filename { get; set; } = "";
        public string? Mime { get; set; }
        /// <summary>
        /// The octet_length of the stored bytes. An int is enough because uploads are capped at
        /// MaxBytes.
        /// </summary>
        public int Size { get; set; }
        public string? Notes { get; set; }
        public DateTime UploadedAt { get; set; }
        public string? UploadedBy { get; set; }
    }

    /// <summary>
    /// The file as served by DownloadAsync.
    /// </summary>
    private sealed class FileRow { public string Filename { get; set; } = ""; public string? Mime { get; set; } public byte[] Bytes { get; set; } = Array.Empty<byte>(); }

    /// <summary>
    /// One alert line. DocId is null for rows taken from employee columns, which have no stored
    /// file. LeadDays is the effective lead after the fallbacks.
    /// </summary>
    internal sealed class ExpiryRow
    {
        public string OwnerKind { get; set; } = "";
        public Guid OwnerId { get; set; }
        public string OwnerCode { get; set; } = "";
        public string OwnerName { get; set; } = "";
        public string DocType { get; set; } = "";
        public string DocTypeName { get; set; } = "";
        public string? DocNo { get; set; }
        /// <summary>
        /// Parsed back in ExpiringAsync with ParseExact as yyyy-MM-dd to count the days left.
        /// </summary>
        public string Expiry { get; set; } = "";
        public Guid? DocId { get; set; }
        public int LeadDays { get; set; }
    }
}
