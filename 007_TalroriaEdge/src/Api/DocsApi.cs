/*
 * Serves two document endpoints over the `doc` table. `ManualRefCheckAsync` is a quick lookup for
 * other live documents of the same type and party that already use a typed manual reference.
 * `ListAsync` builds the register query from a base SELECT plus a filter string. The same filter
 * string drives both the paged row query and the unpaged `COUNT(*)` sent as `X-Total-Count`, so
 * the two always agree. Both endpoints resolve the company and the caller first, then apply
 * doc-type permission and branch scope before any SQL runs. After the query, list rows are
 * enriched with garage job references in one batch, and service-order amounts are blanked for
 * users who may not see prices.
 */
using System.Data;
using System.Globalization;
using Dapper;
using Npgsql;
using Talroria.Contracts;
using Talroria.Edge.Api.Garage;

namespace Talroria.Edge.Api;

/// <summary>
/// Sales-document drafts.
/// Saving a draft accepts the client's GUIDs (offline-first): the companion
/// PWA creates documents locally and syncs them up, so the id is generated on
/// the client and retries must not duplicate (conflict policy: GUID-id redo —
/// same id + newer version ⇒ replace; same id + older version ⇒ stale).
/// Totals are never trusted from the client: the stored document's lines are
/// replaced as a set and the totals recomputed server-side.
/// </summary>
internal static partial class DocsApi
{
    /// <summary>The billing document families registered for draft saves.</summary>
    private const string DraftDocTypeList =
        "SQ, SO, DN, PFI, SI, SR, PO, PI, GRN, PR, RV, PV, JV, EXP, CN, ADR, ADP, CONTRA, STN, ADJ, AP, JC, AWV";

    /// <summary>
    /// Permission key string kept beside the doc-type constants; it is not read by either endpoint
    /// here.
    /// </summary>
    internal const string OpeningTagPermission = "accounting.opening";

    /// <summary>
    /// Length caps for the manual reference and the contact person and phone fields, in characters.
    /// </summary>
    private const int ManualRefMaxLength = 60;
    private const int ContactPersonMaxLength = 80;
    private const int ContactPhoneMaxLength = 40;

    /// <summary>The tenancy feature a doc type's family ships behind — the
    /// read list's type filter only returns KNOWN docs, so this drives the
    /// gate when a type is named.</summary>
    internal static Feature FeatureFor(string docType) => docType switch
    {
        "SQ" or "SO" or "DN" or "SI" or "SR" or "PFI" or "STI" => Feature.Sales,    // sales family
        "POS" => Feature.Pos,                                                        // + the KE POS family
        "PO" or "PI" or "PR" or "AP" or "GRN" or "LCV" => Feature.Purchasing,       // purchases family
        "STN" or "ADJ" or "OST" or "IMR" or "WRJ" or "MFG" or "REPACK" => Feature.Inventory, // stock family
        "JC" or "AWV" => Feature.Garage,                                             // + Talroria Garage (23)
        _ => Feature.Accounting,                                                      // ledger family
    };

    // ---- manual-reference check-on-blur ------------------------------------

