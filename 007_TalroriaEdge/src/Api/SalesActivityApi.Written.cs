/*
 * Validates enquiry and planned-visit request bodies, writes a single visit inside one
 * transaction, and edits an open enquiry. ApplyVisitAsync checks every request field before it
 * opens a transaction. It then locks the target visit row, settles the salesman and the planned
 * line, and either inserts or updates the visit. In the same transaction it marks a still-PLANNED
 * line DONE when the visit is completed. UpdateEnquiryAsync runs in a fixed order: the entitlement
 * gate, seeding, the visibility lookup and ValidateEnquiryAsync, then a locked read, the ownership
 * and status checks, the update, the line rewrite and the event. The audit entry is written only
 * after the commit, so an edit that is rolled back leaves no audit trail.
 */
using Dapper;
using Npgsql;
using Talroria.Contracts;
using Talroria.Edge.Security;

namespace Talroria.Edge.Api;

// Pieces of SalesActivityApi its partial files call and no file declared, written from those callers:
// the enquiry and plan-line validation, the visit write shared by create, update and the offline sync,
// and the enquiry edit the route map names.
public static partial class SalesActivityApi
{
    /// <summary>Shared checks of an enquiry body; <paramref name="partyRequired"/> on create, where the
    /// customer or prospect, the source and a description (or described lines) must be given.</summary>
    private static async Task<IResult?> ValidateEnquiryAsync(NpgsqlConnection conn, Guid companyId, SaEnquiryRequest req,
        bool partyRequired, CancellationToken ct)
    {
        // The customer-or-prospect, source and description rules apply only when partyRequired is
        // true, so an edit may leave all three out and keep the stored values.
        if (partyRequired && req.PartyId is null && req.ProspectId is null)
            return ApiErrors.Validation("Choose a customer or a prospect.");
        if (partyRequired && Blank(req.SourceCode) is null)
            return ApiErrors.Validation("sourceCode is required (where the enquiry came from).");
        // A source that is given is checked against the SOURCE lookup on every call, edits
        // included.
        if (Blank(req.SourceCode) is { } source && !await LookupOkAsync(conn, companyId, "SOURCE", source, ct))
            return ApiErrors.Validation("sourceCode is not in the source list.");
        // A blank header description passes if at least one line has a non-blank description.
        if (partyRequired && Blank(req.Description) is null && !(req.Lines ?? []).Any(l => Blank(l.Description) is not null))
            return ApiErrors.Validation("Describe what the customer asked for, or add a described line.");
        // Dates are checked in the listed order and only the first bad one is reported; blank
        // dates are skipped.
        foreach (var (value, name) in new[] { (req.ReceiptDate, "receiptDate"), (req.ExpectedDate, "expectedDate"), (req.NextFollowUpDate, "nextFollowUpDate") })
            if (Blank(value) is not null && !TryDate(value, out _)) return ApiErrors.Validation($"{name} must be a YYYY-MM-DD date.");
        // Priority is upper-cased before the check, so "high" passes here.
        if (Blank(req.Priority) is { } prio && !Priorities.Contains(prio.ToUpperInvariant()))
            return ApiErrors.Validation("priority must be LOW, NORMAL, HIGH or URGENT.");
        // A null header quantity compares as not below zero, so it passes.
        if (req.Qty < 0 || (req.Lines ?? []).Any(l => l.Qty < 0)) return ApiErrors.Validation("Quantities cannot be negative.");
        if (req.PartyId is { } party && !await conn.ExecuteScalarAsync<bool>(new CommandDefinition(
                "SELECT EXISTS (SELECT 1 FROM party WHERE id = @P AND company_id = @C AND NOT is_deleted)",
                new { P = party, C = companyId }, cancellationToken: ct)))
            return ApiErrors.Validation("partyId is not a customer of this company.");
        // A prospect is checked only when no party is sent, which matches the update, where a
        // party wins over a prospect.
        if (req.PartyId is null && req.ProspectId is { } prospect && !await conn.ExecuteScalarAsync<bool>(new CommandDefinition(
                "SELECT EXISTS (SELECT 1 FROM sa_prospect WHERE id = @P AND company_id = @C AND NOT is_deleted)",
                new { P = prospect, C = companyId }, cancellationToken: ct)))
            return ApiErrors.Validation("prospectId is not a prospect of this company.");
        return null;
    }

