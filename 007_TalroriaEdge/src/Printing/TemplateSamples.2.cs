/*
 * Builds the sample data that the template preview renders, as nested string-keyed dictionaries
 * shaped like a print payload. Generate returns a small company-plus-item map for labels. For any
 * other kind it looks up a DocProfiles profile and reads from it whether the document has money,
 * VAT, lines and a journal layout. It then fills doc, party, company, totals, lines and payments
 * with fixed figures that agree with one another, and passes the totals map to
 * TemplatePayload.ApplyDiscountTotals. Finally it adds optional sections such as garage, vehicle,
 * insurance, allocations and estimate, chosen by document type. Row and Item build the row
 * dictionaries, while SampleForType and DefaultCompany can be used on their own.
 */
using Talroria.Contracts;
using Talroria.Edge.Domain;

namespace Talroria.Edge.Printing;

/// <summary>
/// The live preview's sample data: one representative AED document per type, built from the
/// <see cref="DocProfiles"/> + <see cref="TemplatePayload"/> engines the print path uses.
/// </summary>
public static class TemplateSamples
{
    /// <summary>The generic sample for a doc type (payload-shaped: doc/party/company/totals/lines/
    /// payments/… plus the garage/next-service/vat-summary/insurance/allocations sections where a
    /// type carries them), or the item-label sample when <paramref name="kind"/> is LABEL.</summary>
    public static IReadOnlyDictionary<string, object?> Generate(
        string? kind,
        string? docType,
        IReadOnlyDictionary<string, object?>? company,
        AmountWordsStyle wordsStyle = AmountWordsStyle.International)
    {
        // A null company falls back to DefaultCompany. A caller's map is used as given, both under
        // "company" and as the source of the bank line further down.
        var coDict = company ?? DefaultCompany();
        // The kind check ignores case and returns before any profile lookup, so docType plays no
        // part in a label sample.
        if (string.Equals(kind, "LABEL", StringComparison.OrdinalIgnoreCase))
            return new Dictionary<string, object?>(StringComparer.Ordinal)
            {
                ["company"] = coDict,
                ["item"] = new Dictionary<string, object?>(StringComparer.Ordinal)
                {
                    ["code"] = "ITM-0001", ["name"] = "Basmati Rice 5kg", ["nameAr"] = "أرز بسمتي ٥ كجم",
                    ["barcode"] = "6291041500213", ["price"] = 31.5m, ["secretCost"] = "BC.EF",
                    ["batch"] = "B-1024", ["expiry"] = "2027-06-30",
                },
            };

        // A null docType, or one that DocProfiles.For does not recognise (returns null for), falls
        // back to the SI profile; the null-forgiving operator relies on SI always resolving.
        var profile = DocProfiles.For(docType ?? "SI") ?? DocProfiles.For("SI")!;
        var hasMoney = profile.HasMoney;
        var hasTax = profile.HasVat;
        // CONTRA gets the two-line journal layout whatever family its profile reports.
        var isJournal = profile.Family == DocFamily.Journal || profile.DocType == "CONTRA";

        var lineRows = new List<IReadOnlyDictionary<string, object?>>();
        if (isJournal)
        {
            // The two journal rows balance, with a 450 debit against a 450 credit, which matches
            // the 450 journal totals set below.
            lineRows.Add(Row(
                ("lineNo", 1), ("accountCode", "6300"), ("accountName", "Utilities Expense"), ("narration", "DEWA accrual — August"), ("description", "DEWA accrual — August"), ("debit", 450m), ("credit", 0m)));
            lineRows.Add(Row(
                ("lineNo", 2), ("accountCode", "2100"), ("accountName", "Accounts Payable"), ("narration", "DEWA accrual — August"), ("description", "DEWA accrual — August"), ("debit", 0m), ("credit", 450m)));
        }
        else if (profile.HasLines)
        {
            // The three rows add up to the totals below. Row 2 is 24 × 18 = 432, less 5% (21.60)
            // gives 410.40, and 5% VAT on that is 20.52. Summed, taxable is 315 + 410.40 + 50 =
            // 775.40 and VAT is 15.75 + 20.52 + 2.50 = 38.77.
            lineRows.Add(Item(1, "ITM-0001", "Basmati Rice 5kg", 10m, "BAG", 31.5m, 0m, 0m, 315.00m, 15.75m, 330.75m, hasTax, hasMoney, "MAIN", "A-01"));
            lineRows.Add(Item(2, "ITM-0002", "Sunflower Oil 1.8L", 24m, "PCS", 18m, 5m, 21.60m, 410.40m, 20.52m, 430.92m, hasTax, hasMoney, "MAIN", "B-04"));
            lineRows.Add(Item(3, "ITM-0003", "Delivery charge", 1m, "JOB", 50m, 0m, 0m, 50.00m, 2.50m, 52.50m, hasTax, hasMoney, "", ""));
        }

        // The totals stay at zero when the profile has no money, so the words fields below also
        // stay empty.
        var subtotal = 0m; var discount = 0m; var taxable = 0m; var vatTotal = 0m; var grandTotal = 0m;
        if (hasMoney)
        {
            // Journals carry no VAT, so their grand total equals the taxable amount. Documents
            // with lines use the sums of the three item rows, and 797.00 is the 432 gross of row 2
            // plus 315 and 50.
            if (isJournal) { subtotal = 450m; grandTotal = 450m; taxable = 450m; }
            else if (profile.HasLines) { subtotal = 797.00m; discount = 21.60m; taxable = 775.40m; vatTotal = hasTax ? 38.77m : 0m; grandTotal = hasTax ? 814.17m : 775.40m; }
            else { subtotal = 1000m; taxable = 1000m; vatTotal = hasTax ? 50m : 0m; grandTotal = hasTax ? 1050m : 1000m; }
        }

        // The same currency descriptor feeds both the English and the Arabic amount-in-words calls
        // for the grand total.
        var words = new MoneyWordsCurrency("AED", "dirham", "dirhams", "درهم", "fils", "fils", "فلس", 100);
        var paymentRows = new List<IReadOnlyDictionary<string, object?>>();
        // Payment rows appear for documents without lines and for every sales document, so
        // purchase documents with lines get none. Cash 500.00 plus card 314.17 gives 814.17, the
        // VAT grand total for documents with lines.
        if (!profile.HasLines || profile.Family == DocFamily.Sales)
        {
            paymentRows.Add(Row(("lineNo", 1), ("mode", "CASH"), ("modeCode", "CASH"), ("modeName", "Cash"), ("refNo", ""), ("amount", hasMoney ? 500.00m : 0m)));
            paymentRows.Add(Row(("lineNo", 2), ("mode", "CARD"), ("modeCode", "CARD"), ("modeName", "Card"), ("refNo", "AUTH-7781"), ("amount", hasMoney ? 314.17m : 0m)));
        }

        // The doc map stays referenced by p, so the JCE edits further down change the returned
        // payload. The docNo is prefixed with the profile type, for example "SI-FY2026-00042".
        var doc = new Dictionary<string, object?>(StringComparer.Ordinal)
        {
            ["docNo"] = profile.DocType + "-FY2026-00042",
            ["date"] = "2026-08-24", ["status"] = "SUBMITTED",
            ["supplyDate"] = "2026-08-24", ["dueDate"] = "2026-09-23",
            ["lpoNo"] = "LPO-4587", ["lpoDate"] = "2026-08-20", ["manualRef"] = "MJ-1187",
            ["location"] = "Dubai Mall Site", ["branch"] = "Main — Deira",
            ["warehouse"] = "MAIN", ["expectedDate"] = "2026-08-30",
            ["currency"] = "AED", ["fxRate"] = 1m, ["fxNote"] = "", ["decimals"] = 2,
            ["paymentTermCode"] = "NET30", ["paymentTermName"] = "Net 30 days",
            ["paymentTerm"] = "Net 30 days", ["paymentTermsDays"] = 30,
            ["salesmanCode"] = "SM-01", ["salesmanName"] = "Ahmed Khan", ["salesman"] = "Ahmed Khan",
            ["costCenter"] = "CC-01", ["priceList"] = "RETAIL",
            ["deliveryRefs"] = "DN-FY2026-00018 (2026-08-23)", ["sourceRefs"] = "SO-FY2026-00031 (2026-08-21)",
            ["supplierInvoiceNo"] = "SUP-9921", ["supplierInvoiceDate"] = "2026-08-19",
            ["paymentSummary"] = "Cash: 500.00 / Card (AUTH-7781): 314.17",
            ["discountSummary"] = "Festival Retail: 21.60",
            ["rcmStatement"] = "", ["rcmStatementAr"] = "", ["rcmApplied"] = false,
            ["notes"] = "Goods once sold will not be taken back without approval. Payment due within 30 days.",
            ["driverName"] = "Mohammed Ali", ["driverMobile"] = "050 123 4567", ["vehicleNo"] = "DXB A 12345",
            ["gatePassNo"] = "GP-1187", ["receivedBy"] = "Store keeper",
            ["validUntil"] = "2026-09-07", ["quoteStatus"] = "Open",
            ["lostReason"] = "", ["followUpDate"] = "2026-08-31", ["probability"] = 60m,
            ["reserveStock"] = true, ["advanceRequired"] = false, ["advancePct"] = 30m,
            ["showBankDetails"] = true, ["qcPassed"] = true, ["supplierCreditRef"] = "CN-2211",
        };

        // When the profile has no party label, every party key is still present with an empty
        // string, so templates that read party fields get blanks rather than missing keys. The
        // purchase family gets supplier values and every other family gets customer values.
        IReadOnlyDictionary<string, object?>? partyDict = profile.PartyLabel != null
            ? new Dictionary<string, object?>(StringComparer.Ordinal)
            {
                ["code"] = profile.Family == DocFamily.Purchase ? "SUP-0001" : "CUS-0001",
                ["name"] = profile.Family == DocFamily.Purchase ? "Gulf Wholesale Supplies LLC" : "Al Noor Mini Mart",
                ["nameAr"] = profile.Family == DocFamily.Purchase ? "الخليج للتوريدات" : "سوبرماركت النور",
                ["legalName"] = profile.Family == DocFamily.Purchase ? "Gulf Wholesale Supplies LLC" : "Al Noor Mini Mart LLC",
                ["trn"] = "100312845600003", ["address"] = "Al Rigga Road, Dubai, Dubai, AE",
                ["phone"] = "+971 4 555 0101", ["email"] = "accounts@example.test",
                ["ctTrn"] = "100312845600003", ["tradeLicence"] = "TL-778899 · DET · exp. 2027-03-01",
            }
            : new Dictionary<string, object?>(StringComparer.Ordinal)
            {
                ["code"] = "", ["name"] = "", ["nameAr"] = "", ["legalName"] = "", ["trn"] = "",
                ["address"] = "", ["phone"] = "", ["email"] = "", ["ctTrn"] = "", ["tradeLicence"] = "",
            };

        // vatSummary is filled only when tax, money and lines all apply. The cast lets both
        // branches of the conditional share one list type.
        var p = new Dictionary<string, object?>(StringComparer.Ordinal)
        {
            ["doc"] = doc,
            ["party"] = partyDict,
            ["company"] = coDict,
            ["totals"] = new Dictionary<string, object?>(StringComparer.Ordinal)
            {
                ["subtotal"] = subtotal, ["discount"] = discount, ["taxable"] = taxable, ["vatTotal"] = vatTotal,
                ["rounding"] = 0m, ["grandTotal"] = grandTotal,
                ["amountInWordsEn"] = hasMoney ? AmountInWords.English(grandTotal, words, wordsStyle) : "",
                ["amountInWordsAr"] = hasMoney ? AmountInWords.Arabic(grandTotal, words) : "",
            },
            ["lines"] = lineRows,
            ["payments"] = paymentRows,
            ["vatSummary"] = hasTax && hasMoney && profile.HasLines ? (IReadOnlyList<IReadOnlyDictionary<string, object?>>)new List<IReadOnlyDictionary<string, object?>>
            {
                // The single SR5 row reuses the document totals, so it agrees with the totals map.
                Row(("taxCode", "SR5"), ("vatRate", 5m), ("taxable", taxable), ("vat", vatTotal), ("vatAmt", vatTotal), ("total", grandTotal)),
            } : new List<IReadOnlyDictionary<string, object?>>(),
        };
        // Casting back to Dictionary works because totals was built as one above, and it gives
        // ApplyDiscountTotals a map it can change.
        var pMap = (Dictionary<string, object?>)p["totals"]!;
        var isPayment = profile.DocType is "RV" or "PV";
        // For VAT-bearing types other than RV and PV, the figures passed here sit exactly 10.00
        // below the sample totals. Taxable drops 9.52 (775.40 − 765.88), VAT drops 0.48 (38.77 −
        // 38.29), and 804.17 + 10.00 = 814.17. All other types pass their unchanged totals with 0.
        // The last two arguments are always the original taxable and VAT.
        TemplatePayload.ApplyDiscountTotals(pMap, profile.DocType, discount,
            isPayment || !hasTax ? taxable : 765.88m,
            isPayment || !hasTax ? vatTotal : 38.29m,
            isPayment || !hasTax ? grandTotal : 804.17m, isPayment || !hasTax ? 0m : 10.00m,
            new GaragePrintDiscountShowDto(true, true, true), taxable, vatTotal);

        p["bank"] = new Dictionary<string, object?>(StringComparer.Ordinal)
        {
            ["l1"] = coDict.TryGetValue("bankDetails", out var bd) ? bd : "", ["l2"] = "", ["l3"] = "",
        };
        p["print"] = new Dictionary<string, object?>(StringComparer.Ordinal)
        {
            ["footerLine"] = "Thank you for your business", ["footerLineAr"] = "شكراً لتعاملكم معنا",
            ["remarksEn"] = "", ["remarksAr"] = "",
        };
        // A next-service block is added only for SI, PFI, SQ and SO.
        if (profile.DocType is "SI" or "PFI" or "SQ" or "SO")
            p["nextService"] = new Dictionary<string, object?>(StringComparer.Ordinal)
            {
                ["date"] = "20/04/2027", ["km"] = "45,000",
                ["line"] = "20/04/2027 or at 45,000 km", ["lineAr"] = "20/04/2027 أو عند 45,000 كم",
            };

        // The "is … or …" pattern applies to DocType alone, so allocations need the voucher
        // family, money and one of the four types, all at once.
        var showAlloc = profile.Family == DocFamily.Voucher && hasMoney && profile.DocType is "RV" or "PV" or "ADR" or "ADP";
        p["allocations"] = showAlloc
            ? (IReadOnlyList<IReadOnlyDictionary<string, object?>>)new List<IReadOnlyDictionary<string, object?>>
            {
                // The two allocations add up to 1000.00, and the second invoice receives 370.00 of
                // its 520.00 total.
                Row(("lineNo", 1), ("docNo", "SI-FY2026-00031"), ("docDate", "2026-08-12"), ("docTotal", 630.00m), ("amount", 630.00m)),
                Row(("lineNo", 2), ("docNo", "SI-FY2026-00038"), ("docDate", "2026-08-20"), ("docTotal", 520.00m), ("amount", 370.00m)),
            }
            : new List<IReadOnlyDictionary<string, object?>>();
        // Only SI gets paid and balance values. 500.00 matches the cash row, and together with
        // 314.17 they make the 814.17 grand total.
        if (profile.DocType == "SI" && hasMoney)
        {
            // This is the same totals dictionary that was fetched as pMap above.
            var pm = (Dictionary<string, object?>)p["totals"]!;
            pm["paid"] = 500.00m;
            pm["balance"] = 314.17m;
        }
        // The section split repeats the item rows. Services is row 3 (50.00 taxable, 2.50 VAT),
        // and parts is rows 1 and 2 (315 + 410.40 = 725.40, with 15.75 + 20.52 = 36.27 VAT).
        if (GaragePrintSettings.Applies(profile.DocType) && profile.HasLines && hasMoney)
            p["sections"] = new List<IReadOnlyDictionary<string, object?>>
            {
                Row(("kind", "SERVICES"), ("label", "Services · الخدمات"), ("count", 1),
                    ("taxable", 50.00m), ("vat", hasTax ? 2.50m : 0m), ("total", hasTax ? 52.50m : 50.00m)),
                Row(("kind", "PARTS"), ("label", "Parts · قطع الغيار"), ("count", 2),
                    ("taxable", 725.40m), ("vat", hasTax ? 36.27m : 0m), ("total", hasTax ? 761.67m : 725.40m)),
            };
        // Insurance, vehicle and garage samples come from their own classes and are added only for
        // the types those checks accept.
        if (profile.DocType is "SI" or "PFI")
            p["insurance"] = GarageInsurancePrint.Sample();
        if (GarageVehiclePrint.Carries(profile.DocType))
            p["vehicle"] = GarageVehiclePrint.Sample();
        if (GaragePrintSettings.Applies(profile.DocType))
            p["garage"] = GarageJobFacts.Sample();
        // JCE renames the document as a revision by changing the shared doc map, and it adds the
        // estimate running totals.
        if (profile.DocType == "JCE")
        {
            doc["docNo"] = "JC-00023·S1"; doc["revisionLabel"] = "S1";
            doc["revisionTitle"] = "Extra quote 1"; doc["revisionTitleAr"] = "عرض سعر إضافي 1";
            // Without money, both estimate amounts are null rather than zero.
            p["estimate"] = new Dictionary<string, object?>(StringComparer.Ordinal)
            {
                ["priorApprovedInclVat"] = hasMoney ? 5460.00m : null,
                ["runningInclVat"] = hasMoney ? 6274.17m : null,
                ["approvalSignature"] = "",
            };
        }
        // The mutable dictionary is returned through its read-only interface.
        return p;
    }