    /// <summary>
    /// Talroria duplicate-reference guard: the form calls this on blur
    /// with the typed manual reference. Reports live, un-cancelled docs of the
    /// same type + party whose manual reference matches case/whitespace-
    /// insensitively (<paramref name="excludeId"/> = the doc being edited).
    /// The save path enforces the same rule transactionally — this is the
    /// live hint. Company-scoped; an empty reference matches nothing.
    /// </summary>
    public static async Task<IResult> ManualRefCheckAsync(
        string? type, string? partyCode, string? @ref, Guid? excludeId,
        NpgsqlDataSource db, RequestScope scope, CancellationToken ct)
    {
        // The type is trimmed and upper-cased so that "si " and "SI" query the same rows. A
        // missing type or a blank reference returns an empty list before any database or
        // permission work is done.
        var docType = type?.Trim().ToUpperInvariant();
        var number = NullIfBlank(@ref);
        if (string.IsNullOrEmpty(docType) || number is null)
            return Results.Ok(new List<ManualRefMatchDto>());

        // Every match is confined to the caller's company; documents of other companies never
        // appear, even with an identical reference.
        var companyId = await scope.CompanyIdAsync(ct);

        // Resolve the caller BEFORE the
        // match query and scope it like the docs register — a user whose doc-
        // type roles don't cover this type, or who is branch-restricted, must
        // not be able to probe the reference space of types/branches their
        // register hides. We authorize ONCE so a forbidden type 403s even with
        // nothing to match; the branch clause below does the rest.
        var actor = await scope.UserAsync(ct);
        // The doc-type check only runs when a user resolves; with no actor, only the company and
        // branch clauses in the query narrow the result.
        if (actor is not null)
        {
            // Authorising before the lookup means a type the caller may not view gets the
            // permission error even when nothing would match, so the response cannot reveal
            // whether a reference exists.
            var forbidden = RequireDocPermission(actor, docType, "view");
            if (forbidden is not null) return forbidden;
        }

        // A null party code leaves the party clause open (`@Party IS NULL`), so the check then
        // spans every party of that type.
        var party = NormalizeCodeOrNull(partyCode);
        await using var conn = await db.OpenConnectionAsync(ct);
        // Party is a LEFT JOIN so documents without a party still match when no party is given;
        // with a party given, a null `p.code` fails the equality. The stored reference is trimmed
        // and both sides are upper-cased. Deleted and cancelled documents are skipped, `excludeId`
        // drops the document being edited, and at most the five newest matches are returned.
        var rows = await conn.QueryAsync<ManualRefMatchDto>(new CommandDefinition(
            """
            SELECT d.id AS Id, d.doc_no AS DocNo, d.doc_type AS Type, d.doc_date::text AS Date, d.status AS Status
            FROM doc d
            LEFT JOIN party p ON p.id = d.party_id
            WHERE d.company_id = @CompanyId AND NOT d.is_deleted AND d.status <> 'CANCELLED'
              AND d.doc_type = @Type
              AND upper(btrim(d.extra->>'manualNo')) = upper(@Ref)
              AND (@Party::text IS NULL OR upper(p.code) = @Party)
              AND (@Exclude::uuid IS NULL OR d.id <> @Exclude)
              AND (NOT @Restricted OR d.branch_id = ANY(@AllowedBranchIds))
            ORDER BY d.doc_date DESC, d.doc_no DESC
            LIMIT 5
            """,
            new
            {
                CompanyId = companyId, Type = docType, Ref = number,
                Party = party, Exclude = excludeId,
                Restricted = BranchRestricted(actor), AllowedBranchIds = AllowedBranchIds(actor),
            }, cancellationToken: ct));
        // `AsList` hands back the materialised rows; an empty list means the reference is free for
        // this type and party.
        return Results.Ok(rows.AsList());
    }

    // ---- list ---------------------------------------------------------------