    /// <summary>Shared checks of a planned-visit line; on create the customer or prospect, the date and
    /// the purpose must be given.</summary>
    private static async Task<IResult?> ValidateLineAsync(NpgsqlConnection conn, Guid companyId, SaPlanLineRequest req,
        bool creating, CancellationToken ct)
    {
        // As with enquiries, the required-field checks run only when creating, while format and
        // lookup checks run on any value that is sent.
        if (creating && req.PartyId is null && req.ProspectId is null) return ApiErrors.Validation("Choose a customer or a prospect.");
        if (creating && Blank(req.PlanDate) is null) return ApiErrors.Validation("planDate is required.");
        if (Blank(req.PlanDate) is not null && !TryDate(req.PlanDate, out _)) return ApiErrors.Validation("planDate must be a YYYY-MM-DD date.");
        // The time is validated only for format; nothing here compares it with the plan date.
        if (Blank(req.IntendedTime) is not null && !TryTime(req.IntendedTime, out _)) return ApiErrors.Validation("intendedTime must be HH:mm.");
        if (creating && Blank(req.PurposeCode) is null) return ApiErrors.Validation("purposeCode is required.");
        if (Blank(req.PurposeCode) is { } purpose && !await LookupOkAsync(conn, companyId, "PURPOSE", purpose, ct))
            return ApiErrors.Validation("purposeCode is not in the purpose list.");
        return null;
    }

    /// <summary>Visit statuses a visit may be saved with.</summary>
    private static readonly string[] VisitStatuses = ["CHECKED_IN", "COMPLETED", "CANCELLED"];

