/*
 * Two groups of HTTP endpoints, both scoped to the company that RequestScope resolves. The print
 * endpoints load a saved document or an estimate revision and check it against entitlements,
 * permissions and branch. They build the template payload, let GarageDocPrint.ResolveAsync choose
 * the layout, and return both in one DTO. The print-profile endpoints read and write the profile
 * and the header/footer pictures on the company row. Every write there answers with a fresh
 * ViewAsync read, so the client always gets back the stored state rather than its own request.
 */
using System.Text.Json;
using Dapper;
using Npgsql;
using Talroria.Contracts;
using Talroria.Edge.Printing;

using static Talroria.Edge.Api.Garage.GarageCollect;

namespace Talroria.Edge.Api.Garage;

/// <summary>
/// The one door a document takes to paper. The browser renders a payload and
/// a layout - it never assembles either - so a saved document and an
/// estimate revision resolve through the same code. Paper, variant,
/// language and template come from the query string.
/// </summary>
public static class GaragePrintApi
{
    public static void Map(IEndpointRouteBuilder api)
    {
        api.MapGet("/garage/print/doc/{id:guid}", DocAsync);
        api.MapGet("/garage/print/estimate/{jobId:guid}/{revisionNo:int}", EstimateAsync);
    }

    public static async Task<IResult> DocAsync(Guid id,
        string? paper, string? variant, string? lang, Guid? templateId, IEntitlements ent,
        NpgsqlDataSource db, RequestScope scope, CancellationToken ct)
    {
        var companyId = await scope.CompanyIdAsync(ct);
        var actor = await scope.UserAsync(ct);
        await using var conn = await db.OpenConnectionAsync(ct);

        // The row is matched on both id and company_id and skips soft-deleted rows, so another
        // company's document or a deleted one looks the same as a missing one.
        var row = await conn.QuerySingleOrDefaultAsync<(string DocType, Guid? BranchId)?>(new CommandDefinition(
            "SELECT doc_type, branch_id FROM doc WHERE id = @Id AND company_id = @CompanyId AND NOT is_deleted",
            new { Id = id, CompanyId = companyId }, cancellationToken: ct));
        if (row is null) return ApiErrors.NotFound($"Document {id} not found.");

        // The feature gate is chosen by document type, so it can only run after the row is read.
        if (ApiErrors.FeatureGate(ent, DocsApi.FeatureFor(row.Value.DocType)) is { } gate) return gate;

        // A worker (no user) prints what the front door admitted him to print.
        // A person who may not VIEW the document may not print it either.
        if (actor is not null)
        {
            if (DocsApi.RequireDocPermission(actor, row.Value.DocType, "view") is { } denied)
            {
                // A person without view permission is not refused outright. If MayStandIn allows
                // this document type, printing still goes ahead unless WhyNotJobMoneyAsync gives a
                // reason, which is sent back through Refused; otherwise the original denial is
                // returned.
                if (!MayStandIn(actor, row.Value.DocType, "view")) return denied;
                if (await WhyNotJobMoneyAsync(conn, null, companyId, id, ct) is { } why) return Refused(why);
            }
        }
        // The branch check also runs when there is no user (actor is null), after the permission
        // block.
        if (DocsApi.RequireBranchAccess(actor, row.Value.BranchId) is { } notMine) return notMine;

        // Only types that GaragePrintSettings accepts as standard are resolved here; any other
        // type gets a validation error.
        if (!GaragePrintSettings.UsesStandard(row.Value.DocType))
            return GarageErrors.Validation("PRINT_TYPE_NOT_SUPPORTED", "This document prints the standard way.");

        var d = row.Value.DocType;
        // Prices are masked only on JC and AWV documents, and only when the actor may not see
        // prices; every other type builds an unmasked payload.
        var mask = d is "JC" or "AWV" && !GarageAccess.CanSeePrices(actor);

        var request = new GarageDocPrint.Request(paper, variant, lang, templateId);
        // Only an SI document looks up a preferred template through GarageInsurancePrint; for
        // every other type, preferred stays null and the resolver picks the template.
        var preferred = d == "SI"
            ? await Printing.GarageInsurancePrint.TemplateIdForAsync(conn, companyId, id, ct)
            : null;

        var data = await TemplatePayload.BuildAsync(conn, companyId, id, ct, true, mask, lang);
        if (data is null)
            return ApiErrors.NotFound($"Document {id} not found.");

        var p = await GarageDocPrint.ResolveAsync(conn, companyId, d, request, preferred, ct, data);
        // The resolver may return its own data; when it does not, the payload built above is sent.
        return Results.Ok(Dto(p, p.Data ?? data));
    }

