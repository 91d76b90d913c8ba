/*
 * Exposes the garage job-checklist HTTP endpoints as minimal-API handlers that send writes to
 * GarageChecklistStore and reads to GarageChecklistReader. Each handler in this class runs the
 * same sequence: GarageAccess.Gate returns early when it yields a result, GuardedAsync wraps the
 * rest, WhoAsync builds the ChecklistCaller from the RequestScope, and a connection is opened from
 * the data source. After a write, the response body is read back through DtoAsync or ItemAsync, so
 * the client gets the stored state rather than an echo of its request. StartAsync and SkipNewAsync
 * pass the data source itself to the store and open their own connection only for that read-back.
 * No state is kept between requests.
 */
using Npgsql;
using Talroria.Contracts;
using Talroria.Edge.Data.Garage;
using Talroria.Edge.Domain;
using Talroria.Edge.Security;

namespace Talroria.Edge.Api.Garage;

// ───────────────────────────────────────────────────────────────────────────
// Garage Mechanic Portal — job checklists: the read/start/save/complete/
// reopen/discard lifecycle, free-text items, photos, signatures, print and share.
//
// Endpoints are thin: HTTP ↔ DTO only. The work rides on GarageChecklistStore /
// GarageChecklistReader (Domain/DocNumbering for the checklist number). Garage is
// licence-gated: GarageAccess.Gate answers before any store call. Posting errors
// are mapped by ApiErrors.FromPosting inside GuardedAsync.
// ───────────────────────────────────────────────────────────────────────────
//
// ── Endpoints ──
//
//   GET    /garage/jobs/{jobId:guid}/checklists                    steps
//   GET    /garage/jobs/{jobId:guid}/checklists/options            start wizard (?type=)
//   POST   /garage/jobs/{jobId:guid}/checklists                    start
//   POST   /garage/jobs/{jobId:guid}/checklists/skip               skip whole type
//   GET    /garage/checklists/{id:guid}                            full document
//   PUT    /garage/checklists/{id:guid}                            header edit
//   PUT    /garage/checklists/{id:guid}/answers                    save answers
//   POST   /garage/checklists/{id:guid}/complete                   complete
//   POST   /garage/checklists/{id:guid}/skip                       skip
//   POST   /garage/checklists/{id:guid}/reopen                     reopen
//   DELETE /garage/checklists/{id:guid}                            discard draft (?rowVersion=)
//   POST   /garage/checklists/{id:guid}/items                      add free-text item
//   PUT    /garage/checklists/{id:guid}/items/{itemId:guid}        update free-text item
//   DELETE /garage/checklists/{id:guid}/items/{itemId:guid}        delete free-text item
//   POST   /garage/checklists/{id:guid}/items/{itemId:guid}/photos add photo
//   DELETE /garage/checklists/{id:guid}/photos/{photoId:guid}      delete photo
//   PUT    /garage/checklists/{id:guid}/signature                  save signature
//   DELETE /garage/checklists/{id:guid}/signature                  clear signature (?rowVersion=)
//   GET    /garage/checklists/{id:guid}/print                      print body
//   POST   /garage/checklists/{id:guid}/share/whatsapp             share via WhatsApp
public static class GarageChecklistsApi
{
    /// <summary>
    /// Registers every route on the given builder, whose group prefix is not set here. The Location
    /// headers built below hard-code /api/v1, so they only match if the builder is mounted under
    /// that prefix.
    /// </summary>
    public static void Map(IEndpointRouteBuilder api)
    {
        // Job-scoped routes take jobId because no checklist exists yet, or the call spans all of
        // the job's checklists.
        api.MapGet("/garage/jobs/{jobId:guid}/checklists", StepsAsync);
        api.MapGet("/garage/jobs/{jobId:guid}/checklists/options", OptionsAsync);
        api.MapPost("/garage/jobs/{jobId:guid}/checklists", StartAsync);
        api.MapPost("/garage/jobs/{jobId:guid}/checklists/skip", SkipNewAsync);

        // Checklist-scoped routes take the checklist id; the job is looked up from it inside
        // DtoAsync.
        api.MapGet("/garage/checklists/{id:guid}", GetAsync);
        api.MapPut("/garage/checklists/{id:guid}", UpdateAsync);
        api.MapPut("/garage/checklists/{id:guid}/answers", SaveAnswersAsync);
        api.MapPost("/garage/checklists/{id:guid}/complete", CompleteAsync);
        api.MapPost("/garage/checklists/{id:guid}/skip", SkipAsync);
        api.MapPost("/garage/checklists/{id:guid}/reopen", ReopenAsync);
        api.MapDelete("/garage/checklists/{id:guid}", DiscardAsync);

        // Item routes carry both ids, so the item read-back can be searched inside the right
        // checklist.
        api.MapPost("/garage/checklists/{id:guid}/items", AddItemAsync);
        api.MapPut("/garage/checklists/{id:guid}/items/{itemId:guid}", UpdateItemAsync);
        api.MapDelete("/garage/checklists/{id:guid}/items/{itemId:guid}", DeleteItemAsync);

        // Adding a photo is keyed by item, but deleting one is keyed only by photo id under the
        // checklist.
        api.MapPost("/garage/checklists/{id:guid}/items/{itemId:guid}/photos", AddPhotoAsync);
        api.MapDelete("/garage/checklists/{id:guid}/photos/{photoId:guid}", DeletePhotoAsync);

        // PUT writes the signature and DELETE clears it; clearing takes a rowVersion from the
        // query string because DELETE carries no request body.
        api.MapPut("/garage/checklists/{id:guid}/signature", SaveSignatureAsync);
        api.MapDelete("/garage/checklists/{id:guid}/signature", ClearSignatureAsync);

        api.MapGet("/garage/checklists/{id:guid}/print", PrintAsync);
        // This handler lives in SharingApi, so the gate and error wrapping used by the other
        // handlers here do not apply to it through this class.
        api.MapPost("/garage/checklists/{id:guid}/share/whatsapp", SharingApi.ShareChecklistWhatsAppAsync);
    }

