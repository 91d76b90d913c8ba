/*
 * The document payload builder: one posted (or draft) document read into the blocks the print
 * templates bind to — doc, party, company, totals, lines[], payments[], vatSummary[], allocations[],
 * bank, print, nextService, custom, partyCustom, vars, and for garage documents vehicle, garage,
 * insurance and sections[]. The private pieces it assembles (HeadRow, LineRow, PaymentRow,
 * CurrencyWordsRow, BaseTaxRow, DocExtraKeys, ApplyDocExtras, AllocationRowsAsync, JournalLinesAsync,
 * DueLine, CompanyBlockAsync, NextServiceBlock, CustomValues, TextVariableValuesAsync,
 * ApplyDiscountTotals) stand in TemplatePayload.cs; the keys follow TemplateSamples.Generate, the
 * designer's preview of the same payload. Columns the schema does not carry are selected as NULL.
 */
using System.Globalization;
using Dapper;
using Npgsql;
using Talroria.Contracts;
using Talroria.Edge.Domain;

namespace Talroria.Edge.Printing;

public static partial class TemplatePayload
{
    /// <summary>The print payload of one document of the company; null when the document is not found
    /// (another company's or a deleted one reads as missing). <paramref name="includeImages"/> loads the
    /// company images; <paramref name="maskAmounts"/> blanks every line and total amount (prices hidden
    /// from the user); <paramref name="lang"/> "ar" words the garage block in Arabic;
    /// <paramref name="printedBy"/> is the user the print is made for.</summary>
    public static async Task<TemplateData?> BuildAsync(NpgsqlConnection conn, Guid companyId, Guid docId,
        CancellationToken ct, bool includeImages = false, bool maskAmounts = false, string? lang = null,
        string? printedBy = null)
    {
        // The head query filters on both the document id and the company id, and HeadSql also
        // skips deleted rows, so a document of another company or a deleted one yields no row
        // here.
        var head = await conn.QuerySingleOrDefaultAsync<HeadRow>(new CommandDefinition(HeadSql,
            new { DocId = docId, CompanyId = companyId }, cancellationToken: ct));
        // A missing head returns null before any further query runs, so nothing else is read for
        // an unknown document.
        if (head is null) return null;

        var docType = head.DocType;
        // An unknown document type falls back to the sales invoice profile, so every later
        // HasMoney, HasVat, HasLines and Family check still has a profile to read.
        var profile = DocProfiles.For(docType) ?? DocProfiles.For("SI")!;
        // Journal-family documents and CONTRA take their lines from JournalLinesAsync instead of
        // LineSql. lineRows then stays empty, so the discount summary, the VAT summary, the
        // delivery and source references and the garage sections all come out empty for them.
        var journal = profile.Family == DocFamily.Journal || profile.DocType == "CONTRA";
        // Only "ar" in any letter case, with surrounding whitespace ignored, counts as Arabic. A
        // null or any other value gives false, and this flag is only passed to the garage block.
        var arabic = string.Equals(lang?.Trim(), "ar", StringComparison.OrdinalIgnoreCase);
        var regional = await RegionalAsync(conn, companyId, ct);
        // A date format outside the allowed list falls back to the default (as the statement print does).
        var datePattern = regional.DateFormat is { } f && DisplaySettingsDto.Allowed.Contains(f) ? f : DisplaySettingsDto.Defaults.DateFormat;
        // A currency with no row or a null decimals column falls back to 2 before normalising. The
        // result drives every "N" format below, so 12.5 prints as "12.50" with 2 decimals and as
        // "12.500" with 3.
        var decimals = MoneyMath.NormalizeDecimals(await conn.ExecuteScalarAsync<int?>(new CommandDefinition(
            "SELECT decimals FROM currency WHERE code = @Code AND NOT is_deleted LIMIT 1",
            new { Code = head.Currency }, cancellationToken: ct)) ?? 2);

        // Company block (a copy: the shared dictionary gains the date format).
        var company = new Dictionary<string, object?>(
            await CompanyBlockAsync(conn, companyId, includeImages, ct, head.Currency), StringComparer.Ordinal)
        {
            ["dateFormat"] = datePattern,
        };

        // Discount display: the garage print settings' switches for the type, and the document /
        // party / company choice whether line discounts print.
        var show = GaragePrintSettings.DiscountShowOf(await GaragePrintSettings.ReadAsync(conn, null, companyId, ct), docType);
        // When this is false, the lines print a net rate and null discount columns, and the totals
        // are shaped without a separate discount line.
        var showDiscount = await PrintDiscountPolicy.ResolveForDocAsync(conn, companyId, docId, ct);
        // An after-tax discount missing from the extra JSON counts as zero, so both ShapeTotals
        // and ApplyDiscountTotals always receive a number.
        var afterTax = PrintDiscountPolicy.ReadAfterTaxDiscount(head.ExtraJson) ?? 0m;
        // When centres are hidden, the cost, job and project centre codes of every line print as
        // empty strings, and the same flag is handed to ApplyDocExtras for the doc block.
        var hideCentres = await CentresHiddenOnPrintAsync(conn, companyId, docType, ct);

        // Lines.
        var lines = new List<IReadOnlyDictionary<string, object?>>();
        // lineRows is kept apart from lines because the summaries, references and garage sections
        // need the typed columns, not the printed dictionaries.
        var lineRows = new List<LineRow>();
        var garage = GaragePrintSettings.Applies(docType);
        // kinds is filled in the same loop and order as lineRows, so kinds[i] always belongs to
        // lineRows[i]. The sections table pairs the two lists by index, so they must stay in step.
        var kinds = new List<Talroria.Edge.Domain.Garage.GarageLineKind>();
        if (journal)
        {
            // Journal lines arrive already shaped as dictionaries and skip the per-line shaping
            // below, including classification, rate handling and custom item columns.
            lines = await JournalLinesAsync(conn, companyId, docId, ct);
        }
        else
        {
            // LineSql orders by line number and then by id, so lines that share a line number
            // still print in a stable order.
            lineRows = (await conn.QueryAsync<LineRow>(new CommandDefinition(LineSql,
                new { DocId = docId }, cancellationToken: ct))).ToList();
            foreach (var l in lineRows)
            {
                // Each line is classified from its item type, code, group, unit, garage JSON and
                // billing flag. The kind supplies the kind, section and sectionNo keys and is
                // later used for the garage section subtotals.
                var kind = Talroria.Edge.Domain.Garage.GarageLineKinds.Classify(Talroria.Edge.Domain.Garage.GarageLineKinds.FactsOf(
                    l.ItemType, l.ItemCode, l.ItemGroupCode, l.Uom, l.ItemGarageJson, l.AddedAtBilling));
                kinds.Add(kind);
                // With discounts shown, the stored rate prints as it is. Otherwise the rate comes
                // from PrintDiscountPolicy.NetPrintedRate, fed with the line's quantity, discount
                // figures and taxable value plus the document discount, and discPct and discAmt
                // print as null.
                var rate = showDiscount ? l.Rate
                    : PrintDiscountPolicy.NetPrintedRate(l.Qty, l.Rate, l.DiscPct, l.DiscAmt, l.Taxable, head.DocDiscount);
                // Keys are ordinal, so template bindings must match their case exactly. As
                // examples: code "A1" with description "Bolt" gives codeDesc "A1  —  Bolt", and an
                // empty code gives just "Bolt". A rate of 12.50 gives vatPct "12.5%". A VAT of
                // 1234.5 at 5% with 2 decimals gives vatDisplay "1,234.50 (5%)", while a zero or
                // null rate shows the amount alone.
                var row = new Dictionary<string, object?>(StringComparer.Ordinal)
                {
                    ["lineNo"] = l.LineNo,
                    ["itemCode"] = l.ItemCode,
                    ["itemImage"] = "",
                    ["description"] = l.Description,
                    ["codeDesc"] = string.IsNullOrWhiteSpace(l.ItemCode) ? l.Description : l.ItemCode + "  —  " + l.Description,
                    ["qty"] = l.Qty,
                    ["uom"] = l.Uom,
                    ["rate"] = rate,
                    ["discPct"] = showDiscount ? l.DiscPct : null,
                    ["discAmt"] = showDiscount ? l.DiscAmt : null,
                    ["discountRuleId"] = l.DiscountRuleId,
                    ["discountRuleCode"] = l.DiscountRuleCode ?? "",
                    ["discountRuleName"] = l.DiscountRuleName ?? "",
                    ["discountDetailId"] = l.DiscountDetailId ?? "",
                    ["discountReason"] = l.DiscountReason ?? "",
                    ["costCenter"] = hideCentres ? "" : l.CostCenterCode ?? "",
                    ["jobCenter"] = hideCentres ? "" : l.JobCenterCode ?? "",
                    ["projectCenter"] = hideCentres ? "" : l.ProjectCenterCode ?? "",
                    ["taxCode"] = l.TaxCode,
                    ["vatRate"] = l.VatRate,
                    ["vatPct"] = l.VatRate is { } vr ? vr.ToString("0.##", CultureInfo.InvariantCulture) + "%" : "",
                    ["taxable"] = l.Taxable,
                    ["vatAmt"] = l.VatAmt,
                    ["vatDisplay"] = l.VatRate is { } vat && vat > 0
                        ? $"{l.VatAmt.ToString("N" + decimals, CultureInfo.InvariantCulture)} ({vat.ToString("0.##", CultureInfo.InvariantCulture)}%)"
                        : l.VatAmt.ToString("N" + decimals, CultureInfo.InvariantCulture),
                    ["lineTotal"] = l.LineTotal,
                    ["warehouseCode"] = l.WarehouseCode ?? "",
                    ["rackCode"] = l.RackCode ?? "",
                    ["batchNo"] = l.BatchNo ?? "",
                    ["expiryDate"] = l.ExpiryDate,
                    ["serialNos"] = l.SerialNos ?? "",
                    ["sourceDocNo"] = l.SourceDocNo,
                    ["sourceDocType"] = l.SourceDocType,
                    ["sourceDocDate"] = l.SourceDocDate,
                    ["sourceLineNo"] = l.SourceLineNo,
                    ["sourceLpoNo"] = l.SourceLpoNo,
                    ["sourceLpoDate"] = l.SourceLpoDate,
                    ["sourceLocation"] = l.SourceLocation,
                    ["rcmCategoryCode"] = l.RcmCategoryCode ?? "",
                    ["rcmTaxableValue"] = l.RcmTaxableValue,
                    ["rcmStatement"] = l.RcmStatementEn ?? "",
                    ["rcmStatementAr"] = l.RcmStatementAr ?? "",
                    ["kind"] = Talroria.Edge.Domain.Garage.GarageLineKinds.Key(kind),
                    ["section"] = Talroria.Edge.Domain.Garage.GarageLineKinds.Label(kind),
                    ["sectionNo"] = Talroria.Edge.Domain.Garage.GarageLineKinds.Order(kind),
                    ["qtyUom"] = GarageSectionsPayload.QtyUom(l.Qty, l.Uom),
                };
                // The company's own item columns sit flat beside qty and rate (lines.itemCustom_X).
                foreach (var (key, value) in CustomValues(l.ItemExtraJson))
                    row[TemplateDictionary.ItemColumnPrefix + key] = value;
                // Custom item columns are written after the fixed keys, so each row carries both
                // sets side by side.
                lines.Add(row);
            }
        }

        // Payments (mode code/name from the payment mode master; the stored mode text otherwise).
        var payments = (await conn.QueryAsync<PaymentRow>(new CommandDefinition(PaymentSql,
            new { DocId = docId }, cancellationToken: ct))).ToList();
        // Payment rows are numbered from 1 in PaymentSql order, which is by payment id, not by any
        // stored line number. The mode code and name fall back to the stored mode text when the
        // mode master has no match.
        var paymentRows = payments.Select((p, i) => (IReadOnlyDictionary<string, object?>)new Dictionary<string, object?>(StringComparer.Ordinal)
        {
            ["lineNo"] = i + 1,
            ["mode"] = p.Mode,
            ["modeCode"] = p.ModeCode ?? p.Mode,
            ["modeName"] = p.ModeName ?? p.Mode,
            ["refNo"] = p.RefNo ?? "",
            ["amount"] = p.Amount,
        }).ToList();
        // Money uses the invariant culture, so group and decimal separators are always "," and "."
        // whatever the server locale is.
        string Money(decimal v) => v.ToString("N" + decimals, CultureInfo.InvariantCulture);
        // Each payment becomes "name (ref): amount" and the parts are joined by " / ", for example
        // "Cash: 100.00 / Card (A12): 50.00". The reference part is left out when it is blank, and
        // no payments give an empty string.
        var paymentSummary = string.Join(" / ", payments.Select(p =>
            (p.ModeName ?? p.Mode) + (string.IsNullOrWhiteSpace(p.RefNo) ? "" : " (" + p.RefNo + ")") + ": " + Money(p.Amount)));
        // Lines are grouped by discount rule name, or by rule code when the name is null, and
        // lines with neither are skipped. Null discount amounts count as zero, so two "Promo"
        // lines discounting 5 and 7.5 give "Promo: 12.50".
        var discountSummary = string.Join(" / ", lineRows
            .Where(l => !string.IsNullOrWhiteSpace(l.DiscountRuleName) || !string.IsNullOrWhiteSpace(l.DiscountRuleCode))
            .GroupBy(l => l.DiscountRuleName ?? l.DiscountRuleCode!)
            .Select(g => g.Key + ": " + Money(g.Sum(l => l.DiscAmt ?? 0m))));

        // Totals, with the base-currency figures of a foreign-currency document.
        var words = await conn.QuerySingleOrDefaultAsync<CurrencyWordsRow>(new CommandDefinition(CurrencyWordsSql,
            new { Code = head.Currency }, cancellationToken: ct));
        // A subunit ratio is used only when a currency row exists and its ratio is positive;
        // otherwise 100 is used, which also covers a zero or negative stored ratio that the SQL
        // COALESCE would let through.
        var moneyWords = new MoneyWordsCurrency(head.Currency, words?.UnitName, words?.UnitNamePlural, words?.UnitNameAr,
            words?.SubunitName, words?.SubunitNamePlural, words?.SubunitNameAr, words is { SubunitRatio: > 0 } ? words.SubunitRatio : 100);
        var wordsStyle = AmountInWords.ParseStyle(regional.AmountWordsStyle);
        // BaseTaxSql multiplies the document figures by the fx rate, so a taxable of 100 at a rate
        // of 3.6725 gives a base taxable of 367.25.
        var baseTax = await conn.QuerySingleOrDefaultAsync<BaseTaxRow>(new CommandDefinition(BaseTaxSql,
            new { DocId = docId, CompanyId = companyId }, cancellationToken: ct));
        // A document counts as foreign only when a base currency was read and it differs from the
        // document currency, ignoring case. Otherwise the three base keys stay null and templates
        // print no base figures.
        var foreign = baseTax?.BaseCurrency is { } bc && !string.Equals(bc, head.Currency, StringComparison.OrdinalIgnoreCase);
        var shaped = PrintDiscountPolicy.ShapeTotals(showDiscount, head.Subtotal, head.DocDiscount, head.Taxable,
            head.VatTotal, head.Rounding, head.GrandTotal, afterTax);
        // paid is the plain sum of the payment amounts and is 0 when the document has no payments.
        var paid = payments.Sum(p => p.Amount);
        // The voucher keys start as null or "" so templates always find them. The amounts in words
        // are produced only for money-bearing profiles and spell the grand total, not the shaped
        // figures.
        var totals = new Dictionary<string, object?>(StringComparer.Ordinal)
        {
            ["subtotal"] = shaped.Subtotal,
            ["discount"] = shaped.Discount ?? 0m,
            ["taxable"] = head.Taxable,
            ["vatTotal"] = head.VatTotal,
            ["taxableBase"] = foreign ? baseTax!.Taxable : null,
            ["vatTotalBase"] = foreign ? baseTax!.Vat : null,
            ["grandTotalBase"] = foreign ? baseTax!.Grand : null,
            ["rounding"] = head.Rounding,
            ["discountAfterTax"] = shaped.DiscountAfterTax,
            ["totalBeforeAfterTaxDiscount"] = shaped.TotalBeforeAfterTaxDiscount,
            ["voucherDiscount"] = null,
            ["voucherDiscountNet"] = null,
            ["voucherDiscountVat"] = null,
            ["voucherDiscountMode"] = "",
            ["voucherSettled"] = null,
            ["grandTotal"] = head.GrandTotal,
            ["amountInWordsEn"] = profile.HasMoney ? AmountInWords.English(head.GrandTotal, moneyWords, wordsStyle) : "",
            ["amountInWordsAr"] = profile.HasMoney ? AmountInWords.Arabic(head.GrandTotal, moneyWords) : "",
        };
        // For receipt and payment vouchers with a positive document discount, the settled amount
        // adds the discount back: a grand total of 950 with a discount of 50 gives voucherSettled
        // 1000.
        if (docType is "RV" or "PV" && head.DocDiscount > 0)
        {
            totals["voucherDiscount"] = head.DocDiscount;
            totals["voucherSettled"] = head.GrandTotal + head.DocDiscount;
        }
        // The stored figures are after any after-tax discount; no pre-discount pair is kept, so the
        // normal lines print (ApplyDiscountTotals without preTaxable/preVat).
        ApplyDiscountTotals(totals, docType, head.DocDiscount, head.Taxable, head.VatTotal, head.GrandTotal, afterTax, show);
        // paid and balance exist only for sales invoices with money and a non-zero paid sum. A
        // grand total of 1000 with 400 paid gives a balance of 600, and overpayment gives a
        // negative balance.
        if (docType == "SI" && profile.HasMoney && paid != 0)
        {
            totals["paid"] = paid;
            totals["balance"] = head.GrandTotal - paid;
        }

        // VAT summary: one row per tax code and rate.
        var vatSummary = profile.HasVat && profile.HasMoney
            ? lineRows.GroupBy(l => new { l.TaxCode, l.VatRate }).OrderBy(g => g.Key.TaxCode, StringComparer.Ordinal)
                .Select(g => (IReadOnlyDictionary<string, object?>)new Dictionary<string, object?>(StringComparer.Ordinal)
                {
                    // One row is made for each distinct pair of tax code and rate, ordered by tax
                    // code using ordinal comparison. "vat" and "vatAmt" hold the same sum, and
                    // total is taxable plus VAT for the group. The list is empty unless the
                    // profile has both VAT and money.
                    ["taxCode"] = g.Key.TaxCode,
                    ["vatRate"] = g.Key.VatRate,
                    ["taxable"] = g.Sum(x => x.Taxable),
                    ["vat"] = g.Sum(x => x.VatAmt),
                    ["vatAmt"] = g.Sum(x => x.VatAmt),
                    ["total"] = g.Sum(x => x.Taxable + x.VatAmt),
                }).ToList()
            : new List<IReadOnlyDictionary<string, object?>>();

        // The doc block: every key TemplateSamples offers, from the head row and its extra JSON.
        var preparedBy = await conn.ExecuteScalarAsync<string?>(new CommandDefinition(
            "SELECT COALESCE(NULLIF(u.full_name, ''), u.username) FROM doc d JOIN app_user u ON u.id = d.posted_by WHERE d.id = @DocId",
            new { DocId = docId }, cancellationToken: ct));
        // Date keeps the first ten characters of longer text and leaves shorter text as it is.
        // Null or whitespace gives null, which the "date" and "receiptDate" keys turn into an
        // empty string and the other date keys keep.
        string? Date(string? iso) => string.IsNullOrWhiteSpace(iso) ? null : iso.Length > 10 ? iso[..10] : iso;
        // paymentStatus is filled only for sales and purchase invoices with money. A paid sum of 0
        // or less gives UNPAID, a paid sum of at least the grand total gives PAID, and anything in
        // between gives PARTIAL, so 400 paid on 1000 is PARTIAL. deliveryRefs takes lines sourced
        // from DN documents, and sourceRefs takes every other line, including lines with no source
        // type.
        var doc = new Dictionary<string, object?>(StringComparer.Ordinal)
        {
            ["id"] = head.Id,
            ["docType"] = docType,
            ["docNo"] = head.DocNo,
            ["date"] = Date(head.Date) ?? "",
            ["status"] = head.Status,
            ["itemImage"] = "",
            ["paymentStatus"] = docType is "SI" or "PI" && profile.HasMoney
                ? paid <= 0 ? "UNPAID" : paid >= head.GrandTotal ? "PAID" : "PARTIAL" : "",
            ["contactPerson"] = head.ContactPerson ?? "",
            ["contactPhone"] = head.ContactPhone ?? "",
            ["supplyDate"] = Date(head.SupplyDate),
            ["dueDate"] = Date(head.DueDate),
            ["lpoNo"] = head.LpoNo ?? "",
            ["lpoDate"] = Date(head.LpoDate),
            ["manualRef"] = head.ManualRef ?? "",
            ["location"] = head.Location ?? "",
            ["branch"] = head.BranchName ?? "",
            ["warehouse"] = head.WarehouseCode ?? "",
            ["expectedDate"] = Date(head.ExpectedDate),
            ["currency"] = head.Currency,
            ["fxRate"] = head.FxRate,
            ["fxNote"] = FxNote(head.Currency, head.FxRate),
            ["baseCurrency"] = baseTax?.BaseCurrency ?? head.Currency,
            ["decimals"] = decimals,
            ["paymentTermCode"] = head.PaymentTermCode ?? "",
            ["paymentTermName"] = head.PaymentTermName ?? "",
            ["paymentTerm"] = DueLine(head),
            ["paymentTermsDays"] = head.PaymentTermsDays,
            ["salesmanCode"] = head.SalesmanCode ?? "",
            ["salesmanName"] = head.SalesmanName ?? "",
            ["salesman"] = head.SalesmanName ?? head.SalesmanCode ?? "",
            ["priceList"] = head.PriceListCode ?? "",
            ["deliveryRefs"] = CompactRefs(lineRows.Where(l => l.SourceDocType == "DN").Select(l => RefText(l.SourceDocNo, l.SourceDocDate))),
            ["sourceRefs"] = CompactRefs(lineRows.Where(l => l.SourceDocType != "DN").Select(l => RefText(l.SourceDocNo, l.SourceDocDate))),
            ["supplierInvoiceNo"] = head.SupplierInvoiceNo ?? "",
            ["supplierInvoiceDate"] = Date(head.SupplierInvoiceDate),
            ["paymentSummary"] = paymentSummary,
            ["discountSummary"] = discountSummary,
            ["title"] = profile.TitleEn,
            ["titleAr"] = profile.TitleAr,
            ["numberLabel"] = "",
            ["receiptDate"] = Date(head.Date) ?? "",
            ["rcmStatement"] = head.RcmStatementEn ?? "",
            ["rcmStatementAr"] = head.RcmStatementAr ?? "",
            ["rcmApplied"] = head.RcmApplied,
            ["notes"] = head.Notes ?? "",
            ["printedBy"] = printedBy ?? "",
            ["preparedBy"] = preparedBy ?? "",
        };
        // ApplyDocExtras runs after every fixed doc key is set and receives the same hideCentres
        // flag used for the lines.
        ApplyDocExtras(doc, head.ExtraJson, hideCentres);

        // Every party key is a string and never null; legalName falls back to the party name, and
        // then to "".
        var party = new Dictionary<string, object?>(StringComparer.Ordinal)
        {
            ["code"] = head.PartyCode ?? "",
            ["name"] = head.PartyName ?? "",
            ["nameAr"] = head.PartyNameAr ?? "",
            ["legalName"] = head.PartyLegalName ?? head.PartyName ?? "",
            ["trn"] = head.PartyTrn ?? "",
            ["address"] = head.PartyAddress ?? "",
            ["phone"] = head.PartyPhone ?? "",
            ["email"] = head.PartyEmail ?? "",
            ["ctTrn"] = head.PartyCtTrn ?? "",
            ["tradeLicence"] = head.PartyTradeLicence ?? "",
        };

        // bank.l1 takes the company's bankDetails entry when the company block has one, and l2 and
        // l3 are always blank. The print block keys are always empty strings.
        var root = new Dictionary<string, object?>(StringComparer.Ordinal)
        {
            ["doc"] = doc,
            ["party"] = party,
            ["company"] = company,
            ["totals"] = totals,
            ["bank"] = new Dictionary<string, object?>(StringComparer.Ordinal)
            {
                ["l1"] = company.TryGetValue("bankDetails", out var b) ? b : "", ["l2"] = "", ["l3"] = "",
            },
            ["print"] = new Dictionary<string, object?>(StringComparer.Ordinal)
            {
                ["footerLine"] = "", ["footerLineAr"] = "", ["remarksEn"] = "", ["remarksAr"] = "",
            },
            ["nextService"] = NextServiceBlock(head.ExtraJson, datePattern),
            ["custom"] = CustomValues(head.ExtraJson),
            ["partyCustom"] = CustomValues(head.PartyExtraJson),
            ["vars"] = await TextVariableValuesAsync(conn, companyId, ct),
        };
        // Allocations are read only for voucher-family documents with money, and every other
        // document gets an empty list.
        var allocations = profile.Family == DocFamily.Voucher && profile.HasMoney
            ? await AllocationRowsAsync(conn, companyId, head.ExtraJson, ct)
            : new List<IReadOnlyDictionary<string, object?>>();

        // "lines[]" here is the same list object that is passed to TemplateData, which is why the
        // masking step reassigns both together.
        var tables = new Dictionary<string, IReadOnlyList<IReadOnlyDictionary<string, object?>>>(StringComparer.Ordinal)
        {
            ["lines[]"] = lines,
            ["payments[]"] = paymentRows,
            ["vatSummary[]"] = vatSummary,
            ["allocations[]"] = allocations,
        };

        // Garage documents: the car, the job facts, the insurance claim and the section subtotals.
        if (garage || GarageVehiclePrint.Carries(docType) || docType is "SI" or "PFI")
        {
            // The job id is looked up for every document that enters this branch, but only the
            // garage block uses it.
            var jobId = await GarageJobFacts.JobIdOfAsync(conn, companyId, docId, ct);
            IReadOnlyDictionary<string, object?>? insurance = null;
            // Sales invoices and proformas get an insurance block, and that same block is passed
            // to the garage block. Every other type passes null.
            if (docType is "SI" or "PFI")
            {
                var ins = await GarageInsurancePrint.BlockAsync(conn, companyId, docId, ct);
                root["insurance"] = ins;
                insurance = ins;
            }
            if (GarageVehiclePrint.Carries(docType))
                root["vehicle"] = await GarageVehiclePrint.BlockAsync(conn, companyId, docId, ct);
            if (garage)
            {
                // The garage block is built only for types where the garage print settings apply,
                // worded in Arabic when arabic is true.
                root["garage"] = await GarageJobFacts.BlockAsync(conn, companyId, jobId, arabic, insurance, ct);
                // Section subtotals are built only when the profile has both lines and money,
                // pairing each line's kind with its taxable, VAT and total by index.
                if (profile.HasLines && profile.HasMoney)
                    tables["sections[]"] = GarageSectionsPayload.Rows(lineRows.Select((l, i) => (kinds[i], l.Taxable, l.VatAmt, l.LineTotal)))
                        .Select(r => (IReadOnlyDictionary<string, object?>)r.ToDictionary(kv => kv.Key, kv => (object?)kv.Value, StringComparer.Ordinal))
                        .ToList();
            }
        }

        // Masking runs last, after every total, summary and table is built, so values computed
        // earlier from real amounts, such as paymentStatus and the summaries, are left as they
        // are.
        if (maskAmounts)
        {
            // Prices hidden from this user: every money key of the lines and the totals prints blank.
            tables["lines[]"] = lines = lines.Select(l =>
            {
                // Each line is copied rather than changed in place, because the rows are exposed
                // as read-only dictionaries.
                var copy = new Dictionary<string, object?>(l, StringComparer.Ordinal);
                // Only keys already present are nulled, so a masked key that a line lacks is not
                // added.
                foreach (var k in MaskedLineKeys) if (copy.ContainsKey(k)) copy[k] = null;
                return (IReadOnlyDictionary<string, object?>)copy;
            }).ToList();
            // The keys are copied to a list first because writing to a Dictionary while
            // enumerating its Keys would throw. Every decimal value becomes null, and string and
            // other values are kept.
            foreach (var k in totals.Keys.ToList())
                if (totals[k] is decimal) totals[k] = null;
            // The amounts in words spell the grand total, so they are blanked along with the
            // numbers.
            totals["amountInWordsEn"] = "";
            totals["amountInWordsAr"] = "";
            // The VAT summary holds per-rate amounts, so it is replaced with an empty list instead
            // of being masked row by row.
            tables["vatSummary[]"] = new List<IReadOnlyDictionary<string, object?>>();
        }

        // The stationery keys of the company block decide, at render time, whether the identity prints (TemplatePdf).
        return new TemplateData(root, lines, tables);
    }