    /// <summary>
    /// A standard estimate revision of a job card, printed with the
    /// company standard layout for estimates.
    /// </summary>
    public static async Task<IResult> EstimateAsync(Guid jobId, int revisionNo,
        string? paper, string? variant, string? lang, Guid? templateId, IEntitlements ent,
        NpgsqlDataSource db, RequestScope scope, CancellationToken ct)
    {
        // Unlike DocAsync, the order here is entitlement gate, then user, then prices. A user
        // without price permission is refused outright instead of being shown a masked sheet.
        if (GarageAccess.Gate(ent) is { } deny) return deny;
        var companyId = await scope.CompanyIdAsync(ct);
        var user = await scope.UserAsync(ct);
        // Prices reach a worker only with garage.prices.view - and the
        // paper is the same sheet.
        if (!GarageAccess.CanSeePrices(user))
            return ApiErrors.Forbidden("Missing permission garage.prices.view.");
        await using var conn = await db.OpenConnectionAsync(ct);
        // LoadJobAsync only decides whether this user may reach the job card; the job itself is
        // discarded and any error is returned as is.
        var (_, loadErr) = await GarageEstimatesApi.LoadJobAsync(conn, null, companyId, jobId, user, false, ct);
        if (loadErr is not null) return loadErr;

        // The revision is found by job and revision number within the company, skipping deleted
        // revisions. For example, revisionNo 2 with no matching row gives "Estimate S2 ... not
        // found."
        var estimateId = await conn.ExecuteScalarAsync<Guid?>(new CommandDefinition(
            """
            SELECT id FROM garage_estimate_revision
            WHERE company_id = @CompanyId AND garage_job_id = @JobId AND revision_no = @RevisionNo AND NOT is_deleted
            """,
            new { CompanyId = companyId, JobId = jobId, RevisionNo = revisionNo }, cancellationToken: ct));
        if (estimateId is not { } eid)
            return ApiErrors.NotFound($"Estimate S{revisionNo} of this job card was not found.");

        var data = await Printing.GarageEstimatePrint.BuildPayloadAsync(conn, companyId, eid, ct, true, lang);
        if (data is null)
            return ApiErrors.NotFound($"Estimate S{revisionNo} of this job card was not found.");

        // Estimates always resolve as document type "JCE" with no preferred template, so the
        // template comes from templateId or the resolver's own choice.
        var p = await GarageDocPrint.ResolveAsync(conn, companyId, "JCE",
            new GarageDocPrint.Request(paper, variant, lang, templateId), null, ct, data);
        return Results.Ok(Dto(p, p.Data ?? data));
    }

    /// <summary>
    /// The layout string is parsed and its root cloned, because the JsonDocument is disposed when
    /// this method returns and an uncloned element would point into freed memory.
    /// </summary>
    private static GaragePrintResolvedDto Dto(GarageDocPrint.Resolved r, TemplateData data)
    {
        using var layout = JsonDocument.Parse(r.Layout);
        return new(r.TemplateId, r.TemplateName, r.Choice.Paper, r.Choice.Variant, r.Generated,
            layout.RootElement.Clone(), data.ToPayload(true));
    }

    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
}

/// <summary>
/// The print profile and the header/footer pictures for the garage
/// documents, kept on the company row.
/// </summary>
public static class GaragePrintProfileApi
{
    public static void Map(IEndpointRouteBuilder api)
    {
        api.MapGet("/garage/print-profile", GetAsync);
        api.MapPut("/garage/print-profile", PutAsync);
        api.MapPut("/garage/print-profile/image/{kind}", PutImageAsync);
        api.MapDelete("/garage/print-profile/image/{kind}", DeleteImageAsync);
    }

    public static async Task<IResult> GetAsync(IEntitlements ent, NpgsqlDataSource db, RequestScope scope, CancellationToken ct)
    {
        if (GarageAccess.Gate(ent) is { } deny) return deny;
        var companyId = await scope.CompanyIdAsync(ct);
        await using var conn = await db.OpenConnectionAsync(ct);
        return Results.Ok(await ViewAsync(conn, companyId, ct));
    }

    /// <summary>
    /// Header and footer sizes are read separately, header: true first; the view combines the
    /// profile with both sizes.
    /// </summary>
    private static async Task<GaragePrintProfileViewDto> ViewAsync(NpgsqlConnection conn, Guid companyId, CancellationToken ct)
    {
        var profile = await GaragePrintProfile.ReadAsync(conn, null, companyId, ct);
        var (hw, hh) = await GaragePrintProfile.ImageSizeAsync(conn, companyId, header: true, ct);
        var (fw, fh) = await GaragePrintProfile.ImageSizeAsync(conn, companyId, header: false, ct);
        return new GaragePrintProfileViewDto(profile, hw, hh, fw, fh);
    }

