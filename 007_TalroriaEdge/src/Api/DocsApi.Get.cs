/*
 * Builds the read model for one stored document as a single HTTP result. The header row is loaded
 * first, and its type, status and branch then decide every later step: which feature gate and
 * permission checks apply, whether journal lines are rebuilt from JSON, whether an open balance or
 * insurance template is looked up, and whether prices are stripped. Lines are read next and, where
 * they came from job documents, enriched in place with approval state before being mapped to DTOs.
 * Payments, currency wording and vehicle details follow on the same open connection. The response
 * then goes out either priced or with money blanked.
 */
using System.Security.Claims;
using System.Text.Json.Nodes;
using Dapper;
using Npgsql;
using Talroria.Contracts;
using Talroria.Edge.Api.Garage;
using Talroria.Edge.Data;
using Talroria.Edge.Domain;
using Talroria.Edge.Domain.Garage;
using Talroria.Edge.Printing;
using Talroria.Edge.Security;

namespace Talroria.Edge.Api;

internal static partial class DocsApi
{
    /// <summary>
    /// Full document for one id: header, lines, payments and the particulars a
    /// printed document needs. Prices are withheld on job documents from users
    /// who may not see them.
    /// </summary>
    public static async Task<IResult> GetAsync(Guid id, IEntitlements ent, NpgsqlDataSource db, RequestScope scope, CancellationToken ct)
    {
        // Company and user come from the request scope before any query, so every read below can
        // be limited to this company; the actor may be null, which skips the document-permission
        // block further down.
        var companyId = await scope.CompanyIdAsync(ct);
        var actor = await scope.UserAsync(ct);
        await using var conn = await db.OpenConnectionAsync(ct);

        // Every join is LEFT, so a document with no party, branch, salesman or payment term still
        // returns one row with nulls in those columns. The job-centre join uses the linked job id,
        // or the document's own id when it is itself a JC. VehKm prefers a numeric odometerKm in
        // extra and otherwise falls back to the earliest live ODO_KM reading tied to this
        // document.
        const string headerSql = """
            SELECT d.id AS Id, d.branch_id AS BranchId,
                   d.doc_no AS DocNo, d.doc_type AS Type, d.doc_date::text AS Date,
                   d.status AS Status, d.amend_seq AS AmendSeq, d.party_id AS PartyId,
                   p.code AS PartyCode, p.name AS PartyName,
                   -- UAE VAT Art. 59 particulars. These party columns have always existed;
                   -- they were simply never projected, which is why every printed invoice
                   -- showed "TRN: —" and no customer address.
                   p.trn AS PartyTrn, p.name_ar AS PartyNameAr,
                   -- party.address is JSONB ({line1, city, emirate, country}), not text —
                   -- projecting the column raw would print '{"city": "Deira", ...}' onto a tax
                   -- invoice. Composed here from the same parts PartiesApi exposes, with empty
                   -- segments dropped so a partially-filled address still reads cleanly.
                   NULLIF(concat_ws(', ',
                     NULLIF(p.address->>'line1', ''),
                     NULLIF(p.address->>'city', ''),
                     NULLIF(p.address->>'emirate', ''),
                     NULLIF(p.address->>'country', '')
                   ), '') AS PartyAddress,
                   p.legal_name AS PartyLegalName,
                   b.code AS BranchCode, w.code AS WarehouseCode,
                   d.notes AS Notes,
                   d.supply_date::text AS SupplyDate, d.expected_date::text AS ExpectedDate, d.fx_rate AS FxRate,
                   d.payment_terms_days AS PaymentTermsDays, d.due_date::text AS DueDate,
                   d.extra->>'paymentTermCode' AS PaymentTermCode, pt.name AS PaymentTermName,
                   e.code AS SalesmanCode, e.name AS SalesmanName,
                   d.extra->>'supplierInvoiceNo' AS SupplierInvoiceNo,
                   d.extra->>'supplierInvoiceDate' AS SupplierInvoiceDate,
                   d.currency AS Currency, d.subtotal AS Subtotal, d.doc_discount AS DocDiscount,
                   d.taxable AS Taxable, d.vat_total AS VatTotal, d.rounding AS Rounding,
                   d.grand_total AS GrandTotal, d.ref_doc_id AS RefDocId,
                   COALESCE(NULLIF(d.extra->>'discountAfterTax', ''), '0')::numeric AS DiscountAfterTax,
                   NULLIF(d.extra->>'discountBeforeTaxPct', '')::numeric AS DiscountBeforeTaxPct,
                   NULLIF(d.extra->>'discountAfterTaxPct', '')::numeric AS DiscountAfterTaxPct,
                   d.lpo_no AS LpoNo, d.lpo_date::text AS LpoDate, d.location AS Location, d.manual_ref AS ManualRef,
                   NULLIF(d.extra->>'landedCost', '')::numeric AS LandedCost,
                   d.rcm_applied AS RcmApplied,
                   d.extra->>'rcmStatementEn' AS RcmStatementEn,
                   d.extra->>'rcmStatementAr' AS RcmStatementAr,
                   d.extra::text AS Extra,
                   -- Talroria Garage (TASK-1003 §A4): the vehicle, the job and the job's centre code.
                   d.garage_vehicle_id AS AssetId, d.garage_job_id AS ServiceOrderId,
                   so.doc_no AS ServiceOrderNo, jcd.code AS ServiceJobCenterCode,
                   -- Garage Pro: the car of the document (plate, make, model, VIN) and the km written on it
                   gv.plate_display AS VehPlate, gv.make AS VehMake, gv.model AS VehModel, gv.model_year::int AS VehYear,
                   gv.secondary_ref AS VehVin,
                   COALESCE(CASE WHEN jsonb_typeof(d.extra->'odometerKm') = 'number' THEN (d.extra->>'odometerKm')::numeric END,
                            (SELECT r.reading_value FROM garage_vehicle_reading r
                             WHERE r.doc_id = d.id AND r.reading_type = 'ODO_KM' AND NOT r.is_void AND NOT r.is_deleted
                             ORDER BY r.read_at LIMIT 1)) AS VehKm,
                   d.row_version AS RowVersion   -- Talroria Garage (TASK-1008d): read with the header, before the lines
            FROM doc d
            LEFT JOIN garage_vehicle gv ON gv.id = d.garage_vehicle_id AND gv.company_id = d.company_id
            LEFT JOIN party p ON p.id = d.party_id
            LEFT JOIN employee e ON e.id = d.salesman_id AND e.company_id = d.company_id AND NOT e.is_deleted
            LEFT JOIN branch b ON b.id = d.branch_id
            LEFT JOIN warehouse w ON w.id = d.warehouse_id
            LEFT JOIN payment_term pt ON pt.company_id = d.company_id
                 AND pt.code = d.extra->>'paymentTermCode'
                 AND NOT pt.is_deleted
            LEFT JOIN doc so ON so.id = d.garage_job_id AND so.company_id = d.company_id
            LEFT JOIN job_center jcd ON jcd.company_id = d.company_id AND NOT jcd.is_deleted
                 AND jcd.garage_job_id = COALESCE(d.garage_job_id, CASE WHEN d.doc_type = 'JC' THEN d.id END)
            WHERE d.id = @Id AND d.company_id = @CompanyId AND NOT d.is_deleted
            """;
        // A missing id, a soft-deleted row and a row owned by another company all come back null
        // here, so all three get the same not-found answer.
        var head = await conn.QuerySingleOrDefaultAsync<HeaderRow>(
            new CommandDefinition(headerSql, new { Id = id, CompanyId = companyId }, cancellationToken: ct));
        if (head == null)
            return ApiErrors.NotFound($"Document {id} not found.");

        // The feature gate depends on the document type, so it can only run once the header is
        // known.
        var gate = ApiErrors.FeatureGate(ent, FeatureFor(head.Type));
        if (gate != null)
            return gate;

        if (actor is not null)
        {
            var denied = RequireDocPermission(actor, head.Type, "view");
            if (denied != null)
            {
                if (!GarageCollect.MayStandIn(actor, head.Type, "view"))
                    return denied;
                var whyNot = await GarageCollect.WhyNotJobMoneyAsync(conn, null, companyId, id, ct);
                if (whyNot != null)
                    return GarageCollect.Refused(whyNot);
            }
        }

        // The branch check runs even when the actor is null, after the type-based checks.
        var branchDenied = RequireBranchAccess(actor, head.BranchId);
        if (branchDenied != null)
            return branchDenied;

        // The source document join repeats the company filter, so a referenced line from another
        // company gives null source fields instead of leaking its number or date.
        const string linesSql = """
            SELECT l.line_no AS LineNo, i.code AS ItemCode, l.description AS Description, l.qty AS Qty,
                   u.code AS Uom, l.rate AS Rate, l.disc_pct AS DiscPct, l.disc_amt AS DiscAmt,
                   t.code AS TaxCode, l.vat_amt AS VatAmt, l.line_total AS LineTotal,
                   -- Taxable amount and VAT rate per line (Art. 59). line_total is
                   -- VAT-INCLUSIVE in this schema — verified against posted rows
                   -- (1050 = 1000 + 50) — so taxable is the posted total less the posted VAT.
                   -- Derived HERE, from stored values, rather than re-deriving qty*rate in a
                   -- renderer where a float would drift from the figure the engine posted.
                   (l.line_total - l.vat_amt) AS Taxable, t.rate AS VatRate,
                   w.code AS WarehouseCode, r.code AS RackCode,
                   l.ref_line_id AS RefLineId, l.consumed_qty AS ConsumedQty, l.id AS Id,
                   l.extra->>'returnReasonCode' AS ReturnReasonCode,
                   l.extra->>'returnAction' AS ReturnAction,
                   rc.code AS RcmCategoryCode, l.rcm_taxable_value AS RcmTaxableValue,
                   l.extra->>'rcmStatementEn' AS RcmStatementEn,
                   l.extra->>'rcmStatementAr' AS RcmStatementAr,
                   l.discount_rule_id AS DiscountRuleId, dr.code AS DiscountRuleCode,
                   dr.name AS DiscountRuleName,
                   l.extra->>'discountDetailId' AS DiscountDetailId,
                   l.extra->>'discountReason' AS DiscountReason,
                   l.extra::text AS Extra,
                   l.serial_nos AS SerialNos,
                   sd.doc_no AS SourceDocNo, sd.doc_type AS SourceDocType, sd.doc_date::text AS SourceDocDate,
                   sl.line_no AS SourceLineNo, sd.lpo_no AS SourceLpoNo,
                   sd.lpo_date::text AS SourceLpoDate, sd.location AS SourceLocation,
                   l.batch_no AS BatchNo, l.expiry_date::text AS ExpiryDate,
                   -- Stable line identity across amends (TASK-1001b); a legacy row's id stands in.
                   COALESCE(l.garage_line_key, l.id) AS LineKey,
                   -- Talroria Garage (TASK-1005b): the job a JC/AWV source line belongs to.
                   CASE WHEN sd.doc_type IN ('JC', 'AWV') THEN COALESCE(sd.garage_job_id, sd.id) END AS SourceJobId,
                   NULLIF(l.extra->>'jobCenterCode', '') AS JobCenterCode,   -- Talroria Garage: a purchase line's job
                   l.manual_cost AS ManualCost   -- Talroria Garage (9044): internal manual cost; only handed out below for a JC/AWV line to a user who may see costs
            FROM doc_line l
            LEFT JOIN item i      ON i.id = l.item_id
            LEFT JOIN uom u       ON u.id = l.uom_id
            LEFT JOIN tax_code t  ON t.id = l.tax_code_id
            LEFT JOIN warehouse w ON w.id = l.warehouse_id
            LEFT JOIN rack r      ON r.id = l.rack_id
            LEFT JOIN rcm_category rc ON rc.id = l.rcm_category_id
            LEFT JOIN discount_rule dr ON dr.id = l.discount_rule_id AND NOT dr.is_deleted
            LEFT JOIN doc_line sl ON sl.id = l.ref_line_id AND NOT sl.is_deleted
            LEFT JOIN doc sd      ON sd.id = sl.doc_id AND sd.company_id = @CompanyId AND NOT sd.is_deleted
            WHERE l.doc_id = @Id AND NOT l.is_deleted
            ORDER BY l.line_no
            """;
        // The rows are materialised as a list because the loop below writes revision and origin
        // back onto these same objects before they are mapped.
        var lineRows = (await conn.QueryAsync<DocLineRow>(
            new CommandDefinition(linesSql, new { Id = id, CompanyId = companyId }, cancellationToken: ct))).AsList();

        // Only lines whose source is a JC or AWV document carry a SourceJobId, so approval state
        // is loaded once for the distinct jobs among them.
        var fromJobs = lineRows.Where(l => l.SourceJobId.HasValue).ToList();
        if (fromJobs.Count > 0)
        {
            var states = await ServiceApprovalReader.LoadManyAsync(conn, null, companyId,
                fromJobs.Select(l => l.SourceJobId!.Value).Distinct().ToArray(), ct);
            foreach (var row in fromJobs)
            {
                // A job with no loaded state, or a line whose key matches no state entry, keeps
                // null revision and origin instead of failing the read.
                if (!states.TryGetValue(row.SourceJobId!.Value, out var jobStates))
                    continue;
                // Matching uses LineKey, which stays stable across amends, and not the line id. A
                // legacy line with no key falls back to its own id.
                var state = jobStates.FirstOrDefault(s => s.Line.LineKey == row.LineKey);
                if (state is null)
                    continue;
                row.SourceRevisionNo = state.RevisionNo;
                row.SourceOrigin = state.Origin;
            }
        }

        // Each line is mapped with the header and actor, so per-line visibility such as manual
        // cost can depend on both.
        var lines = lineRows.Select(r => ToLineDto(head, actor, r)).ToList();
        // Journal-style types that stored no lines get lines rebuilt from the header's extra JSON.
        // A JV with real rows keeps those rows.
        if (lines.Count == 0 && head.Type is "JV" or "EXP" or "CONTRA")
            lines = JournalLinesFromExtra(head.Extra);

        const string paymentsSql = """
            SELECT pay.mode AS Mode, pay.amount AS Amount, pay.ref_no AS RefNo,
                   pm.code AS ModeCode, pm.name AS ModeName
            FROM doc_payment pay
            LEFT JOIN payment_mode pm ON pm.id = pay.mode_id
            WHERE pay.doc_id = @Id AND NOT pay.is_deleted
            """;
        // Payments are filtered by document id alone and have no ORDER BY, so their order here is
        // not fixed by the query.
        var payments = (await conn.QueryAsync<DocPaymentDto>(
            new CommandDefinition(paymentsSql, new { Id = id }, cancellationToken: ct))).AsList();

        // Delivery references take only sources of type DN, while source references take every
        // line's source number.
        var deliveryRefs = CompactRefs(lineRows.Where(l => l.SourceDocType == "DN").Select(l => l.SourceDocNo));
        var sourceRefs = CompactRefs(lineRows.Select(l => l.SourceDocNo));
        // Each payment reads as its mode name, else the mode code, else the raw mode, then the
        // amount with two decimals, joined by " / ". For example, a cash payment of 1050 shows its
        // name followed by 1,050.00 in an en-US culture.
        var paymentSummary = string.Join(" / ", payments.Select(p => $"{p.ModeName ?? p.ModeCode ?? p.Mode} {p.Amount:N2}"));
        // Lines linked to a discount rule contribute its name, or its code when the name is null.
        var discountSummary = string.Join(" / ", lineRows.Where(l => l.DiscountRuleId.HasValue).Select(l => l.DiscountRuleName ?? l.DiscountRuleCode));

        const string currencySql = """
            SELECT unit_name AS UnitName, unit_name_plural AS UnitNamePlural,
                   unit_name_ar AS UnitNameAr, subunit_name AS SubunitName,
                   subunit_name_plural AS SubunitNamePlural, subunit_name_ar AS SubunitNameAr,
                   subunit_ratio AS SubunitRatio
            FROM currency WHERE code = @Code AND NOT is_deleted
            """;
        // When no live currency row matches, this is null and every word field below falls back to
        // null.
        var words = await conn.QuerySingleOrDefaultAsync<MoneyWordsRow>(
            new CommandDefinition(currencySql, new { Code = head.Currency }, cancellationToken: ct));
        // A missing currency row or a ratio of zero or less both fall back to 100 subunits. For
        // example, a stored ratio of 0 gives 100, while a stored 1000 is kept.
        var currencyWords = new MoneyWordsCurrency(head.Currency,
            words?.UnitName, words?.UnitNamePlural, words?.UnitNameAr,
            words?.SubunitName, words?.SubunitNamePlural, words?.SubunitNameAr,
            words?.SubunitRatio > 0 ? words.SubunitRatio : 100);
        var wordsStyle = await TemplatePayload.AmountWordsStyleAsync(conn, companyId, ct);
        // Voucher allocations are read from references held in the header's extra JSON.
        var allocations = await ReadVoucherAllocationsAsync(conn, companyId, head.Extra, ct);

        // The candidates go in order of preference: term name, then term code, then a day count.
        // With 30 days and no matching term row the third reads "30 days". Zero or null days give
        // an empty string.
        var paymentTerm = FirstFilled(new[]
        {
            head.PaymentTermName,
            head.PaymentTermCode,
            head.PaymentTermsDays > 0 ? $"{head.PaymentTermsDays} days" : ""
        });

        // Job documents (ServiceOrderDocTypes) go back early for users who may not see prices.
        // Every money figure is zeroed, lines go through WithoutPrices, and payments, amounts in
        // words, the payment and discount summaries, allocations, landed cost and open balance are
        // left out. A field added to the full response below must be added here too, blanked if it
        // carries money.
        if (ServiceOrderDocTypes.Contains(head.Type) && !GarageAccess.CanSeePrices(actor))
        {
            // Lines pass through the same price-stripping step, so per-line money is removed here
            // as well as in the header figures.
            var hiddenLines = lines.Select(WithoutPrices).ToList();
            // The vehicle is still loaded for hidden documents, because plate and odometer carry
            // no price.
            var hiddenVehicle = await DocVehicleAsync(conn, companyId, head, ct);
            // The true flag, where the full response passes false, marks this as the price-hidden
            // variant. Insurance template, open balance and the discount view slots are passed as
            // null or zero.
            return Results.Ok(new DocDetailDto(
                head.Id, head.DocNo, head.Type, head.Date, head.Status, head.AmendSeq,
                head.PartyId, head.PartyCode, head.PartyName, head.Currency,
                0m, 0m, 0m, 0m, 0m, 0m,
                head.RefDocId, head.LpoNo, head.LpoDate, head.Location,
                hiddenLines, new List<DocPaymentDto>(), null,
                head.RcmApplied, head.RcmStatementEn, head.RcmStatementAr,
                head.PartyTrn, head.PartyNameAr, head.PartyAddress, head.PartyLegalName,
                head.Notes, head.SupplyDate, head.ExpectedDate, head.FxRate,
                "", "", WithoutMoneyKeys(head.Extra),
                head.PaymentTermsDays, head.DueDate, head.PaymentTermCode, paymentTerm,
                head.SalesmanCode, head.SalesmanName,
                deliveryRefs, sourceRefs, "", "",
                head.SupplierInvoiceNo, head.SupplierInvoiceDate,
                head.BranchCode, head.WarehouseCode, null,
                head.AssetId, head.ServiceOrderId, head.ServiceOrderNo, head.ServiceJobCenterCode,
                true, head.RowVersion, null, hiddenVehicle,
                null, null, 0m, null, null, 0m, 0m,
                head.ManualRef));
        }

        // Item2 of the interpreted discount is the total that both the amount in words and the
        // open balance use. Item1 is handed to the response alongside it.
        var discountView = DocDiscountMath.Interpret(head.GrandTotal, head.DiscountAfterTax, head.Extra, head.Status);
        (decimal, decimal?)? open = head.Type is "SI" or "PI" && head.Status is "SUBMITTED" or "AMENDED"
            ? await OpenBalanceAsync(conn, head.Id, head.Type, discountView.Item2, payments.Sum(p => p.Amount), head.FxRate, ct)
            : null;
        // Only sales invoices are looked up for an insurance print template; every other type gets
        // null.
        Guid? insuranceTemplateId = head.Type == "SI"
            ? await GarageInsurancePrint.TemplateIdForAsync(conn, companyId, head.Id, ct)
            : null;
        // The priced path loads the vehicle only after every gate and the hidden-price return have
        // passed.
        var vehicle = await DocVehicleAsync(conn, companyId, head, ct);

        // Money figures come straight from the stored header, and the words are built from the
        // discount-adjusted total rather than GrandTotal. The extra JSON is returned whole, unlike
        // in the hidden variant.
        return Results.Ok(new DocDetailDto(
            head.Id, head.DocNo, head.Type, head.Date, head.Status, head.AmendSeq,
            head.PartyId, head.PartyCode, head.PartyName, head.Currency,
            head.Subtotal, head.DocDiscount, head.Taxable, head.VatTotal, head.Rounding, head.GrandTotal,
            head.RefDocId, head.LpoNo, head.LpoDate, head.Location,
            lines, payments, head.LandedCost,
            head.RcmApplied, head.RcmStatementEn, head.RcmStatementAr,
            head.PartyTrn, head.PartyNameAr, head.PartyAddress, head.PartyLegalName,
            head.Notes, head.SupplyDate, head.ExpectedDate, head.FxRate,
            AmountInWords.English(discountView.Item2, currencyWords, wordsStyle),
            AmountInWords.Arabic(discountView.Item2, currencyWords),
            head.Extra,
            head.PaymentTermsDays, head.DueDate, head.PaymentTermCode, paymentTerm,
            head.SalesmanCode, head.SalesmanName,
            deliveryRefs, sourceRefs, paymentSummary, discountSummary,
            head.SupplierInvoiceNo, head.SupplierInvoiceDate,
            head.BranchCode, head.WarehouseCode, allocations,
            head.AssetId, head.ServiceOrderId, head.ServiceOrderNo, head.ServiceJobCenterCode,
            false, head.RowVersion, insuranceTemplateId, vehicle,
            open?.Item1, open?.Item2,
            head.DiscountAfterTax, head.DiscountBeforeTaxPct, head.DiscountAfterTaxPct,
            discountView.Item2, discountView.Item1,
            head.ManualRef));
    }

    /// <summary>The header's extra JSON without its discount and landed-cost figures.</summary>
    private static string? WithoutMoneyKeys(string? extra)
    {
        // Null or empty input, or JSON whose root is not an object, is returned unchanged.
        if (string.IsNullOrEmpty(extra) || JsonNode.Parse(extra) is not JsonObject obj)
            return extra;
        // Only these four keys go. Removing a key that is absent does nothing, so partial extras
        // are fine.
        foreach (var key in new[] { "discountAfterTax", "discountBeforeTaxPct", "discountAfterTaxPct", "landedCost" })
            obj.Remove(key);
        // The result is re-serialised from the parsed node, so key spacing may differ from the
        // stored text even when nothing was removed.
        return obj.ToJsonString();
    }
}
