using Dapper;
using Microsoft.AspNetCore.Http;
using Npgsql;
using Talroria.Contracts;
using Talroria.Edge.Api.Garage;
using Talroria.Edge.Security;

namespace Talroria.Edge.Api;

internal static partial class DocsApi
{
    internal const int OrderRefMaxLength = 50;

    /// <summary>
    /// A type can be saved as a draft when it belongs to any of the listed families.
    /// </summary>
    private static bool CanSaveDraft(string docType) =>
        ItemDocTypes.Contains(docType)
        || VoucherDocTypes.Contains(docType)
        || JournalDocTypes.Contains(docType)
        || AdvanceDocTypes.Contains(docType)
        || ContraDocTypes.Contains(docType)
        || InventoryDocTypes.Contains(docType)
        || AssetPurchaseDocTypes.Contains(docType);

    // Data-entry list for the app — doc_type is optional, omitted means all
    // visible types. Filters (status/party/currency/openOnly) layer on top.
    public static async Task<IResult> ListAsync(
        string? type, string? status, int? limit, string? partyCode, string? currency,
        bool? openOnly, string? source, bool? rcmOnly, IEntitlements ent,
        NpgsqlDataSource db, RequestScope scope, CancellationToken ct,
        Guid? serviceOrderId = null, bool? quickInvoice = null)
    {
        // The quick-invoice view keeps only SI rows that are tied to a vehicle or carry the quick
        // mark and have no job attached. Because it is a Garage view, the Garage feature is
        // required even when no type is given.
        bool quickOnly = quickInvoice ?? false;
        if (quickOnly)
        {
            IResult? quickGate = ApiErrors.FeatureGate(ent, Feature.Garage);
            if (quickGate is not null) return quickGate;
        }

        string? typeFilter = null;
        if (!string.IsNullOrWhiteSpace(type))
        {
            // The type is normalised before gating, so "si " and "SI" both map to Feature.Sales
            // and both bind as SI in the query.
            typeFilter = type.Trim().ToUpperInvariant();
            IResult? typeGate = ApiErrors.FeatureGate(ent, FeatureFor(typeFilter));
            if (typeGate is not null) return typeGate;
        }

        string? statusFilter = null;
        if (!string.IsNullOrWhiteSpace(status))
        {
            statusFilter = status.Trim().ToUpperInvariant();
            // Only the four stored statuses are accepted. Any other value is rejected instead of
            // silently returning an empty list.
            if (statusFilter is not ("DRAFT" or "SUBMITTED" or "AMENDED" or "CANCELLED"))
                return ApiErrors.Validation("status must be DRAFT, SUBMITTED, AMENDED or CANCELLED.");
        }

        // The party and source filters are compared against UPPER() of the column, so the values
        // bound here must already be upper case.
        string? partyFilter = NormalizeCodeOrNull(partyCode);
        string? currencyFilter = NullIfBlank(currency)?.ToUpperInvariant();
        // Only the length is checked here, so any three characters pass, and the value is
        // upper-cased to match the stored codes.
        if (currencyFilter is not null && currencyFilter.Length != 3)
            return ApiErrors.Validation("currency must be a 3-letter ISO code.");
        bool requireOpenLines = openOnly ?? false;
        string? sourceFilter = NullIfBlank(source)?.ToUpperInvariant();
        bool rcmOnlyFilter = rcmOnly ?? false;
        // A missing limit defaults to 50 rows and any value is kept in the range 1 to 500. For
        // example, 0 becomes 1 and 10000 becomes 500.
        int take = Math.Clamp(limit ?? 50, 1, 500);

        Guid companyId = await scope.CompanyIdAsync(ct);
        TalroriaUser? actor = await scope.UserAsync(ct);
        // The per-type view permission check runs only when there is a signed-in actor and a type
        // filter. The no-type path is limited later by VisibleDocTypes instead.
        if (actor is not null && typeFilter is not null)
        {
            IResult? viewDeny = RequireDocPermission(actor, typeFilter, "view");
            if (viewDeny is not null) return viewDeny;
        }

        // Visible types are computed only when no single type was asked for. With an explicit
        // type, the view permission check above has already covered it.
        string[] visibleDocTypes = typeFilter is null ? VisibleDocTypes(actor, null) : Array.Empty<string>();
        // If a restricted actor can see no document type at all, the method returns an empty list
        // without querying. Running the query with an empty ANY array would give the same result
        // at the cost of a round trip.
        if (typeFilter is null && DocTypeRestricted(actor) && visibleDocTypes.Length == 0)
            return Results.Ok(new List<DocListRowDto>());
        Guid[] allowedBranchIds = AllowedBranchIds(actor);

        const string baseSql = """
            SELECT d.id AS Id, d.doc_no AS DocNo, d.doc_type AS Type, d.doc_date::text AS Date,
                   p.code AS PartyCode, p.name AS PartyName, d.grand_total AS GrandTotal,
                   d.status AS Status, d.currency AS Currency, d.extra->>'flowStatus' AS FlowStatus,
                   -- owner request 2026-10-26: a receipt / advance shows the LPO of the invoice (or job) it is for when it has none of its own
                   CASE WHEN d.doc_type IN ('RV', 'ADR') THEN COALESCE(NULLIF(btrim(d.lpo_no), ''), NULLIF(btrim(sd.lpo_no), ''), NULLIF(btrim(jr.lpo_no), '')) ELSE d.lpo_no END AS LpoNo,
                   CASE WHEN d.doc_type IN ('RV', 'ADR') AND NULLIF(btrim(d.lpo_no), '') IS NULL
                        THEN COALESCE(sd.lpo_date, jr.lpo_date)::text ELSE d.lpo_date::text END AS LpoDate,
                   d.location AS Location,
                   d.due_date::text AS DueDate,
                   -- Unsettled AR (SI) / AP (PI) balance — same expression as the aging report
                   -- (ReportsApi): grand_total minus knock-offs referencing this doc on the control
                   -- account. Null for doc types that carry no receivable/payable.
                   CASE
                     WHEN d.doc_type = 'SI' THEN COALESCE((SELECT SUM(g0.debit - g0.credit) FROM gl_entry g0 JOIN account a0 ON a0.id = g0.account_id WHERE g0.doc_id = d.id AND a0.account_type = 'Receivable' AND NOT g0.is_deleted), 0) - COALESCE((
                       SELECT SUM(g.credit - g.debit) FROM gl_entry g JOIN account a ON a.id = g.account_id
                       WHERE g.against_doc_id = d.id AND a.account_type = 'Receivable' AND NOT g.is_deleted), 0)
                     WHEN d.doc_type = 'PI' THEN COALESCE((SELECT SUM(g0.credit - g0.debit) FROM gl_entry g0 JOIN account a0 ON a0.id = g0.account_id WHERE g0.doc_id = d.id AND a0.account_type = 'Payable' AND NOT g0.is_deleted), 0) - COALESCE((
                       SELECT SUM(g.debit - g.credit) FROM gl_entry g JOIN account a ON a.id = g.account_id
                       WHERE g.against_doc_id = d.id AND a.account_type = 'Payable' AND NOT g.is_deleted), 0)
                     ELSE NULL
                   END AS Outstanding,
                   CASE WHEN d.doc_type IN ('SI','PI') AND d.status IN ('SUBMITTED','AMENDED')
                        THEN GREATEST(talroria_local_today() - COALESCE(d.due_date, d.doc_date), 0) ELSE 0 END AS DaysOverdue,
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
                        AND si.doc_type = 'SI' AND si.status IN ('SUBMITTED', 'AMENDED') AND NOT si.is_deleted) END AS Invoiced   -- (keep last)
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
        // Each optional filter adds one AND clause, and every clause that runs binds a parameter
        // from the object below. When no type is given and the actor is restricted, the list is
        // narrowed to VisibleDocTypes. Branch scope is applied on every path.
        string sql = baseSql
            + (typeFilter is null ? "" : "\n  AND d.doc_type = @Type")
            + (typeFilter is null && DocTypeRestricted(actor) ? "\n  AND d.doc_type = ANY(@VisibleDocTypes)" : "")
            + BranchScopeSql("d", actor)
            + (statusFilter is null ? "" : "\n  AND d.status = @Status")
            + (partyFilter is null ? "" : "\n  AND UPPER(p.code) = @PartyCode")
            + (currencyFilter is null ? "" : "\n  AND d.currency = @Currency")
            + (sourceFilter is null ? "" : "\n  AND UPPER(d.extra->>'source') = @Source")
            + (rcmOnlyFilter ? "\n  AND d.rcm_applied" : "")
            + (serviceOrderId is null ? "" : "\n  AND d.garage_job_id = @ServiceOrderId")
            + (quickOnly
                ? "\n  AND d.doc_type = 'SI' AND (d.garage_vehicle_id IS NOT NULL OR "
                  + GarageSql.QuickMarked("d") + ") AND d.garage_job_id IS NULL"
                : "")
            + (requireOpenLines
                ? "\n  AND EXISTS (SELECT 1 FROM doc_line l WHERE l.doc_id = d.id AND NOT l.is_deleted AND l.qty > l.consumed_qty)"
                : "")
            + "\nORDER BY d.doc_date DESC, d.row_version DESC\nLIMIT @Limit";

        await using NpgsqlConnection conn = await db.OpenConnectionAsync(ct);
        // Dapper maps columns by position onto the positional DocListRowDto record, so the SELECT
        // above must keep the same column order as the record's constructor.
        List<DocListRowDto> rows = (await conn.QueryAsync<DocListRowDto>(new CommandDefinition(
            sql,
            new
            {
                CompanyId = companyId,
                Type = typeFilter,
                Status = statusFilter,
                PartyCode = partyFilter,
                Currency = currencyFilter,
                Source = sourceFilter,
                VisibleDocTypes = visibleDocTypes,
                AllowedBranchIds = allowedBranchIds,
                Limit = take,
                ServiceOrderId = serviceOrderId,
            },
            cancellationToken: ct))).AsList();

        // Staff who may not see prices get the service-order rows without amounts.
        if (!GarageAccess.CanSeePrices(actor))
        {
            // Service-order rows are masked in place and all other rows are kept as they are.
            // GrandTotal becomes 0 and Outstanding becomes null, so the amount reads as hidden
            // rather than as a zero balance.
            for (int idx = 0; idx < rows.Count; idx++)
            {
                if (ServiceOrderDocTypes.Contains(rows[idx].Type))
                    rows[idx] = rows[idx] with { GrandTotal = 0m, Outstanding = null };
            }
        }
        return Results.Ok(rows);
    }
}