    public static async Task<IResult> ListAsync(
        string? type, string? status, int? limit, string? partyCode, string? currency, bool? openOnly, string? source, bool? rcmOnly,
        IEntitlements ent, NpgsqlDataSource db, RequestScope scope, CancellationToken ct,
        Guid? serviceOrderId = null, bool? quickInvoice = null, string? openFor = null, int? offset = null)
    {
        // Talroria Garage: the quick-invoice list — SIs without a job card,
        // marked by a vehicle or a quick-invoice marker. Garage-gated.
        if (quickInvoice == true)
        {
            // The quick-invoice list is garage-only, so it is gated even when no type is named.
            var gate = ApiErrors.FeatureGate(ent, Feature.Garage);
            if (gate is not null) return gate;
        }

        // The type filter only returns KNOWN docs; naming one resolves its feature.
        string? typeFilter = null;
        // Naming a type gates on that type's family feature, via `FeatureFor`. Unknown codes fall
        // to the accounting feature.
        if (!string.IsNullOrWhiteSpace(type))
        {
            typeFilter = type.Trim().ToUpperInvariant();
            var gate = ApiErrors.FeatureGate(ent, FeatureFor(typeFilter));
            if (gate is not null) return gate;
        }

        string? statusFilter = null;
        // Status is normalised and held to the four known states; anything else is rejected before
        // the database is touched.
        if (!string.IsNullOrWhiteSpace(status))
        {
            statusFilter = status.Trim().ToUpperInvariant();
            // A value like "posted" fails here with a validation error rather than quietly
            // returning an empty page.
            if (statusFilter is not ("DRAFT" or "SUBMITTED" or "AMENDED" or "CANCELLED"))
                return ApiErrors.Validation("status must be DRAFT, SUBMITTED, AMENDED or CANCELLED.");
        }

        // Party codes are compared upper-cased in SQL (`UPPER(p.code) = @PartyCode`), so the
        // normalised code must match that form.
        var partyFilter = NormalizeCodeOrNull(partyCode);
        // Currency is upper-cased and must be exactly three characters; "usd" becomes "USD", while
        // "US" or "EURO" is rejected.
        var currencyFilter = NullIfBlank(currency)?.ToUpperInvariant();
        if (currencyFilter is not null && currencyFilter.Length != 3)
            return ApiErrors.Validation("currency must be a 3-letter ISO code.");

        // Order entry integration: "open only" returns just documents that can
        // still take lines — not closed, and carrying at least one
        // non-deleted line with qty left to deliver.
        bool requireOpenLines = openOnly == true;

        // Chaining: DN→SI bills only the lines not already on a
        // non-deleted SI. Restricted to exactly the chain the caller asked for, and it
        // rides the doc_line_consumption ledger (indexed) — each while its source line
        // keeps un-billed qty. Scoped by target type — SQ→SO, PFI→PI, etc. must NOT hide
        // lines just because some other document type shipped that line (same
        // bug class as the DeletedAt-applicability checks).
        var openForDelivery =
            requireOpenLines && string.Equals(openFor?.Trim(), "DN", StringComparison.OrdinalIgnoreCase)
            && string.Equals(typeFilter, "SI", StringComparison.Ordinal);

        // Source-channel nav: the POS and Garage source-specific
        // pages filter on the `source` column THEY write (extra->>'source') —
        // exact and case-insensitive, never the customer_type column.
        var sourceFilter = NullIfBlank(source)?.ToUpperInvariant();

        // Tax follow-up: the RCM register — tax invoices that
        // carry a reverse-charge mechanism — is its own sheet, so it filters on
        // the flag the engine already stamps on every reverse-charge doc.
        // Server-side: the overview's type LIMIT would otherwise hide RCM rows
        // behind a page of normal sales.
        var rcmOnlyFilter = rcmOnly == true;

        // Page size defaults to 50 and is clamped to 1..2000. For example, limit 0 gives 1, limit
        // 5000 gives 2000, and no limit gives 50.
        var take = Math.Clamp(limit ?? OrderRefMaxLength, 1, 2000);
        var companyId = await scope.CompanyIdAsync(ct);

        // Visibility = the ACTOR's doc-type roles (or the legacy
        // configuration-link permission) plus the REGISTER-ACCESS rules from
        // identity.doc_type_access — a role can unlock a type for
        // view without full crud. An explicit type the caller can't access
        // is 403; listing without a type narrows to the VISIBLE families
        // (none = 200 []).
        var actor = await scope.UserAsync(ct);
        // An explicitly named type must pass the view permission for this actor; a refusal is
        // returned as-is.
        if (actor is not null && typeFilter is not null)
        {
            var forbidden = RequireDocPermission(actor, typeFilter, "view");
            if (forbidden is not null) return forbidden;
        }
        // The visible-type set is only needed when no type is named. With a type, the `@Type`
        // clause does the narrowing and an empty array is passed.
        var visibleDocTypes = typeFilter is null ? VisibleDocTypes(actor, null) : [];
        // A type-restricted caller who can see no family gets an empty 200 with no query run,
        // rather than an unfiltered list.
        if (typeFilter is null && DocTypeRestricted(actor) && visibleDocTypes.Length == 0)
            return Results.Ok(new List<DocListRowDto>());   // no family visible — 200 [], not a leak

        // The caller's EFFECTIVE branch scope — an empty set means company-wide,
        // NOT none: it rides along under the flag BranchScopeSql sets.
        var allowedBranchIds = AllowedBranchIds(actor);

        // A receipt / advance shows the LPO of the
        // invoice (or job) it is for when it has none of its own.
        // Optional filter: `@ServiceOrderId` limits
        // the list to the documents raised off that service order.
        // Settlement discount: ONLY a receipt /
        // payment carries one — for any other type the column reports NULL.
        var baseSql =
            """
            SELECT d.id AS Id, d.doc_no AS DocNo, d.doc_type AS Type, d.doc_date::text AS Date,
                   p.code AS PartyCode, p.name AS PartyName, d.grand_total AS GrandTotal,
                   d.status AS Status, d.currency AS Currency, @@FLOW@@ AS FlowStatus,
                   -- owner request 2026-10-26: a receipt / advance shows the LPO of the invoice (or job) it is for when it has none of its own
                   CASE WHEN d.doc_type IN ('RV', 'ADR') THEN COALESCE(NULLIF(btrim(d.lpo_no), ''), NULLIF(btrim(sd.lpo_no), ''), NULLIF(btrim(jr.lpo_no), '')) ELSE d.lpo_no END AS LpoNo,
                   CASE WHEN d.doc_type IN ('RV', 'ADR') AND NULLIF(btrim(d.lpo_no), '') IS NULL
                        THEN COALESCE(sd.lpo_date, jr.lpo_date)::text ELSE d.lpo_date::text END AS LpoDate,
                   d.location AS Location,
                   d.due_date::text AS DueDate,
                   -- Unsettled AR (SI) / AP (PI) balance — same expression as the aging report
                   -- (ReportsApi): grand_total minus knock-offs referencing this doc on the control
                   -- account. Null for doc types that carry no receivable/payable.
                   ROUND(CASE
                     WHEN d.doc_type = 'SI' THEN COALESCE((SELECT SUM(og.debit - og.credit) FROM gl_entry og JOIN account oa ON oa.id = og.account_id WHERE og.doc_id = d.id AND oa.account_type = 'Receivable' AND NOT og.is_deleted), 0) - COALESCE((
                       SELECT SUM(g.credit - g.debit) FROM gl_entry g JOIN account a ON a.id = g.account_id
                       WHERE g.against_doc_id = d.id AND a.account_type = 'Receivable' AND NOT g.is_deleted), 0)
                     WHEN d.doc_type = 'PI' THEN COALESCE((SELECT SUM(og.credit - og.debit) FROM gl_entry og JOIN account oa ON oa.id = og.account_id WHERE og.doc_id = d.id AND oa.account_type = 'Payable' AND NOT og.is_deleted), 0) - COALESCE((
                       SELECT SUM(g.debit - g.credit) FROM gl_entry g JOIN account a ON a.id = g.account_id
                       WHERE g.against_doc_id = d.id AND a.account_type = 'Payable' AND NOT g.is_deleted), 0)
                     ELSE NULL
                   END / COALESCE(NULLIF(d.fx_rate, 0), 1), COALESCE((SELECT cu.decimals FROM currency cu WHERE cu.code = UPPER(d.currency)), 2)) AS Outstanding,
                   CASE WHEN d.doc_type IN ('SI','PI') AND d.status IN ('SUBMITTED','AMENDED')
                        THEN GREATEST(talroria_local_today(@CompanyId) - COALESCE(d.due_date, d.doc_date), 0) ELSE 0 END AS DaysOverdue,
                   -- Context: where/who/from-what, for the register columns.
                   w.code AS WarehouseCode, e.name AS SalesmanName, b.code AS BranchCode,
                   sd.doc_no AS SourceDocNo, d.expected_date::text AS ExpectedDate,
                   d.extra->>'supplierInvoiceNo' AS SupplierInvoiceNo,
                   d.extra->>'supplierInvoiceDate' AS SupplierInvoiceDate,
                   -- DocListRowDto is a positional record and Dapper matches this SELECT's column
                   -- order to the constructor's parameters: keep these three last, in this order.
                   COALESCE(d.approval_state, 'NONE') AS ApprovalState,
                   gv.plate_display AS PlateDisplay,  -- Talroria Garage: the car on the register row (null without one)
                   CASE WHEN d.doc_type = 'JC' THEN d.workflow_state END AS WorkflowState,   -- Talroria Garage: the job's status
                   d.manual_ref AS ManualRef,   -- Talroria Garage (owner request 2026-10-26): the manual reference no
                   CASE WHEN d.doc_type IN ('RV', 'PV') THEN d.doc_discount END AS SettlementDiscount,   -- the receipt / payment's settlement discount
                   CASE WHEN d.doc_type = 'JC' THEN gv.secondary_ref END AS Vin,   -- owner 2026-10-28: the job card's VIN / chassis no.
                   CASE WHEN d.doc_type = 'JC' THEN EXISTS (SELECT 1 FROM doc si WHERE si.company_id = d.company_id AND si.garage_job_id = d.id
                        AND si.doc_type = 'SI' AND si.status IN ('SUBMITTED', 'AMENDED') AND NOT si.is_deleted) END AS Invoiced,   -- (keep last of the Garage columns)
                   NULLIF(btrim(d.extra->>'contactPerson'), '') AS ContactPerson,
                   NULLIF(btrim(d.extra->>'contactPhone'), '') AS ContactPhone,
                   -- TASK-1011: filled after the query (Api/Garage/GarageDocRefs, one batched lookup for the page); keep last
                   NULL::text AS JobNo, NULL::text AS Plate, NULL::text AS RefVin
            FROM doc d
            LEFT JOIN party p ON p.id = d.party_id
            LEFT JOIN garage_vehicle gv ON gv.id = d.garage_vehicle_id
            LEFT JOIN warehouse w ON w.id = d.warehouse_id
            LEFT JOIN employee e ON e.id = d.salesman_id
            LEFT JOIN branch b ON b.id = d.branch_id
            LEFT JOIN doc sd ON sd.id = d.ref_doc_id
            LEFT JOIN doc jr ON jr.id = d.garage_job_id AND d.doc_type IN ('RV', 'ADR')
            WHERE d.company_id = @CompanyId AND NOT d.is_deleted
            """;

        // The filter string is shared by the page query and the count query, so every clause may
        // reference only `d` and `p`, the two aliases the count query joins. For open-only, a line
        // is open while its qty exceeds what is used. For the DN-to-SI chain, that is the sum of
        // live `SI->DN` consumption rows; otherwise it is `consumed_qty`. For example, qty 10 with
        // 6 used keeps the document listed, and 10 with 10 drops it. Workflow-closed documents are
        // excluded either way.
        var filters =
            (typeFilter is null ? "" : "\n  AND d.doc_type = @Type")
            // No explicit type: scope to the families this caller may see.
            + (typeFilter is null && DocTypeRestricted(actor) ? "\n  AND d.doc_type = ANY(@VisibleDocTypes)" : "")
            + BranchScopeSql("d", actor)
            + (statusFilter is null ? "" : "\n  AND d.status = @Status")
            + (partyFilter is null ? "" : "\n  AND UPPER(p.code) = @PartyCode")
            + (currencyFilter is null ? "" : "\n  AND d.currency = @Currency")
            + (sourceFilter is null ? "" : "\n  AND UPPER(d.extra->>'source') = @Source")
            + (rcmOnlyFilter ? "\n  AND d.rcm_applied" : "")
            + (!serviceOrderId.HasValue ? "" : "\n  AND d.garage_job_id = @ServiceOrderId")
            // Talroria Garage quick-invoice list: SIs without a job card, marked
            // by a vehicle or a quick-invoice marker.
            + (quickInvoice == true ? "\n  AND d.doc_type = 'SI' AND (d.garage_vehicle_id IS NOT NULL OR "
                + Talroria.Edge.Api.Garage.GarageSql.QuickMarked("d") + ") AND d.garage_job_id IS NULL" : "")
            // Open-order filter: at least one non-deleted line with qty still
            // open (above consumed qty, or above what SIs already delivered for
            // the DN→SI chain), and the document not closed by its workflow.
            + (requireOpenLines ? @"
  AND EXISTS (
        SELECT 1
        FROM doc_line l
        WHERE l.doc_id = d.id
          AND NOT l.is_deleted
          @@OPENLINE@@
      )
  AND NOT COALESCE((d.extra->'wf'->>'closed')::boolean, false)".Replace(

                "@@OPENLINE@@", openForDelivery
                    ? "AND l.qty > COALESCE((SELECT SUM(dc.qty) FROM doc_line_consumption dc WHERE dc.source_line_id = l.id AND dc.relation = 'SI->DN' AND NOT dc.is_deleted), 0)"
                    : "AND l.qty > l.consumed_qty") : "");