    /// <summary>
    /// Sample for a custom table column's data type: number 42, date 2026-08-24, yesno true,
    /// list → first option or "First choice", anything else → "Sample text".
    /// </summary>
    public static object? SampleForType(string dataType, IReadOnlyList<string>? options) => dataType switch
    {
        "number" => 42,
        "date" => "2026-08-24",
        "yesno" => true,
        "list" => options is { Count: > 0 } ? options[0] : "First choice",
        _ => "Sample text",
    };

    /// <summary>The default sample company.</summary>
    public static IReadOnlyDictionary<string, object?> DefaultCompany() => new Dictionary<string, object?>(StringComparer.Ordinal)
    {
        ["name"] = "ABC TRADING LLC", ["nameAr"] = "شركة إيه بي سي للتجارة ذ.م.م",
        ["legalName"] = "ABC Trading LLC", ["trn"] = "100000000000003", ["address"] = "Al Ras Rd, Deira, Dubai, UAE",
        ["phone"] = "+971 4 000 0000", ["email"] = "accounts@abc.example", ["website"] = "www.abc.example",
        ["addressAr"] = "", ["bankDetails"] = "Emirates NBD · IBAN AE00 0000 0000 0000 0000 000",
        ["logo"] = "", ["headerImage"] = "", ["footerImage"] = "", ["stamp"] = "", ["signature"] = "",
        ["dateFormat"] = "dd/MM/yyyy",
    };