    /// <summary>The store identity for this caller: company, user id and user.</summary>
    private static async Task<ChecklistCaller> WhoAsync(RequestScope scope, CancellationToken ct)
        => new(await scope.CompanyIdAsync(ct), await scope.UserIdAsync(ct), await scope.UserAsync(ct));

    /// <summary>
    /// TalroriaPostingException → ApiErrors.FromPosting; everything else is left to
    /// GarageChecklistTemplatesApi.GuardedAsync.
    /// </summary>
    private static Task<IResult> GuardedAsync(Func<Task<IResult>> body)
        => GarageChecklistTemplatesApi.GuardedAsync(async () =>
        {
            // The inner try catches TalroriaPostingException before the outer
            // GarageChecklistTemplatesApi wrapper can see it. Posting failures therefore become
            // ApiErrors.FromPosting results, and any other exception goes on to the outer handler.
            try { return await body(); }
            catch (TalroriaPostingException ex) { return ApiErrors.FromPosting(ex); }
        });

    /// <summary>
    /// The caller's full checklist DTO, or a not-found error when the
    /// checklist or its job cannot be loaded for the caller.
    /// </summary>
    private static async Task<JobChecklistDto> DtoAsync(
        NpgsqlConnection conn, ChecklistCaller who, Guid checklistId, CancellationToken ct)
    {
        // Resolves the owning job first, scoped by company id, so a checklist from another company
        // yields the same not-found error as one that does not exist.
        var jobId = await GarageChecklistReader.JobOfAsync(conn, who.CompanyId, checklistId, ct)
            ?? throw GarageChecklistStore.NotFound($"Checklist {checklistId} not found.");
        // Runs with no transaction and its result discarded. It sits before the full read so that
        // whatever check it applies to this caller and job happens before the document is built.
        await GarageChecklistStore.LoadJobAsync(conn, null, who, jobId, false, ct);
        // A second null check covers the checklist vanishing between the job lookup and this read,
        // for example after a concurrent discard.
        return await GarageChecklistReader.GetAsync(conn, null, who.CompanyId, checklistId, ct)
            ?? throw GarageChecklistStore.NotFound($"Checklist {checklistId} not found.");
    }

    // ───────────────────── steps / options / start ─────────────────────

