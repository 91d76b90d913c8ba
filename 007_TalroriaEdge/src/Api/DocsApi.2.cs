/*
 * Loads one business document for display or printing and returns it as a single detail object, or
 * an error result. The request's company and user are resolved first. The header is read next, and
 * licence, document permission and branch access are all checked before any line, payment or
 * currency data is loaded. Lines are enriched with their source job's approval state, and
 * journal-type documents fall back to rows kept in the header's extra bag. Printable summaries
 * (references, payments, discounts, amount in words) are derived from those same rows. Users
 * barred from prices on service-order types get the same shape with all money stripped.
 */
using Dapper;
using Npgsql;
using Talroria.Edge.Domain;
using Talroria.Contracts;
using Talroria.Edge.Database;
using Talroria.Edge.Garage;
using Talroria.Edge.Domain.Garage;
using Talroria.Edge.Printing;
using Talroria.Edge.Security;
using Talroria.Edge.Services;

namespace Talroria.Edge.Api;

internal static partial class DocsApi
{
    /// <summary>
    /// Every outcome is an IResult: a not-found or gate result from the checks, or 200 with one of
    /// two detail shapes. The cancellation token is threaded through every query and helper call.
    /// </summary>
    public static async Task<IResult> GetAsync(Guid id, IEntitlements ent, NpgsqlDataSource db, RequestScope scope, CancellationToken ct)
    {
        // Every query below is scoped to this company. The header's WHERE clause and the
        // source-document join both filter on it, so an id from another company reads exactly like
        // a missing or deleted one.
        var companyId = await scope.CompanyIdAsync(ct);
        HeaderRow? head;
        // The user may be null. Then the per-document permission block is skipped, and null still
        // flows into the branch check and the cost and price visibility checks.
        TalroriaUser? actor = await scope.UserAsync(ct);
        // One connection serves every read. The await using block disposes it on every path,
        // including the early error returns inside it.
        await using (var conn = await db.OpenConnectionAsync(ct))
        {
            // All joins are left joins, so a missing party, branch, term, salesman, job or vehicle
            // leaves those columns null instead of dropping the document. For example, an address
            // with only city "Dubai" and country "AE" becomes "Dubai, AE", and one with all parts
            // empty becomes null through the outer NULLIF. A JC document matches its job centre
            // through its own id. DiscountAfterTax falls back to 0 when absent or blank, while
            // both discount percentages stay null.
            head = await conn.QuerySingleOrDefaultAsync<HeaderRow>(new CommandDefinition(
                """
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
                       NULLIF(btrim(d.extra->>'manualNo'), '') AS ManualRefNo,
                       NULLIF(btrim(d.extra->>'contactPerson'), '') AS ContactPerson,
                       NULLIF(btrim(d.extra->>'contactPhone'), '') AS ContactPhone,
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
                """,
                new { Id = id, CompanyId = companyId }, cancellationToken: ct));
            // QuerySingleOrDefault gives null when no live row matches both id and company; that
            // case ends the request before any gate runs.
            if (head is null) return ApiErrors.NotFound($"Document {id} not found.");
            // The licence check comes first and depends only on the document type, so an
            // unlicensed type is refused even for a user with full permissions.
            var gated = ApiErrors.FeatureGate(ent, FeatureFor(head.Type));
            if (gated is not null) return gated;
            if (actor is not null)
            {
                var gate = RequireDocPermission(actor, head.Type, "view");
                if (gate is not null)
                {
                    if (!Garage.GarageCollect.MayStandIn(actor, head.Type, "view")) return gate;
                    var why = await Garage.GarageCollect.WhyNotJobMoneyAsync(conn, null, companyId, id, ct);
                    if (why is not null) return Garage.GarageCollect.Refused(why);
                }
            }
            // The branch narrowing applies to the header read too.
            var denied = RequireBranchAccess(actor, head.BranchId);
            if (denied is not null) return denied;

            // Lines come back in line_no order, and every later summary keeps that order. The
            // source line and its document are joined so each line can name what it was drawn
            // from. SourceJobId is set only when that source is a JC or AWV, using its job id or,
            // for a job document itself, its own id.
            var lineRows = (await conn.QueryAsync<DocLineRow>(new CommandDefinition(
                """
                SELECT l.line_no AS LineNo, i.code AS ItemCode, l.description AS Description, i.name AS ItemName, l.qty AS Qty,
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
                """,
                new { Id = id, CompanyId = companyId }, cancellationToken: ct))).AsList();

            // Talroria Garage TASK-1006: a job-funded line carries its SOURCE job's approval state.
            var fromJobs = lineRows.Where(l => l.SourceJobId is not null).ToList();
            // Approval states are loaded in one batch for the distinct source jobs. For example,
            // five lines drawn from two jobs cause a single lookup with two ids. Documents with no
            // job-funded lines skip the call.
            if (fromJobs.Count > 0)
            {
                var states = await ServiceApprovalReader.LoadManyAsync(
                    conn, null, companyId, fromJobs.Select(l => l.SourceJobId!.Value).Distinct().ToArray(), ct);
                foreach (var l in fromJobs)
                    if (states.TryGetValue(l.SourceJobId!.Value, out var rows))
                    {
                        // The match is on RefLineId, the source line's id. A line with no matching
                        // state row keeps null revision and origin.
                        var row = rows.FirstOrDefault(x => x.LineId == l.RefLineId);
                        if (row is not null)
                        {
                            // This mutates the row objects in lineRows, so it must finish before
                            // the DTO projection below reads them.
                            l.SourceRevisionNo = row.RevisionNo;
                            l.SourceOrigin = row.Origin;
                        }
                    }
            }

            // The projection copies every row into the immutable DTO. SourceDocRef is built only
            // when a source document number was joined, and then it relies on that document's
            // type, date and line number being present too. Manual cost passes through the cost
            // visibility check with the user.
            var lines = lineRows.Select(r => new DocLineDto(r.LineNo, r.ItemCode, r.Description, r.ItemName, r.Qty, r.Uom,
                r.Rate, r.DiscPct, r.DiscAmt, r.TaxCode, r.VatAmt, r.LineTotal,
                r.Taxable, r.VatRate,
                r.WarehouseCode, r.RackCode,
                r.RefLineId, r.ConsumedQty,
                r.ReturnReasonCode, r.ReturnAction,
                r.RcmCategoryCode, r.RcmTaxableValue, r.RcmStatementEn, r.RcmStatementAr,
                r.DiscountRuleId, r.DiscountRuleCode, r.DiscountRuleName, r.DiscountDetailId, r.DiscountReason,
                // The parsed extra bag (camelCase). OPTIONAL — only when a deployment has stamped
                // an engine-local key (invoiceReference, taxFreeReason, ...); else null/absent.
                string.IsNullOrWhiteSpace(r.Extra) || r.Extra == "{}" ? null : System.Text.Json.Nodes.JsonNode.Parse(r.Extra),
                r.Id,
                // Serial numbers recorded against this line, capacity order. Only the serial
                // cost allocation (SERIAL_DIRECT) writes non-empty lists — for other methods
                // the column holds empty arrays, so this comes out empty and the client prints
                // its usual "Sr No:" blank line.
                SerialNumbers.Read(r.SerialNos),
                r.SourceDocNo is null ? null : new SourceDocRef(r.SourceDocNo, r.SourceDocType!,
                    DateOnly.Parse(r.SourceDocDate!), r.SourceLineNo!.Value,
                    r.SourceLpoNo, r.SourceLpoDate is null ? null : DateOnly.Parse(r.SourceLpoDate), r.SourceLocation),
                r.BatchNo, r.ExpiryDate is null ? null : DateOnly.Parse(r.ExpiryDate), r.LineKey,
                r.SourceJobId, r.SourceRevisionNo, r.SourceOrigin,
                r.JobCenterCode,
                // NULL where the ROLE may not see margins, not just where no cost was recorded.
                Garage.GarageAccess.CanSeeCost(actor, r.ManualCost))).ToList();
            // No item lines is not the same as no printable body: a journal voucher, an expense
            // and a contra carry their body as journal rows in the header's extra bag.
            if (lines.Count == 0 && head.Type is "JV" or "EXP" or "CONTRA")
                lines = JournalLinesFromExtra(head.Extra);

            // Payments are read by document id alone. They feed the payment summary, the received
            // total used for the open balance, and the full view; the restricted view drops them.
            var payments = (await conn.QueryAsync<DocPaymentDto>(new CommandDefinition(
                """
                SELECT pay.mode AS Mode, pay.amount AS Amount, pay.ref_no AS RefNo,
                       pm.code AS ModeCode, pm.name AS ModeName
                FROM doc_payment pay
                LEFT JOIN payment_mode pm ON pm.id = pay.mode_id
                WHERE pay.doc_id = @Id AND NOT pay.is_deleted
                """,
                new { Id = id }, cancellationToken: ct))).AsList();

            // The printed voucher needs both sides of the trade: Delivered or Fulfilled names this
            // document, and Source Doc is where its commercial terms came from. Read from the same
            // rows used to render the lines, so every copy prints one consistent reference set.
            string deliveryRefs = CompactRefs(lineRows.Where(r => r.SourceDocType is "DO" or "STD").Select(r => r.SourceDocNo));
            // Unlike deliveryRefs, which uses only DO and STD sources, this takes every line's
            // source number, including nulls from lines with no source, and leaves the handling to
            // CompactRefs.
            string sourceRefs = CompactRefs(lineRows.Select(r => r.SourceDocNo));
            // Each payment prints as its mode name, or the raw mode when no name is joined, plus
            // the amount to two decimals. For example, Cash 100 and an unnamed CARD payment of
            // 50.5 give "Cash 100.00 / CARD 50.50". No payments gives an empty string.
            string paymentSummary = string.Join(" / ", payments.Select(p => p.ModeName is null ? $"{p.Mode} {p.Amount:0.00}" : $"{p.ModeName} {p.Amount:0.00}"));
            // The cheque block lives in the raw header bag, so the structured `payments` array
            // above never carries it; the payment summary folds it in.
            if (ChequeDetails.Describe(head.Extra) is { } chequeLine) paymentSummary = paymentSummary + " - " + chequeLine;
            string discountSummary = string.Join(" / ", lineRows
                .Where(r => r.DiscountRuleId is not null || !string.IsNullOrWhiteSpace(r.DiscountReason) || !string.IsNullOrWhiteSpace(r.DiscountDetailId))
                .Select(r => $"{r.LineNo}: {r.DiscountRuleCode ?? ""} {r.DiscountRuleName ?? ""} {r.DiscountReason ?? ""}".Trim()));
            // An unknown or deleted currency code gives null here, and every word field below then
            // becomes null.
            var currencyWords = await conn.QuerySingleOrDefaultAsync<MoneyWordsRow>(new CommandDefinition(
                """
                SELECT unit_name AS UnitName, unit_name_plural AS UnitNamePlural,
                       unit_name_ar AS UnitNameAr, subunit_name AS SubunitName,
                       subunit_name_plural AS SubunitNamePlural, subunit_name_ar AS SubunitNameAr,
                       subunit_ratio AS SubunitRatio
                FROM currency WHERE code = @Code AND NOT is_deleted
                """, new { Code = head.Currency }, cancellationToken: ct));
            // The subunit ratio falls back to 100 whenever it is missing or not positive. For
            // example, 1000 is kept, while 0 or a null row gives 100. The lifted comparison is
            // false for null, so SubunitRatio is only dereferenced when the row exists.
            var amountWords = new MoneyWordsCurrency(head.Currency,
                currencyWords?.UnitName, currencyWords?.UnitNamePlural, currencyWords?.UnitNameAr,
                currencyWords?.SubunitName, currencyWords?.SubunitNamePlural, currencyWords?.SubunitNameAr,
                currencyWords?.SubunitRatio > 0 ? currencyWords.SubunitRatio : 100);
            // The style feeds only the English wording; the Arabic call below does not take it.
            var wordsStyle = await TemplatePayload.AmountWordsStyleAsync(conn, companyId, ct);
            // Allocations are read from the header's extra bag for every document type, but only
            // the full view carries them.
            var allocations = await ReadVoucherAllocationsAsync(conn, companyId, head.Extra, ct);
            // Talroria Garage: a service-order document shown to a user who may not see prices
            // carries no commercial money — the line prices and every total are stripped.
            if (ServiceOrderDocTypes.Contains(head.Type) && !Garage.GarageAccess.CanSeePrices(actor))
            {
                // Quantities, descriptions, item codes and line identities survive. Rates,
                // discounts, VAT, tax code, totals and manual cost are blanked, so the body still
                // lists the work without any price.
                var shownLines = lines.Select(l => l with
                    { Rate = null, DiscPct = 0, DiscAmt = 0, VatAmt = 0, TaxCode = null, LineTotal = 0, VatRate = null, ManualCost = null,
                      Taxable = 0, RcmTaxableValue = default }).ToList();
                // The totals are six zeros, payments are an empty list, and landed cost and
                // allocations are null. Both amount-in-words strings and the payment and discount
                // summaries are empty. The payment-term label still uses the term name, then its
                // code, then "N days", with the days text built only when days are above zero.
                // IsJobMoney marks this restricted shape for the client.
                var doc = new DocDetailDto(head.Id, head.DocNo, head.Type, head.Date, head.Status, head.AmendSeq,
                    head.PartyId, head.PartyCode, head.PartyName, head.Currency, 0m, 0m, 0m, 0m, 0m, 0m,
                    head.RefDocId, head.LpoNo, head.LpoDate, head.Location, shownLines, new List<DocPaymentDto>(),
                    null, head.RcmApplied, head.RcmStatementEn, head.RcmStatementAr,
                    head.PartyTrn, head.PartyNameAr, head.PartyAddress, head.PartyLegalName,
                    head.Notes, head.SupplyDate, head.ExpectedDate, head.FxRate, "", "",
                    "{}", head.PaymentTermsDays, head.DueDate, head.PaymentTermCode,
                    FirstFilled(head.PaymentTermName, head.PaymentTermCode,
                        head.PaymentTermsDays > 0 ? $"{head.PaymentTermsDays} days" : ""),
                    head.SalesmanCode, head.SalesmanName, deliveryRefs, sourceRefs, "", "",
                    head.SupplierInvoiceNo, head.SupplierInvoiceDate, head.BranchCode, head.WarehouseCode,
                    null,
                    head.AssetId, head.ServiceOrderId, head.ServiceOrderNo, head.ServiceJobCenterCode,
                    IsJobMoney: true, RowVersion: head.RowVersion,
                    Vehicle: await DocVehicleAsync(conn, companyId, head, ct),
                    ManualRefNo: head.ManualRef);
                // Returning here skips the discount interpretation, open balance and
                // print-template lookup, none of which the restricted view needs.
                return Results.Ok(doc);
            }
            else
            {
                // ReceivableTotal drives three outputs: both amount-in-words strings, the open
                // balance and DiscountEffective. The printed words can therefore differ from
                // GrandTotal when an after-tax discount applies.
                var discountView = DocDiscountMath.Interpret(head.GrandTotal, head.DiscountAfterTax, head.Extra, head.Status);
                (decimal Balance, decimal? AmountReceived)? openBalance = head.Type is "SI" or "PI" && head.Status is "SUBMITTED" or "AMENDED"
                    ? await OpenBalanceAsync(conn, head.Id, head.Type, discountView.ReceivableTotal, payments.Sum(p => p.Amount), head.FxRate, ct)
                    : null;
                // The open balance is computed only for SI and PI documents in SUBMITTED or
                // AMENDED status. It uses the receivable total, the sum of this document's
                // payments and the exchange rate. Every other case leaves BalanceValue and
                // AmountReceived null.
                var doc = new DocDetailDto(head.Id, head.DocNo, head.Type, head.Date, head.Status, head.AmendSeq,
                    head.PartyId, head.PartyCode, head.PartyName, head.Currency, head.Subtotal, head.DocDiscount, head.Taxable, head.VatTotal,
                    head.Rounding, head.GrandTotal, head.RefDocId, head.LpoNo, head.LpoDate, head.Location, lines, payments,
                    head.LandedCost,
                    head.RcmApplied, head.RcmStatementEn, head.RcmStatementAr,
                    head.PartyTrn, head.PartyNameAr, head.PartyAddress, head.PartyLegalName,
                    head.Notes, head.SupplyDate, head.ExpectedDate, head.FxRate,
                    AmountInWords.English(discountView.ReceivableTotal, amountWords, wordsStyle),
                    AmountInWords.Arabic(discountView.ReceivableTotal, amountWords), head.Extra,
                    head.PaymentTermsDays, head.DueDate, head.PaymentTermCode,
                    FirstFilled(head.PaymentTermName, head.PaymentTermCode,
                        head.PaymentTermsDays > 0 ? $"{head.PaymentTermsDays} days" : ""),
                    head.SalesmanCode, head.SalesmanName, deliveryRefs, sourceRefs, paymentSummary, discountSummary,
                    head.SupplierInvoiceNo, head.SupplierInvoiceDate, head.BranchCode, head.WarehouseCode,
                    allocations,
                    head.AssetId, head.ServiceOrderId, head.ServiceOrderNo, head.ServiceJobCenterCode,
                    IsJobMoney: false,
                    RowVersion: head.RowVersion,
                    // Talroria Garage insurance: a sales invoice is printed on the template the
                    // insurer rule names, when there is one.
                    PrintTemplateId: head.Type == "SI"
                        ? await Printing.GarageInsurancePrint.TemplateIdForAsync(conn, companyId, head.Id, ct)
                        : null,
                    Vehicle: await DocVehicleAsync(conn, companyId, head, ct),
                    BalanceValue: openBalance?.Balance, AmountReceived: openBalance?.AmountReceived,
                    DiscountAfterTax: head.DiscountAfterTax, DiscountBeforeTaxPct: head.DiscountBeforeTaxPct,
                    DiscountAfterTaxPct: head.DiscountAfterTaxPct,
                    DiscountEffective: discountView.ReceivableTotal, DiscountMode: discountView.Effective,
                    ManualRefNo: head.ManualRef,
                    ContactPerson: head.ContactPerson, ContactPhone: head.ContactPhone);
                // The full view is returned only after all gates pass, and it includes the
                // payments, allocations, print template and vehicle.
                return Results.Ok(doc);
            }
        }
    }
}