    /// <summary>
    /// Cells are written in order with the indexer, so a repeated key keeps its last value instead
    /// of throwing. Keys compare ordinally, so they are case-sensitive.
    /// </summary>
    private static Dictionary<string, object?> Row(params (string Key, object? Value)[] cells)
    {
        var dict = new Dictionary<string, object?>(StringComparer.Ordinal);
        foreach (var (key, value) in cells) dict[key] = value;
        return dict;
    }

    /// <summary>
    /// Without money, rate and taxable become 0 and lineTotal becomes 0. Without VAT, the tax code
    /// is blank, vatAmt is 0 and lineTotal falls back to taxable. Row 3 is tagged SERVICES and the
    /// other rows PARTS, and only row 2 carries a batch and an expiry. vatDisplay and qtyUom use
    /// the current culture's number formatting.
    /// </summary>
    private static IReadOnlyDictionary<string, object?> Item(
        int no, string code, string name, decimal qty, string uom, decimal rate, decimal discPct, decimal discAmt,
        decimal taxable, decimal vatAmt, decimal lineTotal, bool vat, bool money, string warehouse, string rack) =>
        Row(
            ("lineNo", no), ("itemCode", code), ("description", name), ("codeDesc", code + "  —  " + name),
            ("qty", qty), ("uom", uom), ("rate", money ? rate : 0m), ("discPct", discPct), ("discAmt", discAmt),
            ("discountRuleCode", ""), ("discountRuleName", ""), ("discountDetailId", ""), ("discountReason", ""),
            ("taxCode", vat ? "SR5" : ""), ("vatRate", vat ? 5m : 0m), ("vatPct", vat ? "5%" : "0%"),
            ("taxable", money ? taxable : 0m), ("vatAmt", vat ? vatAmt : 0m),
            ("vatDisplay", vat ? $"{vatAmt:N2} (5%)" : "0.00"), ("lineTotal", money ? (vat ? lineTotal : taxable) : 0m),
            ("warehouseCode", warehouse), ("rackCode", rack),
            ("batchNo", no == 2 ? "B-1024" : ""), ("expiryDate", no == 2 ? (object?)"2027-06-30" : null),
            ("serialNos", ""),
            ("sourceDocNo", "SO-FY2026-00031"), ("sourceDocType", "SO"), ("sourceDocDate", "2026-08-21"),
            ("sourceLineNo", no), ("sourceLpoNo", "LPO-4587"), ("sourceLpoDate", "2026-08-20"),
            ("sourceLocation", "Dubai Mall Site"),
            ("rcmCategoryCode", ""), ("rcmTaxableValue", (object?)null), ("rcmStatement", ""), ("rcmStatementAr", ""),
            ("kind", no == 3 ? (object)"SERVICES" : "PARTS"),
            ("section", no == 3 ? (object)"Services · الخدمات" : "Parts · قطع الغيار"),
            ("sectionNo", no == 3 ? (object)1 : 3),
            ("qtyUom", $"{qty:0.##} {uom}"), ("approval", "Approved · موافق"));
}
