/*
 * Implements the enquiry endpoints: create, status change, follow-up, tracing of downstream
 * documents, and attachment listing. Each handler first calls Gate on the entitlements, then
 * resolves the company from the request scope and asks VisAsync for a visibility object. CanSee
 * and CanActFor on that object decide whether the caller may view the enquiry's salesman's records
 * or act for that salesman. Every write runs in one transaction that also records an event through
 * AddEventAsync, so the row change and its event commit together. Status and follow-up lock the
 * row with FOR UPDATE before checking its state, while trace and attachment reads use no
 * transaction.
 */
using System.Text.Json;
using Dapper;
using Npgsql;
using Talroria.Contracts;
using Talroria.Edge.Security;

namespace Talroria.Edge.Api;

/// <summary>
/// Sales activity: the enquiry — the sales executive's record of work the customer has asked for. An enquiry
/// is created, followed up and moved through its statuses; the documents that came of it can be traced.
/// </summary>
public static partial class SalesActivityApi {
  // ── Enquiries ─────────────────────────────────────────────────────────────

  public static async Task<IResult> CreateEnquiryAsync(SaEnquiryRequest req, IEntitlements ent,
    NpgsqlDataSource db, RequestScope scope, IUserContextAccessor users, IAuditWriter audit, CancellationToken ct) {
    // Gate returns a result only when the entitlements refuse this feature; a null result lets the
    // handler go on.
    var denied = Gate(ent); if (denied is not null) return denied;
    var companyId = await scope.CompanyIdAsync(ct);
    var userId = await scope.UserIdAsync(ct);

    await using var conn = await db.OpenConnectionAsync(ct);
    // Only the create handler calls this, and it runs before ValidateEnquiryAsync, so whatever it
    // sets up for the company exists when the request is checked on the same connection.
    await EnsureSeededAsync(conn, companyId, ct);
    // VisAsync yields either the caller's visibility or a ready result that ends the request;
    // every handler here returns that result unchanged.
    var (vis, hide) = await VisAsync(conn, companyId, users, ct);
    if (hide is not null) return hide;
    var invalid = await ValidateEnquiryAsync(conn, companyId, req, partyRequired: true, ct);
    if (invalid is not null) return invalid;
    // ActingSalesman settles which salesman the enquiry is recorded against from the caller's
    // visibility and the requested id, or returns the error to send back.
    var (salesmanId, seeErr) = ActingSalesman(vis, req.SalesmanId);
    if (seeErr is not null) return seeErr;

    // ValidateEnquiryAsync has already rejected unparsable dates; receipt falls back to today
    // only when the field is blank.
    TryDate(req.ReceiptDate, out var receipt);
    // Blank returning null is the test for an empty field throughout this file; for example, an
    // empty ReceiptDate gives today's date, while "2024-03-01" keeps the parsed value.
    if (Blank(req.ReceiptDate) is null) receipt = Today();
    // TryDate leaves its default value when a field is blank, so the insert below stores null for
    // a blank expected or follow-up date instead of that default.
    TryDate(req.ExpectedDate, out var expected);
    TryDate(req.NextFollowUpDate, out var follow);
    // The description is what the enquiry is; if it was left out, the lines stand in for it.
    var description = Blank(req.Description)
      ?? string.Join("; ", req.Lines.Where(l => Blank(l.Description) is not null).Select(l => l.Description.Trim()));

    // The transaction is disposed in finally, so an exception before CommitAsync rolls back the
    // numbering, insert, lines and event together.
    var tx = await conn.BeginTransactionAsync(ct);
    try {
      // The enquiry number is taken inside the same transaction as the insert that uses it.
      var no = await NextNoAsync(conn, tx, companyId, "ENQUIRY", userId, ct);
      var branchId = await scope.BranchIdAsync(ct);
      // A prospect is stored only when no party is given, so a party takes precedence. The source
      // code is stored upper-cased, and priority defaults to NORMAL when left blank.
      var id = await conn.ExecuteScalarAsync<Guid>(new CommandDefinition(
        """
        INSERT INTO sa_enquiry (company_id, branch_id, enquiry_no, receipt_date, party_id, prospect_id, contact_person, source_code, description, qty, unit,
                                delivery_location, expected_date, salesman_id, priority, commercial_notes, next_follow_up_date, created_by, updated_by)
        VALUES (@C, @Branch, @No, @Receipt, @Party, @Prospect, @Contact, @Source, @Desc, @Qty, @Unit, @Loc, @Expected, @S, @Prio, @Comm, @Follow, @U, @U)
        RETURNING id
        """,
        new { C = companyId, Branch = branchId, No = no, Receipt = receipt, Party = req.PartyId, Prospect = req.PartyId is null ? req.ProspectId : null,
          Contact = Blank(req.ContactPerson), Source = req.SourceCode.Trim().ToUpperInvariant(), Desc = description, Qty = req.Qty, Unit = Blank(req.Unit),
          Loc = Blank(req.DeliveryLocation), Expected = Blank(req.ExpectedDate) is null ? (DateOnly?)null : expected, S = salesmanId, Prio = Blank(req.Priority)?.ToUpperInvariant() ?? "NORMAL",
          Comm = Blank(req.CommercialNotes), Follow = Blank(req.NextFollowUpDate) is null ? (DateOnly?)null : follow, U = userId }, tx, cancellationToken: ct));
      // Lines are written only when the list has at least one entry.
      if (req.Lines is { Count: > 0 }) await WriteLinesAsync(conn, tx, companyId, id, req.Lines, userId, ct);
      // The first event records the move from no status to NEW.
      await AddEventAsync(conn, tx, companyId, id, "CREATED", null, "NEW", null, null, userId, ct);

      await tx.CommitAsync(ct);
      // The audit entry is written after the commit, so the enquiry stays saved even if auditing
      // throws.
      await audit.WriteAsync("sales-activity.enquiry.create", "sales-activity", id, new { no, salesmanId, req.PartyId, req.ProspectId }, ct);
      return Results.Created($"/api/v1/sales-activity/enquiries/{id}", new { id, enquiryNo = no });
    } finally {
      await tx.DisposeAsync();
    }
  }

