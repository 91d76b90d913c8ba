/*
 * The draft builder of the item document family (ItemDocTypes: quotations, orders, delivery notes,
 * invoices, returns, purchase orders, goods receipts, job cards, additional work vouchers). It
 * resolves the header (party on the document's side, branch, currency, payment terms, salesman,
 * price list, header warehouse, garage job context), then every line (item, unit, tax, location,
 * discount rule, default rate, field policy and item limits), spreads the document discounts, and
 * writes the DRAFT header and its lines. Posting recomputes every figure from the stored lines; the
 * draft's totals are what the editor shows until then. Every lookup shares the caller's connection
 * and transaction, and the first error returned stops the build before any write.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using Dapper;
using Npgsql;
using Talroria.Contracts;
using Talroria.Edge.Domain;
using Talroria.Edge.Domain.Garage;
using Talroria.Edge.Security;

namespace Talroria.Edge.Api;

internal static partial class DocsApi
{
    /// <summary>
    /// Returns the id of the document it wrote with a null error, or Guid.Empty with the first
    /// error met. With existingDocId the stored row is updated in place and its lines are
    /// rewritten. Without it a new row is inserted under a placeholder number, "DRAFT-" followed by
    /// a dashless GUID. allowPostedUpdate widens the edit to SUBMITTED and AMENDED rows as well as
    /// DRAFT ones.
    /// </summary>
    private static async Task<(Guid DocId, IResult? Error)> BuildItemDocDraftAsync(
        NpgsqlConnection conn, NpgsqlTransaction tx, Guid companyId, Guid userId, string docType,
        DocSubmitRequest req, CancellationToken ct, Guid? existingDocId, bool allowPostedUpdate, TalroriaUser? actor)
    {
        // A null Lines list counts as empty, so the count check and the charge concatenation
        // further down both work on a real list. A service order type with no lines can still end
        // up with charge lines.
        var requestLines = req.Lines ?? new List<DocSubmitLine>();
        // A job card or an additional work voucher may be saved before any work is listed.
        if (requestLines.Count == 0 && !ServiceOrderDocTypes.Contains(docType))
            return (Guid.Empty, ApiErrors.Validation("at least one line is required."));
        // Each optional date is parsed in turn, and the first bad one returns its error. The
        // parsed values stay strings and reach SQL through ::date casts.
        var (docDate, dateError) = ParseOptionalDate(req.Date, "date");
        if (dateError is not null) return (Guid.Empty, dateError);
        var (supplyDate, supplyError) = ParseOptionalDate(req.SupplyDate, "supplyDate");
        if (supplyError is not null) return (Guid.Empty, supplyError);
        var (expectedDate, expectedError) = ParseOptionalDate(req.ExpectedDate, "expectedDate");
        if (expectedError is not null) return (Guid.Empty, expectedError);
        var (lpoDate, lpoDateError) = ParseOptionalDate(req.LpoDate, "lpoDate");
        if (lpoDateError is not null) return (Guid.Empty, lpoDateError);
        // The manual reference: trimmed, blank as none; only a request that names it changes the stored one.
        var manualRef = NullIfBlank(req.ManualRef);
        // The length limit is checked only when a reference was sent; a blank one has already
        // become null and passes.
        if (manualRef is not null && manualRef.Length > OrderRefMaxLength)
            return (Guid.Empty, ApiErrors.Validation($"manualRef must be {OrderRefMaxLength} characters or fewer."));
        // Print extras are built against the parsed document date, or against null when no date
        // was sent.
        var (printExtras, printError) = Garage.GarageDocPrintExtras.Build(req,
            docDate is null ? null : DateOnly.Parse(docDate, System.Globalization.CultureInfo.InvariantCulture));
        if (printError is not null) return (Guid.Empty, ApiErrors.Validation(printError));

        // Job cards and additional work are sold to the customer; only the purchase types buy.
        var salesSide = !PurchaseSideTypes.Contains(docType);

        // What an edit already stores: the garage links and extra keep their values when omitted.
        StoredGarageDocRow? stored = existingDocId is null ? null : await conn.QuerySingleOrDefaultAsync<StoredGarageDocRow>(new CommandDefinition(
            "SELECT party_id AS PartyId, garage_vehicle_id AS AssetId, garage_job_id AS ServiceOrderId, extra::text AS Extra FROM doc WHERE id = @Id AND company_id = @CompanyId AND NOT is_deleted",
            new { Id = existingDocId, CompanyId = companyId }, tx, cancellationToken: ct));
        // An empty or missing stored extra starts as an empty object, and a JSON null literal also
        // falls back to a new object. This copy feeds the job context builders and the header
        // extra below.
        var storedExtra = JsonNode.Parse(string.IsNullOrWhiteSpace(stored?.Extra) ? "{}" : stored.Extra)?.AsObject() ?? new JsonObject();

        // The garage job context: a job card names its vehicle, an additional work voucher hangs off
        // its job card, and a purchase invoice may be bought for a job.
        ServiceOrderContext? job = null;
        // Only three cases carry a job context: JC, AWV, and PI when it names a service order. Any
        // other type that sends an asset or service order id is refused. A PI that sends only an
        // assetId also lands in the refusal branch, because its own branch needs ServiceOrderId.
        if (docType == "JC")
        {
            var (ctx, err) = await BuildJobCardContextAsync(conn, tx, companyId, req, existingDocId, stored, storedExtra, ct);
            if (err is not null) return (Guid.Empty, err);
            job = ctx;
        }
        else if (docType == "AWV")
        {
            var (ctx, err) = await ResolveServiceOrderContextAsync(req, stored, conn, tx, companyId, ct, actor!, storedExtra);
            if (err is not null) return (Guid.Empty, err);
            job = ctx;
        }
        else if (docType == "PI" && req.ServiceOrderId is not null)
        {
            var (ctx, err) = await BuildPurchaseInvoiceContextAsync(conn, tx, companyId, req, actor!, ct);
            if (err is not null) return (Guid.Empty, err);
            job = ctx;
        }
        else if (req.AssetId is not null || req.ServiceOrderId is not null)
            return (Guid.Empty, ApiErrors.Validation($"assetId and serviceOrderId are not accepted on {docType}; create it from the job card instead."));

        // The party: the job's customer when the job names one, else the request's.
        var (party, partyError) = await ResolvePartyAsync(conn, tx, companyId, job?.JobPartyId ?? req.PartyId,
            job?.JobPartyId is null ? req.PartyCode : null, required: true, salesSide, docType, ct);
        // When the job supplies a party id, the request's party code was passed as null, so the
        // request cannot override the job's customer. A failed lookup stops the build here.
        if (partyError is not null) return (Guid.Empty, partyError);

        // If the job's branch id matches no branch row, the query yields null and the request's
        // branch code is kept.
        var branchCode = req.BranchCode;
        if (job?.JobBranchId is { } jobBranch)
            branchCode = await conn.ExecuteScalarAsync<string?>(new CommandDefinition(
                "SELECT code FROM branch WHERE id = @Id", new { Id = jobBranch }, tx, cancellationToken: ct)) ?? branchCode;
        // existingDocId is passed along with the actor and the chosen code when the branch is
        // resolved.
        var (branchId, branchError) = await FirstBranchIdAsync(conn, tx, companyId, ct, actor, branchCode, existingDocId);
        if (branchError is not null) return (Guid.Empty, branchError);

        // The job's currency and rate override the request's, one value at a time. dp, the
        // document's decimal places, drives every rounding below.
        var (fx, currencyError) = await ResolveDocCurrencyAsync(conn, tx, companyId, docType,
            job?.JobCurrency ?? req.Currency, job?.JobFxRate ?? req.FxRate, ct);
        if (currencyError is not null) return (Guid.Empty, currencyError);
        var dp = fx.DocDecimals;

        // The term days and code come back resolved from the code, the days, the party, the type
        // and the mode.
        var (termDays, termCode, termError) = await ResolvePaymentTermsAsync(conn, tx, companyId, req.PaymentTermCode,
            req.PaymentTermsDays, party, docType, req.Mode, docDate, req.DueDate, ct);
        if (termError is not null) return (Guid.Empty, termError);
        // A parse error from the explicit due date is discarded here. The date is derived only
        // when none was given and the term days are positive. For example, 30 term days put the
        // due date 30 days after the document date, while zero days leave it null.
        var (dueDate, _) = ParseOptionalDate(req.DueDate, "dueDate");
        if (dueDate is null && termDays > 0)
        {
            // With no document date, the company's current local day from GarageClock is the
            // anchor.
            var anchor = docDate is null ? await GarageClock.TodayAsync(conn, tx, companyId, ct)
                : DateOnly.Parse(docDate, System.Globalization.CultureInfo.InvariantCulture);
            dueDate = anchor.AddDays(termDays).ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);
        }

        // The job's salesman wins, and the salesperson code is looked up only when the job has
        // none.
        Guid? salesmanId = job?.JobSalesmanId;
        if (salesmanId is null && !string.IsNullOrWhiteSpace(req.SalespersonCode))
        {
            var (id, _, salesmanError) = await ResolveEmployeeAsync(conn, tx, companyId, req.SalespersonCode, ct);
            if (salesmanError is not null) return (Guid.Empty, salesmanError);
            salesmanId = id;
        }

        // The price list is resolved for the document's side and for the currency just settled.
        // Its id later feeds every line's default rate.
        var (priceListId, priceListCode, priceListError) = await ResolveDocPriceListAsync(conn, tx, companyId, req.PriceListCode, salesSide, fx.Currency, ct);
        if (priceListError is not null) return (Guid.Empty, priceListError);

        // The header warehouse: the one asked for, else the company's first active MAIN warehouse.
        var (headerWh, whError) = await ResolveInventoryWarehouseForDraftAsync(conn, tx, companyId, req.WarehouseCode,
            string.IsNullOrWhiteSpace(req.WarehouseCode) ? "MAIN" : null, actor!, ct);
        // The header warehouse id is later passed to every line's location lookup and is stored on
        // the header row.
        if (whError is not null) return (Guid.Empty, whError);

        // The three centre codes are resolved at header level and stored under their extra keys.
        // The line-level codes further down are stored as sent, without this resolution.
        var (costCentre, costError) = await ResolveCostCenterCodeAsync(conn, tx, companyId, req.CostCenterCode, ct);
        if (costError is not null) return (Guid.Empty, costError);
        var (jobCentre, jobCentreError) = await ResolveJobCenterCodeAsync(conn, tx, companyId, req.JobCenterCode, ct);
        if (jobCentreError is not null) return (Guid.Empty, jobCentreError);
        var (projectCentre, projectError) = await ResolveProjectCenterCodeAsync(conn, tx, companyId, req.ProjectCenterCode, ct);
        if (projectError is not null) return (Guid.Empty, projectError);

        // The policy is loaded once for the document type, with the purchase flag set to the
        // inverse of salesSide. It is then checked against every line, charge lines included.
        var fieldPolicy = await LoadLineFieldPolicyAsync(conn, tx, companyId, docType, !salesSide, actor, ct);

        // The charges billed on the invoice itself follow the item lines as lines of the charge item.
        var (charges, chargeError) = await DocCharges.ResolveAsync(conn, tx, companyId, userId, docType, req, existingDocId, ct);
        if (chargeError is not null) return (Guid.Empty, chargeError);
        // itemLineCount marks where the request's own lines end, so any index at or beyond it is a
        // charge line. Charge lines use the item code "CHARGE" and carry their unit price as the
        // rate. They pass through the same checks as item lines.
        var itemLineCount = requestLines.Count;
        requestLines = requestLines.Concat(charges.Lines.Select(c => new DocSubmitLine(ItemCode: "CHARGE", Description: c.LineText,
            Qty: c.Qty, Rate: c.UnitPrice, TaxCode: c.DocTaxCode, RcmCategoryCode: c.RcmCategoryCode))).ToList();

        // The three lists grow in step, so index i in each refers to the same line.
        // ApplyLineFigures reads them side by side.
        var lines = new List<ResolvedItemLine>();
        var lineIsRcm = new List<bool>();
        var chargedRates = new List<decimal>();
        for (var i = 0; i < requestLines.Count; i++)
        {
            var l = requestLines[i];
            var lineNo = i + 1;
            // Messages use the zero-based index i, while stored line numbers start at 1. A null
            // rate passes here and is later replaced by the default rate.
            if (string.IsNullOrWhiteSpace(l.ItemCode))
                return (Guid.Empty, ApiErrors.Validation($"lines[{i}].itemCode is required."));
            if (l.Qty <= 0m) return (Guid.Empty, ApiErrors.Validation($"lines[{i}].qty must be greater than zero."));
            if (l.Rate is < 0m) return (Guid.Empty, ApiErrors.Validation($"lines[{i}].rate cannot be negative."));
            var discPct = l.DiscPct ?? 0m;
            // The discount bounds are inclusive, so 0 and 100 are both accepted, and a missing
            // discount counts as 0.
            if (discPct is < 0m or > 100m) return (Guid.Empty, ApiErrors.Validation($"lines[{i}].discPct must be between 0 and 100."));
            var lineBad = FieldLimits.Line($"lines[{i}]", l.Qty, l.Rate);
            if (lineBad is not null) return (Guid.Empty, ApiErrors.Validation(lineBad));

            // The code is matched against UPPER(i.code), and inactive items are found only when
            // the session setting talroria.allow_inactive is 'ALL'. The inner joins on base unit
            // and tax code leave an item missing either one unfound. LastAvgCost is read only for
            // items with a minimum margin: it is the newest stock ledger mavg_after, ordered by
            // posted_at and then row_version. The reverse-charge category falls back to the item
            // group's.
            var item = await conn.QuerySingleOrDefaultAsync<ItemRow>(new CommandDefinition("""
                SELECT i.id AS Id, i.code AS Code, i.item_type AS ItemType, i.name AS Name,
                       i.base_uom AS BaseUomId, bu.code AS BaseUomCode,
                       i.sales_uom AS SalesUomId, su.code AS SalesUomCode,
                       i.purchase_uom AS PurchaseUomId, pu.code AS PurchaseUomCode,
                       COALESCE(i.standard_cost, 0) AS StandardCost, i.vat_code_id AS VatCodeId,
                       i.track_serial AS TrackSerial,
                       COALESCE(i.rcm_category_id, ig.rcm_category_id) AS RcmCategoryId,
                       t.code AS VatCode, t.rate AS TaxRate, t.kind AS VatKind,
                       i.max_discount_pct AS MaxDiscountPct, i.min_margin_pct AS MinMarginPct,
                       i.min_selling_price AS MinSellingPrice,
                       CASE WHEN i.min_margin_pct IS NOT NULL THEN (SELECT s.mavg_after FROM stock_ledger s
                            WHERE s.company_id = i.company_id AND s.item_id = i.id AND NOT s.is_deleted
                            ORDER BY s.posted_at DESC, s.row_version DESC LIMIT 1) END AS LastAvgCost
                FROM item i
                JOIN uom bu ON bu.id = i.base_uom
                JOIN tax_code t ON t.id = i.vat_code_id
                LEFT JOIN item_group ig ON ig.id = i.group_id
                LEFT JOIN uom su ON su.id = i.sales_uom
                LEFT JOIN uom pu ON pu.id = i.purchase_uom
                WHERE i.company_id = @CompanyId AND UPPER(i.code) = @Code
                  AND (i.is_active OR COALESCE(current_setting('talroria.allow_inactive', true), '') = 'ALL') AND NOT i.is_deleted
                """, new { CompanyId = companyId, Code = NormalizePostingCodeOrNull(l.ItemCode) }, tx, cancellationToken: ct));
            // The message echoes the trimmed code as sent, not the normalised one.
            if (item is null)
                return (Guid.Empty, ApiErrors.Validation($"lines[{i}].itemCode '{l.ItemCode.Trim()}' was not found or is inactive."));

            // Unit, tax, location and discount rule are resolved in this order. The header
            // warehouse id is passed to the location lookup with the line's own codes.
            var (uomId, factor, uomError) = await ResolveLineUomAsync(conn, tx, item, l.UomCode, salesSide, ct);
            if (uomError is not null) return (Guid.Empty, uomError);
            var (taxId, taxRate, taxKind, taxError) = await ResolveLineTaxAsync(conn, tx, l.TaxCode, item, ct);
            if (taxError is not null) return (Guid.Empty, taxError);
            var (whId, rackId, locationError) = await ResolveLineLocationAsync(conn, tx, companyId, l.WarehouseCode, l.RackCode, headerWh!.Id, actor!, ct);
            if (locationError is not null) return (Guid.Empty, locationError);
            var (ruleId, ruleError) = await ResolveLineDiscountRuleAsync(conn, tx, companyId, l.DiscountRuleId, l.DiscountRuleCode, lineNo, ct);
            if (ruleError is not null) return (Guid.Empty, ruleError);

            // The default rate depends on the price list, item, unit, quantity, side and currency.
            // The field policy compares the sent rate against this default, and the item limits
            // use the effective rate with the unit factor and FX rate.
            var defaultRate = await DefaultDocRateAsync(conn, tx, companyId, priceListId, item, uomId, l.Qty, salesSide, fx.Currency, ct);
            var rate = l.Rate ?? defaultRate;
            if (EnforceLineFieldPolicy(actor, fieldPolicy, lineNo, l, item, defaultRate, discPct, salesSide, docType) is { } policyError)
                return (Guid.Empty, policyError);
            if (salesSide && EnforceItemLimits(actor, docType, item, rate, discPct, factor, fx.FxRate) is { } limitError)
                return (Guid.Empty, limitError);

            // A reverse-charge line carries its category and statements; its VAT is self-assessed at posting.
            var isRcm = string.Equals(taxKind, "RCM", StringComparison.OrdinalIgnoreCase);
            ResolvedRcm? rcm = null;
            if (isRcm)
            {
                // The category comes from the line's code or from the item's own or inherited
                // category id.
                rcm = await ResolveLineRcmCategoryAsync(conn, tx, companyId, l.RcmCategoryCode, item.RcmCategoryId, lineNo, ct);
                if (rcm.Error is not null) return (Guid.Empty, rcm.Error);
            }
            // Each step layers onto lineExtra in turn. BuildLineExtra receives the line's job
            // centre code, and WithLineCentres adds the cost and project codes. Charge lines then
            // get their own charge JSON, picked by their offset past the item lines.
            var (lineExtra, extraError) = BuildLineExtra(docType, req.RefDocId, l, lineNo, rcm?.StatementEn, rcm?.StatementAr, l.JobCenterCode);
            if (extraError is not null) return (Guid.Empty, extraError);
            lineExtra = WithLineCentres(lineExtra, NullIfBlank(l.CostCenterCode), null, NullIfBlank(l.ProjectCenterCode));
            if (i >= itemLineCount) lineExtra = DocCharges.WithCharge(lineExtra, charges.LineChargeJson[i - itemLineCount]);
            var (expiry, expiryError) = ParseOptionalDate(l.ExpiryDate, $"lines[{i}].expiryDate");
            if (expiryError is not null) return (Guid.Empty, expiryError);
            // An empty serial list is stored as null rather than an empty array.
            var serials = NormalizeSerialNos(l.SerialNos);

            // The line net before any document discount: qty × rate less the line discount.
            var gross = MoneyMath.Round(l.Qty * rate, dp);
            // Gross and discount are rounded to dp separately before subtracting. For example, qty
            // 3 at rate 12.5 with dp 2 gives gross 37.50, and 10% off gives 3.75, so the net is
            // 33.75.
            var net = gross - MoneyMath.Round(gross * discPct / 100m, dp);
            // The line is stored with a discount amount of 0 and its net as LineTotal. The
            // description falls back to the item name, and a reverse-charge line also keeps its
            // net as the reverse-charge taxable value.
            lines.Add(new ResolvedItemLine(lineNo, item, l.Qty, uomId, factor, taxId, whId, rackId, l.RefLineId,
                NullIfBlank(l.Description) ?? item.Name, rate, discPct, 0m, net, ruleId, lineExtra,
                serials.Count == 0 ? null : serials.ToArray(), rcm?.CategoryId, isRcm ? net : null,
                rcm?.StatementEn, rcm?.StatementAr, NullIfBlank(l.BatchNo), expiry, l.LineKey));
            lineIsRcm.Add(isRcm);
            // A reverse-charge line is charged at rate 0, so it adds no output VAT to the totals.
            chargedRates.Add(isRcm ? 0m : taxRate);
        }

        // The document discounts: before tax is spread over the line nets, then each line's VAT is
        // worked out on its share; after tax comes off the grand total.
        var subtotal = lines.Sum(x => x.LineTotal);
        // The before-tax discount is resolved against the sum of line nets before any document
        // discount. That sum is also what the header stores as subtotal.
        var before = await ResolveDiscountsAsync(conn, tx, docType, req, companyId, existingDocId, subtotal, dp, ct);
        if (before.Error is not null) return (Guid.Empty, before.Error);
        var nets = lines.Select(x => x.LineTotal).ToArray();
        // The result is not assigned; the nets array passed in is what ApplyLineFigures reads
        // next.
        DocDiscountMath.ProrateBeforeTax(nets, subtotal, before.Before);
        var (taxable, vatTotal) = ApplyLineFigures(lines, lineIsRcm, nets, chargedRates, dp);
        // The after-tax discount is resolved against the taxable amount plus VAT. For example,
        // taxable 100, VAT 5 and an after-tax discount of 2 give a grand total of 103.
        var discounts = await ResolveAfterTaxDiscountAsync(conn, tx, docType, req, companyId, existingDocId, actor, before,
            subtotal, taxable + vatTotal, dp, ct);
        if (discounts.Error is not null) return (Guid.Empty, discounts.Error);
        var grandTotal = taxable + vatTotal - discounts.After;

        // The header extra: the stored keys an edit keeps, then this save's own keys.
        var extra = existingDocId is null ? new JsonObject() : (JsonNode.Parse(storedExtra.ToJsonString())?.AsObject() ?? new JsonObject());
        // Keys are written in sequence, so a later source overwrites an earlier key of the same
        // name. Discount keys come first, then job keys, then the fixed keys.
        foreach (var (key, value) in discounts.Extra) extra[key] = value?.DeepClone();
        if (job?.HeaderExtra is { } jobExtra)
            foreach (var (key, value) in jobExtra) extra[key] = value?.DeepClone();
        // These five keys are written on every save, even as null, so an edit that omits them
        // clears the stored values.
        extra["paymentTermCode"] = termCode;
        extra["priceListCode"] = priceListCode;
        extra["costCenterCode"] = costCentre;
        extra["jobCenterCode"] = jobCentre;
        extra["projectCenterCode"] = projectCentre;
        if (docType == "SI" && req.QuickInvoice == true) extra["garageQuick"] = true;
        if (printExtras is not null)
            foreach (var (key, value) in printExtras) extra[key] = value?.DeepClone();
        // These flags are written only when sent, so an edit that omits them keeps what was copied
        // from the stored extra.
        if (req.UpdateStock is { } updateStock) extra["updateStock"] = updateStock;
        if (req.FreeService is { } freeService) extra["freeService"] = freeService;
        if (req.OdometerKm is { } odometerKm) extra["odometerKm"] = odometerKm;
        // On the purchase side these three keys are always written, so an edit without them stores
        // nulls.
        if (PurchaseSideTypes.Contains(docType))
        {
            extra["supplierInvoiceNo"] = NullIfBlank(req.SupplierInvoiceNo);
            extra["supplierInvoiceDate"] = NullIfBlank(req.SupplierInvoiceDate);
            extra["landedCost"] = req.LandedCost;
        }
        // Stored charges are merged first, then the document-type header extras, then custom
        // fields. After that the RCM summary is built from the reverse-charge lines only.
        var extraJson = await AddCustomFieldExtraAsync(conn, tx, companyId, docType,
            AddDocTypeHeaderExtra(DocCharges.WithStored(extra.ToJsonString(), charges), docType, req), req.CustomFields, ct);
        extraJson = AddRcmDocExtra(extraJson, lines.Where((_, i) => lineIsRcm[i]).ToList());

        // The payments taken with the document, resolved as a voucher's tenders.
        List<PaymentModesApi.ResolvedTender>? tenders = null;
        // A null Payments leaves the stored payments untouched. An empty list resolves to no
        // tenders but still replaces the stored payments further down.
        if (req.Payments is not null)
        {
            (tenders, var tenderError) = await PaymentModesApi.ResolveTendersAsync(conn, tx, companyId,
                req.Payments.Select(p => (p.Mode, p.ModeCode, p.Amount, p.Ref)).ToList(), PaymentModesApi.VoucherLegacyModes, ct, dp);
            if (tenderError is not null) return (Guid.Empty, tenderError);
        }

        // The job's own link comes first. Otherwise a job that asks to clear its link stores null,
        // and in every other case the stored value is kept. With no job context at all, the stored
        // links carry over.
        var assetId = job?.AssetId ?? (job?.ClearJobLink == true ? null : stored?.AssetId);
        var serviceOrderId = job?.ServiceOrderId ?? (job?.ClearJobLink == true ? null : stored?.ServiceOrderId);
        // DocNo is used only by the insert, so an edit keeps its number. SetManualRef is true
        // whenever ManualRef was sent, even blank. A blank value therefore sets the stored
        // reference to null.
        var args = new
        {
            CompanyId = companyId, BranchId = branchId, DocType = docType, DocNo = $"DRAFT-{Guid.NewGuid():N}",
            DocDate = docDate, PartyId = party!.Id, WarehouseId = headerWh!.Id, fx.Currency, fx.FxRate,
            Subtotal = subtotal, DocDiscount = before.Before, Taxable = taxable, VatTotal = vatTotal, GrandTotal = grandTotal,
            TermDays = termDays, DueDate = dueDate, SalesmanId = salesmanId, LpoNo = NullIfBlank(req.LpoNo), LpoDate = lpoDate,
            Location = NullIfBlank(req.Location), SupplyDate = supplyDate, ExpectedDate = expectedDate, RefDocId = req.RefDocId,
            RcmApplied = lineIsRcm.Any(x => x), Notes = NullIfBlank(req.Notes ?? req.Remarks), Extra = extraJson,
            AssetId = assetId, ServiceOrderId = serviceOrderId, UserId = userId, PriceListId = priceListId,
            ManualRef = manualRef, SetManualRef = req.ManualRef is not null,
            ExistingDocId = existingDocId, AllowPostedUpdate = allowPostedUpdate
        };

        Guid docId;
        if (existingDocId is { } editId)
        {
            // The date is kept when none was sent, but the due date is always overwritten.
            // Matching on doc_type means an edit can never change the type. The status test limits
            // the edit to drafts, or to SUBMITTED and AMENDED rows when allowed.
            var updated = await conn.ExecuteAsync(new CommandDefinition(
                @"UPDATE doc
SET branch_id = @BranchId, doc_date = COALESCE(@DocDate::date, doc_date), party_id = @PartyId, warehouse_id = @WarehouseId,
    currency = @Currency, fx_rate = @FxRate, subtotal = @Subtotal, doc_discount = @DocDiscount, taxable = @Taxable,
    vat_total = @VatTotal, grand_total = @GrandTotal, payment_terms_days = @TermDays, due_date = @DueDate::date,
    salesman_id = @SalesmanId, lpo_no = @LpoNo, lpo_date = @LpoDate::date, location = @Location,
    supply_date = @SupplyDate::date, expected_date = @ExpectedDate::date, ref_doc_id = @RefDocId, rcm_applied = @RcmApplied,
    notes = @Notes, extra = @Extra::jsonb, garage_vehicle_id = @AssetId, garage_job_id = @ServiceOrderId, updated_by = @UserId,
    price_list_id = @PriceListId, manual_ref = CASE WHEN @SetManualRef THEN @ManualRef ELSE manual_ref END
WHERE id = @ExistingDocId AND company_id = @CompanyId AND doc_type = @DocType
  AND (status = 'DRAFT' OR (@AllowPostedUpdate AND status IN ('SUBMITTED', 'AMENDED'))) AND NOT is_deleted",
                args, tx, cancellationToken: ct));
            // Zero rows means the id, company, type, status or deletion test failed. The message
            // depends on whether a posted update was allowed.
            if (updated == 0)
                return (Guid.Empty, ApiErrors.Validation(allowPostedUpdate
                    ? "document cannot be amended in its current state."
                    : "doc is not DRAFT; only a DRAFT can be saved."));
            // The old lines are retired; the save writes the full set again.
            await conn.ExecuteAsync(new CommandDefinition(
                "UPDATE doc_line SET is_deleted = true, updated_by = @UserId WHERE doc_id = @DocId AND NOT is_deleted",
                new { DocId = editId, UserId = userId }, tx, cancellationToken: ct));
            // The edited row keeps its id, which the line and payment writes below use.
            docId = editId;
        }
        else
        {
            // A new row is always DRAFT, and a missing document date defaults to the company's
            // local day through talroria_local_today.
            docId = await conn.ExecuteScalarAsync<Guid>(new CommandDefinition(
                @"INSERT INTO doc
  (company_id, branch_id, doc_type, doc_no, doc_date, status, party_id, warehouse_id, currency, fx_rate,
   subtotal, doc_discount, taxable, vat_total, grand_total, payment_terms_days, due_date, salesman_id,
   lpo_no, lpo_date, location, supply_date, expected_date, ref_doc_id, rcm_applied, notes, extra,
   garage_vehicle_id, garage_job_id, updated_by, price_list_id, manual_ref)
VALUES
  (@CompanyId, @BranchId, @DocType, @DocNo, COALESCE(@DocDate::date, talroria_local_today(@CompanyId)), 'DRAFT', @PartyId, @WarehouseId, @Currency, @FxRate,
   @Subtotal, @DocDiscount, @Taxable, @VatTotal, @GrandTotal, @TermDays, @DueDate::date, @SalesmanId,
   @LpoNo, @LpoDate::date, @Location, @SupplyDate::date, @ExpectedDate::date, @RefDocId, @RcmApplied, @Notes, @Extra::jsonb,
   @AssetId, @ServiceOrderId, @UserId, @PriceListId, @ManualRef)
RETURNING id",
                args, tx, cancellationToken: ct));
        }

        // Lines are inserted one at a time with a discount amount of 0, and a blank extra becomes
        // "{}". A line without a key gets a fresh UUID as its garage line key.
        foreach (var x in lines)
            await conn.ExecuteAsync(new CommandDefinition(
                @"INSERT INTO doc_line
  (doc_id, line_no, item_id, description, qty, uom_id, factor, rate, disc_pct, disc_amt, tax_code_id, vat_amt, line_total,
   warehouse_id, rack_id, ref_line_id, discount_rule_id, serial_nos, rcm_category_id, rcm_taxable_value, batch_no, expiry_date,
   garage_line_key, extra, updated_by)
VALUES
  (@DocId, @LineNo, @ItemId, @Description, @Qty, @UomId, @Factor, @Rate, @DiscPct, @DiscAmt, @TaxCodeId, @VatAmt, @LineTotal,
   @WarehouseId, @RackId, @RefLineId, @DiscountRuleId, @SerialNos, @RcmCategoryId, @RcmTaxableValue, @BatchNo, @ExpiryDate::date,
   COALESCE(@LineKey, gen_random_uuid()), @Extra::jsonb, @UserId)",
                new
                {
                    DocId = docId, x.LineNo, ItemId = x.Item.Id, x.Description, x.Qty, x.UomId, x.Factor, x.Rate, x.DiscPct,
                    DiscAmt = 0m, x.TaxCodeId,
                    x.VatAmt, x.LineTotal, x.WarehouseId, x.RackId, x.RefLineId, x.DiscountRuleId, x.SerialNos,
                    x.RcmCategoryId, x.RcmTaxableValue, x.BatchNo, x.ExpiryDate, x.LineKey,
                    Extra = string.IsNullOrWhiteSpace(x.Extra) ? "{}" : x.Extra, UserId = userId
                }, tx, cancellationToken: ct));

        // A save that names its payments replaces the ones stored.
        if (tenders is not null)
        {
            // The stored payments are soft-deleted first, then each resolved tender is inserted
            // with its mode id and reference.
            await conn.ExecuteAsync(new CommandDefinition(
                "UPDATE doc_payment SET is_deleted = true, updated_by = @UserId WHERE doc_id = @DocId AND NOT is_deleted",
                new { DocId = docId, UserId = userId }, tx, cancellationToken: ct));
            foreach (var p in tenders)
                await conn.ExecuteAsync(new CommandDefinition(
                    "INSERT INTO doc_payment (doc_id, mode, amount, ref_no, mode_id, updated_by) VALUES (@DocId, @Mode, @Amount, @RefNo, @ModeId, @UserId)",
                    new { DocId = docId, p.Mode, p.Amount, p.RefNo, p.ModeId, UserId = userId }, tx, cancellationToken: ct));
        }

        // Every write shares the caller's transaction, so committing or rolling it back is left to
        // the caller.
        return (docId, null);
    }
}