    /// <summary>
    /// The currency falls back from the document's own code to the company base currency and then
    /// to 'AED'. The manual reference prefers the column and then the extra JSON, the party address
    /// joins only non-empty parts and becomes NULL when none exist, and the payment term name
    /// matches the extra JSON code among the company's non-deleted terms.
    /// </summary>
    private const string HeadSql = """
        SELECT d.id AS Id, COALESCE(d.doc_no, '') AS DocNo, p.extra::text AS PartyExtraJson,
               COALESCE(d.doc_date::text, '') AS Date, d.supply_date::text AS SupplyDate,
               d.lpo_no AS LpoNo, d.lpo_date::text AS LpoDate, COALESCE(NULLIF(d.manual_ref, ''), NULLIF(d.extra->>'manualRefNo', '')) AS ManualRef, d.location AS Location,
               w.code AS WarehouseCode, d.notes AS Notes, d.payment_terms_days AS PaymentTermsDays,
               d.due_date::text AS DueDate, NULLIF(d.extra->>'paymentTermCode', '') AS PaymentTermCode, pt.name AS PaymentTermName,
               e.code AS SalesmanCode, e.name AS SalesmanName, d.expected_date::text AS ExpectedDate,
               COALESCE(d.status, '') AS Status, NULLIF(d.extra->>'supplierInvoiceNo', '') AS SupplierInvoiceNo, NULLIF(d.extra->>'supplierInvoiceDate', '') AS SupplierInvoiceDate,
               NULL::text AS ContactPerson, NULL::text AS ContactPhone,
               COALESCE(NULLIF(d.currency, ''), c.base_currency, 'AED') AS Currency, d.fx_rate AS FxRate,
               d.subtotal AS Subtotal, d.doc_discount AS DocDiscount, d.taxable AS Taxable, d.vat_total AS VatTotal,
               d.rounding AS Rounding, d.grand_total AS GrandTotal, d.doc_type AS DocType,
               NULL::text AS RcmStatementEn, NULL::text AS RcmStatementAr,
               p.code AS PartyCode, p.print_discount AS PartyPrintDiscount, p.name AS PartyName, p.name_ar AS PartyNameAr,
               p.trn AS PartyTrn, p.legal_name AS PartyLegalName,
               NULLIF(concat_ws(', ', NULLIF(p.address->>'line1', ''), NULLIF(p.address->>'city', ''),
                 NULLIF(p.address->>'emirate', ''), NULLIF(p.address->>'country', '')), '') AS PartyAddress,
               c.name AS CompanyName, c.name_ar AS CompanyNameAr, c.trn AS CompanyTrn,
               d.rcm_applied AS RcmApplied, d.extra::text AS ExtraJson, br.name AS BranchName, NULL::text AS PriceListCode,
               COALESCE(NULLIF(p.mobile, ''), p.phone) AS PartyPhone, p.email AS PartyEmail,
               NULL::text AS PartyCtTrn, p.trade_license_no AS PartyTradeLicence
        FROM doc d
        JOIN company c ON c.id = d.company_id
        LEFT JOIN party p ON p.id = d.party_id
        LEFT JOIN warehouse w ON w.id = d.warehouse_id
        LEFT JOIN employee e ON e.id = d.salesman_id
        LEFT JOIN branch br ON br.id = d.branch_id
        LEFT JOIN payment_term pt ON pt.company_id = d.company_id AND pt.code = d.extra->>'paymentTermCode' AND NOT pt.is_deleted
        WHERE d.id = @DocId AND d.company_id = @CompanyId AND NOT d.is_deleted
        """;