    /// <summary>
    /// Writes one visit: an update of <paramref name="id"/>, or of the visit already posted under the
    /// request's client UUID (a replay: Created false), or else an insert. The salesman must be one the
    /// caller may act for; a planned line must be that salesman's, lends its customer when none is given,
    /// and is marked DONE when the visit completes.
    /// </summary>
    internal static async Task<VisitOutcome> ApplyVisitAsync(NpgsqlConnection conn, Guid companyId, Guid? branchId, Vis v,
        Guid userId, SaVisitRequest req, Guid? id, CancellationToken ct)
    {
        // All field checks run before the transaction opens, so rejected input never takes a row
        // lock.
        if (Blank(req.VisitDate) is not null && !TryDate(req.VisitDate, out _)) return VisitOutcome.Fail("VALIDATION", "visitDate must be a YYYY-MM-DD date.");
        DateTime? inAt = null, outAt = null;
        if (Blank(req.CheckInAt) is { } ci) { if (!TryInstant(ci, out var t)) return VisitOutcome.Fail("VALIDATION", "checkInAt is not a date and time."); inAt = t; }
        if (Blank(req.CheckOutAt) is { } co) { if (!TryInstant(co, out var t)) return VisitOutcome.Fail("VALIDATION", "checkOutAt is not a date and time."); outAt = t; }
        // Equal instants pass; for example, a check-in at 10:00 with a check-out at 09:30 is
        // rejected, and only when both times are given.
        if (inAt is { } a && outAt is { } b && b < a) return VisitOutcome.Fail("VALIDATION", "checkOutAt cannot be before checkInAt.");
        // The ?? makes a check-in problem win, so at most one GPS message is returned.
        if ((CheckGps(req.CheckInLat, req.CheckInLng, "check-in") ?? CheckGps(req.CheckOutLat, req.CheckOutLng, "check-out")) is { } gps)
            return VisitOutcome.Fail("VALIDATION", gps);
        if (Blank(req.NextActionDue) is not null && !TryDate(req.NextActionDue, out _)) return VisitOutcome.Fail("VALIDATION", "nextActionDue must be a YYYY-MM-DD date.");
        // Codes are upper-cased before the lookup, so the stored value and the lookup match
        // without regard to the case the client used.
        var activity = Blank(req.ActivityType)?.ToUpperInvariant();
        if (activity is not null && !await LookupOkAsync(conn, companyId, "ACTIVITY_TYPE", activity, ct))
            return VisitOutcome.Fail("VALIDATION", "activityType is not in the activity list.");
        var purpose = Blank(req.PurposeCode)?.ToUpperInvariant();
        if (purpose is not null && !await LookupOkAsync(conn, companyId, "PURPOSE", purpose, ct))
            return VisitOutcome.Fail("VALIDATION", "purposeCode is not in the purpose list.");
        var status = Blank(req.Status)?.ToUpperInvariant();
        if (status is not null && !VisitStatuses.Contains(status)) return VisitOutcome.Fail("VALIDATION", "status must be CHECKED_IN, COMPLETED or CANCELLED.");

        // The transaction is disposed by await using; every early return after this point leaves
        // it uncommitted, and disposing an uncommitted transaction rolls it back.
        await using var tx = await conn.BeginTransactionAsync(ct);
        // The visit to change: the one named, else the one posted earlier under the same client UUID.
        var existing = await conn.QuerySingleOrDefaultAsync<(Guid Id, Guid Sm, Guid? Line)?>(new CommandDefinition(
            id is not null
                ? "SELECT id, salesman_id, plan_line_id FROM sa_visit WHERE id = @Id AND company_id = @C AND NOT is_deleted FOR UPDATE"
                : "SELECT id, salesman_id, plan_line_id FROM sa_visit WHERE client_uuid = @U AND company_id = @C AND NOT is_deleted FOR UPDATE",
            new { Id = id, U = req.ClientUuid, C = companyId }, tx, cancellationToken: ct));
        // A named visit that is missing or belongs to a salesman the caller cannot see gets the
        // same NOT_FOUND answer, so the visit's existence is not revealed.
        if (id is not null && (existing is null || !v.CanSee(existing.Value.Sm))) return VisitOutcome.Fail("NOT_FOUND", "visit not found.");
        // Without a client UUID there is no replay key, so a create always inserts.
        if (id is null && req.ClientUuid is null) existing = null;

        // An existing visit keeps its salesman, so neither a replay nor an edit can move it to
        // another salesman. A new visit takes the requested salesman, or else the caller's own
        // employee.
        var salesman = existing?.Sm ?? req.SalesmanId ?? v.MyEmployeeId;
        if (salesman is null) return VisitOutcome.Fail("VALIDATION", "Choose the salesman. Your login is not linked to an employee.");
        // CanActFor allows the caller's own visits, and other salesmen's visits only with
        // salesact.assign and visibility.
        if (!v.CanActFor(salesman.Value)) return VisitOutcome.Fail("FORBIDDEN", "You can only record this for yourself.");

        // When both IDs are sent, the party wins and the prospect is dropped.
        Guid? party = req.PartyId, prospect = req.PartyId is null ? req.ProspectId : null;
        // An edit that names no line keeps the visit's current line, because plan_line_id is
        // always rewritten from this value.
        var lineId = req.PlanLineId ?? existing?.Line;
        if (req.PlanLineId is { } pl)
        {
            var line = await conn.QuerySingleOrDefaultAsync<(Guid Sm, Guid? Party, Guid? Prospect)?>(new CommandDefinition(
                "SELECT salesman_id, party_id, prospect_id FROM sa_plan_line WHERE id = @L AND company_id = @C AND NOT is_deleted",
                new { L = pl, C = companyId }, tx, cancellationToken: ct));
            // A deleted line, a line from another company or another salesman's line all give the
            // same validation error. The line is read inside the transaction but is not locked.
            if (line is null || line.Value.Sm != salesman) return VisitOutcome.Fail("VALIDATION", "planLineId is not a planned visit of this salesman.");
            // The line lends its customer only when the request named neither a party nor a
            // prospect.
            if (party is null && prospect is null) (party, prospect) = (line.Value.Party, line.Value.Prospect);
        }
        // Only a new visit needs a customer; an update with none keeps the stored one.
        if (existing is null && party is null && prospect is null) return VisitOutcome.Fail("VALIDATION", "Choose a customer or a prospect.");

        // Both dates were validated above, so these parse results are ignored, and the Blank
        // checks in args decide whether each date is null.
        TryDate(req.VisitDate, out var visitDate);
        TryDate(req.NextActionDue, out var due);
        var args = new
        {
            C = companyId, Branch = branchId, Client = req.ClientUuid, S = salesman, Line = lineId,
            Date = Blank(req.VisitDate) is null ? (DateOnly?)null : visitDate, Party = party, Prospect = prospect,
            Activity = activity, Purpose = purpose, Met = Blank(req.PersonsMet), In = inAt, Out = outAt,
            InLat = req.CheckInLat, InLng = req.CheckInLng, InAcc = req.CheckInAccuracy, OutLat = req.CheckOutLat, OutLng = req.CheckOutLng,
            Discussion = Blank(req.Discussion), Outcome = Blank(req.Outcome), Next = Blank(req.NextAction),
            Due = Blank(req.NextActionDue) is null ? (DateOnly?)null : due, Done = req.NextActionDone,
            Status = status ?? (inAt is not null && outAt is null ? "CHECKED_IN" : "COMPLETED"),
            Enq = req.EnquiryId, Quote = req.QuotationDocId, Order = req.OrderDocId, Coll = req.CollectionDocId,
            Source = Blank(req.Source)?.ToUpperInvariant() ?? "WEB", U = userId, Id = existing?.Id,
        };
        Guid visitId;
        // A replay found by client UUID takes the update path and reports Created false.
        bool created = existing is null;
        if (created)
        {
            // The insert fills defaults the update does not: today's date, activity VISIT and an
            // unfinished next action.
            visitId = await conn.ExecuteScalarAsync<Guid>(new CommandDefinition("""
                INSERT INTO sa_visit (company_id, branch_id, client_uuid, salesman_id, plan_line_id, visit_date, party_id, prospect_id,
                                      activity_type, purpose_code, persons_met, check_in_at, check_out_at, check_in_lat, check_in_lng, check_in_accuracy,
                                      check_out_lat, check_out_lng, discussion, outcome, next_action, next_action_due, next_action_done, status,
                                      enquiry_id, quotation_doc_id, order_doc_id, collection_doc_id, source, updated_by)
                VALUES (@C, @Branch, @Client, @S, @Line, COALESCE(@Date, CURRENT_DATE), @Party, @Prospect,
                        COALESCE(@Activity, 'VISIT'), @Purpose, @Met, @In, @Out, @InLat, @InLng, @InAcc,
                        @OutLat, @OutLng, @Discussion, @Outcome, @Next, @Due, COALESCE(@Done, false), @Status,
                        @Enq, @Quote, @Order, @Coll, @Source, @U)
                RETURNING id
                """, args, tx, cancellationToken: ct));
        }
        else
        {
            // Sending a party clears the prospect and the other way round, while sending neither
            // keeps both.
            visitId = existing!.Value.Id;
            // Fields left out keep their value; a customer sent replaces the prospect and the other way round.
            await conn.ExecuteAsync(new CommandDefinition("""
                UPDATE sa_visit SET plan_line_id = @Line, visit_date = COALESCE(@Date, visit_date),
                       party_id = CASE WHEN @Party::uuid IS NOT NULL THEN @Party WHEN @Prospect::uuid IS NOT NULL THEN NULL ELSE party_id END,
                       prospect_id = CASE WHEN @Party::uuid IS NOT NULL THEN NULL WHEN @Prospect::uuid IS NOT NULL THEN @Prospect ELSE prospect_id END,
                       activity_type = COALESCE(@Activity, activity_type), purpose_code = COALESCE(@Purpose, purpose_code),
                       persons_met = COALESCE(@Met, persons_met), check_in_at = COALESCE(@In, check_in_at), check_out_at = COALESCE(@Out, check_out_at),
                       check_in_lat = COALESCE(@InLat, check_in_lat), check_in_lng = COALESCE(@InLng, check_in_lng),
                       check_in_accuracy = COALESCE(@InAcc, check_in_accuracy), check_out_lat = COALESCE(@OutLat, check_out_lat),
                       check_out_lng = COALESCE(@OutLng, check_out_lng), discussion = COALESCE(@Discussion, discussion),
                       outcome = COALESCE(@Outcome, outcome), next_action = COALESCE(@Next, next_action),
                       next_action_due = COALESCE(@Due, next_action_due), next_action_done = COALESCE(@Done, next_action_done),
                       status = @Status, enquiry_id = COALESCE(@Enq, enquiry_id), quotation_doc_id = COALESCE(@Quote, quotation_doc_id),
                       order_doc_id = COALESCE(@Order, order_doc_id), collection_doc_id = COALESCE(@Coll, collection_doc_id), updated_by = @U
                WHERE id = @Id
                """, args, tx, cancellationToken: ct));
        }
        // Only a line still PLANNED becomes DONE, so a MISSED or RESCHEDULED line keeps its
        // status, and a replayed completion changes nothing more.
        if (args.Status == "COMPLETED" && lineId is not null)
            await conn.ExecuteAsync(new CommandDefinition(
                "UPDATE sa_plan_line SET status = 'DONE', updated_by = @U WHERE id = @L AND status = 'PLANNED' AND NOT is_deleted",
                new { L = lineId, U = userId }, tx, cancellationToken: ct));
        // Both the visit and the line update commit together, or neither is kept.
        await tx.CommitAsync(ct);
        return new VisitOutcome(visitId, created, null, null);
    }