    public static async Task<IResult> StepsAsync(
        Guid jobId, IEntitlements ent, NpgsqlDataSource db, RequestScope scope, CancellationToken ct)
    {
        // The licence gate runs outside GuardedAsync and before any scope or database call, so a
        // denied caller costs no connection.
        if (GarageAccess.Gate(ent) is { } denied) return denied;
        return await GuardedAsync(async () =>
        {
            var who = await WhoAsync(scope, ct);
            await using var conn = await db.OpenConnectionAsync(ct);
            // Loads the job as a check before reading steps. The later write handlers reach the
            // same check through DtoAsync.
            await GarageChecklistStore.LoadJobAsync(conn, null, who, jobId, false, ct);
            // The reader accepts a list of job ids and returns results keyed by job. Here a
            // one-element list is passed and the same id is read back out.
            var steps = await GarageChecklistReader.StepsAsync(conn, null, who.CompanyId, [jobId], ct);
            return Results.Ok(steps[jobId]);
        });
    }

    public static async Task<IResult> OptionsAsync(
        Guid jobId, string? type, IEntitlements ent, NpgsqlDataSource db, RequestScope scope, CancellationToken ct)
    {
        if (GarageAccess.Gate(ent) is { } denied) return denied;
        // Blank or missing type defaults to PRE_WORK; otherwise it is trimmed and upper-cased. For
        // example, " qc " becomes "QC" and null becomes "PRE_WORK".
        var type2 = string.IsNullOrWhiteSpace(type) ? "PRE_WORK" : type!.Trim().ToUpperInvariant();
        // The ordinal match works because the value was already upper-cased above. An unknown type
        // is rejected before the guard and before any database work.
        if (!ChecklistCodes.ChecklistTypes.Contains(type2, StringComparer.Ordinal))
            return GarageErrors.Validation("CHECKLIST_TYPE_INVALID", "type must be PRE_WORK, QC or DELIVERY.");
        return await GuardedAsync(async () =>
        {
            var who = await WhoAsync(scope, ct);
            await using var conn = await db.OpenConnectionAsync(ct);
            await GarageChecklistStore.LoadJobAsync(conn, null, who, jobId, false, ct);
            var options = await GarageChecklistReader.OptionsAsync(conn, null, who.CompanyId, jobId, type2, ct);
            return Results.Ok(options);
        });
    }

    public static async Task<IResult> StartAsync(
        Guid jobId, StartJobChecklistRequest req, IEntitlements ent,
        NpgsqlDataSource db, RequestScope scope, DocNumbering numbering, CancellationToken ct)
    {
        if (GarageAccess.Gate(ent) is { } denied) return denied;
        return await GuardedAsync(async () =>
        {
            var who = await WhoAsync(scope, ct);
            // The store receives the data source rather than an open connection, so it manages its
            // own connection for the insert and the DocNumbering call.
            var id = await GarageChecklistStore.StartAsync(db, who, numbering, jobId, req, ct);
            // A new connection is opened only after the store returns, so the read-back sees the
            // committed checklist.
            await using var conn = await db.OpenConnectionAsync(ct);
            var dto = await DtoAsync(conn, who, id, ct);
            // Answers 201 with a Location pointing at the new checklist and the full document as
            // body.
            return Results.Created($"/api/v1/garage/checklists/{id}", dto);
        });
    }

    public static async Task<IResult> SkipNewAsync(
        Guid jobId, SkipNewJobChecklistRequest req, IEntitlements ent,
        NpgsqlDataSource db, RequestScope scope, CancellationToken ct)
    {
        if (GarageAccess.Gate(ent) is { } denied) return denied;
        return await GuardedAsync(async () =>
        {
            var who = await WhoAsync(scope, ct);
            // Creates a checklist in the skipped state for a type that was never started. Like
            // StartAsync, it hands the data source to the store and reads back on a fresh
            // connection.
            var id = await GarageChecklistStore.SkipNewAsync(db, who, jobId, req, ct);
            await using var conn = await db.OpenConnectionAsync(ct);
            var dto = await DtoAsync(conn, who, id, ct);
            return Results.Created($"/api/v1/garage/checklists/{id}", dto);
        });
    }

    // ───────────────────── full read / header edit ─────────────────────