    /// <summary>
    /// Taxable is derived as line total minus VAT, so a total of 105 with 5 VAT gives 100. Source
    /// document facts come through the referenced line, a deleted discount rule leaves its code and
    /// name null, and addedAtBilling defaults to false.
    /// </summary>
    private const string LineSql = """
        SELECT COALESCE(i.code, '') AS ItemCode, i.extra::text AS ItemExtraJson, l.item_id AS ItemId, l.line_no AS LineNo,
               COALESCE(NULLIF(l.description, ''), i.name, '') AS Description, l.qty AS Qty, COALESCE(u.code, '') AS Uom,
               l.rate AS Rate, l.disc_pct AS DiscPct, l.disc_amt AS DiscAmt,
               l.discount_rule_id AS DiscountRuleId, dr.code AS DiscountRuleCode, dr.name AS DiscountRuleName,
               NULLIF(l.extra->>'costCenterCode', '') AS CostCenterCode, NULLIF(l.extra->>'jobCenterCode', '') AS JobCenterCode,
               NULLIF(l.extra->>'projectCenterCode', '') AS ProjectCenterCode,
               NULLIF(l.extra->>'discountDetailId', '') AS DiscountDetailId, NULLIF(l.extra->>'discountReason', '') AS DiscountReason,
               COALESCE(t.code, '') AS TaxCode, t.rate AS VatRate,
               l.line_total - l.vat_amt AS Taxable, l.vat_amt AS VatAmt, l.line_total AS LineTotal,
               src.doc_no AS SourceDocNo, src.doc_type AS SourceDocType, src.doc_date::text AS SourceDocDate,
               sl.line_no AS SourceLineNo, src.lpo_no AS SourceLpoNo, src.lpo_date::text AS SourceLpoDate,
               src.location AS SourceLocation, w.code AS WarehouseCode, r.code AS RackCode, l.batch_no AS BatchNo,
               l.expiry_date::text AS ExpiryDate, array_to_string(l.serial_nos, ', ') AS SerialNos,
               rc.code AS RcmCategoryCode, l.rcm_taxable_value AS RcmTaxableValue,
               NULLIF(l.extra->>'rcmStatementEn', '') AS RcmStatementEn, NULLIF(l.extra->>'rcmStatementAr', '') AS RcmStatementAr,
               i.item_type AS ItemType, g.code AS ItemGroupCode, (i.extra -> 'garage')::text AS ItemGarageJson,
               COALESCE((l.extra->>'addedAtBilling')::boolean, false) AS AddedAtBilling
        FROM doc_line l
        LEFT JOIN item i ON i.id = l.item_id
        LEFT JOIN item_group g ON g.id = i.group_id
        LEFT JOIN uom u ON u.id = l.uom_id
        LEFT JOIN tax_code t ON t.id = l.tax_code_id
        LEFT JOIN warehouse w ON w.id = l.warehouse_id
        LEFT JOIN rack r ON r.id = l.rack_id
        LEFT JOIN rcm_category rc ON rc.id = l.rcm_category_id
        LEFT JOIN discount_rule dr ON dr.id = l.discount_rule_id AND NOT dr.is_deleted
        LEFT JOIN doc_line sl ON sl.id = l.ref_line_id
        LEFT JOIN doc src ON src.id = sl.doc_id
        WHERE l.doc_id = @DocId AND NOT l.is_deleted
        ORDER BY l.line_no, l.id
        """;

