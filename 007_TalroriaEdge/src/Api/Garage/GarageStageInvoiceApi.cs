/*
 * Serves the stage-billing endpoints of one garage job card. The GET path reads the approved
 * figures, the stage invoices and the room left to bill in one snapshot, and reports why a new
 * stage would be refused. The create path repeats those checks under a job lock, then either
 * previews the one-line stage invoice or replaces the job's drafts with it. The credit and
 * give-back paths first collect figures on their own connection. After that connection closes,
 * they hand off to draft submission, refund or adjustment-journal settlement. Every handler first
 * passes the garage gate and the job access check of GarageEstimatesApi.LoadJobAsync.
 */
using System.Data;
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;
using Dapper;
using Npgsql;
using Talroria.Contracts;
using Talroria.Edge.Domain;
using Talroria.Edge.Domain.Garage;
using Talroria.Edge.Security;

namespace Talroria.Edge.Api.Garage;

/// <summary>Stage invoices: invoice a customer along the job before it is finished.
/// GET lists the job's approved figures, its stage invoices and what is left to bill.
/// POST stages a one-line DRAFT stage invoice (STI) and returns its id, or previews its figures.
/// POST …/credit-note credits a BILLED stage with an SR that copies the stage's lines and totals, and submits it at once.
/// POST …/stages/{stageId}/give-back returns a stage's credit that is left over from the job's invoice.
/// REFUND pays it back to the customer.
/// ACCOUNT sets it against what the customer owes on this job.
/// JOB moves it to another open job of the same customer.
/// In each case the stage keeps whatever part the target's balances cannot carry.</summary>
public static class GarageStageInvoiceApi
{
    /// <summary>
    /// The :guid route constraints keep a job or stage id that is not a GUID from reaching any
    /// handler, so such a request gets no match instead of a parse error.
    /// </summary>
    public static void Map(IEndpointRouteBuilder api)
    {
        api.MapGet("/garage/jobs/{id:guid}/stages", ListAsync);
        api.MapPost("/garage/jobs/{id:guid}/stages", CreateAsync);
        api.MapPost("/garage/jobs/{id:guid}/stages/{stageId:guid}/credit-note", CreditAsync);
        api.MapPost("/garage/jobs/{id:guid}/stages/{stageId:guid}/give-back", GiveBackAsync);
    }

    /// <summary>The decimal places of a currency; 2 when absent.</summary>
    private static async Task<int> DecimalsAsync(NpgsqlConnection conn, NpgsqlTransaction tx, string currency, CancellationToken ct)
    {
        // ExecuteScalarAsync<int?> yields null when no currency row matches the code, and that
        // case falls back to two decimal places.
        int? dp = await conn.ExecuteScalarAsync<int?>(
            new CommandDefinition("SELECT decimals FROM currency WHERE code = @Code",
                new { Code = currency }, tx, cancellationToken: ct));
        return dp ?? 2;
    }

    /// <summary>A money figure, or null where the caller may not see prices.</summary>
    private static decimal? Mask(decimal value, bool canSee) => canSee ? value : null;

