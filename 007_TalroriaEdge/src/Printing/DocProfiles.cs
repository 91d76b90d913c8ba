/*
 * Holds one fixed, ordered table of print profiles, one per document type code. Each entry carries
 * English and Arabic titles, optional party labels, switches for items, totals, barcode and
 * statement, and sometimes a disclaimer. Callers first pass a stored doc type and its source
 * through PrintKeyFor, then look up the returned key with For. The table is built once, in a
 * static readonly array, and every lookup reads that same array.
 */
using System.Collections.Generic;
using System.Linq;

namespace Talroria.Edge.Printing;

/// <summary>
/// Example: PrintKeyFor("JV", "adjustment", r) matches the source without regard to case and
/// returns "ADJ", and For("ADJ") then gives the STOCK ADJUSTMENT entry. Any other source passes the
/// doc type through unchanged, as does any doc type that is not exactly "JV"; that doc type
/// comparison is case-sensitive. For compares DocType without regard to case, so For("si") finds
/// the SI entry, and it returns null for a code that is not in the table, such as "XYZ".
/// </summary>
public static class DocProfiles
{
    /// <summary>
    /// For scans this array in order and takes the first match, so a second entry with a code
    /// already in the table would never be found. SI and STI pass identical arguments apart from
    /// the code. CONTRA, JV, ADJ and STN pass no party labels. Only SQ, SO, PFI, JC, AWV and JCE
    /// pass disclaimers. ADP is the only entry that passes advanceKind: false explicitly, and JCE
    /// is the only entry that passes estimateKind.
    /// </summary>
    public static readonly IReadOnlyList<DocProfile> All = new[]
    {
        new DocProfile("SQ", DocFamily.Sales, "QUOTATION", "عرض سعر", "To", "إلى",
            countersParties: false, showItems: true, showTotals: true, showBarcode: true, showStatement: false,
            disclaimer: "This is a quotation, not a tax invoice.",
            disclaimerAr: "هذا عرض سعر وليس فاتورة ضريبية."),

        new DocProfile("SO", DocFamily.Sales, "SALES ORDER", "أمر بيع", "Customer", "العميل",
            countersParties: false, showItems: true, showTotals: true, showBarcode: true, showStatement: false,
            disclaimer: "This is a sales order, not a tax invoice.",
            disclaimerAr: "هذا أمر بيع وليس فاتورة ضريبية."),

        new DocProfile("PFI", DocFamily.Sales, "PROFORMA INVOICE", "فاتورة مبدئية", "Customer", "العميل",
            countersParties: false, showItems: true, showTotals: true, showBarcode: true, showStatement: false,
            disclaimer: "Proforma only — not a tax invoice and not a demand for payment.",
            disclaimerAr: "فاتورة مبدئية فقط — ليست فاتورة ضريبية."),

        new DocProfile("DN", DocFamily.Sales, "DELIVERY NOTE", "مذكرة تسليم", "Deliver To", "تسليم إلى",
            countersParties: false, showItems: true, showTotals: false, showBarcode: false, showStatement: true),

        new DocProfile("SI", DocFamily.Sales, "TAX INVOICE", "فاتورة ضريبية", "Bill To", "فاتورة إلى",
            countersParties: true, showItems: true, showTotals: true, showBarcode: true, showStatement: true),
        new DocProfile("STI", DocFamily.Sales, "TAX INVOICE", "فاتورة ضريبية", "Bill To", "فاتورة إلى",
            countersParties: true, showItems: true, showTotals: true, showBarcode: true, showStatement: true),
        new DocProfile("SR", DocFamily.Sales, "TAX CREDIT NOTE", "إشعار دائن ضريبي", "Bill To", "فاتورة إلى",
            countersParties: true, showItems: true, showTotals: true, showBarcode: true, showStatement: true),

        new DocProfile("PO", DocFamily.Purchase, "PURCHASE ORDER", "أمر شراء", "Supplier", "المورد",
            countersParties: false, showItems: true, showTotals: true, showBarcode: true, showStatement: false),
        new DocProfile("GRN", DocFamily.Purchase, "GOODS RECEIPT", "إشعار استلام", "Supplier", "المورد",
            countersParties: false, showItems: true, showTotals: false, showBarcode: false, showStatement: true),
        new DocProfile("PI", DocFamily.Purchase, "PURCHASE INVOICE", "فاتورة شراء", "Supplier", "المورد",
            countersParties: true, showItems: true, showTotals: true, showBarcode: true, showStatement: false),
        new DocProfile("PR", DocFamily.Purchase, "PURCHASE RETURN", "مرتجع شراء", "Supplier", "المورد",
            countersParties: true, showItems: true, showTotals: true, showBarcode: true, showStatement: false),

        new DocProfile("RV", DocFamily.Voucher, "RECEIPT VOUCHER", "سند قبض", "Received From", "استلمنا من",
            countersParties: false, showItems: false, showTotals: false, showBarcode: true, showStatement: true),
        new DocProfile("PV", DocFamily.Voucher, "PAYMENT VOUCHER", "سند صرف", "Paid To", "صرف إلى",
            countersParties: false, showItems: false, showTotals: false, showBarcode: true, showStatement: true),
        new DocProfile("CONTRA", DocFamily.Voucher, "CONTRA VOUCHER", "سند تحويل",
            countersParties: false, showItems: false, showTotals: false, showBarcode: true, showStatement: false),
        new DocProfile("EXP", DocFamily.Voucher, "EXPENSE VOUCHER", "سند مصروف", "Paid To", "صرف إلى",
            countersParties: false, showItems: false, showTotals: true, showBarcode: true, showStatement: false),

        // Advance documents.
        new DocProfile("ADR", DocFamily.Voucher, "ADVANCE RECEIPT", "سند قبض مقدم", "Customer", "العميل",
            countersParties: false, showItems: false, showTotals: true, showBarcode: true, showStatement: true,
            advanceKind: true),
        new DocProfile("ADP", DocFamily.Voucher, "ADVANCE PAYMENT", "سند دفع مقدم", "Paid To", "صرف إلى",
            countersParties: false, showItems: false, showTotals: true, showBarcode: true, showStatement: false,
            advanceKind: false),
        // Tax-classified advance documents.
        new DocProfile("ATI", DocFamily.Voucher, "TAX INVOICE (ADVANCE)", "فاتورة ضريبية (دفعة مقدمة)", "Customer", "العميل",
            countersParties: false, showItems: false, showTotals: true, showBarcode: true, showStatement: true,
            advanceKind: true),
        new DocProfile("ATP", DocFamily.Voucher, "TAX INVOICE (ADVANCE PURCHASE)", "فاتورة ضريبية (دفعة مقدمة - مشتريات)", "Supplier", "المورد",
            countersParties: false, showItems: false, showTotals: true, showBarcode: true, showStatement: false,
            advanceKind: true),
        // Note documents against an advance.
        new DocProfile("ACN", DocFamily.Voucher, "CREDIT NOTE (ADVANCE RECEIVED)", "إشعار دائن (دفعة مقدمة مستلمة)", "Customer", "العميل",
            countersParties: false, showItems: false, showTotals: true, showBarcode: true, showStatement: true,
            advanceKind: true),
        new DocProfile("ADN", DocFamily.Voucher, "DEBIT NOTE (ADVANCE PAID)", "إشعار مدين (دفعة مقدمة مدفوعة)", "Supplier", "المورد",
            countersParties: false, showItems: false, showTotals: true, showBarcode: true, showStatement: false,
            advanceKind: true),

        new DocProfile("JV", DocFamily.Journal, "JOURNAL VOUCHER", "قيد يومية",
            countersParties: false, showItems: true, showTotals: false, showBarcode: true, showStatement: false),
        new DocProfile("ADJ", DocFamily.Journal, "STOCK ADJUSTMENT", "تسوية مخزون",
            countersParties: false, showItems: true, showTotals: false, showBarcode: true, showStatement: false),
        new DocProfile("STN", DocFamily.StockMove, "STOCK TRANSFER", "تحويل مخزني",
            countersParties: false, showItems: true, showTotals: false, showBarcode: false, showStatement: true),

        // Work-order chain: job card, additional work and estimate.
        new DocProfile("JC", DocFamily.Sales, "JOB CARD", "بطاقة عمل", "Customer", "العميل",
            countersParties: false, showItems: true, showTotals: true, showBarcode: true, showStatement: false,
            disclaimer: "This is a job card, not a tax invoice.",
            disclaimerAr: "هذه بطاقة عمل وليست فاتورة ضريبية."),
        new DocProfile("AWV", DocFamily.Sales, "ADDITIONAL WORK", "أعمال إضافية", "Customer", "العميل",
            countersParties: false, showItems: true, showTotals: true, showBarcode: true, showStatement: false,
            disclaimer: "Additional work on a job card — not a tax invoice.",
            disclaimerAr: "أعمال إضافية على بطاقة عمل — ليست فاتورة ضريبية."),
        new DocProfile("JCE", DocFamily.Sales, "ESTIMATE", "تقدير التكلفة", "Customer", "العميل",
            countersParties: false, showItems: true, showTotals: true, showBarcode: true, showStatement: false,
            disclaimer: "This is an estimate, not a tax invoice.",
            disclaimerAr: "هذا تقدير تكلفة وليس فاتورة ضريبية.",
            estimateKind: true),

        // The till receipt and the day's sales report (PrintersApi.PrintRawAsync, DailyReportApi).
        new DocProfile("POS", DocFamily.Sales, "SIMPLIFIED TAX INVOICE", "فاتورة ضريبية مبسطة", "Customer", "العميل",
            countersParties: false, showItems: true, showTotals: true, showBarcode: true, showStatement: false),
        new DocProfile("DAILY", DocFamily.Report, "DAILY SALES REPORT", "تقرير المبيعات اليومي",
            countersParties: false, showItems: false, showTotals: false, showBarcode: false, showStatement: false),
    };

    /// <summary>
    /// Map a doc type to the key its print profile is stored under: a journal
    /// voucher raised from a stock adjustment prints as a stock adjustment.
    /// </summary>
    public static string PrintKeyFor(string docType, string source, string reason) =>
        docType == "JV" && string.Equals(source, "ADJUSTMENT", StringComparison.OrdinalIgnoreCase)
            ? "ADJ"
            : docType;

    /// <summary>
    /// Resolve a doc type to its profile, or null if unknown.
    /// </summary>
    public static DocProfile? For(string docType) =>
        All.FirstOrDefault(p => string.Equals(p.DocType, docType, StringComparison.OrdinalIgnoreCase));
}