  public static async Task<IResult> EnquiryStatusAsync(Guid id, SaStatusRequest req, IEntitlements ent,
    NpgsqlDataSource db, RequestScope scope, IUserContextAccessor users, CancellationToken ct) {
    var denied = Gate(ent); if (denied is not null) return denied;
    // A missing status becomes an empty string, which fails the Transitions check and gets the
    // list of allowed values.
    var to = req.Status?.Trim().ToUpperInvariant() ?? "";
    // WON is refused here even though Transitions knows it, so this endpoint can never set it.
    if (!Transitions.ContainsKey(to) || to == "WON")
      return ApiErrors.Validation(to == "WON"
        ? "Won is set by itself when a sales order is raised from the quotation."
        : "status must be one of NEW, UNDER_REVIEW, QUOTATION_REQUESTED, QUOTED, UNDER_NEGOTIATION, LOST or CLOSED.");
    var companyId = await scope.CompanyIdAsync(ct);
    var userId = await scope.UserIdAsync(ct);

    await using var conn = await db.OpenConnectionAsync(ct);
    var (vis, hide) = await VisAsync(conn, companyId, users, ct);
    if (hide is not null) return hide;

    var tx = await conn.BeginTransactionAsync(ct);
    try {
      // FOR UPDATE holds the row until commit, so two concurrent changes cannot both pass the
      // transition check against the same old status.
      var cur = await conn.QuerySingleOrDefaultAsync<(Guid salesmanId, string status)?>(new CommandDefinition(
        "SELECT salesman_id, status FROM sa_enquiry WHERE id = @Id AND company_id = @C AND NOT is_deleted FOR UPDATE",
        new { Id = id, C = companyId }, tx, cancellationToken: ct));
      // A row the caller may not see gets the same not-found answer as a missing row.
      if (cur is null || !vis.CanSee(cur.Value.salesmanId)) return ApiErrors.NotFound("enquiry not found.");
      if (!vis.CanActFor(cur.Value.salesmanId)) return ApiErrors.Forbidden("This enquiry belongs to another salesman.");
      // The allowed targets are looked up by the locked current status. For example, a LOST
      // enquiry can go only where Transitions["LOST"] allows.
      if (!Transitions[cur.Value.status].Contains(to))
        return ApiErrors.Conflict("STATUS_NOT_ALLOWED", $"An enquiry that is {cur.Value.status} cannot go to {to}.");

      string? reason = null;
      // Only LOST and CLOSED need a reason, and it is checked against the LOST_REASON lookup
      // inside the same transaction.
      if (to is "LOST" or "CLOSED") {
        reason = Blank(req.ReasonCode)?.ToUpperInvariant();
        var okr = await LookupOkAsync(conn, companyId, "LOST_REASON", reason, ct, tx);
        if (!okr) return ApiErrors.Validation("Choose the reason it was lost or closed.");
      }

      // Reason, note and closed_at are set for LOST or CLOSED and cleared for any other target.
      // first_quoted_at is set only on the first move to QUOTED, so QUOTED, then
      // UNDER_NEGOTIATION, then QUOTED again keeps the first time.
      await conn.ExecuteAsync(new CommandDefinition(
        """
        UPDATE sa_enquiry SET status = @To, status_changed_at = now(), updated_by = @U,
          lost_reason_code = CASE WHEN @To IN ('LOST','CLOSED') THEN @Reason ELSE NULL END, lost_note = CASE WHEN @To IN ('LOST','CLOSED') THEN @Note ELSE NULL END,
          closed_at = CASE WHEN @To IN ('LOST','CLOSED') THEN now() ELSE NULL END,
          first_quoted_at = CASE WHEN @To = 'QUOTED' AND first_quoted_at IS NULL THEN now() ELSE first_quoted_at END
        WHERE id = @Id
        """,
        new { Id = id, To = to, Reason = reason, Note = Blank(req.Note), U = userId }, tx, cancellationToken: ct));
      // The event keeps the old and new status with the optional note.
      await AddEventAsync(conn, tx, companyId, id, "STATUS", cur.Value.status, to, Blank(req.Note), null, userId, ct);

      await tx.CommitAsync(ct); return Results.Ok(new { id, status = to });
    } finally {
      await tx.DisposeAsync();
    }
  }