    /// <summary>
    /// The stored mode text wins, then the master code, then an empty string, so Mode is never
    /// null.
    /// </summary>
    private const string PaymentSql = """
        SELECT COALESCE(p.mode, m.code, '') AS Mode, p.ref_no AS RefNo, p.amount AS Amount,
               m.code AS ModeCode, m.name AS ModeName
        FROM doc_payment p
        LEFT JOIN payment_mode m ON m.id = p.mode_id
        WHERE p.doc_id = @DocId AND NOT p.is_deleted
        ORDER BY p.id
        """;

    private const string CurrencyWordsSql = """
        SELECT unit_name AS UnitName, unit_name_plural AS UnitNamePlural, unit_name_ar AS UnitNameAr,
               subunit_name AS SubunitName, subunit_name_plural AS SubunitNamePlural,
               subunit_name_ar AS SubunitNameAr, COALESCE(subunit_ratio, 100) AS SubunitRatio, decimals AS Decimals
        FROM currency WHERE code = @Code AND NOT is_deleted LIMIT 1
        """;

    /// <summary>
    /// The base figures are the document figures times the fx rate, so a null rate makes all three
    /// null.
    /// </summary>
    private const string BaseTaxSql = """
        SELECT c.base_currency AS BaseCurrency, d.taxable * d.fx_rate AS Taxable,
               d.vat_total * d.fx_rate AS Vat, d.grand_total * d.fx_rate AS Grand
        FROM doc d JOIN company c ON c.id = d.company_id
        WHERE d.id = @DocId AND d.company_id = @CompanyId
        """;
}