    public static async Task<IResult> GetAsync(
        Guid id, IEntitlements ent, NpgsqlDataSource db, RequestScope scope, CancellationToken ct)
    {
        if (GarageAccess.Gate(ent) is { } denied) return denied;
        return await GuardedAsync(async () =>
        {
            var who = await WhoAsync(scope, ct);
            await using var conn = await db.OpenConnectionAsync(ct);
            // A plain read still goes through DtoAsync, so access is checked through the job load
            // before anything is returned.
            var dto = await DtoAsync(conn, who, id, ct);
            return Results.Ok(dto);
        });
    }

    public static async Task<IResult> UpdateAsync(
        Guid id, UpdateJobChecklistRequest req, IEntitlements ent,
        NpgsqlDataSource db, RequestScope scope, CancellationToken ct)
    {
        if (GarageAccess.Gate(ent) is { } denied) return denied;
        return await GuardedAsync(async () =>
        {
            var who = await WhoAsync(scope, ct);
            await using var conn = await db.OpenConnectionAsync(ct);
            // The header update and the read-back share one connection, so the DTO reflects the
            // write just made.
            await GarageChecklistStore.UpdateHeaderAsync(conn, who, id, req, ct);
            var dto = await DtoAsync(conn, who, id, ct);
            return Results.Ok(dto);
        });
    }

    // ───────────────────── answers / complete / skip / reopen ─────────────────────

    public static async Task<IResult> SaveAnswersAsync(
        Guid id, SaveChecklistAnswersRequest req, IEntitlements ent,
        NpgsqlDataSource db, RequestScope scope, CancellationToken ct)
    {
        if (GarageAccess.Gate(ent) is { } denied) return denied;
        return await GuardedAsync(async () =>
        {
            var who = await WhoAsync(scope, ct);
            await using var conn = await db.OpenConnectionAsync(ct);
            // Answers are saved, then the whole document is returned, because saving can change
            // derived fields that the client needs to refresh.
            await GarageChecklistStore.SaveAnswersAsync(conn, who, id, req, ct);
            var dto = await DtoAsync(conn, who, id, ct);
            return Results.Ok(dto);
        });
    }

    public static async Task<IResult> CompleteAsync(
        Guid id, CompleteJobChecklistRequest req, IEntitlements ent,
        NpgsqlDataSource db, RequestScope scope, CancellationToken ct)
    {
        if (GarageAccess.Gate(ent) is { } denied) return denied;
        return await GuardedAsync(async () =>
        {
            var who = await WhoAsync(scope, ct);
            await using var conn = await db.OpenConnectionAsync(ct);
            // Completion is decided by the store. Any TalroriaPostingException it raises is turned
            // into an error result by GuardedAsync, and the read-back only runs on success.
            await GarageChecklistStore.CompleteAsync(conn, who, id, req, ct);
            var dto = await DtoAsync(conn, who, id, ct);
            return Results.Ok(dto);
        });
    }

    public static async Task<IResult> SkipAsync(
        Guid id, SkipJobChecklistRequest req, IEntitlements ent,
        NpgsqlDataSource db, RequestScope scope, CancellationToken ct)
    {
        if (GarageAccess.Gate(ent) is { } denied) return denied;
        return await GuardedAsync(async () =>
        {
            var who = await WhoAsync(scope, ct);
            await using var conn = await db.OpenConnectionAsync(ct);
            // Skipping an existing checklist follows the same write-then-read-back pattern as
            // completion.
            await GarageChecklistStore.SkipAsync(conn, who, id, req, ct);
            var dto = await DtoAsync(conn, who, id, ct);
            return Results.Ok(dto);
        });
    }

    public static async Task<IResult> ReopenAsync(
        Guid id, ReopenJobChecklistRequest req, IEntitlements ent,
        NpgsqlDataSource db, RequestScope scope, CancellationToken ct)
    {
        if (GarageAccess.Gate(ent) is { } denied) return denied;
        return await GuardedAsync(async () =>
        {
            var who = await WhoAsync(scope, ct);
            await using var conn = await db.OpenConnectionAsync(ct);
            // The store reports whether anything changed. When nothing did, the handler answers
            // 204 with no body instead of re-reading the document.
            var changed = await GarageChecklistStore.ReopenAsync(conn, who, id, req, ct);
            return changed
                ? Results.Ok(await DtoAsync(conn, who, id, ct))
                : Results.NoContent();
        });
    }