        // Ordering ends on `d.id` so that rows tied on date and row version keep a stable order,
        // and OFFSET paging neither repeats nor skips rows. The flow-status placeholder is
        // replaced afterwards, only in this page SQL; the count query never contains it.
        var sql = baseSql + filters + """

            ORDER BY d.doc_date DESC, d.row_version DESC, d.id DESC
            LIMIT @Limit OFFSET @Offset
            """;

        // The SQ (quotation) row's flow state — `quote`
        // (nothing chained off it), or the severity of its WORST descendant
        // (revision states: pre-revision statuses beat the current one, so a
        // superseded quote never hides a cancelled revision).
        sql = sql.Replace("@@FLOW@@", QuotationRevisions.FlowStatusSql("d"));

        // One connection serves the page query, the count and the garage reference lookup in
        // sequence.
        await using var conn = await db.OpenConnectionAsync(ct);
        // Outstanding for an SI is its own receivable debits minus credits, less the net credits
        // posted against it, then divided by the fx rate (0 or null counts as 1) and rounded to
        // the currency's decimals (default 2). For example, 1000 posted, 400 received against it,
        // and rate 2 gives 300. PI mirrors this on payables. A negative offset is treated as 0.
        // Columns bind by position to the record constructor, so their order must follow it.
        var rows = await conn.QueryAsync<DocListRowDto>(new CommandDefinition(sql,
            new { CompanyId = companyId, Type = typeFilter, Status = statusFilter, PartyCode = partyFilter, Currency = currencyFilter, Source = sourceFilter, VisibleDocTypes = visibleDocTypes, AllowedBranchIds = allowedBranchIds, Limit = take, ServiceOrderId = serviceOrderId, Offset = Math.Max(offset ?? 0, 0) },
            cancellationToken: ct));