  public static async Task<IResult> EnquiryFollowUpAsync(Guid id, SaFollowUpRequest req, IEntitlements ent,
    NpgsqlDataSource db, RequestScope scope, IUserContextAccessor users, CancellationToken ct) {
    var denied = Gate(ent); if (denied is not null) return denied;
    // A follow-up must carry a note; a blank or whitespace-only note is refused before any
    // database work.
    if (Blank(req.Note) is null) return ApiErrors.Validation("Write what was said or done in this follow-up.");
    // next stays default when no date is given; HasNext below decides whether it is stored or the
    // field is cleared.
    DateOnly next = default;
    if (Blank(req.NextFollowUpDate) is not null && !TryDate(req.NextFollowUpDate, out next))
      return ApiErrors.Validation("nextFollowUpDate must be yyyy-MM-dd.");
    var companyId = await scope.CompanyIdAsync(ct);
    var userId = await scope.UserIdAsync(ct);

    await using var conn = await db.OpenConnectionAsync(ct);
    var (vis, hide) = await VisAsync(conn, companyId, users, ct);
    if (hide is not null) return hide;
    var tx = await conn.BeginTransactionAsync(ct);
    try {
      // This read locks the row inside the transaction, so the open-status check still holds when
      // the counter is updated.
      var cur = await conn.QuerySingleOrDefaultAsync<(Guid salesmanId, string status)?>(new CommandDefinition(
        "SELECT salesman_id, status FROM sa_enquiry WHERE id = @Id AND company_id = @C AND NOT is_deleted FOR UPDATE",
        new { Id = id, C = companyId }, tx, cancellationToken: ct));
      if (cur is null || !vis.CanSee(cur.Value.salesmanId)) return ApiErrors.NotFound("enquiry not found.");
      if (!vis.CanActFor(cur.Value.salesmanId)) return ApiErrors.Forbidden("This enquiry belongs to another salesman.");
      // Closed or otherwise non-open enquiries refuse follow-ups with a conflict and are left
      // unchanged.
      if (!OpenStatuses.Contains(cur.Value.status)) return ApiErrors.Conflict("ENQUIRY_LOCKED", "Only an open enquiry takes a follow-up.");

      // Each follow-up adds one to the counter. A request without a next date clears any earlier
      // next_follow_up_date instead of keeping it.
      await conn.ExecuteAsync(new CommandDefinition(
        """
        UPDATE sa_enquiry SET follow_up_count = follow_up_count + 1, last_follow_up_at = now(),
          next_follow_up_date = CASE WHEN @HasNext THEN @Next ELSE NULL END, updated_by = @U WHERE id = @Id
        """,
        new { Id = id, HasNext = Blank(req.NextFollowUpDate) is not null, Next = next, U = userId }, tx, cancellationToken: ct));
      await AddEventAsync(conn, tx, companyId, id, "FOLLOW_UP", null, null, req.Note.Trim(), null, userId, ct);

      await tx.CommitAsync(ct); return Results.Ok(new { id });
    } finally {
      await tx.DisposeAsync();
    }
  }