    // ───────────────────── discard draft ─────────────────────

    public static async Task<IResult> DiscardAsync(
        Guid id, long rowVersion, IEntitlements ent,
        NpgsqlDataSource db, RequestScope scope, CancellationToken ct)
    {
        if (GarageAccess.Gate(ent) is { } denied) return denied;
        return await GuardedAsync(async () =>
        {
            var who = await WhoAsync(scope, ct);
            await using var conn = await db.OpenConnectionAsync(ct);
            // Discard has no read-back because the draft is gone. The rowVersion comes from the
            // query string and is passed through unchanged.
            await GarageChecklistStore.DiscardAsync(conn, who, id, rowVersion, ct);
            return Results.NoContent();
        });
    }

    // ───────────────────── free-text items ─────────────────────

    public static async Task<IResult> AddItemAsync(
        Guid id, AddChecklistItemRequest req, IEntitlements ent,
        NpgsqlDataSource db, RequestScope scope, CancellationToken ct)
    {
        if (GarageAccess.Gate(ent) is { } denied) return denied;
        return await GuardedAsync(async () =>
        {
            var who = await WhoAsync(scope, ct);
            await using var conn = await db.OpenConnectionAsync(ct);
            // The store returns the new item's id, which is then used both for the Location header
            // and to find the item in the re-read document.
            var itemId = await GarageChecklistStore.AddItemAsync(conn, who, id, req, ct);
            var dto = await ItemAsync(conn, who, id, itemId, ct);
            return Results.Created($"/api/v1/garage/checklists/{id}/items/{itemId}", dto);
        });
    }

    public static async Task<IResult> UpdateItemAsync(
        Guid id, Guid itemId, UpdateChecklistItemRequest req, IEntitlements ent,
        NpgsqlDataSource db, RequestScope scope, CancellationToken ct)
    {
        if (GarageAccess.Gate(ent) is { } denied) return denied;
        return await GuardedAsync(async () =>
        {
            var who = await WhoAsync(scope, ct);
            await using var conn = await db.OpenConnectionAsync(ct);
            // Updates then returns only the changed item, not the whole checklist.
            await GarageChecklistStore.UpdateItemAsync(conn, who, id, itemId, req, ct);
            var dto = await ItemAsync(conn, who, id, itemId, ct);
            return Results.Ok(dto);
        });
    }

    public static async Task<IResult> DeleteItemAsync(
        Guid id, Guid itemId, long rowVersion, IEntitlements ent,
        NpgsqlDataSource db, RequestScope scope, CancellationToken ct)
    {
        if (GarageAccess.Gate(ent) is { } denied) return denied;
        return await GuardedAsync(async () =>
        {
            var who = await WhoAsync(scope, ct);
            await using var conn = await db.OpenConnectionAsync(ct);
            // Deletion passes the item's rowVersion from the query string and returns 204 without
            // a read-back.
            await GarageChecklistStore.DeleteItemAsync(conn, who, id, itemId, rowVersion, ct);
            return Results.NoContent();
        });
    }

    /// <summary>The caller's copy of one item (not-found error when absent).</summary>
    private static async Task<JobChecklistItemDto> ItemAsync(
        NpgsqlConnection conn, ChecklistCaller who, Guid checklistId, Guid itemId, CancellationToken ct)
    {
        // Builds the full checklist DTO, so the same company and job checks as the document read
        // apply to single-item reads.
        var dto = await DtoAsync(conn, who, checklistId, ct);
        // Flattens all sections and takes the first item with a matching id. If the write did not
        // leave the item in any section, a not-found error is raised.
        return dto.Sections.SelectMany(s => s.Items).FirstOrDefault(i => i.Id == itemId)
            ?? throw GarageChecklistStore.NotFound($"Item {itemId} not found.");
    }

    // ───────────────────── photos ─────────────────────