    public static async Task<IResult> PutAsync(SaveGaragePrintProfileRequest req,
        IEntitlements ent, NpgsqlDataSource db, RequestScope scope, CancellationToken ct)
    {
        // The entitlement check and validation both run before the company is resolved or a
        // connection is opened, so a bad request costs no database work.
        if (GarageAccess.Gate(ent) is { } deny) return deny;

        // An invalid profile is refused as a whole.
        if (GaragePrintProfile.Validate(req?.Profile) is var bad && bad.HasValue)
            return GarageErrors.Validation(bad.Value.Item1, bad.Value.Item2);

        var companyId = await scope.CompanyIdAsync(ct);
        var userId = await scope.UserIdAsync(ct);
        await using var conn = await db.OpenConnectionAsync(ct);
        // The save is reached only after Validate returned no error for req?.Profile.
        await GaragePrintProfile.SaveAsync(conn, companyId, userId, req!.Profile, ct);
        return Results.Ok(await ViewAsync(conn, companyId, ct));
    }

    /// <summary>
    /// The kind is matched case-insensitively: "Header" gives true, "FOOTER" gives false, and
    /// anything else gives null, which the callers turn into PRINT_IMAGE_KIND_INVALID.
    /// </summary>
    private static bool? IsHeader(string kind) => kind.ToLowerInvariant() switch
    {
        "header" => true,
        "footer" => false,
        _ => null,
    };

    public static async Task<IResult> PutImageAsync(string kind,
        UploadGaragePrintImageRequest req, IEntitlements ent,
        NpgsqlDataSource db, RequestScope scope, CancellationToken ct)
    {
        if (GarageAccess.Gate(ent) is { } deny) return deny;
        if (IsHeader(kind) is not { } header) return GarageErrors.Validation("PRINT_IMAGE_KIND_INVALID", "The picture is the header or the footer.");

        byte[]? bytes = null;
        // An empty or whitespace string and badly formed base64 both leave bytes null, so
        // ValidateImage reports both cases.
        try { bytes = string.IsNullOrWhiteSpace(req?.ContentBase64) ? null : Convert.FromBase64String(req!.ContentBase64); }
        catch (FormatException) { /* reported below */ }
        if (GaragePrintProfile.ValidateImage(bytes, header) is { } why)
            return GarageErrors.Validation("PRINT_IMAGE_INVALID", why);
        // A PNG starts with 0x89; any other accepted picture is stored as JPEG.
        var mime = bytes![0] == 0x89 ? "image/png" : "image/jpeg";

        var companyId = await scope.CompanyIdAsync(ct);
        var userId = await scope.UserIdAsync(ct);
        await using var conn = await db.OpenConnectionAsync(ct);
        // Picture and mime type are written together. The update only touches an active,
        // non-deleted company row; if none matches, nothing changes and the current view is still
        // returned.
        await conn.ExecuteAsync(new CommandDefinition(header
            ? "UPDATE company SET header_image = @Bytes, header_image_mime = @Mime, updated_by = @UserId WHERE id = @CompanyId AND is_active AND NOT is_deleted"
            : "UPDATE company SET footer_image = @Bytes, footer_image_mime = @Mime, updated_by = @UserId WHERE id = @CompanyId AND is_active AND NOT is_deleted",
            new { Bytes = bytes, Mime = mime, UserId = userId, CompanyId = companyId }, cancellationToken: ct));
        return Results.Ok(await ViewAsync(conn, companyId, ct));
    }

    public static async Task<IResult> DeleteImageAsync(string kind, IEntitlements ent,
        NpgsqlDataSource db, RequestScope scope, CancellationToken ct)
    {
        if (GarageAccess.Gate(ent) is { } deny) return deny;
        if (IsHeader(kind) is not { } header) return GarageErrors.Validation("PRINT_IMAGE_KIND_INVALID", "The picture is the header or the footer.");
        var companyId = await scope.CompanyIdAsync(ct);
        var userId = await scope.UserIdAsync(ct);
        await using var conn = await db.OpenConnectionAsync(ct);
        // Clearing sets both the picture and its mime type to NULL, so the pair never gets out of
        // step; updated_by records who cleared them.
        await conn.ExecuteAsync(new CommandDefinition(header
            ? "UPDATE company SET header_image = NULL, header_image_mime = NULL, updated_by = @UserId WHERE id = @CompanyId AND is_active AND NOT is_deleted"
            : "UPDATE company SET footer_image = NULL, footer_image_mime = NULL, updated_by = @UserId WHERE id = @CompanyId AND is_active AND NOT is_deleted",
            new { UserId = userId, CompanyId = companyId }, cancellationToken: ct));
        return Results.Ok(await ViewAsync(conn, companyId, ct));
    }
}