  /// <summary>
  /// The whole story of one enquiry: which quotations answered it, which orders came of them, the delivery
  /// notes and the invoices, each with its status. This is a chain: quotation → order → delivery → invoice.
  /// </summary>
  public static async Task<IResult> EnquiryTraceAsync(Guid id, IEntitlements ent, NpgsqlDataSource db, RequestScope scope,
    IUserContextAccessor users, CancellationToken ct) {
    var denied = Gate(ent); if (denied is not null) return denied;
    var companyId = await scope.CompanyIdAsync(ct);
    await using var conn = await db.OpenConnectionAsync(ct);
    var (vis, hide) = await VisAsync(conn, companyId, users, ct);
    if (hide is not null) return hide;
    // This is a plain read with no lock, since the trace only reports.
    var e = await conn.QuerySingleOrDefaultAsync<(Guid salesmanId, string enquiryNo)?>(new CommandDefinition(
      "SELECT salesman_id, enquiry_no FROM sa_enquiry WHERE id = @Id AND company_id = @C AND NOT is_deleted", new { Id = id, C = companyId }, cancellationToken: ct));
    if (e is null || !vis.CanSee(e.Value.salesmanId)) return ApiErrors.NotFound("enquiry not found.");
    var enquiryNo = e.Value.enquiryNo;

    // TraceDocsAsync starts from SQ documents whose extra enquiryId matches this enquiry. It
    // follows doc_source_link from source to linked document, up to depth 8, and returns one row
    // per document id with a stage number (SQ 1, SO 3, DN 4, SI 5, anything else 6).
    List<Dictionary<string, object?>> docs = await TraceDocsAsync(conn, companyId, id, ct);
    return Results.Ok(new { enquiryNo, docs });
  }