        // Talroria register totals: the same predicate WITHOUT
        // the page limit, returned as X-Total-Count.
        var countScalar = await conn.ExecuteScalarAsync<int>(new CommandDefinition(
            "SELECT COUNT(*)::int FROM doc d LEFT JOIN party p ON p.id = d.party_id WHERE d.company_id = @CompanyId AND NOT d.is_deleted" + filters,
            new { CompanyId = companyId, Type = typeFilter, Status = statusFilter, PartyCode = partyFilter, Currency = currencyFilter, Source = sourceFilter, VisibleDocTypes = visibleDocTypes, AllowedBranchIds = allowedBranchIds, ServiceOrderId = serviceOrderId },
            cancellationToken: ct));
        // The count ignores limit and offset and is written with invariant culture so clients can
        // parse it for paging.
        scope.SetResponseHeader("X-Total-Count", countScalar.ToString(CultureInfo.InvariantCulture));

        // The page gets its job card reference — one batched
        // aggregate for the whole page.
        var list = rows.AsList();
        // Garage references for the whole page are fetched in one call keyed by document id,
        // instead of one query per row.
        var garageRefs = await GarageDocRefs.ForDocsAsync(
            conn, companyId, list.Select(r => r.Id), ct);
        for (var i = 0; i < list.Count; i++)
        {
            // Rows with no garage reference keep the null `JobNo`, `Plate` and `RefVin` from the
            // SQL. Otherwise the immutable row is replaced through a `with` copy.
            var reference = GarageDocRefs.Of(garageRefs, list[i].Id);
            if (reference is not { JobNo: null, Plate: null, Vin: null })
                list[i] = list[i] with { JobNo = reference.JobNo, Plate = reference.Plate, RefVin = reference.Vin };
        }

        // Talroria Capital: withhold service-order money from non-billing users.
        if (!GarageAccess.CanSeePrices(actor))
        {
            // For callers without price access, service-order rows show a grand total of 0 and no
            // outstanding balance. Row count and the other columns are unchanged.
            for (var i = 0; i < list.Count; i++)
                if (ServiceOrderDocTypes.Contains(list[i].Type))
                    list[i] = list[i] with { GrandTotal = 0m, Outstanding = null };
        }
        // The page is returned as a list; the total comes separately in the `X-Total-Count`
        // header.
        return Results.Ok(list);
    }
}
