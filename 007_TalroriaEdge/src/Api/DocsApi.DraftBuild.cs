/*
 * Saves a submitted business document as a draft, using a connection and transaction the caller
 * supplies. The checked entry first runs the inactive-garage refusal, then sets the master-active
 * guard's leniency for the document type and, where it is not fully lenient, runs the guard check.
 * Only after both gates pass does it hand off to the core. The core validates the header extras
 * and, on an edit, reads the values already stored on the row. It then has the dispatcher build
 * the row through the builder for the type's family, and afterwards merges migration stamps,
 * contact and manual reference into the row's extra jsonb. Job cards also log bay changes, and the
 * comeback builder lays request fields over stored ones and checks them against the original job.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using Dapper;
using Microsoft.AspNetCore.Http;
using Npgsql;
using Talroria.Contracts;
using Talroria.Edge.Domain.Garage;
using Talroria.Edge.Security;

namespace Talroria.Edge.Api;

internal static partial class DocsApi
{
    /// <summary>Builds a draft once the inactive-garage and master-active gates have passed.</summary>
    private static async Task<(Guid DocId, IResult? Error)> BuildDocDraftCheckedAsync(
            NpgsqlConnection conn, NpgsqlTransaction tx, Guid companyId, Guid userId, string docType,
            DocSubmitRequest req, CancellationToken ct,
            Guid? existingDocId, bool allowPostedUpdate, TalroriaUser? actor)
    {
        // The inactive gate first, ahead of the lenient fork and the draft build: every create and
        // every edit goes through this wrapper.
        var inactive = await Garage.GarageInactiveRefusal.CheckRequestAsync(
            conn, tx, companyId, docType, req, existingDocId, ct);
        // An inactive refusal comes back with Guid.Empty and the error, so nothing below runs and
        // no draft is built.
        if (inactive is not null) return (Guid.Empty, inactive);

        // A posted-row update, and the return and credit-note types, are lenient for every master.
        // Receipt and payment vouchers are lenient for the party only, and then checked.
        if (allowPostedUpdate || docType is "SR" or "PR" or "CN")
            await MasterActiveGuard.SetLenientAsync(conn, tx, "ALL", ct);
        else
        {
            // The leniency is set on the same connection and transaction before CheckRequestAsync
            // runs. On the fully lenient branch above, no guard check runs at all.
            if (docType is "RV" or "PV")
                await MasterActiveGuard.SetLenientAsync(conn, tx, "PARTY", ct);
            // A non-null result from the guard ends the save with that error and an empty id.
            var parked = await MasterActiveGuard.CheckRequestAsync(conn, tx, companyId, docType, req, ct);
            if (parked is not null) return (Guid.Empty, parked);
        }

        // This is reached only when both gates pass; all arguments go through to the core
        // unchanged.
        return await BuildDocDraftCoreAsync(conn, tx, companyId, userId, docType, req, ct,
            existingDocId, allowPostedUpdate, actor);
    }

    /// <summary>Builds the draft and stamps the header extras (migration, contact, manual reference)
    /// onto the row. See <see cref="BuildDocDraftCheckedAsync"/>.</summary>
    private static async Task<(Guid DocId, IResult? Error)> BuildDocDraftCoreAsync(
            NpgsqlConnection conn, NpgsqlTransaction tx, Guid companyId, Guid userId, string docType,
            DocSubmitRequest req, CancellationToken ct,
            Guid? existingDocId, bool allowPostedUpdate, TalroriaUser? actor)
    {
        // The free-text business reference a clerk types on the document.
        var manualRef = req.ManualRefNo?.Trim();
        // Length is counted after trimming, so surrounding spaces do not count. A whitespace-only
        // value trims to empty and passes this check.
        if (manualRef != null && manualRef.Length > ManualRefMaxLength)
            return (Guid.Empty, ApiErrors.Validation($"manualRefNo is at most {ManualRefMaxLength} characters."));

        // Omitted on an edit keeps the reference already stamped on the row, so an unsent field means
        // "unchanged", not "clear"; on a create, just what was sent.
        string? prior = null;
        // The read happens only on an edit that omitted the field. NULLIF over btrim turns a
        // stored blank into null, so prior is null both when no reference is stored and when no
        // row matches.
        if (manualRef == null && existingDocId.HasValue)
            prior = await conn.ExecuteScalarAsync<string?>(
                "SELECT NULLIF(btrim(extra->>'manualNo'), '') FROM doc WHERE id = @Id AND company_id = @CompanyId",
                new { Id = existingDocId, CompanyId = companyId }, tx, cancellationToken: ct);

        // The day-book contact the document already carries, read for the same "omitted keeps,
        // blank clears" rule the manual reference follows.
        var priorContact = (Person: (string?)null, Phone: (string?)null);
        // One query fetches both contact fields when either is omitted; a field the request did
        // send ignores the value read here. When no row matches, the default tuple gives two
        // nulls.
        if (existingDocId.HasValue && (req.ContactPerson is null || req.ContactPhone is null))
            priorContact = await conn.QuerySingleOrDefaultAsync<(string?, string?)>(
                "SELECT NULLIF(btrim(extra->>'contactPerson'), ''), NULLIF(btrim(extra->>'contactPhone'), '')"
                + " FROM doc WHERE id = @Id AND company_id = @CompanyId",
                new { Id = existingDocId, CompanyId = companyId }, tx, cancellationToken: ct);

        // The null-conditional comparison is false for a null field, so an omitted field skips the
        // limit; only the trimmed length is measured.
        if (req.ContactPerson?.Trim().Length > ContactPersonMaxLength)
            return (Guid.Empty, ApiErrors.Validation($"contactPerson is at most {ContactPersonMaxLength} characters."));
        if (req.ContactPhone?.Trim().Length > ContactPhoneMaxLength)
            return (Guid.Empty, ApiErrors.Validation($"contactPhone is at most {ContactPhoneMaxLength} characters."));

        // An edit that does not restate the migration block keeps the stamps already on the row; an
        // edit that DOES restate it overwrites them below. A create has no row to read, so nothing.
        string? keptMigratedNo = null, keptOverrides = null;
        // migratedNo is read as stored, and accountOverrides as jsonb text, so the write-back
        // below can cast it straight back to jsonb.
        if (existingDocId.HasValue && req.Migration is null)
            (keptMigratedNo, keptOverrides) = await conn.QuerySingleOrDefaultAsync<(string?, string?)>(
                "SELECT extra->>'migratedNo', (extra->'accountOverrides')::text FROM doc"
                + " WHERE id = @Id AND company_id = @CompanyId",
                new { Id = existingDocId, CompanyId = companyId }, tx, cancellationToken: ct);

        // Any migration block, even one with no fields, needs accounting.migration; a call with no
        // actor gets 403 rather than a validation error.
        if (req.Migration is not null && (actor is null || !actor.Has("accounting.migration")))
            return (Guid.Empty, Results.Json(
                new ApiError("FORBIDDEN", "Missing permission accounting.migration.", null, null),
                statusCode: StatusCodes.Status403Forbidden));

        // The original bill's number.
        if (req.Migration?.DocNo is { } mDocNo && mDocNo.Trim().Length is 0 or > 40)
            return (Guid.Empty, ApiErrors.Validation("migration.docNo must be 1 to 40 characters."));

        // The extras below are written only after the family builder returns a row id, and they
        // are written onto that id.
        var built = await BuildDocDraftDispatchAsync(conn, tx, companyId, userId, docType, req, ct,
            existingDocId, allowPostedUpdate, actor);
        // An error, or an empty id without an error, is returned as is, so none of the migration,
        // contact or reference writes happen.
        if (built.Error is not null || built.DocId == Guid.Empty) return built;

        // An edit without the migration block writes the kept stamps back onto the built row.
        if (req.Migration is null && existingDocId.HasValue && (keptMigratedNo is not null || keptOverrides is not null))
            await conn.ExecuteAsync(@"UPDATE doc
SET extra = COALESCE(extra, '{}'::jsonb)
            || CASE WHEN @No::text IS NULL THEN '{}'::jsonb ELSE jsonb_build_object('migratedNo', @No::text) END
            || CASE WHEN @Overrides::text IS NULL THEN '{}'::jsonb ELSE jsonb_build_object('accountOverrides', @Overrides::jsonb) END
WHERE id = @Id AND company_id = @CompanyId",
                new { No = keptMigratedNo, Overrides = keptOverrides, Id = built.DocId, CompanyId = companyId }, tx, cancellationToken: ct);

        // A migration upload: the original bill's number and the account overrides are stamped in the
        // same transaction. The jsonb merge keeps every key the row already carries.
        if (req.Migration is not null)
            await conn.ExecuteAsync(@"UPDATE doc
SET extra = COALESCE(extra, '{}'::jsonb)
            || CASE WHEN @No::text IS NULL THEN '{}'::jsonb ELSE jsonb_build_object('migratedNo', @No::text) END
            || CASE WHEN @Overrides::text IS NULL THEN '{}'::jsonb ELSE jsonb_build_object('accountOverrides', @Overrides::jsonb) END
WHERE id = @Id AND company_id = @CompanyId",
                new
                {
                    No = req.Migration.DocNo?.Trim(),
                    Id = built.DocId, CompanyId = companyId,
                    Overrides = req.Migration.AccountOverrides is { Count: > 0 } o
                        ? JsonSerializer.Serialize(o) : null,
                }, tx, cancellationToken: ct);

        // An omitted field keeps the stored contact; a blank one clears it.
        var contactPerson = req.ContactPerson is null ? priorContact.Person : NullIfBlank(req.ContactPerson.Trim());
        // Example: on an edit with a stored phone, sending ContactPerson as "  " and omitting
        // ContactPhone gives a null person, which clears it, and keeps the stored phone.
        var contactPhone = req.ContactPhone is null ? priorContact.Phone : NullIfBlank(req.ContactPhone.Trim());
        // The update removes both keys and re-adds only the non-null ones. A create that sends
        // neither field skips it and leaves the extra untouched.
        if ((contactPerson is not null || contactPhone is not null || req.ContactPerson is not null || req.ContactPhone is not null))
            await conn.ExecuteAsync(@"UPDATE doc
SET extra = (COALESCE(extra, '{}'::jsonb) - 'contactPerson' - 'contactPhone')
            || CASE WHEN @Person::text IS NULL THEN '{}'::jsonb ELSE jsonb_build_object('contactPerson', @Person::text) END
            || CASE WHEN @Phone::text IS NULL THEN '{}'::jsonb ELSE jsonb_build_object('contactPhone', @Phone::text) END
WHERE id = @Id AND company_id = @CompanyId",
                new { Person = contactPerson, Phone = contactPhone, Id = built.DocId, CompanyId = companyId }, tx, cancellationToken: ct);

        // Omitted keeps the prior value; sent blank becomes null, which makes the update below
        // delete the manualNo key.
        var savedRef = manualRef is null ? prior : NullIfBlank(manualRef);
        // This is skipped only when nothing was sent and nothing is stored. An edit sending ""
        // removes manualNo, and an edit omitting it writes the prior value back.
        if (savedRef is not null || manualRef is not null)
            await conn.ExecuteAsync(@"UPDATE doc
SET extra = CASE WHEN @Ref::text IS NULL THEN COALESCE(extra, '{}'::jsonb) - 'manualNo'
                 ELSE jsonb_set(COALESCE(extra, '{}'::jsonb), '{manualNo}', to_jsonb(@Ref::text)) END
WHERE id = @Id AND company_id = @CompanyId",
                new { Ref = savedRef, Id = built.DocId, CompanyId = companyId }, tx, cancellationToken: ct);
        // The id returned is the builder's own; the stamps above do not change it.
        return built;
    }

    /// <summary>The per-family dispatch: given the doc type family, call the matching builder.</summary>
    private static Task<(Guid DocId, IResult? Error)> BuildDocDraftDispatchAsync(
        NpgsqlConnection conn, NpgsqlTransaction tx, Guid companyId, Guid userId, string docType,
        DocSubmitRequest req, CancellationToken ct,
        Guid? existingDocId, bool allowPostedUpdate, TalroriaUser? actor)
    {
        // The discount tax mode lives only on voucher lines; refuse a stray send rather than ignore it.
        if (!VoucherDocTypes.Contains(docType)
            && (req.DiscountTaxMode is not null || req.DiscountVatRate is not null))
            return Task.FromResult<(Guid, IResult?)>((Guid.Empty, ApiErrors.Validation(
                $"discountTaxMode / discountVatRate are supported on receipt and payment vouchers only, not {docType}.")));

        // JC is tested before the family sets, so a job card always takes the path that adds bay
        // logging.
        if (docType == "JC")
            return BuildJobCardDraftAsync(conn, tx, companyId, userId, req, ct,
                existingDocId, allowPostedUpdate, actor);

        // The family sets are tried in this fixed order and the first match wins, so a type found
        // in two sets goes to the earlier builder.
        if (ItemDocTypes.Contains(docType))
            return BuildItemDocDraftAsync(conn, tx, companyId, userId, docType, req, ct,
                existingDocId, allowPostedUpdate, actor);
        if (VoucherDocTypes.Contains(docType))
            return BuildVoucherDraftAsync(conn, tx, companyId, userId, docType, req, ct,
                existingDocId, allowPostedUpdate, actor);
        if (JournalDocTypes.Contains(docType))
            return BuildJournalDraftAsync(conn, tx, companyId, userId, docType, req, ct,
                existingDocId, allowPostedUpdate, actor);
        if (AdvanceDocTypes.Contains(docType))
            return BuildAdvanceDraftAsync(conn, tx, companyId, userId, docType, req, ct,
                existingDocId, allowPostedUpdate, actor);
        if (ContraDocTypes.Contains(docType))
            return BuildContraDraftAsync(conn, tx, companyId, userId, docType, req, ct,
                existingDocId, allowPostedUpdate, actor);
        if (InventoryDocTypes.Contains(docType))
            return BuildInventoryDraftAsync(conn, tx, companyId, userId, docType, req, ct,
                existingDocId, allowPostedUpdate, actor);
        if (AssetPurchaseDocTypes.Contains(docType))
            return SaveAssetPurchaseDraftAsync(conn, tx, companyId, userId, actor!, existingDocId,
                allowPostedUpdate, docType, req, ct);

        // A type in none of the sets gets a validation error naming DraftDocTypeList, and no row
        // is written.
        return Task.FromResult<(Guid, IResult?)>((Guid.Empty, ApiErrors.Validation(
            $"doc type '{docType}' cannot be saved as a draft here; supported: {DraftDocTypeList}.")));
    }

    /// <summary>A job card is built as an item document; once it is saved, a change of bay is logged
    /// (<see cref="Garage.GarageBayLog"/>).</summary>
    private static async Task<(Guid DocId, IResult? Error)> BuildJobCardDraftAsync(
        NpgsqlConnection conn, NpgsqlTransaction tx, Guid companyId, Guid userId, DocSubmitRequest req,
        CancellationToken ct, Guid? existingDocId, bool allowPostedUpdate, TalroriaUser? actor)
    {
        var built = await BuildItemDocDraftAsync(conn, tx, companyId, userId, "JC", req, ct,
            existingDocId, allowPostedUpdate, actor);
        // The bay log runs only after a successful build, in the same transaction and against the
        // built id, so a failed build records no bay change.
        if (built.Error is null && built.DocId != Guid.Empty)
            await Garage.GarageBayLog.RecordIfChangedAsync(conn, tx, companyId, built.DocId, userId, ct);
        return built;
    }

    /// <summary>Parses the body's <see cref="JobComebackRequest"/> into a <see cref="JobComeback"/> and
    /// applies the comeback rules. A field the body leaves unsaid falls back to the stored job card.</summary>
    private static async Task<(JobComeback? Comeback, string? Error)> BuildComebackAsync(
        NpgsqlConnection conn, NpgsqlTransaction tx, Guid companyId, JobComebackRequest request,
        Guid assetId, Guid? jobId, JsonObject? storedExtra, CancellationToken ct)
    {
        // Everything the body leaves unsaid comes off the job as it stands; the explicit clear flag
        // drops the original job.
        var stored = JobComeback.Parse(storedExtra);

        // ClearOriginal beats both a body OriginalJobId and the stored one; otherwise the body
        // value wins over the stored value.
        var originalId = request.ClearOriginal
            ? null as Guid?
            : request.OriginalJobId ?? stored?.OriginalJobId;
        // On a new job jobId is null, so this comparison can only match when editing a job that
        // names itself.
        if (originalId is { } resolved && resolved == jobId)
            return (null, "A job cannot be a comeback of itself.");

        // A blank body value falls back to the stored value, then to WARRANTY; a body "customer"
        // becomes CUSTOMER. Unlike reason, a blank does not clear it.
        var covered = NullIfBlank(request.Covered)?.ToUpperInvariant() ?? stored?.Covered ?? "WARRANTY";
        if (!JobComeback.IsCovered(covered))
            return (null, "jobCard.comeback.covered must be WARRANTY or CUSTOMER.");
        // A CUSTOMER comeback must name an earlier job. A WARRANTY one may stand alone, provided
        // the reason check below passes.
        if (originalId is null && covered != "WARRANTY")
            return (null, "jobCard.comeback.originalJobId is required: which job is this a comeback of?");

        // Why the job came back.
        var reason = request.Reason is null ? stored?.Reason : NullIfBlank(request.Reason);
        // An omitted reason keeps the stored one, and a blank one clears it, which then fails the
        // required check when no original job is set.
        if (reason is { Length: > 300 })
            return (null, $"jobCard.comeback.reason is longer than {300} characters.");
        // Required whenever no earlier job is chosen.
        if (originalId is null && string.IsNullOrWhiteSpace(reason))
            return (null, "jobCard.comeback.reason is required: say why the garage pays when no earlier job is chosen.");

        // Who bears a warranty job; a party other than the garage may be named.
        string? bearer = null, bearerName = null;
        // Bearer fields are resolved only for warranty; for CUSTOMER both stay null, dropping any
        // stored values.
        if (covered == "WARRANTY")
        {
            // An omitted bearer keeps the stored one. A blank one, or none stored, becomes GARAGE
            // on the next line before validation.
            bearer = request.Bearer is null ? stored?.Bearer : NullIfBlank(request.Bearer)?.ToUpperInvariant();
            bearer ??= "GARAGE";
            if (!JobComeback.IsBearer(bearer))
                return (null, "jobCard.comeback.bearer must be GARAGE, SUPPLIER or INSURER.");

            bearerName = request.BearerName is null ? stored?.BearerName : NullIfBlank(request.BearerName);
            // A GARAGE bearer never carries a name, even one that was sent or stored, so the
            // 100-character limit only bites for SUPPLIER or INSURER.
            if (bearer == "GARAGE") bearerName = null;
            if (bearerName is { Length: > 100 })
                return (null, $"jobCard.comeback.bearerName is longer than {100} characters.");
        }

        // The original must be a submitted job of this company, and of the same car: a comeback
        // is the same car coming back.
        string? originalNo = null;
        if (originalId is { } original)
        {
            // The nullable tuple makes a missing, deleted, non-JC, draft or other-company row come
            // back as null.
            var found = await conn.QuerySingleOrDefaultAsync<(string DocNo, Guid? AssetId)?>(@"
                SELECT doc_no, garage_vehicle_id FROM doc
                WHERE id = @Id AND company_id = @CompanyId AND doc_type = 'JC' AND status IN ('SUBMITTED', 'AMENDED') AND NOT is_deleted",
                new { Id = original, CompanyId = companyId }, tx, cancellationToken: ct);
            if (found is null)
                return (null, "The job this is a comeback of must be a submitted job card of this company.");
            // A null vehicle on the original never equals the Guid assetId, so such a job is
            // refused too.
            if (found.Value.AssetId != assetId)
                return (null, "A comeback must be for the same car as the job it comes back to.");
            // The stored doc number is turned into the job number through GarageJobList.JobNoOf
            // and kept on the comeback.
            originalNo = GarageJobList.JobNoOf(found.Value.DocNo);
        }

        // An existing job that turns into a warranty job must not already be invoiced; a job that
        // was already warranty keeps its state.
        if (covered == "WARRANTY" && stored?.Covered != "WARRANTY" && jobId is { } existing)
        {
            // This runs only when an existing job moves into WARRANTY, including when it had no
            // stored comeback; new jobs skip it. The predicate uses @JobId and @CompanyId, so both
            // are bound.
            var billed = await conn.ExecuteScalarAsync<bool>(
                "SELECT " + ServiceApprovalReader.BilledPredicate("@JobId"),
                new { JobId = existing, CompanyId = companyId }, tx, cancellationToken: ct);
            if (billed)
                return (null, "This job is already invoiced, so it cannot be a warranty job.");
        }

        // For CUSTOMER, bearer and bearer name are null, and originalNo is null whenever no
        // original job is set.
        return (new JobComeback(originalId, originalNo, reason, covered, bearer, bearerName), null);
    }
}