  /// <summary>Every document reachable from an enquiry: the quotations of it, and every document that traces to those.</summary>
  internal static Task<List<Dictionary<string, object?>>> TraceDocsAsync(NpgsqlConnection conn, Guid companyId, Guid enquiryId, CancellationToken ct)
    => RowsAsync(conn,
      """
      WITH RECURSIVE chain AS (
        SELECT d.id, d.doc_no, d.doc_type, d.doc_date, d.status, d.grand_total, d.lpo_no, d.lpo_date, d.amend_seq,
               NULLIF(d.extra->>'revisionNo', '')::int AS revision_no, NULL::uuid AS source_id, 0 AS depth
        FROM doc d WHERE d.company_id = @C AND d.doc_type = 'SQ' AND NOT d.is_deleted AND d.extra->>'enquiryId' = @E::text
        UNION
        SELECT d.id, d.doc_no, d.doc_type, d.doc_date, d.status, d.grand_total, d.lpo_no, d.lpo_date, d.amend_seq,
               NULLIF(d.extra->>'revisionNo', '')::int, l.source_doc_id, c.depth + 1
        FROM chain c JOIN doc_source_link l ON l.source_doc_id = c.id AND NOT l.is_deleted JOIN doc d ON d.id = l.doc_id AND NOT d.is_deleted AND d.company_id = @C
        WHERE c.depth < 8
      )
      SELECT DISTINCT ON (id) id, doc_no, doc_type, doc_date::text AS doc_date, status, grand_total, lpo_no, lpo_date::text AS lpo_date, revision_no, source_id, depth,
             CASE doc_type WHEN 'SQ' THEN 1 WHEN 'SO' THEN 3 WHEN 'DN' THEN 4 WHEN 'SI' THEN 5 ELSE 6 END AS stage
      FROM chain ORDER BY id
      """, new { C = companyId, E = enquiryId }, ct);

  /// <summary>Visibility gate for an enquiry and its attachments; writing also needs the right to act for its salesman.</summary>
  private static async Task<(bool ok, IResult? err, Vis vis)> EnquiryAccessAsync(NpgsqlConnection conn, Guid companyId, Guid id, bool write,
    IUserContextAccessor users, CancellationToken ct) {
    var (vis, hide) = await VisAsync(conn, companyId, users, ct);
    // When visibility hides everything, the returned vis is null; callers must check ok before
    // using it.
    if (hide is not null) return (false, hide, null!);
    var salesmanId = await conn.ExecuteScalarAsync<Guid?>(new CommandDefinition(
      "SELECT salesman_id FROM sa_enquiry WHERE id = @Id AND company_id = @C AND NOT is_deleted", new { Id = id, C = companyId }, cancellationToken: ct));
    // The salesman is read without a transaction or lock, so this decides access only and does not
    // guard a later write.
    if (salesmanId is null || !vis.CanSee(salesmanId.Value)) return (false, ApiErrors.NotFound("enquiry not found."), vis);
    // Read access needs only CanSee; passing write true also demands CanActFor.
    if (write && !vis.CanActFor(salesmanId.Value))
      return (false, ApiErrors.Forbidden("This enquiry belongs to another salesman."), vis);
    return (true, null, vis);
  }

  public static async Task<IResult> ListAttachmentsAsync(Guid id, IEntitlements ent, NpgsqlDataSource db, RequestScope scope,
    IUserContextAccessor users, CancellationToken ct) {
    var denied = Gate(ent); if (denied is not null) return denied;
    var companyId = await scope.CompanyIdAsync(ct);
    await using var conn = await db.OpenConnectionAsync(ct);
    // Listing attachments is a read, so seeing the enquiry is enough.
    var (ok, err, _) = await EnquiryAccessAsync(conn, companyId, id, false, users, ct);
    if (!ok) return err!;
    // Size is the byte length computed in the database. The uploader shows the full name, or the
    // username when the name is empty, and is null when no user row matches. Newest uploads come
    // first.
    var rows = await RowsAsync(conn,
      """
      SELECT a.id, a.filename, a.mime, octet_length(a.bytes)::bigint AS size, a.uploaded_at, COALESCE(NULLIF(u.full_name, ''), u.username::text) AS uploaded_by
      FROM sa_attachment a LEFT JOIN app_user u ON u.id = a.uploaded_by
      WHERE a.owner_kind = 'ENQUIRY' AND a.owner_id = @Id AND NOT a.is_deleted ORDER BY a.uploaded_at DESC
      """, new { Id = id }, ct);
    return Results.Ok(rows);
  }
}
