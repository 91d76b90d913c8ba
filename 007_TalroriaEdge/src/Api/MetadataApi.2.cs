/*
 * Builds the catalogue of document types that the designers read. Each print profile in
 * DocProfiles.All is turned into a DocumentTypeMetadataDto by ToDto, the hand-written ExtraTypes
 * entries are appended, and the combined set is sorted by module and then by doc type. ToDto draws
 * on shared pieces: the Routes table for list and form URLs, EntityFor for the data-source
 * description, the common HeaderFields list, and LineFieldsFor for per-line fields. Both ToDto and
 * Extra build every permission string from the module name plus a fixed suffix.
 * IsKnownDocumentType reuses the same catalogue, minus print-only entries, to check a doc-type
 * code.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.AspNetCore.Http;
using Npgsql;
using Talroria.Contracts;
using Talroria.Edge.Printing;
using Talroria.Edge.Security;

namespace Talroria.Edge.Api;

/// <summary>
/// Item 28 — CRM ↔ system document <em>type</em> metadata (distinct from the "custom
/// fields / forms" request). A single source of truth the Document Designer and the
/// Custom Format Designer both read, so adding a new document type cannot drift out of
/// the designers: it is enumerated here once.
/// </summary>
internal static class MetadataApi
{
    /// <summary>
    /// Lookups ignore case, so "sq" and "SQ" both find the same entry. A profile whose code is
    /// missing here still appears in the catalogue, but with null list and form routes. A null Form
    /// value, as for JC and AWV, means the type has a list page but no form route.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, (string List, string Form)> Routes =
        new Dictionary<string, (string, string)>(StringComparer.OrdinalIgnoreCase)
        {
            // Several entries reuse one path for both list and form, and ADR and ADP share the
            // same pair. The designers therefore cannot tell those types apart by route alone.
            ["SQ"]  = ("/sales/quotations",        "/sales/quotations/new"),
            ["SO"]  = ("/sales/orders",            "/sales/orders/new"),
            ["DN"]  = ("/sales/delivery-notes",    "/sales/delivery-notes/new"),
            ["PFI"] = ("/sales/proformas",         "/sales/proformas/new"),
            ["SI"]  = ("/sales/invoices",          "/sales/invoices/new"),
            ["SR"]  = ("/sales/returns",           "/sales/returns/new"),
            ["RV"]  = ("/accounting/receipts",     "/accounting/receipts"),
            ["PO"]  = ("/purchase/orders",         "/purchase/orders/new"),
            ["GRN"] = ("/purchase/grn",            "/purchase/grn/new"),
            ["PI"]  = ("/purchase/invoices",       "/purchase/invoices/new"),
            ["PR"]  = ("/purchase/returns",        "/purchase/returns/new"),
            ["PV"]  = ("/accounting/payments",     "/accounting/payments"),
            ["EXP"] = ("/accounting/expenses",     "/accounting/expenses"),
            ["JV"]  = ("/accounting/journals",     "/accounting/journals"),
            ["CONTRA"] = ("/accounting/banking",   "/accounting/inter-account-transfer"),
            ["ADR"] = ("/accounting/advances",     "/accounting/advances"),
            ["ADP"] = ("/accounting/advances",     "/accounting/advances"),
            ["STN"] = ("/inventory/transfers",     "/inventory/transfers"),
            ["ADJ"] = ("/inventory/adjustments",   "/inventory/adjustments"),
            ["MFG"] = ("/inventory/production",    "/inventory/production"),
            ["JC"]  = ("/garage/jobs",             null),
            ["AWV"] = ("/garage/additional-work",  null),
        };

    // Header fields common to every transactional document.
    private static readonly List<MetadataFieldDto> HeaderFields = new()
    {
        F("doc.docNo",          "Doc No"),
        F("doc.date",           "Doc Date",            "date"),
        F("doc.supplyDate",     "Date Of Supply",      "date"),
        F("doc.currency",       "Currency"),
        F("doc.fxRate",         "Exchange Rate"),
        F("doc.fxNote",         "Exchange Rate Note"),
        F("doc.status",         "Status"),
        F("doc.lpoNo",          "LPO Number"),
        F("doc.lpoDate",        "LPO Date",            "date"),
        F("doc.location",       "Location"),
        F("doc.rcmStatement",   "RCM Statement"),
        F("doc.rcmStatementAr", "RCM Statement (AR)"),
        F("doc.notes",          "Notes / Terms"),
        F("doc.branch",         "Branch"),
        F("doc.warehouse",      "Warehouse"),
        F("doc.salesman",       "Salesman"),
        F("doc.costCenter",     "Cost Center"),
        F("doc.priceList",      "Price List"),
        F("doc.paymentTerm",    "Payment Term"),
        F("doc.expectedDate",   "Expected Delivery",   "date"),
        F("doc.supplierInvoiceNo", "Supplier Invoice No"),
        F("doc.supplierInvoiceDate", "Supplier Invoice Date", "date"),
        F("doc.driverName",     "Driver Name"),
        F("doc.vehicleNo",      "Vehicle No"),
        F("doc.gatePassNo",     "Gate Pass No"),
        F("doc.receivedBy",     "Received By"),
        F("doc.validUntil",     "Valid Until",         "date"),
        F("doc.quoteStatus",    "Quote Status"),
        F("doc.lostReason",     "Lost Reason"),
        F("doc.followUpDate",   "Follow-up Date",      "date"),
        F("doc.probability",    "Win Probability %"),
        F("doc.reserveStock",   "Reserve Stock"),
        F("doc.advanceRequired","Advance Required"),
        F("doc.advancePct",     "Advance %"),
        F("doc.showBankDetails","Show Bank Details"),
        F("doc.qcPassed",       "QC Passed"),
        F("doc.supplierCreditRef","Supplier Credit Ref"),
        F("party.code",         "Party Code"),
        F("party.name",         "Party Name"),
        F("party.nameAr",       "Party Name (AR)"),
        F("party.legalName",    "Party Legal Name"),
        F("party.trn",          "Party TRN"),
        F("party.address",      "Party Address"),
        F("company.name",       "Company Name"),
        F("company.nameAr",     "Company Name (AR)"),
        F("company.legalName",  "Company Legal Name"),
        F("company.trn",        "Company TRN"),
        F("company.address",    "Company Address"),
        F("company.phone",      "Company Phone"),
        F("company.email",      "Company Email"),
        F("company.website",    "Company Website"),
        F("company.bankDetails","Bank Details"),
        F("company.logo",       "Company Logo"),
        F("company.headerImage","Header Image"),
        F("company.footerImage","Footer Image"),
        F("company.stamp",      "Company Stamp"),
        F("company.signature",  "E-Signature"),
        F("totals.subtotal",    "Subtotal",            "money"),
        F("totals.discount",    "Discount",            "money"),
        F("totals.taxable",     "Taxable",             "money"),
        F("totals.vatTotal",    "VAT Total",           "money"),
        F("totals.rounding",    "Rounding",            "money"),
        F("totals.grandTotal",  "Grand Total",         "money"),
        F("totals.amountInWordsEn", "Amount In Words (EN)"),
        F("totals.amountInWordsAr", "Amount In Words (AR)"),
        F("vatSummary[]",       "VAT Summary Table"),
    };

    /// <summary>Every document type a printed document can carry (item 28). This is the metadata
    /// the Document Designer + Custom Format Designer read, so no new type is left out of both.</summary>
    public static IResult DocumentTypesAsync() => Results.Ok(DocumentTypes());

    /// <summary>
    /// The catalogue is rebuilt on every call, so each call runs ToDto for every profile and
    /// allocates a new array. Sorting uses the default string ordering, first on Module and then on
    /// DocType. Concat does not merge entries, so a code present in both DocProfiles.All and
    /// ExtraTypes would be listed twice.
    /// </summary>
    internal static IReadOnlyList<DocumentTypeMetadataDto> DocumentTypes()
        => DocProfiles.All.Select(ToDto)
            .Concat(ExtraTypes)
            .OrderBy(d => d.Module)
            .ThenBy(d => d.DocType)
            .ToArray();

    /// <summary>True when <paramref name="docType"/> is a registered, non-print-only document type ready
    /// to anchor a SQL Smart Report (Item 20.8). Callers use this to gate SmartReport template
    /// create/clone so a template can never point at a stub/print-only doc type.</summary>
    internal static bool IsKnownDocumentType(string docType)
        => !string.IsNullOrWhiteSpace(docType) &&
           DocumentTypes().Any(d => !d.PrintOnly && string.Equals(d.DocType, docType!.Trim(), StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Maps one print profile to the metadata shape the designers bind to. PrintKind is fixed to
    /// "DOCUMENT" for every profile. IsVoucher is true only for the Accounting and Banking
    /// families. Every DTO gets a reference to the same static HeaderFields list rather than a
    /// copy, so a change to that list shows in every entry.
    /// </summary>
    private static DocumentTypeMetadataDto ToDto(DocProfile p)
    {
        // The module drives three things: the DTO's Module value, the catalogue's primary sort
        // key, and all seven permission strings. For example, a module of "sales" yields
        // "sales.view", "sales.create" and so on, up to "sales.export".
        var module = PermissionCatalog.ModuleForDocType(p.DocType);
        // When the code is not in Routes, the fallback (null, null) sets both ListRoute and
        // FormRoute to null. No exception is thrown.
        var route = Routes.TryGetValue(p.DocType, out var r) ? r : (null, null);
        // LineFields is filled only when the profile has lines; otherwise it gets an empty list
        // rather than null. PrintOnly is copied from the profile, which lets IsKnownDocumentType
        // exclude print-only types.
        return new DocumentTypeMetadataDto
        {
            DocType         = p.DocType,
            Title           = p.TitleEn,
            Family          = p.Family.ToString(),
            Module          = module,
            Entity          = EntityFor(p.DocType),
            ListRoute       = route.List,
            FormRoute       = route.Form,
            PrintKind       = "DOCUMENT",
            IsVoucher       = p.Family is DocFamily.Accounting or DocFamily.Banking,
            HasLines        = p.HasLines,
            HasMoney        = p.HasMoney,
            HasVat          = p.HasVat,
            IsTaxInvoice    = p.IsTaxInvoice,
            ViewPermission  = $"{module}.view",
            CreatePermission= $"{module}.create",
            SubmitPermission= $"{module}.submit",
            AmendPermission = $"{module}.amend",
            CancelPermission= $"{module}.cancel",
            PrintPermission = $"{module}.print",
            ExportPermission= $"{module}.export",
            HeaderFields    = HeaderFields,
            LineFields      = p.HasLines ? LineFieldsFor(p) : new List<MetadataFieldDto>(),
            PrintOnly       = p.PrintOnly,
        };
    }

    /// <summary>Where this document reads/writes data — the Designer's field binding source.</summary>
    private static string EntityFor(string docType) => docType switch
    {
        "RV" or "PV" or "CONTRA" or "ADR" or "ADP" => "doc + doc_payment/gl_entry",
        "JV" or "AP" or "EXP" or "ADJ"             => "doc + extra.lines + gl_entry",
        "STN" or "MFG"                             => "doc + doc_line + stock_ledger",
        "JC"                                       => "doc + doc_line + job_center",
        "AWV"                                      => "doc + doc_line (garage_job_id → JC)",
        _                                          => "doc + doc_line",
    };

    /// <summary>
    /// Builds the per-line bindable fields from three blocks in a fixed order: identity and stock
    /// location, then pricing and tax, then tracking. Of the profile, only HasMoney is read; HasVat
    /// does not change the result. A profile without money gets 10 fields (7 + 3), and one with
    /// money gets 25 (7 + 15 + 3). A new list is created on each call, so callers may change it
    /// without affecting other entries.
    /// </summary>
    private static List<MetadataFieldDto> LineFieldsFor(DocProfile p)
    {
        // These seven fields come first in every result, whether or not the profile carries money.
        var f = new List<MetadataFieldDto>
        {
            F("lineNo", "#"),
            F("itemCode", "Item Code"),
            F("description", "Description"),
            F("qty", "Qty", "qty"),
            F("uom", "Unit"),
            F("warehouseCode", "Warehouse"),
            F("rackCode", "Rack"),
        };
        // The pricing, discount, VAT and RCM columns are added only for money-bearing profiles.
        // They sit between the item block and the tracking block.
        if (p.HasMoney)
        {
            // Fifteen fields in this order. Formats mark the amount columns as "money", while
            // percentages and codes carry no format.
            f.AddRange(new[]
            {
                F("rate", "Rate", "money"),
                F("discPct", "Discount %"),
                F("discAmt", "Discount Amount", "money"),
                F("discountRuleCode", "Discount Rule"),
                F("discountDetailId", "Discount Detail"),
                F("discountReason", "Discount Reason"),
                F("taxCode", "Tax Code"),
                F("taxable", "Taxable", "money"),
                F("vatRate", "VAT Rate %"),
                F("vatAmt", "VAT Amount", "money"),
                F("lineTotal", "Line Total", "money"),
                F("rcmCategoryCode", "RCM Category Code"),
                F("rcmTaxableValue", "RCM Taxable Value", "money"),
                F("rcmStatement", "RCM Statement"),
                F("rcmStatementAr", "RCM Statement (AR)"),
            });
        }
        // Serial, batch and expiry are appended last for every profile, so tracking columns always
        // close the list.
        f.AddRange(new[]
        {
            F("serialNos", "Serial / IMEI"),
            F("batchNo", "Batch No"),
            F("expiryDate", "Expiry Date", "date"),
        });
        // The caller stores the returned list directly in the DTO's LineFields.
        return f;
    }

    /// <summary>The pure-target documents Item 28 adds, which the print profile map doesn't model.
    /// Kept explicit so the "add new" pattern stays obvious for the next one.</summary>
    private static readonly List<DocumentTypeMetadataDto> ExtraTypes = new()
    {
        Extra("POS", "POS Invoice", "POS", "pos", "doc + doc_line + doc_payment", "/pos/receipts", "/pos",
            "RECEIPT", true, true, true, amendPermission: "", cancelPermission: "pos.cancel", exportPermission: ""),
        Extra("IMR", "IMEI Replacement", "Workshop", "inventory", "doc + doc_line + serial_unit",
            "/inventory/imei-replacement", "/inventory/imei-replacement", null, true, false, false),
        Extra("WRJ", "Warranty Job", "Workshop", "inventory", "doc + serial_unit",
            "/inventory/warranty-jobs", "/inventory/warranty-jobs", null, false, false, false),
        Extra("LCV", "Landed Cost Voucher", "Purchase", "purchase", "doc + extra.allocations",
            null, null, null, false, true, false),
        Extra("AP", "Asset Purchase", "Purchase", "purchase", "doc + extra.lines + gl_entry",
            "/purchase/asset-purchases", "/purchase/asset-purchases/new", null, false, true, true),
        Extra("REPACK", "Repack", "Inventory", "inventory", "doc + doc_line + stock_ledger",
            null, null, null, true, false, false),
        Extra("RECON", "Stock Reconciliation", "Inventory", "inventory", "doc + stock_count",
            "/inventory/reconciliation", "/inventory/reconciliation", null, true, false, false),
    };

    /// <summary>
    /// Builds a catalogue entry for a type with no print profile. Each permission argument left
    /// null falls back to module plus a suffix. An explicit empty string is kept as-is, so POS ends
    /// up with empty amend and export permissions. IsVoucher compares module to "accounting"
    /// exactly, and none of the listed extras use that module, so all of them get false;
    /// IsTaxInvoice is fixed to false. The throwaway DocProfile exists only to feed LineFieldsFor,
    /// which reads only its HasMoney. ExtraTypes is a static initializer that calls this method and
    /// reads HeaderFields. It must stay declared after HeaderFields, or the extras would capture a
    /// null header list.
    /// </summary>
    private static DocumentTypeMetadataDto Extra(string docType, string title, string family, string module,
        string entity, string? listRoute, string? formRoute, string? printKind, bool hasLines, bool hasMoney, bool hasVat,
        string? viewPermission = null, string? createPermission = null, string? submitPermission = null,
        string? amendPermission = null, string? cancelPermission = null, string? printPermission = null,
        string? exportPermission = null)
        => new()
        {
            DocType = docType, Title = title, Family = family, Module = module, Entity = entity,
            ListRoute = listRoute, FormRoute = formRoute, PrintKind = printKind,
            IsVoucher = module == "accounting",
            HasLines = hasLines, HasMoney = hasMoney, HasVat = hasVat, IsTaxInvoice = false,
            ViewPermission = viewPermission ?? $"{module}.view",
            CreatePermission = createPermission ?? $"{module}.create",
            SubmitPermission = submitPermission ?? $"{module}.submit",
            AmendPermission = amendPermission ?? $"{module}.amend",
            CancelPermission = cancelPermission ?? $"{module}.cancel",
            PrintPermission = printPermission ?? $"{module}.print",
            ExportPermission = exportPermission ?? $"{module}.export",
            HeaderFields = HeaderFields,
            LineFields = hasLines
                ? LineFieldsFor(new DocProfile(docType, DocFamily.Sales, title, "", null, null, false, true, hasVat, hasMoney, false, null, null, false))
                : new List<MetadataFieldDto>(),
        };

    /// <summary>
    /// Shorthand for a bindable field. Leaving format out gives null, which these lists use for
    /// plain text, alongside "date", "money" and "qty".
    /// </summary>
    private static MetadataFieldDto F(string path, string label, string? format = null)
        => new() { Path = path, Label = label, Format = format };
}