    /// <summary>GET — the job's approved figures, its stage invoices (with what has been billed so far) and
    /// what is left to bill. Advisory where it can be: refusal reasons name the blocker, the POST re-checks.
    /// An empty stage list means a stepper with an empty table; a refusal code means the button is disabled.</summary>
    public static async Task<IResult> ListAsync(Guid id, IEntitlements ent, NpgsqlDataSource db, RequestScope scope, CancellationToken ct)
    {
        // Each refusal below returns as soon as it is found, so later checks assume the earlier
        // ones passed.
        if (GarageAccess.Gate(ent) is { } denied) return denied;
        Guid companyId = await scope.CompanyIdAsync(ct);
        TalroriaUser? user = await scope.UserAsync(ct);
        bool canSee = GarageAccess.CanSeePrices(user);

        await using NpgsqlConnection conn = await db.OpenConnectionAsync(ct);
        // The access check runs on the bare connection, before the transaction opens, and returns
        // its own refusal result unchanged.
        if ((await GarageEstimatesApi.LoadJobAsync(conn, null, companyId, id, user, false, ct)).Refusal is { } fault) return fault;
        // RepeatableRead gives every read below one snapshot, so the approved figures, stages,
        // billed totals and refusal all agree even if another request commits meanwhile; nothing
        // is written here.
        await using NpgsqlTransaction tx = await conn.BeginTransactionAsync(IsolationLevel.RepeatableRead, ct);

        // A job hidden by the company filter or deleted returns 404; the transaction is disposed
        // unused.
        GarageJobConvert.JobCardRow? job = await GarageJobConvert.LoadJobAsync(conn, tx, companyId, id, false, ct);
        if (job is null) return ApiErrors.NotFound($"Job card {id} not found.");
        int dp = await DecimalsAsync(conn, tx, job.Currency, ct);

        // The approved figures, stages, billed totals and room are computed the same way in
        // CreateAsync, so the advice here matches what the POST will decide.
        GarageStageBilling.ApprovedFigures approved = await GarageStageBilling.ApprovedAsync(conn, tx, companyId, id, ct);
        IReadOnlyList<GarageStageBilling.StageRow> stages =
            await GarageStageBilling.LoadStagesAsync(conn, tx, companyId, id, ct);
        GarageStageBilling.Billed billed = GarageStageBilling.BilledOf(stages, approved.Net, dp);
        // The room still left to bill against the approved figures.
        decimal room = GarageStageBilling.Room(approved, stages, dp);

        // The job-level refusal is computed even for a caller who cannot see prices, but it only
        // surfaces when no earlier reason applies.
        GarageStageBilling.Refusal? refusal = await GarageStageBilling.JobRefusalAsync(conn, tx, companyId, id, approved, ct);
        (string Code, string Message)? blocked = null;
        // The first matching reason wins, in this priority: price permission, job not billable,
        // document discount, job refusal, billed out, no room. For example, a fully billed job
        // viewed without price rights reports GARAGE_PRICES_REQUIRED, not the ceiling. The two
        // ceiling cases differ: Remaining measures against the approved net, while room measures
        // against the approved figures less the stages.
        if (!canSee)
            blocked = ("GARAGE_PRICES_REQUIRED",
                "You need permission to see prices (garage.prices.view) to create an invoice from a job: the invoice carries every price of the job.");
        else if (GarageJobConvert.NotBillable(job) is { } notBillable)
            blocked = (notBillable.Code, notBillable.Message);
        else if (GarageJobConvert.DocDiscount(job) is { } docDisc)
            blocked = (docDisc.Code, docDisc.Message);
        else if (refusal is not null)
            blocked = (refusal.Code, refusal.Message);
        else if (billed.Remaining <= decimal.Zero)
            blocked = ("GARAGE_STAGE_CEILING", "The whole approved amount of this job is already billed in stages.");
        else if (room <= decimal.Zero)
            blocked = ("GARAGE_STAGE_CEILING", GarageStageBilling.InvoicedRoomMessage(0m));

        // Committing the read-only transaction just ends the snapshot; the DTO building below
        // needs no further database access.
        await tx.CommitAsync(ct);
        // The give-back flag of every row needs the job's open net, rounded to the currency, to be
        // zero or less; any unbilled open work hides it.
        bool nothingOpen = MoneyMath.Round(approved.OpenNet, dp) <= decimal.Zero;
        // One DTO per stage. The outstanding balance shows only for posted stages. The flag after
        // it is true for a live stage with nothing deducted on the job's invoice. The leftover
        // gross shows only once something has been deducted. The last flag offers give-back under
        // the same live, deducted and gross-left test that GiveBackAsync enforces, plus price
        // rights and no open work.
        List<JobStageDto> dto = stages.Select(s =>
        {
            // What is left of the stage's gross to give back.
            decimal left = s.Live ? GarageStageBilling.GrossLeft(s, dp) : 0m;
            return new JobStageDto(
                s.DocId, s.DocNo, s.Date, s.Status, s.StageNo, s.Percent,
                Mask(s.Net, canSee), Mask(s.Vat, canSee), Mask(s.Gross, canSee),
                s.Live, s.CreditNoteId, s.CreditNoteNo,
                Mask(s.AppliedNet, canSee), Mask(s.Posted ? s.Outstanding : 0m, canSee), s.Live && s.AppliedNet == 0m,
                s.Note,
                Mask(s.AppliedNet > 0m ? left : 0m, canSee),
                canSee && s.Live && s.AppliedNet > 0m && left > 0m && nothingOpen);
        }).ToList();
        // The remaining figure is the smaller of what is left against the approved net and the
        // room; for example, 400 left but a room of 250 shows 250. Masked tells the client that
        // the nulls stand for hidden prices, not zero.
        return Results.Ok(new JobStagesDto(
            job.Id, job.DocNo, job.Currency, Mask(approved.Net, canSee), Mask(approved.Vat, canSee), Mask(approved.Gross, canSee),
            approved.Rate, billed.Percent, Mask(billed.Net, canSee), Mask(billed.Gross, canSee),
            Mask(Math.Min(billed.Remaining, room), canSee), dto, blocked?.Code, blocked?.Message, AmountsHidden: !canSee));
    }

