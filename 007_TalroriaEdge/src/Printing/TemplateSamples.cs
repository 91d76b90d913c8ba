/*
 * Builds the nested dictionaries that printable templates read when previewing a document. The
 * sample figures are fixed and chosen to agree with each other across sections. Generate first
 * picks a document profile, then sets lines, totals, payments and party details from the profile's
 * flags. It then adds optional sections such as allocations, garage sections and estimate text,
 * keyed by document type. Row, Item and TextRows build the row dictionaries, and DefaultCompany
 * stands in when no company is supplied. Every dictionary uses an ordinal comparer, so template
 * keys must match exactly, including case.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Talroria.Contracts;
using Talroria.Edge.Domain;
#nullable disable

namespace Talroria.Edge.Printing;

/// <summary>Hand-built print sources for previews.</summary>
public static class TemplateSamples
{
    /// <summary>Sample data for previewing a header/footer <paramref name="kind"/>.</summary>
    public static IReadOnlyDictionary<string, object> Generate(string kind, string docType, IReadOnlyDictionary<string, object> company, AmountWordsStyle wordsStyle = AmountWordsStyle.International)
    {
        // A null company falls back to DefaultCompany, so `co` is never null and the bank lookup
        // further down can read it directly.
        var co = (IReadOnlyDictionary<string, object>)(company ?? DefaultCompany());
        // A LABEL preview returns early with only the company and one stock item, so docType is
        // never consulted for labels.
        if (string.Equals(kind, "LABEL", StringComparison.OrdinalIgnoreCase))
            return new Dictionary<string, object>(StringComparer.Ordinal)
            {
                ["company"] = co,
                ["item"] = new Dictionary<string, object>(StringComparer.Ordinal)
                {
                    ["code"] = "ITM-0001",
                    ["name"] = "Basmati Rice 5kg",
                    ["nameAr"] = "أرز بسمتي ٥ كجم",
                    ["barcode"] = "6291041500213",
                    ["price"] = 31.5m,
                    ["secretCost"] = "BC.EF",
                    ["batch"] = "B-1024",
                    ["expiry"] = "2027-06-30",
                    ["unit"] = "BAG",
                    ["brand"] = "Al Areesh",
                    ["category"] = "Rice",
                    ["group"] = "Grocery",
                    ["mrp"] = 34.0m,
                    ["price2"] = 29.0m,
                    ["price2Name"] = "Wholesale",
                    ["price3"] = 27.5m,
                    ["price3Name"] = "Distributor",
                    ["serial"] = "",
                    ["warehouse"] = "Main Warehouse",
                    ["rack"] = "A-03",
                    ["supplier"] = "Gulf Foodstuff Trading",
                    ["qty"] = 12m,
                    ["copies"] = 1,
                },
            };

        // A null docType is treated as "SI". If the lookup still yields null, the SI profile is
        // used instead, so `profile` is non-null from here on.
        var profile = DocProfiles.For(docType ?? "SI") ?? DocProfiles.For("SI");
        bool money = profile.HasMoney, vat = profile.HasVat;
        // Journal-family documents and CONTRA use debit/credit account lines instead of item
        // lines.
        bool other = profile.Family == DocFamily.Journal || profile.DocType == "CONTRA";

        // The two journal rows balance each other: 450 debit against 450 credit, using the same
        // narration.
        var lines = new List<IReadOnlyDictionary<string, object>>();
        if (other)
        {
            lines.Add(Row(("lineNo", 1), ("accountCode", "6300"), ("accountName", "Utilities Expense"), ("narration", "DEWA accrual — August"), ("description", "DEWA accrual — August"), ("debit", 450m), ("credit", 0m)));
            lines.Add(Row(("lineNo", 2), ("accountCode", "2100"), ("accountName", "Accounts Payable"), ("narration", "DEWA accrual — August"), ("description", "DEWA accrual — August"), ("debit", 0m), ("credit", 450m)));
        }
        else if (profile.AdvanceTaxInvoice)
        {
            // An advance tax invoice gets a single line of 1000 net plus 50 VAT (5%), giving 1050.
            lines.Add(Item(1, "", "Advance against Job Card JC-FY2026-00031 (2026-08-21) - DXB A 12345", 1m, "",
                1000m, 0, 0, 1000.00m, 50.00m, 1050.00m, vat, money, "", ""));
        }
        else if (profile.HasLines)
        {
            // Worked line: 10 × 31.5 = 315.00 taxable, and 5% VAT gives 15.75, for a total of
            // 330.75.
            lines.Add(Item(1, "ITM-0001", "Basmati Rice 5kg", 10m, "BAG", 31.5m, 0, 0,
                315.00m, 15.75m, 330.75m, vat, money, "MAIN", "A-01"));
            // 24 × 18 = 432.00, less 5% (21.60) leaves 410.40 taxable. 5% VAT adds 20.52, giving
            // 430.92.
            lines.Add(Item(2, "ITM-0002", "Sunflower Oil 1.8L", 24m, "PCS", 18m, 5m,
                21.60m, 410.40m, 20.52m, 430.92m, vat, money, "MAIN", "B-04"));
            lines.Add(Item(3, "ITM-0003", "Delivery charge", 1m, "JOB", 50m, 0, 0,
                50.00m, 2.50m, 52.50m, vat, money, "", ""));
        }

        // Totals stay zero unless the profile carries money, so non-money documents print zeros.
        decimal subtotal = 0, discount = 0, taxable = 0, vatTotal = 0, grand = 0;
        decimal? headBefore = null, slashAmount = null, vDiscNet = null, vDiscVat = null;
        decimal? vSettled = null;
        string vDiscMode = "";
        if (money)
        {
            // For journals, the subtotal, taxable and grand total all equal the 450 journal
            // amount.
            if (other) { subtotal = 450m; grand = 450m; taxable = 450m; }
            else if (profile.HasLines)
            {
                // These head totals are the sums of the three lines: 315 + 432 + 50 = 797
                // subtotal, less 21.60 = 775.40. VAT is 15.75 + 20.52 + 2.50 = 38.77, giving
                // 814.17.
                subtotal = 797.00m; discount = 21.60m; taxable = 775.40m;
                vatTotal = vat ? 38.77m : 0; grand = vat ? 814.17m : 775.40m;
            }
            else
            {
                // Documents with money but no lines use the same 1000 + 50 figures as the advance
                // line.
                subtotal = 1000m; taxable = 1000m; vatTotal = vat ? 50m : 0; grand = vat ? 1050m : 1000m;
            }
            // Only receipt and payment vouchers get the voucher discount figures. Here 100 net
            // plus 5 VAT make the 105 discount.
            if (profile.DocType is "RV" or "PV")
            {
                vDiscNet = 100m; vDiscVat = 5m; vDiscMode = "Discount (before tax)";
                slashAmount = 105m; vSettled = 1105m;
            }
        }

        // Gives the dirham/fils names in English and Arabic that both amount-in-words calls below
        // use.
        var aed = new MoneyWordsCurrency("AED", "dirham", "dirhams", "درهم", "fils", "fils", "فلس", 100);

        var payments = new List<IReadOnlyDictionary<string, object>>();
        // Payment rows appear for documents without lines and for every voucher. Their amounts,
        // 500.00 + 314.17 = 814.17, match the lined grand total, and both become zero when the
        // profile has no money.
        if (!profile.HasLines || profile.Family == DocFamily.Voucher)
        {
            payments.Add(Row(("lineNo", 1), ("mode", "CASH"), ("modeCode", "CASH"), ("modeName", "Cash"), ("refNo", ""), ("amount", money ? 500.00m : 0)));
            payments.Add(Row(("lineNo", 2), ("mode", "CARD"), ("modeCode", "CARD"), ("modeName", "Card"), ("refNo", "AUTH-7781"), ("amount", money ? 314.17m : 0)));
        }

        // The doc header carries every field any template might bind. Most values are fixed
        // whatever the type; only docNo and paymentStatus vary with the profile. The advance
        // figures tie to the lined total: 814.17 − 500 − 25 = 289.17.
        var doc = new Dictionary<string, object>(StringComparer.Ordinal)
        {
            ["docNo"] = $"{profile.DocType}-FY2026-00042",
            ["date"] = "2026-08-24",
            ["status"] = "SUBMITTED",
            ["itemImage"] = "",
            ["paymentStatus"] = profile.DocType is "SI" or "PI" ? "PARTIAL" : "",
            ["contactPerson"] = "Rashid Khan",
            ["contactPhone"] = "+971 50 123 4567",
            ["supplyDate"] = "2026-08-24",
            ["dueDate"] = "2026-09-23",
            ["lpoNo"] = "LPO-4587",
            ["lpoDate"] = "2026-08-20",
            ["manualRef"] = "MJ-1187",
            ["location"] = "Dubai Mall Site",
            ["branch"] = "Main — Deira",
            ["warehouse"] = "MAIN",
            ["expectedDate"] = "2026-08-30",
            ["currency"] = "AED",
            ["fxRate"] = 1m,
            ["fxNote"] = "",
            ["baseCurrency"] = "AED",
            ["decimals"] = 2,
            ["paymentTermCode"] = "NET30",
            ["paymentTermName"] = "Net 30 days",
            ["paymentTerm"] = "Net 30 days",
            ["paymentTermsDays"] = 30,
            ["salesmanCode"] = "SM-01",
            ["salesmanName"] = "Ahmed Khan",
            ["salesman"] = "Ahmed Khan",
            ["costCenter"] = "CC-01",
            ["jobCenter"] = "JOB-07",
            ["projectCenter"] = "PRJ-01",
            ["priceList"] = "RETAIL",
            ["deliveryRefs"] = "DN-FY2026-00018 (2026-08-23)",
            ["sourceRefs"] = "SO-FY2026-00031 (2026-08-21)",
            ["supplierInvoiceNo"] = "SUP-9921",
            ["supplierInvoiceDate"] = "2026-08-19",
            ["paymentSummary"] = "Cash: 500.00 / Card (AUTH-7781): 314.17",
            ["discountSummary"] = "Festival Retail: 21.60",
            ["advanceSummary"] = "Less: Advance 500.00 / Less: VAT on advance 25.00 / Balance Net Value 289.17",
            ["advanceRefs"] = "ADR-FY2026-00007 (2026-08-10)",
            ["advanceNet"] = 500m, ["advanceVat"] = 25m, ["advanceBalance"] = 289.17m,
            ["stageApproved"] = 10000m, ["stageShare"] = 4000m, ["stageBilledSoFar"] = 4200m,
            ["stageRefs"] = "ST-0001 (2026-08-10) 4,200.00",
            ["stageNet"] = 4200m,
            ["title"] = "TAX INVOICE (ADVANCE)",
            ["titleAr"] = "فاتورة ضريبية (دفعة مقدمة)",
            ["numberLabel"] = "Tax Invoice No",
            ["receiptDate"] = "2026-08-24",
            ["advanceAgainst"] = "Advance against Job Card JC-FY2026-00031 (2026-08-21) - DXB A 12345",
            ["rcmStatement"] = "",
            ["rcmStatementAr"] = "",
            ["rcmApplied"] = false,
            ["notes"] = "Goods once sold will not be taken back without approval. Payment due within 30 days.",
            ["driverName"] = "Mohammed Ali", ["driverMobile"] = "050 123 4567",
            ["vehicleNo"] = "DXB A 12345", ["gatePassNo"] = "GP-1187", ["receivedBy"] = "Store keeper",
            ["validUntil"] = "2026-09-07", ["quoteStatus"] = "Open", ["lostReason"] = "",
            ["followUpDate"] = "2026-08-31", ["probability"] = 60m,
            ["reserveStock"] = true, ["advanceRequired"] = false, ["advancePct"] = 30m, ["showBankDetails"] = true,
            ["qcPassed"] = true, ["supplierCreditRef"] = "CN-2211",
        };
        // A profile with no party label still gets a party dictionary with the same keys, all
        // empty, so bindings resolve to blanks. The trn value is padded and then cut to exactly 15
        // characters.
        var party = profile.PartyLabel != null
            ? (IReadOnlyDictionary<string, object>)new Dictionary<string, object>(StringComparer.Ordinal)
            {
                // Purchase-family documents show a supplier; every other family shows a customer.
                ["code"] = profile.Family == DocFamily.Purchase ? "SUP-0001" : "CUS-0001",
                ["name"] = profile.Family == DocFamily.Purchase ? "Gulf Wholesale Supplies LLC" : "Al Noor Mini Mart",
                ["nameAr"] = profile.Family == DocFamily.Purchase ? "الخليج للتوريدات" : "سوبرماركت النور",
                ["legalName"] = profile.Family == DocFamily.Purchase ? "Gulf Wholesale Supplies LLC" : "Al Noor Mini Mart LLC",
                ["trn"] = "100312845600003".PadRight(15, '0')[..15],
                ["address"] = "Al Rigga Road, Dubai, Dubai, AE",
                ["phone"] = "+971 4 555 0101",
                ["email"] = "accounts@example.test",
                ["ctTrn"] = "100312845600003",
                ["tradeLicence"] = "TL-778899 · DET · exp. 2027-03-01",
            }
            : new Dictionary<string, object>(StringComparer.Ordinal)
            {
                ["code"] = "",
                ["name"] = "",
                ["nameAr"] = "",
                ["legalName"] = "",
                ["trn"] = "",
                ["address"] = "",
                ["phone"] = "",
                ["email"] = "",
                ["ctTrn"] = "",
                ["tradeLicence"] = "",
            };

        // The context groups everything under top-level keys (doc, party, company, totals, lines,
        // payments and so on). Base-currency totals are null, and rounding is zero.
        var ctx = new Dictionary<string, object>(StringComparer.Ordinal)
        {
            ["doc"] = doc,
            ["party"] = party,
            ["company"] = co,
            ["totals"] = new Dictionary<string, object>(StringComparer.Ordinal)
            {
                ["subtotal"] = subtotal, ["discount"] = discount, ["taxable"] = taxable,
                ["vatTotal"] = vatTotal, ["taxableBase"] = null, ["vatTotalBase"] = null, ["grandTotalBase"] = null, ["rounding"] = 0m, ["totalBeforeAfterTaxDiscount"] = headBefore,
                ["voucherDiscount"] = slashAmount, ["voucherDiscountNet"] = vDiscNet,
                ["voucherDiscountVat"] = vDiscVat, ["voucherDiscountMode"] = vDiscMode,
                ["voucherSettled"] = vSettled,
                ["grandTotal"] = grand,
                ["amountInWordsEn"] = money ? AmountInWords.English(grand, aed, wordsStyle) : "",
                ["amountInWordsAr"] = money ? AmountInWords.Arabic(grand, aed) : "",
            },
            ["lines"] = lines,
            ["payments"] = payments,
            ["vatSummary"] = vat && money && profile.HasLines
                ? new List<IReadOnlyDictionary<string, object>>
                { Row(("taxCode", "SR5"), ("vatRate", 5m), ("taxable", taxable), ("vat", vatTotal),
                      ("vatAmt", vatTotal), ("total", grand)) }
                : new List<IReadOnlyDictionary<string, object>>(),
            ["bank"] = new Dictionary<string, object>(StringComparer.Ordinal)
            {
                ["l1"] = co.TryGetValue("bankDetails", out var b) ? b : "",
                ["l2"] = "",
                ["l3"] = "",
            },
            ["print"] = new Dictionary<string, object>(StringComparer.Ordinal)
            {
                ["footerLine"] = "Thank you for your business",
                ["footerLineAr"] = "شكراً لتعاملكم معنا",
                ["remarksEn"] = "",
                ["remarksAr"] = "",
            },
        };
        // The totals entry is cast back to its concrete Dictionary so it can be changed after
        // construction.
        var totals = (Dictionary<string, object>)ctx["totals"];
        bool voucher = profile.DocType is "RV" or "PV";
        // For VAT documents that are not vouchers, a 10.00 discount is taken off the VAT-inclusive
        // total: 814.17 − 10.00 = 804.17, which splits into 765.88 taxable and 38.29 VAT. Vouchers
        // and non-VAT documents pass their totals unchanged, and vouchers pass a zero discount.
        // The last two arguments are the pre-discount taxable and VAT.
        TemplatePayload.ApplyDiscountTotals(totals, profile.DocType, discount,
            voucher || !vat ? taxable : 765.88m,
            voucher || !vat ? vatTotal : 38.29m,
            voucher || !vat ? grand : 804.17m,
            voucher ? 0m : 10.00m,
            new GaragePrintDiscountShowDto(true, true, true), taxable, vatTotal);
        // Only sales invoices, proformas, quotations and sales orders carry a next-service
        // reminder.
        if (profile.DocType is "SI" or "PFI" or "SQ" or "SO")
            ctx["nextService"] = new Dictionary<string, object>(StringComparer.Ordinal)
            {
                ["date"] = "20/04/2027", ["km"] = "45,000",
                ["line"] = "20/04/2027 or at 45,000 km",
                ["lineAr"] = "20/04/2027 أو عند 45,000 كم",
            };
        // The pattern binds only to DocType, so allocations need all three: voucher family, money,
        // and one of the four types.
        var showAllocations = profile.Family == DocFamily.Voucher && money
            && profile.DocType is "RV" or "PV" or "ADR" or "ADP";
        // Two invoices are settled: the first fully (630.00) and the second partly (370.00 of
        // 520.00), for 1000.00 allocated in total.
        ctx["allocations"] = showAllocations
            ? new List<IReadOnlyDictionary<string, object>>
            {
                Row(("lineNo", 1), ("docNo", "SI-FY2026-00031"), ("docDate", "2026-08-12"), ("docTotal", 630.00m), ("amount", 630.00m),
                    ("jobNo", "JC-00023"), ("plate", "DXB A 12345"), ("vin", "JTMHV05J904123456")),
                Row(("lineNo", 2), ("docNo", "SI-FY2026-00038"), ("docDate", "2026-08-20"), ("docTotal", 520.00m), ("amount", 370.00m),
                    ("jobNo", "JC-00027"), ("plate", "DXB A 12345"), ("vin", "JTMHV05J904123456")),
            }
            : new List<IReadOnlyDictionary<string, object>>();
        // Balance = 814.17 grand − 500.00 paid = 314.17, which equals the card payment row.
        if (profile.DocType == "SI" && money)
        {
            // Money received for this very sale (head-level entry): show it as Paid and the
            // AED Balance on the Sales Invoice footer, with the payment rows above.
            var st = (Dictionary<string, object>)ctx["totals"];
            st["paid"] = 500.00m;
            st["balance"] = 314.17m;
        }
        if (GaragePrintSettings.Applies(profile.DocType) && profile.HasLines && money)
        {
            ctx["sections"] = new List<IReadOnlyDictionary<string, object>>
            {
                Row(("kind", "SERVICES"), ("label", "Services · الخدمات"), ("count", 1), ("taxable", 50.00m),
                    ("vat", vat ? 2.50m : 0m), ("total", vat ? 52.50m : 50.00m)),
                Row(("kind", "PARTS"), ("label", "Parts · قطع الغيار"), ("count", 2), ("taxable", 725.40m),
                    ("vat", vat ? 36.27m : 0m), ("total", vat ? 761.67m : 725.40m)),
            };
        }

        // The insurance, vehicle and garage job blocks are each added independently, based on
        // document type.
        if (profile.DocType is "SI" or "PFI")
            ctx["insurance"] = GarageInsurancePrint.Sample();
        if (GarageVehiclePrint.Carries(profile.DocType))
            ctx["vehicle"] = GarageVehiclePrint.Sample();
        if (GaragePrintSettings.Applies(profile.DocType))
            ctx["garage"] = GarageJobFacts.Sample();

        // A JCE preview is shown as the first extra revision (S1) of a job card and overwrites the
        // docNo set earlier.
        if (profile.DocType == "JCE")
        {
            doc["docNo"] = "JC-00023·S1";
            doc["revisionLabel"] = "S1";
            doc["revisionTitle"] = "Extra quote 1";
            doc["revisionTitleAr"] = "عرض سعر إضافي 1";
            // The running total is the prior approval plus this revision's grand total: 5460.00 +
            // 814.17 = 6274.17. Both are null when the profile has no money.
            ctx["estimate"] = new Dictionary<string, object>(StringComparer.Ordinal)
            {
                ["priorApprovedInclVat"] = money ? 5460.00m : (decimal?)null,
                ["runningInclVat"] = money ? 6274.17m : (decimal?)null,
                ["approvalSignature"] = "",
            };
            // The estimate text is supplied twice: as whole strings here, and as per-line rows
            // below for repeating bands. Terms are empty in both, and TextRows with no arguments
            // gives an empty list.
            ctx["estimateText"] = new Dictionary<string, object>(StringComparer.Ordinal)
            {
                ["attention"] = "Ahmed Ali, Fleet Manager, +971 50 123 4567",
                ["introduction"] = "Thank you for choosing us. Please find our estimate below.",
                ["scopeOfWork"] = "Replace the front brake pads and check the discs.",
                ["terms"] = "",
                ["showStamp"] = "Yes",
                ["showSignature"] = "Yes",
                ["showCustomerSignature"] = "Yes",
            };
            ctx["estIntro"] = TextRows("Thank you for choosing us. Please find our estimate below.");
            ctx["estScope"] = TextRows("Replace the front brake pads.", "Check the discs.");
            ctx["estTerms"] = TextRows();
        }

        // Sections not added for this type are simply absent from the context, not present with
        // empty values.
        return ctx;
    }

    /// <summary>Authoring sample matching a field's data type.</summary>
    public static object SampleForType(string dataType, IReadOnlyList<string> options) => dataType switch
    {
        "number" => 42,
        "date" => "2026-08-24",
        "yesno" => true,
        "list" => options is { Count: > 0 } ? options[0] : "First choice",
        _ => "Sample text",
    };

    /// <summary>
    /// Used whenever Generate gets a null company. Its bankDetails entry is what fills the bank
    /// block's first line. The trn value is already 15 characters, so PadLeft leaves it unchanged.
    /// </summary>
    public static IReadOnlyDictionary<string, object> DefaultCompany() =>
        new Dictionary<string, object>(StringComparer.Ordinal)
        {
            ["name"] = "ABC TRADING LLC",
            ["nameAr"] = "شركة إيه بي سي للتجارة ذ.م.م",
            ["legalName"] = "ABC Trading LLC",
            ["trn"] = "100000000000003".PadLeft(15, '0'),
            ["address"] = "Al Ras Rd, Deira, Dubai, UAE",
            ["phone"] = "+971 4 000 0000",
            ["email"] = "accounts@abc.example",
            ["website"] = "www.abc.example",
            ["addressAr"] = "",
            ["bankDetails"] = "Emirates NBD · IBAN AE00 0000 0000 0000 0000 000",
            ["logo"] = "",
            ["headerImage"] = "",
            ["footerImage"] = "",
            ["stamp"] = "",
            ["signature"] = "",
            ["dateFormat"] = "dd/MM/yyyy",
        };

    /// <summary>
    /// Turns key/value tuples into a row dictionary. Cells are written in order, so a repeated key
    /// keeps its last value.
    /// </summary>
    private static Dictionary<string, object> Row(params (string K, object V)[] cells)
    {
        var d = new Dictionary<string, object>(StringComparer.Ordinal);
        foreach (var (k, v) in cells) d[k] = v;
        return d;
    }

    private static IReadOnlyDictionary<string, object> Item(int no, string code, string name,
        decimal qty, string uom, decimal rate, decimal discPct, decimal discAmt, decimal taxable,
        decimal vatAmt, decimal lineTotal, bool vat, bool money, string warehouse, string rack) => Row(
        ("lineNo", no), ("itemCode", code), ("itemImage", ""), ("description", name),
        ("codeDesc", $"{code}  —  {name}"), ("qty", qty), ("uom", uom),
        ("rate", money ? rate : 0), ("discPct", discPct), ("discAmt", discAmt),
        ("discountRuleCode", ""), ("discountRuleName", ""), ("discountDetailId", ""), ("discountReason", ""),
        ("costCenter", no == 1 ? "CC-02" : ""), ("jobCenter", ""), ("projectCenter", no == 1 ? "PRJ-01" : ""),
        ("taxCode", vat ? "SR5" : ""), ("vatRate", vat ? 5m : 0m), ("vatPct", vat ? "5%" : "0%"),
        ("taxable", money ? taxable : 0), ("vatAmt", vat ? vatAmt : 0),
        ("vatDisplay", vat ? $"{vatAmt:N2} (5%)" : "0.00"),
        ("lineTotal", money ? (vat ? lineTotal : taxable) : 0),
        ("warehouseCode", warehouse), ("rackCode", rack),
        ("batchNo", no == 2 ? "B-1024" : ""), ("expiryDate", no == 2 ? "2027-06-30" : null),
        ("serialNos", ""),
        ("sourceDocNo", "SO-FY2026-00031"), ("sourceDocType", "SO"), ("sourceDocDate", "2026-08-21"),
        ("sourceLineNo", no),
        ("sourceLpoNo", "LPO-4587"), ("sourceLpoDate", "2026-08-20"), ("sourceLocation", "Dubai Mall Site"),
        ("rcmCategoryCode", ""), ("rcmTaxableValue", null), ("rcmStatement", ""), ("rcmStatementAr", ""),
        // Garage: one sample line per branch, each with its access section — the grouped
        // layout's Job parts band and Job labour band get real demo rows.
        ("kind", no == 3 ? "SERVICES" : "PARTS"),
        ("section", no == 3 ? "Services · الخدمات" : "Parts · قطع الغيار"),
        ("sectionNo", no == 3 ? 1 : 3),
        ("qtyUom", $"{qty:0.##} {uom}"),            // the quantity·UOM cell token
        ("approval", "Approved · موافق"));

    /// <summary>
    /// Wraps each string in a one-key "text" row, keeping argument order, so templates can repeat a
    /// band per paragraph.
    /// </summary>
    internal static List<IReadOnlyDictionary<string, object>> TextRows(params string[] lines) =>
        lines.Select(l => (IReadOnlyDictionary<string, object>)new Dictionary<string, object>(StringComparer.Ordinal)
        { ["text"] = l }).ToList();
}