    /// <summary>Edits an open enquiry the caller may act for; fields left out keep their value, and lines,
    /// when sent, replace the whole line set.</summary>
    public static async Task<IResult> UpdateEnquiryAsync(Guid id, SaEnquiryRequest req, IEntitlements ent,
        NpgsqlDataSource db, RequestScope scope, IUserContextAccessor users, IAuditWriter audit, CancellationToken ct)
    {
        // Seeding runs before validation, so lookup checks for the source code see the company's
        // default lists.
        if (Gate(ent) is { } denied) return denied;
        var companyId = await scope.CompanyIdAsync(ct);
        var userId = await scope.UserIdAsync(ct);
        await using var conn = await db.OpenConnectionAsync(ct);
        await EnsureSeededAsync(conn, companyId, ct);
        var (vis, hide) = await VisAsync(conn, companyId, users, ct);
        if (hide is not null) return hide;
        // Validation runs before the transaction with partyRequired false, so an edit needs no
        // customer, source or description.
        if (await ValidateEnquiryAsync(conn, companyId, req, partyRequired: false, ct) is { } invalid) return invalid;

        await using var tx = await conn.BeginTransactionAsync(ct);
        // FOR UPDATE holds the enquiry row until commit, so two concurrent edits are applied one
        // after the other.
        var cur = await conn.QuerySingleOrDefaultAsync<(Guid SalesmanId, string Status)?>(new CommandDefinition(
            "SELECT salesman_id, status FROM sa_enquiry WHERE id = @Id AND company_id = @C AND NOT is_deleted FOR UPDATE",
            new { Id = id, C = companyId }, tx, cancellationToken: ct));
        // An enquiry the caller cannot see answers as not found; one they can see but not act for
        // gets Forbidden instead.
        if (cur is null || !vis!.CanSee(cur.Value.SalesmanId)) return ApiErrors.NotFound("enquiry not found.");
        if (!vis.CanActFor(cur.Value.SalesmanId)) return ApiErrors.Forbidden("This enquiry belongs to another salesman.");
        // Only statuses in OpenStatuses can be edited, so WON, LOST and CLOSED enquiries are
        // rejected with ENQUIRY_CLOSED.
        if (!OpenStatuses.Contains(cur.Value.Status))
            return ApiErrors.Conflict("ENQUIRY_CLOSED", $"An enquiry that is {cur.Value.Status} cannot be edited.");
        Guid? salesman = null;
        // Asking for the current salesman leaves salesman null, so the COALESCE keeps the stored
        // value and no reassignment check runs.
        if (req.SalesmanId is { } wanted && wanted != cur.Value.SalesmanId)
        {
            var (s, err) = ActingSalesman(vis, wanted);
            if (err is not null) return err;
            salesman = s;
        }

        // The formats were checked in ValidateEnquiryAsync; each Blank test in the parameters
        // decides null, which means the date is kept.
        TryDate(req.ReceiptDate, out var receipt);
        TryDate(req.ExpectedDate, out var expected);
        TryDate(req.NextFollowUpDate, out var follow);
        await conn.ExecuteAsync(new CommandDefinition("""
            UPDATE sa_enquiry SET receipt_date = COALESCE(@Receipt, receipt_date),
                   party_id = CASE WHEN @Party::uuid IS NOT NULL THEN @Party WHEN @Prospect::uuid IS NOT NULL THEN NULL ELSE party_id END,
                   prospect_id = CASE WHEN @Party::uuid IS NOT NULL THEN NULL WHEN @Prospect::uuid IS NOT NULL THEN @Prospect ELSE prospect_id END,
                   contact_person = COALESCE(@Contact, contact_person), source_code = COALESCE(@Source, source_code),
                   description = COALESCE(@Desc, description), qty = COALESCE(@Qty, qty), unit = COALESCE(@Unit, unit),
                   delivery_location = COALESCE(@Loc, delivery_location), expected_date = COALESCE(@Expected, expected_date),
                   salesman_id = COALESCE(@S, salesman_id), priority = COALESCE(@Prio, priority),
                   commercial_notes = COALESCE(@Comm, commercial_notes), next_follow_up_date = COALESCE(@Follow, next_follow_up_date),
                   updated_by = @U
            WHERE id = @Id
            """,
            new
            {
                Id = id, Receipt = Blank(req.ReceiptDate) is null ? (DateOnly?)null : receipt, Party = req.PartyId, Prospect = req.ProspectId,
                Contact = Blank(req.ContactPerson), Source = Blank(req.SourceCode)?.ToUpperInvariant(), Desc = Blank(req.Description),
                req.Qty, Unit = Blank(req.Unit), Loc = Blank(req.DeliveryLocation),
                Expected = Blank(req.ExpectedDate) is null ? (DateOnly?)null : expected, S = salesman,
                Prio = Blank(req.Priority)?.ToUpperInvariant(), Comm = Blank(req.CommercialNotes),
                Follow = Blank(req.NextFollowUpDate) is null ? (DateOnly?)null : follow, U = userId,
            }, tx, cancellationToken: ct));
        // A null Lines keeps the stored lines; any list that is sent goes to WriteLinesAsync
        // inside the same transaction.
        if (req.Lines is not null) await WriteLinesAsync(conn, tx, companyId, id, req.Lines, userId, ct);
        // The UPDATED event is written in the transaction, so it exists only if the edit commits.
        await AddEventAsync(conn, tx, companyId, id, "UPDATED", null, null, null, null, userId, ct);
        await tx.CommitAsync(ct);
        // The audit records the new salesman when one was assigned, or otherwise the current one.
        await audit.WriteAsync("sales-activity.enquiry.update", "sales-activity", id, new { salesmanId = salesman ?? cur.Value.SalesmanId, req.PartyId, req.ProspectId }, ct);
        return Results.Ok(new { id });
    }
}