    /// <summary>POST — stage one invoice of the job: replace any draft stage invoice of the job with a new
    /// ONE-LINE draft; with <paramref name="req"/>.Preview, return the same figures and roll back instead of committing.</summary>
    public static async Task<IResult> CreateAsync(Guid id, JobStageRequest req, IEntitlements ent, NpgsqlDataSource db, RequestScope scope, CancellationToken ct)
    {
        if (GarageAccess.Gate(ent) is { } denied) return denied;
        // Unlike the listing, creating a stage also needs the accounting feature.
        if (ApiErrors.FeatureGate(ent, Feature.Accounting) is { } accounting) return accounting;
        // A missing body becomes an all-null request with Preview false, so the figures fall to
        // whatever Compute does with no percent and no amount.
        req ??= new JobStageRequest(null, null, null, null, false);
        Guid companyId = await scope.CompanyIdAsync(ct);
        Guid userId = await scope.UserIdAsync(ct);
        TalroriaUser? user = await scope.UserAsync(ct);
        // The job must be viewable and stage invoices creatable; when the scope yields no user,
        // this loop refuses nothing.
        foreach (string permission in new[] { PermissionCatalog.DocPermission("JC", "view"), PermissionCatalog.DocPermission("STI", "create") })
        {
            if (user is not null && !user.Has(permission))
                return ApiErrors.Forbidden("Missing permission " + permission + ".");
        }
        // Price rights are required separately, because the stage invoice carries the job's money
        // figures.
        if (!GarageAccess.CanSeePrices(user))
            return ApiErrors.Forbidden("You need permission to see prices (garage.prices.view) to create an invoice from a job: the invoice carries every price of the job.");

        DateOnly? date = null;
        if (!string.IsNullOrWhiteSpace(req.Date))
        {
            // The exact yyyy-MM-dd format rejects single-digit months or days and any time part;
            // an empty date stays null, and the header SQL then uses the company's local today.
            if (!DateOnly.TryParseExact(req.Date.Trim(), "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out DateOnly parsedDate))
                return GarageErrors.Validation("GARAGE_STAGE_DATE", "Type the date as YYYY-MM-DD.");
            date = parsedDate;
        }
        // The note is trimmed first and a blank one becomes null, so the 300-character limit
        // applies to the trimmed text and exactly 300 is accepted.
        string? note = string.IsNullOrWhiteSpace(req.Note) ? null : req.Note.Trim();
        if (note is { Length: > 300 })
            return GarageErrors.Validation("GARAGE_STAGE_NOTE", "Keep the note under 300 characters.");

        await using NpgsqlConnection conn = await db.OpenConnectionAsync(ct);
        // The access check runs before the lock, so a caller without access never waits on another
        // request's lock.
        if ((await GarageEstimatesApi.LoadJobAsync(conn, null, companyId, id, user, false, ct)).Refusal is { } fault) return fault;
        await using NpgsqlTransaction tx = await conn.BeginTransactionAsync(IsolationLevel.ReadCommitted, ct);
        // The job lock is taken before the job and its stages are loaded, so every figure below is
        // read after any earlier holder of the lock has committed.
        await GarageJobLock.LockAsync(conn, tx, id, ct);

        // This load passes true where the listing passes false; the row it returns feeds every
        // refusal below.
        GarageJobConvert.JobCardRow? job = await GarageJobConvert.LoadJobAsync(conn, tx, companyId, id, true, ct);
        if (job is null) return ApiErrors.NotFound($"Job card {id} not found.");
        // These are the same refusals the listing reports, now enforced; a job without a customer
        // is refused because the header copies the job's party.
        if (GarageJobConvert.NotBillable(job) is { } billableFault) return billableFault.ToResult();
        if (GarageJobConvert.DocDiscount(job) is { } docDiscount) return docDiscount.ToResult();
        if (job.PartyId is null) return GarageErrors.Validation("GARAGE_STAGE_CUSTOMER_ONLY", "The job has no customer.");
        // The party and vehicle are checked as for an SI document, so an inactive customer or car
        // stops the stage.
        if (await GarageInactiveRefusal.CheckPartyAndCarAsync(conn, tx, "SI", job.PartyId, job.AssetId, ct) is { } inactive)
            return inactive;

        GarageStageBilling.ApprovedFigures approved = await GarageStageBilling.ApprovedAsync(conn, tx, companyId, id, ct);
        // The job-level refusal is re-checked here, under the lock, because the listing's answer
        // is only advisory.
        GarageStageBilling.Refusal? refusal = await GarageStageBilling.JobRefusalAsync(conn, tx, companyId, id, approved, ct);
        if (refusal is not null) return GarageErrors.Validation(refusal.Code, refusal.Message);

        int dp = await DecimalsAsync(conn, tx, job.Currency, ct);
        IReadOnlyList<GarageStageBilling.StageRow> stages =
            await GarageStageBilling.LoadStagesAsync(conn, tx, companyId, id, ct);
        GarageStageBilling.Billed billed = GarageStageBilling.BilledOf(stages, approved.Net, dp);
        // The room still left to bill against the approved figures.
        decimal room = GarageStageBilling.Room(approved, stages, dp);
        // Compute turns the requested percent or amount into the stage's net, percent and
        // remainder flag, bounded by the approved net already billed and by the room; a refusal
        // comes back instead when the request does not fit.
        var (amount, figuresRefusal) = GarageStageBilling.Compute(approved.Net, billed.Net, req.Percent, req.Amount, dp, room);
        if (figuresRefusal is not null) return GarageErrors.Validation(figuresRefusal.Code, figuresRefusal.Message);

        // gross = net + vat.
        decimal net = amount.Net;
        // VAT comes from the stage net at the approved rate, rounded to the currency's decimals by
        // StageVat.
        decimal vat = GarageStageBilling.StageVat(net, approved.Rate, dp);
        // The number counts every posted stage, live or credited, so with two posted stages the
        // new one is stage 3; drafts are not counted.
        int stageNo = stages.Count(s => s.Posted) + 1;
        decimal billedGrossAfter = billed.Gross + net + vat;
        // For example, with an approved net of 1000, 400 billed and a room of 500, the smaller of
        // 600 and 500 is 500; a stage net of 200 leaves 300, and the result never goes below zero.
        decimal remainingAfter = Math.Max(Math.Min(approved.Net - billed.Net, room) - net, 0m);

        // A preview runs every check, the lock and the figures, but returns before the drafts are
        // touched, so it writes nothing; the id in its result is null.
        if (req.Preview)
        {
            await tx.RollbackAsync(ct);   // (a preview never moves the number sequence)
            return Results.Ok(new JobStageResult(null, stageNo, amount.Percent, net, vat, net + vat, amount.TakesRemainder, billedGrossAfter, remainingAfter, false));
        }

        // One draft stage invoice per job at a time — stale drafts of this job are deleted.
        Guid[] oldDrafts = (await conn.QueryAsync<Guid>(
            new CommandDefinition("""
                SELECT id FROM doc WHERE company_id = @CompanyId AND garage_job_id = @JobId
                   AND doc_type = 'STI' AND status = 'DRAFT' AND NOT is_deleted
                """, new { CompanyId = companyId, JobId = id }, tx, cancellationToken: ct))).ToArray();
        // Old draft lines are soft-deleted before their headers; the header update again requires
        // DRAFT status.
        if (oldDrafts.Length > 0)
        {
            await conn.ExecuteAsync(new CommandDefinition("UPDATE doc_line SET is_deleted = true, updated_by = @UserId WHERE doc_id = ANY(@Ids) AND NOT is_deleted",
                new { Ids = oldDrafts, UserId = userId }, tx, cancellationToken: ct));
            await conn.ExecuteAsync(new CommandDefinition("UPDATE doc SET is_deleted = true, updated_by = @UserId WHERE id = ANY(@Ids) AND status = 'DRAFT'",
                new { Ids = oldDrafts, UserId = userId }, tx, cancellationToken: ct));
        }

        // The job's centre code is optional and, when present, is copied into the header's extra.
        string? centerCode = await ServiceOrders.JobCenterCodeAsync(conn, tx, companyId, id, ct);

        // The header's extra records the stage's number and figures.
        var lineExtra = new JsonObject
        {
            ["stageNo"] = stageNo,
            ["stagePercent"] = JsonValue.Create(amount.Percent),
            ["stageTakesRemainder"] = amount.TakesRemainder,
            ["stageJobNo"] = job.DocNo,
            ["stageApprovedNet"] = JsonValue.Create(approved.Net),
            ["stageApprovedGross"] = JsonValue.Create(approved.Gross),
            ["stageBilledGrossBefore"] = JsonValue.Create(billed.Gross)
        };
        if (centerCode is not null) lineExtra["jobCenterCode"] = centerCode;

        // The header is built from the job card row itself, so party, branch, currency, rate,
        // salesman and purchase-order fields match the job. Payment terms are the job's own days
        // if non-zero; otherwise the party's credit days when the party is CREDIT with more than
        // zero; otherwise 0. The due date is the document date plus those days, so a job with 0
        // days and a 30-day credit customer falls due 30 days after the document date.
        const string headerSql = """
            INSERT INTO doc
              (company_id, branch_id, doc_type, doc_no, doc_date, status, party_id, currency, fx_rate, salesman_id,
               payment_terms_days, due_date, doc_discount, rounding, lpo_no, lpo_date, garage_job_id, garage_vehicle_id, notes, extra, updated_by)
            SELECT jc.company_id, jc.branch_id, 'STI', @DocNo, COALESCE(@Date::date, talroria_local_today(jc.company_id)), 'DRAFT', jc.party_id, jc.currency,
                   jc.fx_rate, jc.salesman_id, terms.days, COALESCE(@Date::date, talroria_local_today(jc.company_id)) + terms.days, 0, 0, jc.lpo_no, jc.lpo_date,
                   jc.id, jc.garage_vehicle_id, @Note, @Extra::jsonb, @UserId
            FROM doc jc
            CROSS JOIN LATERAL (
                SELECT COALESCE(NULLIF(jc.payment_terms_days, 0),
                                (SELECT p.credit_days FROM party p WHERE p.id = jc.party_id AND p.type = 'CREDIT' AND p.credit_days > 0), 0) AS days
            ) terms
            WHERE jc.id = @JobId AND jc.company_id = @CompanyId
            RETURNING id
            """;
        // The document number is a placeholder built from a fresh GUID in N format, so two drafts
        // never share a number; RETURNING hands back the new header's id.
        Guid docId = await conn.ExecuteScalarAsync<Guid>(new CommandDefinition(headerSql, new
        {
            DocNo = $"DRAFT-{Guid.NewGuid():N}",
            Date = date?.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
            Note = note, Extra = lineExtra.ToJsonString(), UserId = userId,
            JobId = id, CompanyId = companyId
        }, tx, cancellationToken: ct));

        // The one line: the stage's net at the job's tax code.
        await conn.ExecuteAsync(new CommandDefinition("""
            INSERT INTO doc_line (doc_id, line_no, item_id, description, qty, rate, disc_pct, disc_amt, tax_code_id, vat_amt, line_total, extra, updated_by)
            VALUES (@DocId, 1, NULL, @Description, 1, @Net, 0, 0, @TaxCodeId, @Vat, @Gross, '{}'::jsonb, @UserId)
            """, new
            {
                DocId = docId, Description = GarageStageBilling.Title(stageNo, job.DocNo, amount.Percent),
                Net = net, TaxCodeId = approved.TaxCodeId, Vat = vat, Gross = net + vat, UserId = userId
            }, tx, cancellationToken: ct));
        // The header totals are set after the single line and repeat its figures: subtotal and
        // taxable are the net, and the grand total is net plus VAT, with no discount or rounding.
        await conn.ExecuteAsync(new CommandDefinition(
            "UPDATE doc SET subtotal = @Net, taxable = @Net, vat_total = @Vat, grand_total = @Gross WHERE id = @DocId",
            new { DocId = docId, Net = net, Vat = vat, Gross = net + vat }, tx, cancellationToken: ct));

        await tx.CommitAsync(ct);
        // The Created location points at the generic document route of the new draft; the figures
        // match what a preview of the same request returns.
        return Results.Created($"/api/v1/docs/{docId}", new JobStageResult(docId, stageNo, amount.Percent, net, vat, net + vat, amount.TakesRemainder, billedGrossAfter, remainingAfter, false));
    }

    /// <summary>POST — credit a BILLED stage: stage an SR draft that copies the stage invoice's lines and totals,
    /// with the operator's optional reason in its notes, and submit it at once. A draft the submit refuses is
    /// discarded. A stage not yet saved, already credited, or already deducted on the job's invoice is refused.</summary>
    public static async Task<IResult> CreditAsync(Guid id, Guid stageId, JobStageCreditRequest req, IEntitlements ent, NpgsqlDataSource db, RequestScope scope, IUserContextAccessor users, IPostingEngine posting, CancellationToken ct)
    {
        if (GarageAccess.Gate(ent) is { } denied) return denied;
        if (ApiErrors.FeatureGate(ent, Feature.Accounting) is { } accounting) return accounting;
        // A missing body means no date and no reason.
        req ??= new JobStageCreditRequest(null, null);
        Guid companyId = await scope.CompanyIdAsync(ct);
        Guid userId = await scope.UserIdAsync(ct);
        TalroriaUser? user = await scope.UserAsync(ct);
        // Both create and submit rights on SR are required, because the credit note is submitted
        // straight after it is staged.
        foreach (string permission in new[] { PermissionCatalog.DocPermission("SR", "create"), PermissionCatalog.DocPermission("SR", "submit") })
        {
            if (user is not null && !user.Has(permission))
                return ApiErrors.Forbidden("Missing permission " + permission + ".");
        }
        if (!GarageAccess.CanSeePrices(user))
            return ApiErrors.Forbidden("You need permission to see prices (garage.prices.view) to create an invoice from a job: the invoice carries every price of the job.");

        DateOnly? date = null;
        if (!string.IsNullOrWhiteSpace(req.Date))
        {
            if (!DateOnly.TryParseExact(req.Date.Trim(), "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out DateOnly parsedDate))
                return GarageErrors.Validation("GARAGE_STAGE_DATE", "Type the date as YYYY-MM-DD.");
            date = parsedDate;
        }
        // As with the stage note, the reason is trimmed first and a blank one becomes null.
        string? reason = string.IsNullOrWhiteSpace(req.Reason) ? null : req.Reason.Trim();
        if (reason is { Length: > 300 })
            return GarageErrors.Validation("GARAGE_STAGE_NOTE", "Keep the reason under 300 characters.");

        // The draft id is declared outside the block so it survives the connection and
        // transaction, which close before the submit below.
        Guid draftId;
        await using (NpgsqlConnection conn = await db.OpenConnectionAsync(ct))
        {
            if ((await GarageEstimatesApi.LoadJobAsync(conn, null, companyId, id, user, false, ct)).Refusal is { } fault) return fault;
            await using NpgsqlTransaction tx = await conn.BeginTransactionAsync(IsolationLevel.ReadCommitted, ct);
            // The lock is taken before the stages are read, so the stage's credit and applied
            // state cannot be changed by another locked request in between.
            await GarageJobLock.LockAsync(conn, tx, id, ct);

            IReadOnlyList<GarageStageBilling.StageRow> stages =
                await GarageStageBilling.LoadStagesAsync(conn, tx, companyId, id, ct);
            // The stage is looked up only among this job's stages, so a stage id belonging to
            // another job returns 404.
            GarageStageBilling.StageRow? stage = stages.FirstOrDefault(s => s.DocId == stageId);
            if (stage is null) return ApiErrors.NotFound("That stage invoice does not belong to this job.");
            // A draft has nothing to credit, a stage already credited cannot be credited twice,
            // and a stage with any applied net must first be freed by cancelling the job's
            // invoice.
            if (!stage.Posted)
                return GarageErrors.Validation("GARAGE_STAGE_NOT_POSTED",
                    $"{stage.DocNo} is not saved yet, so there is nothing to credit. Discard the draft instead.");
            if (stage.CreditNoteNo is { } creditNo)
                return GarageErrors.Validation("GARAGE_STAGE_CREDITED", $"{stage.DocNo} is already credited by {creditNo}.");
            // A stage already deducted on the job's invoice is refused.
            if (stage.AppliedNet != 0m)
                return GarageErrors.Validation("GARAGE_STAGE_APPLIED",
                    $"{stage.DocNo} is already deducted on the job's invoice. Cancel that invoice first, then credit the stage invoice.");

            // The credit note's extra names the stage it undoes.
            var lineExtra = new JsonObject { ["stageCreditOf"] = stage.DocNo };
            // The header copies the stage invoice's party, branch, currency, rate and job links,
            // and sets ref_doc_id to the stage. Its extra is the stageCreditOf object merged with
            // the stage's jobCenterCode when the stage's extra has that key. No payment terms are
            // set.
            const string headerSql = """
                INSERT INTO doc
                  (company_id, branch_id, doc_type, doc_no, doc_date, status, party_id, currency, fx_rate, salesman_id,
                   doc_discount, rounding, ref_doc_id, garage_job_id, garage_vehicle_id, notes, extra, updated_by)
                SELECT s.company_id, s.branch_id, 'SR', @DocNo, COALESCE(@Date::date, talroria_local_today(s.company_id)), 'DRAFT', s.party_id, s.currency, s.fx_rate,
                       s.salesman_id, 0, 0, s.id, s.garage_job_id, s.garage_vehicle_id, @Notes,
                       @Extra::jsonb || CASE WHEN s.extra ? 'jobCenterCode' THEN jsonb_build_object('jobCenterCode', s.extra->'jobCenterCode') ELSE '{}'::jsonb END,
                       @UserId
                FROM doc s WHERE s.id = @StageId AND s.company_id = @CompanyId
                RETURNING id
                """;
            // The notes always name the stage, with the reason appended after a colon when one was
            // given.
            draftId = await conn.ExecuteScalarAsync<Guid>(new CommandDefinition(headerSql, new
            {
                DocNo = $"DRAFT-{Guid.NewGuid():N}",
                Date = date?.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
                Notes = reason is null ? $"Credit note of stage invoice {stage.DocNo}" : $"Credit note of stage invoice {stage.DocNo}: {reason}",
                Extra = lineExtra.ToJsonString(), UserId = userId, StageId = stageId, CompanyId = companyId
            }, tx, cancellationToken: ct));

            // The credit note copies the stage's lines and totals as they stand.
            await conn.ExecuteAsync(new CommandDefinition("""
                    INSERT INTO doc_line (doc_id, line_no, item_id, description, qty, rate, disc_pct, disc_amt, tax_code_id, vat_amt, line_total, extra, updated_by)
                    SELECT @DocId, l.line_no, NULL, l.description, l.qty, l.rate, l.disc_pct, l.disc_amt, l.tax_code_id, l.vat_amt, l.line_total, '{}'::jsonb, @UserId
                    FROM doc_line l WHERE l.doc_id = @StageId AND NOT l.is_deleted
                    """, new { DocId = draftId, StageId = stageId, UserId = userId }, tx, cancellationToken: ct));
            // The totals are copied from the stage row: subtotal and taxable both take the stage's
            // taxable, while VAT and the grand total copy its own values.
            await conn.ExecuteAsync(new CommandDefinition("""
                    UPDATE doc d SET subtotal = s.taxable, taxable = s.taxable, vat_total = s.vat_total, grand_total = s.grand_total
                    FROM doc s WHERE d.id = @DocId AND s.id = @StageId
                    """, new { DocId = draftId, StageId = stageId }, tx, cancellationToken: ct));

            // The draft is committed before submission, which opens its own connection; for this
            // reason a refused submit leaves a committed draft that is discarded just below.
            await tx.CommitAsync(ct);
        }

        var submit = await DocsApi.SubmitDraftAsync(draftId, true, ent, db, scope, users, posting, ct);
        // Success is recognised only when the result carries a DocSubmitResult value. Any other
        // result discards the draft and is returned unchanged, so the caller sees the submit's own
        // refusal.
        if (submit is not IValueHttpResult { Value: DocSubmitResult done })
        {
            await InventoryTransactionsApi.DiscardRefusedDraftAsync(db, draftId, ct);
            return submit;
        }
        // The grand total is read back on a fresh connection from the submitted document that the
        // submit result names.
        await using NpgsqlConnection read = await db.OpenConnectionAsync(ct);
        decimal grandTotal = await read.ExecuteScalarAsync<decimal>(
            new CommandDefinition("SELECT grand_total FROM doc WHERE id = @Id", new { Id = done.DocId }, cancellationToken: ct));
        return Results.Ok(new JobStageCreditResult(done.DocId, done.DocNo, grandTotal));
    }

    /// <summary>POST — give back a stage's credit left over from the job's invoice.
    /// REFUND pays it back to the customer through the stage's refund.
    /// ACCOUNT sets it against the customer's open invoices on this job, the stage invoice's own balance first.
    /// JOB moves it, up to the operator's amount, onto the open invoices of another open job of the same customer.
    /// ACCOUNT and JOB post an adjustment journal; whatever the target's balances cannot carry stays on the stage.</summary>
    public static async Task<IResult> GiveBackAsync(Guid id, Guid stageId, JobStageGiveBackRequest req, IEntitlements ent, NpgsqlDataSource db, RequestScope scope, IPostingEngine posting, CancellationToken ct)
    {
        if (GarageAccess.Gate(ent) is { } denied) return denied;
        // A missing body means a refund with no date or mode.
        req ??= new JobStageGiveBackRequest("REFUND", null, null, null, null);
        // The method is trimmed and upper-cased, so " job " selects JOB; a null method becomes
        // empty and is refused.
        string how = (req.How ?? "").Trim().ToUpperInvariant();
        if (how is not ("REFUND" or "ACCOUNT" or "JOB"))
            return GarageErrors.Validation("GARAGE_STAGE_GIVE_BACK", "Choose how the credit goes back: REFUND, ACCOUNT or JOB.");
        if (how == "JOB" && req.TargetJobId is null)
            return GarageErrors.Validation("GARAGE_STAGE_TARGET_JOB", "Choose the job to move the credit to.");
        // An amount only matters for JOB; a null amount means the whole leftover credit, while
        // zero or a negative amount is refused.
        if (how == "JOB" && req.Amount is { } moveAmount && moveAmount <= 0m)
            return GarageErrors.Validation("GARAGE_STAGE_AMOUNT", "Type an amount above zero.");

        Guid companyId = await scope.CompanyIdAsync(ct);
        TalroriaUser? user = await scope.UserAsync(ct);
        // A caller who may not see prices may not give back a credit.
        if (!GarageAccess.CanSeePrices(user))
            return ApiErrors.Forbidden("You need permission to see prices (garage.prices.view) to create an invoice from a job: the invoice carries every price of the job.");
        // ACCOUNT and JOB write a journal voucher, so they need its create permission.
        if (how is "ACCOUNT" or "JOB" && user is not null && !user.Has(PermissionCatalog.DocPermission("JV", "create")))
            return ApiErrors.Forbidden($"Missing permission {PermissionCatalog.DocPermission("JV", "create")}.");

        // ACCOUNT keeps this default note and a null journal job; JOB replaces both below.
        string notes = "Stage invoice credit set against what the customer owes";
        Guid? journalJob = null;
        var debits = new List<AdjustmentAllocation>();
        decimal left;
        string partyCode;
        // The reads in this block run without a transaction. Only the collected debits, the
        // leftover credit and the party code carry over to the refund or settlement call after the
        // connection closes.
        await using (NpgsqlConnection conn = await db.OpenConnectionAsync(ct))
        {
            if ((await GarageEstimatesApi.LoadJobAsync(conn, null, companyId, id, user, false, ct)).Refusal is { } fault) return fault;
            GarageJobConvert.JobCardRow? job = await GarageJobConvert.LoadJobAsync(conn, null, companyId, id, false, ct);
            if (job is null) return ApiErrors.NotFound($"Job card {id} not found.");
            IReadOnlyList<GarageStageBilling.StageRow> stages =
                await GarageStageBilling.LoadStagesAsync(conn, null, companyId, id, ct);
            GarageStageBilling.StageRow? stage = stages.FirstOrDefault(s => s.DocId == stageId);
            if (stage is null) return ApiErrors.NotFound("That stage invoice does not belong to this job.");
            // The currency's decimals are loaded only so that GrossLeft can round the stage's
            // leftover gross.
            int dp = await DecimalsAsync(conn, null, job.Currency, ct);
            // Only a live stage already deducted on the job's invoice, with gross left, has a credit to give back.
            left = GarageStageBilling.GrossLeft(stage, dp);
            // This is the same live, deducted and gross-left test the listing uses for its
            // give-back flag; a stage failing it is undone through its credit note instead.
            if (!stage.Live || stage.AppliedNet <= 0m || left <= 0m)
                return GarageErrors.Validation("GARAGE_STAGE_NOTHING_LEFT",
                    $"{stage.DocNo} has no credit left over from the job's invoice. A stage not yet deducted is cancelled with its credit note.");
            // A job with no party code passes an empty code to the settlement.
            partyCode = job.PartyCode ?? "";

            // For ACCOUNT, only this job's balances of the same customer with something
            // outstanding count. The sort key is 0 for the stage itself, so its balance comes
            // first, and the stable OrderBy keeps the others in query order.
            if (how == "ACCOUNT")
            {
                // Against what the customer owes on this job: the stage invoice's own balance first,
                // never more than the credit left.
                IReadOnlyList<JobInvoiceBalance> balances =
                    await JobMoneyQueries.JobInvoiceBalancesAsync(conn, null, companyId, id, ct);
                // For example, with 150 left, the stage owing 100 and another invoice owing 80,
                // the debits are 100 and then 50, and the pool ends at 0.
                decimal pool = left;
                foreach (JobInvoiceBalance b in balances.Where(i => i.PartyId == job.PartyId && i.Outstanding > 0m)
                                                        .OrderBy(i => i.DocId != stageId ? 1 : 0))
                {
                    if (pool <= 0m) break;
                    decimal t = Math.Min(pool, b.Outstanding);
                    debits.Add(new AdjustmentAllocation(b.DocId, t, null));
                    pool -= t;
                }
                // When no balance is owed, nothing can be set off and the caller is sent to the
                // refund instead.
                if (debits.Count == 0)
                    return GarageErrors.Validation("GARAGE_STAGE_NOTHING_OWED", "The customer owes nothing on this job to set the credit against. Refund it instead.");
                // After this step, left equals the sum of the debits. If only the stage owes 100
                // of a leftover 150, the debit is 100, the pool ends at 50, and left becomes 100,
                // so the other 50 stays on the stage.
                left -= pool;   // what is not covered stays a credit on the stage
            }

            if (how == "JOB")
            {
                // The null check at the top guarantees a target id here.
                Guid targetId = req.TargetJobId!.Value;
                if (targetId == id)
                    return GarageErrors.Validation("GARAGE_STAGE_SAME_JOB", "That is the same job. Choose another job of this customer, or set the credit off on this job.");
                // A stage still owed on this job must be settled here first.
                IReadOnlyList<JobInvoiceBalance> balances =
                    await JobMoneyQueries.JobInvoiceBalancesAsync(conn, null, companyId, id, ct);
                // Any amount still outstanding on the stage invoice itself blocks the move; the
                // caller must first set it off on this job.
                decimal stageOwed = balances.Where(i => i.DocId == stageId && i.PartyId == job.PartyId).Sum(i => i.Outstanding);
                if (stageOwed > 0m)
                    return GarageErrors.Validation("GARAGE_STAGE_UNPAID",
                        $"{stage.DocNo} is not fully paid yet. Use \"Set against what is owed\" on this job first; then move what is left.");
                // The target must exist, belong to the same customer, be SUBMITTED or AMENDED, not
                // be closed for billing by its workflow, and pass the caller's access check,
                // tested in that order.
                GarageJobConvert.JobCardRow? target = await GarageJobConvert.LoadJobAsync(conn, null, companyId, targetId, false, ct);
                if (target is null) return ApiErrors.NotFound("That job card was not found.");
                if (target.PartyId != job.PartyId)
                    return GarageErrors.Validation("GARAGE_STAGE_OTHER_CUSTOMER", $"Job {target.DocNo} belongs to another customer. The credit can only move to a job of {job.PartyName ?? partyCode}.");
                // Only an open job is a target: submitted or amended, and its workflow not closed for billing.
                if (target.Status is not ("SUBMITTED" or "AMENDED"))
                    return GarageErrors.Validation("GARAGE_STAGE_TARGET_CLOSED",
                        target.Status == "CANCELLED" ? $"Job {target.DocNo} is cancelled. Choose an open job." : $"Job {target.DocNo} is not submitted yet. Choose an open job.");
                if (GarageJobConvert.ClosedForBilling(target.WorkflowState, target.WorkflowTerminal))
                    return GarageErrors.Validation("GARAGE_STAGE_TARGET_CLOSED", $"Job {target.DocNo} is {target.WorkflowStateName ?? target.WorkflowState}. Choose an open job.");
                if ((await GarageEstimatesApi.LoadJobAsync(conn, null, companyId, targetId, user, false, ct)).Refusal is { } targetFault) return targetFault;
                // How much of the stage's credit to move (the operator's amount cap).
                if (req.Amount is { } divert && divert > left)
                    return GarageErrors.Validation("GARAGE_STAGE_OVER_LEFT", $"Only {left.ToString("0.00#", CultureInfo.InvariantCulture)} of {stage.DocNo}'s credit is left to move.");
                if (req.Amount is { } diverted) left = diverted;
                IReadOnlyList<JobInvoiceBalance> targetBalances =
                    await JobMoneyQueries.JobInvoiceBalancesAsync(conn, null, companyId, targetId, ct);
                // Unlike ACCOUNT, the target's balances keep their query order, with no preference
                // among them.
                var targetDebits = targetBalances.Where(i => i.PartyId == job.PartyId && i.Outstanding > 0m).ToList();
                if (targetDebits.Count == 0)
                    return GarageErrors.Validation("GARAGE_STAGE_NOTHING_OWED", $"The customer owes nothing on job {target.DocNo}, so there is nothing to set the credit against. Choose another job or refund it.");
                decimal targetOwed = targetDebits.Sum(i => i.Outstanding);
                // Only an explicit amount must fit what the target owes. Without one, the whole
                // leftover goes in and the target takes what it can: 200 left against 120 owed
                // gives one debit of 120, and 80 stays on the stage.
                if (req.Amount is { } cap && left > targetOwed)
                    return GarageErrors.Validation("GARAGE_STAGE_OVER_OWED", $"The customer owes only {targetOwed.ToString("0.00#", CultureInfo.InvariantCulture)} on job {target.DocNo}. Move that much or less.");
                decimal pool = left;
                foreach (JobInvoiceBalance b in targetDebits)
                {
                    if (pool <= 0m) break;
                    decimal t = Math.Min(pool, b.Outstanding);
                    debits.Add(new AdjustmentAllocation(b.DocId, t, null));
                    pool -= t;
                }
                // As in ACCOUNT, left ends equal to the sum of the debits.
                left -= pool;   // what the target's balances cannot carry stays on the stage
                // The target job and the note naming both jobs are passed to the settlement below.
                journalJob = targetId;
                notes = $"Stage invoice {stage.DocNo} credit moved from job {job.DocNo} to job {target.DocNo}";
            }
        }

        // A refund ignores the debits and the computed leftover. It hands only the stage id, date
        // and payment mode to AdvanceTaxDocs.RefundAsync, which returns its own result.
        if (how == "REFUND")
            return await AdvanceTaxDocs.RefundAsync(stageId, new AdvanceTaxDocs.RefundRequest(null, req.Date, req.ModeCode, null, null), ent, db, scope, posting, ct);
        // The journal debits the chosen customer invoices and credits the stage by the same total,
        // since left equals the debits' sum, tagged StageBilling against the party code on the AR
        // side. The last two arguments are the target job and the stage id for JOB, and both are
        // null for ACCOUNT.
        return await AccountingTransactionsApi.SettleAdjustmentTaggedAsync(new AdjustmentJvRequest(
            partyCode, "AR", debits,
            [new AdjustmentAllocation(stageId, left, "StageBilling")],
            null, 5m, req.Date, notes, null), ent, db, scope, posting, ct,
            journalJob,
            how == "JOB" ? stageId : null);
    }
}