    public static async Task<IResult> AddPhotoAsync(
        Guid id, Guid itemId, UploadChecklistPhotoRequest req, IEntitlements ent,
        NpgsqlDataSource db, RequestScope scope, CancellationToken ct)
    {
        if (GarageAccess.Gate(ent) is { } denied) return denied;
        return await GuardedAsync(async () =>
        {
            var who = await WhoAsync(scope, ct);
            await using var conn = await db.OpenConnectionAsync(ct);
            // The store returns the photo id and whether it was newly created, since an upload can
            // resolve to an existing photo.
            var (photoId, created) = await GarageChecklistStore.AddPhotoAsync(conn, who, id, itemId, req, ct);
            var item = await ItemAsync(conn, who, id, itemId, ct);
            // The photo is looked up among the re-read item's photos. A not-found error here means
            // the item no longer lists that photo.
            var dto = item.Photos.FirstOrDefault(p => p.PhotoId == photoId)
                ?? throw GarageChecklistStore.NotFound($"Photo {photoId} not found.");
            // A new photo answers 201 with a Location; an existing one answers 200 with the same
            // body shape.
            return created
                ? Results.Created($"/api/v1/garage/checklists/{id}/photos/{photoId}", dto)
                : Results.Ok(dto);
        });
    }

    public static async Task<IResult> DeletePhotoAsync(
        Guid id, Guid photoId, IEntitlements ent,
        NpgsqlDataSource db, RequestScope scope, CancellationToken ct)
    {
        if (GarageAccess.Gate(ent) is { } denied) return denied;
        return await GuardedAsync(async () =>
        {
            var who = await WhoAsync(scope, ct);
            await using var conn = await db.OpenConnectionAsync(ct);
            // Photo deletion takes no rowVersion and returns 204 without reading anything back.
            await GarageChecklistStore.DeletePhotoAsync(conn, who, id, photoId, ct);
            return Results.NoContent();
        });
    }

    // ───────────────────── signature ─────────────────────

    public static async Task<IResult> SaveSignatureAsync(
        Guid id, SaveChecklistSignatureRequest req, IEntitlements ent,
        NpgsqlDataSource db, RequestScope scope, CancellationToken ct)
    {
        if (GarageAccess.Gate(ent) is { } denied) return denied;
        return await GuardedAsync(async () =>
        {
            var who = await WhoAsync(scope, ct);
            await using var conn = await db.OpenConnectionAsync(ct);
            // Saving the signature returns the whole document, so the client sees the updated
            // signature state in context.
            await GarageChecklistStore.SaveSignatureAsync(conn, who, id, req, ct);
            var dto = await DtoAsync(conn, who, id, ct);
            return Results.Ok(dto);
        });
    }

    public static async Task<IResult> ClearSignatureAsync(
        Guid id, long rowVersion, IEntitlements ent,
        NpgsqlDataSource db, RequestScope scope, CancellationToken ct)
    {
        if (GarageAccess.Gate(ent) is { } denied) return denied;
        return await GuardedAsync(async () =>
        {
            var who = await WhoAsync(scope, ct);
            await using var conn = await db.OpenConnectionAsync(ct);
            // Clearing is version-checked through the query-string rowVersion, then the document
            // is re-read like any other write.
            await GarageChecklistStore.ClearSignatureAsync(conn, who, id, rowVersion, ct);
            var dto = await DtoAsync(conn, who, id, ct);
            return Results.Ok(dto);
        });
    }

    // ───────────────────── print ─────────────────────

    public static async Task<IResult> PrintAsync(
        Guid id, bool? photos, IEntitlements ent, NpgsqlDataSource db, RequestScope scope, CancellationToken ct)
    {
        if (GarageAccess.Gate(ent) is { } denied) return denied;
        return await GuardedAsync(async () =>
        {
            var who = await WhoAsync(scope, ct);
            await using var conn = await db.OpenConnectionAsync(ct);
            // Photos are included unless the query explicitly sets photos=false, so a missing
            // parameter means true. The full user object is passed to the reader, not just the id.
            var dto = await GarageChecklistReader.PrintAsync(
                conn, who.CompanyId, id, photos ?? true, who.User, ct);
            // The print reader signals absence with null rather than throwing, so the not-found
            // result is built here with ApiErrors.NotFound instead of
            // GarageChecklistStore.NotFound.
            return dto is null
                ? ApiErrors.NotFound($"Checklist {id} not found.")
                : Results.Ok(dto);
        });
    }
}
