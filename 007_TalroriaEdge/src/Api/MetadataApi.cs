/*
 * Builds the catalogue of document types the web client can work with and returns it from a single
 * endpoint. Registry profiles from DocProfiles become DTOs through ToDto, while the hand-written
 * ExtraTypes entries are built through Extra. Both share the HeaderFields list and get their line
 * fields from LineFieldsFor. DocumentTypes merges the two sets, letting an ExtraTypes entry
 * replace a registry profile with the same code, and sorts the result; IsKnownDocumentType checks
 * codes against that merged list. The static lists are built once, in declaration order, while the
 * merged list is rebuilt on every call.
 */
using Talroria.Edge.Printing;
using Talroria.Edge.Security;
using Talroria.Contracts;

namespace Talroria.Edge.Api;

// ============================================================================
// MetadataApi.cs — document-type metadata
//
//   Every supported document type with its extended metadata (fields, lines,
//   permissions, routes, print kind...).
//
// It is generated from the same DocProfile registry that drives printing,
// plus the module-only types (POS, IMR, Warranty Job, Landed Cost,
// Repack, Recon) that are not in that registry but still need metadata.
// ============================================================================

internal static class MetadataApi
{
    /// <summary>
    /// Despite the name this runs synchronously and returns a 200 response whose body is the array
    /// from DocumentTypes. The merge there compares codes ordinally and case-sensitively, so a
    /// registry profile coded "POS" is dropped in favour of the ExtraTypes entry, but one coded
    /// "pos" would stay alongside it. The merged list is then ordered by Module and then DocType
    /// with the default string comparer.
    /// </summary>
    public static IResult DocumentTypesAsync() => Results.Ok(DocumentTypes());

    /// <summary>All document types + their extended metadata, ordered by module and then
    /// by document type.</summary>
    internal static IReadOnlyList<DocumentTypeMetadataDto> DocumentTypes() => DocProfiles.All
        .Where(p => ExtraTypes.All(x => !string.Equals(x.DocType, p.DocType, StringComparison.Ordinal)))
        .Select(ToDto)
        .Concat(ExtraTypes)
        .OrderBy(d => d.Module)
        .ThenBy(d => d.DocType)
        .ToArray();

    /// <summary>
    /// Null, empty or whitespace input returns false before any lookup. Otherwise the code is
    /// trimmed and compared ignoring case, so " si " matches a type coded "SI". Entries flagged
    /// PrintOnly are excluded, so a print-only code reports unknown. Each call rebuilds the full
    /// list through DocumentTypes, including fresh line-field lists for every registry profile.
    /// </summary>
    internal static bool IsKnownDocumentType(string? docType)
        => !string.IsNullOrWhiteSpace(docType) && DocumentTypes().Any(d => !d.PrintOnly && string.Equals(d.DocType, docType.Trim(), StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Maps one registry profile to its metadata; everything except the module, routes, entity text
    /// and field lists is copied straight from the profile.
    /// </summary>
    private static DocumentTypeMetadataDto ToDto(DocProfile p)
    {
        // The module string is the prefix of all seven permissions below, so module "sales" yields
        // "sales.view", "sales.create" and so on.
        var module = PermissionCatalog.ModuleForDocType(p.DocType);
        // Codes absent from Routes get a null list route and a null form route rather than an
        // error; the lookup ignores case because of the dictionary's comparer.
        var routes = Routes.TryGetValue(p.DocType, out var r) ? r : (null, null);
        // IsVoucher is true for the Accounting and Inventory families here, whereas Extra decides
        // it from the module string. HeaderFields is the same shared list instance for every type,
        // and LineFields is an empty collection, not null, when the profile has no lines.
        return new DocumentTypeMetadataDto
        {
            DocType = p.DocType,
            Title = p.TitleEn,
            Family = p.Family.ToString(),
            Module = module,
            Entity = EntityFor(p.DocType),
            ListRoute = routes.ListRoute,
            FormRoute = routes.FormRoute,
            PrintKind = "DOCUMENT",
            IsVoucher = p.Family is DocFamily.Accounting or DocFamily.Inventory,
            HasLines = p.HasLines,
            HasMoney = p.HasMoney,
            HasVat = p.HasVat,
            IsTaxInvoice = p.IsTaxInvoice,
            ViewPermission = $"{module}.view",
            CreatePermission = $"{module}.create",
            SubmitPermission = $"{module}.submit",
            AmendPermission = $"{module}.amend",
            CancelPermission = $"{module}.cancel",
            PrintPermission = $"{module}.print",
            ExportPermission = $"{module}.export",
            HeaderFields = HeaderFields,
            LineFields = p.HasLines ? LineFieldsFor(p) : [],
            PrintOnly = p.PrintOnly
        };
    }

    /// <summary>
    /// Describes the storage a registry type writes to. Patterns are checked top to bottom, and any
    /// code not listed falls back to "doc + doc_line". Extra types pass their own entity text and
    /// never come here.
    /// </summary>
    private static string EntityFor(string docType) => docType switch
    {
        "RV" or "PV" or "CONTRA" or "ADR" or "ADP" => "doc + doc_payment/gl_entry",
        "JV" or "AP" or "EXP" or "ADJ" or "OST"  => "doc + extra.lines + gl_entry",
        "DEP" or "AOB" or "ASD"                  => "doc + extra.lines + gl_entry + asset_ledger",
        "YEC"                                    => "doc + extra.lines + gl_entry",
        "STN" or "MFG"                           => "doc + doc_line + stock_ledger",
        "JC"                                     => "doc + doc_line + job_center",
        "AWV"                                    => "doc + doc_line (garage_job_id → JC)",
        _                                        => "doc + doc_line"
    };

    // --- Standard field sets -------------------------------------------------

    private static List<MetadataFieldDto> LineFieldsFor(DocProfile p)
    {
        // The seven fields every line-bearing type carries, in display order; "qty" is the only
        // one given a format.
        var fields = new List<MetadataFieldDto>
        {
            F("lineNo", "#"),
            F("itemCode", "Item Code"),
            F("description", "Description"),
            F("qty", "Qty", "qty"),
            F("uom", "Unit"),
            F("warehouseCode", "Warehouse"),
            F("rackCode", "Rack")
        };
        // Pricing, discount, tax and RCM columns are added only for money-bearing profiles, so a
        // money profile gets 25 line fields (7 + 15 + 3) and one without money gets 10 (7 + 3).
        if (p.HasMoney)
        {
            fields.AddRange(new[]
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
                F("rcmStatementAr", "RCM Statement (AR)")
            });
        }
        // Serial, batch and expiry fields are appended last whatever the profile, keeping them
        // after the pricing columns when those exist.
        fields.AddRange(new[]
        {
            F("serialNos", "Serial / IMEI"),
            F("batchNo", "Batch No"),
            F("expiryDate", "Expiry Date", "date")
        });
        // A new list is returned on each call, so changing one type's line fields does not affect
        // another's.
        return fields;
    }

    /// <summary>
    /// Shared by every DTO, from the registry and from ExtraTypes, so a change here alters every
    /// document type's header. Paths are grouped by prefix (doc., party., company., totals.), and
    /// "vatSummary[]" marks a table. It must stay declared above ExtraTypes: static initializers
    /// run in textual order, and Extra reads this field while ExtraTypes is being built, so moving
    /// it below would leave those entries with a null header list.
    /// </summary>
    private static readonly List<MetadataFieldDto> HeaderFields = new()
    {
        F("doc.docNo", "Doc No"),
        F("doc.date", "Doc Date", "date"),
        F("doc.supplyDate", "Date Of Supply", "date"),
        F("doc.currency", "Currency"),
        F("doc.fxRate", "Exchange Rate"),
        F("doc.fxNote", "Exchange Rate Note"),
        F("doc.status", "Status"),
        F("doc.lpoNo", "LPO Number"),
        F("doc.lpoDate", "LPO Date", "date"),
        F("doc.manualRef", "Manual Ref No"),
        F("doc.location", "Location"),
        F("doc.rcmStatement", "RCM Statement"),
        F("doc.rcmStatementAr", "RCM Statement (AR)"),
        F("doc.notes", "Notes / Terms"),
        F("doc.branch", "Branch"),
        F("doc.warehouse", "Warehouse"),
        F("doc.salesman", "Salesman"),
        F("doc.costCenter", "Cost Center"),
        F("doc.jobCenter", "Job Center"),
        F("doc.projectCenter", "Project Center"),
        F("doc.priceList", "Price List"),
        F("doc.paymentTerm", "Payment Term"),
        F("doc.expectedDate", "Expected Delivery", "date"),
        F("doc.supplierInvoiceNo", "Supplier Invoice No"),
        F("doc.supplierInvoiceDate", "Supplier Invoice Date", "date"),
        F("doc.driverName", "Driver Name"),
        F("doc.vehicleNo", "Vehicle No"),
        F("doc.gatePassNo", "Gate Pass No"),
        F("doc.receivedBy", "Received By"),
        F("doc.validUntil", "Valid Until", "date"),
        F("doc.quoteStatus", "Quote Status"),
        F("doc.lostReason", "Lost Reason"),
        F("doc.followUpDate", "Follow-up Date", "date"),
        F("doc.probability", "Win Probability %"),
        F("doc.updateStock", "Update Stock"),
        F("doc.reserveStock", "Reserve Stock"),
        F("doc.advanceRequired", "Advance Required"),
        F("doc.advancePct", "Advance %"),
        F("doc.showBankDetails", "Show Bank Details"),
        F("doc.qcPassed", "QC Passed"),
        F("doc.supplierCreditRef", "Supplier Credit Ref"),
        F("party.code", "Party Code"),
        F("party.name", "Party Name"),
        F("party.nameAr", "Party Name (AR)"),
        F("party.legalName", "Party Legal Name"),
        F("party.trn", "Party TRN"),
        F("party.address", "Party Address"),
        F("company.name", "Company Name"),
        F("company.nameAr", "Company Name (AR)"),
        F("company.legalName", "Company Legal Name"),
        F("company.trn", "Company TRN"),
        F("company.address", "Company Address"),
        F("company.phone", "Company Phone"),
        F("company.email", "Company Email"),
        F("company.website", "Company Website"),
        F("company.bankDetails", "Bank Details"),
        F("company.logo", "Company Logo"),
        F("company.headerImage", "Header Image"),
        F("company.footerImage", "Footer Image"),
        F("company.stamp", "Company Stamp"),
        F("company.signature", "E-Signature"),
        F("totals.subtotal", "Subtotal", "money"),
        F("totals.discount", "Discount (before tax)", "money"),
        F("totals.taxable", "Taxable", "money"),
        F("totals.vatTotal", "VAT Total", "money"),
        F("totals.rounding", "Rounding", "money"),
        F("totals.totalBeforeAfterTaxDiscount", "Total Before Discount (after tax)", "money"),
        F("totals.discountAfterTax", "Discount (after tax)", "money"),
        F("totals.grandTotal", "Grand Total", "money"),
        F("totals.amountInWordsEn", "Amount In Words (EN)"),
        F("totals.amountInWordsAr", "Amount In Words (AR)"),
        F("vatSummary[]", "VAT Summary Table")
    };

    /// <summary>
    /// Builds metadata for a type missing from the printing registry. Each permission argument left
    /// null falls back to "{module}.action", but an empty string is kept as given, which is how POS
    /// ends up with empty amend and export permissions. IsTaxInvoice is always false, IsVoucher
    /// holds only for module "accounting", and PrintOnly is never set, so it keeps the DTO default.
    /// For line fields, a DocProfile is built only to be passed to LineFieldsFor, which reads
    /// nothing from it but HasMoney.
    /// </summary>
    private static DocumentTypeMetadataDto Extra(string docType, string title, string family, string module,
        string entity, string? listRoute, string? formRoute, string? printKind, bool hasLines,
        bool hasMoney, bool hasVat,
        string? viewPermission = null,
        string? createPermission = null,
        string? submitPermission = null,
        string? amendPermission = null,
        string? cancelPermission = null,
        string? printPermission = null,
        string? exportPermission = null) => new()
    {
        DocType = docType,
        Title = title,
        Family = family,
        Module = module,
        Entity = entity,
        ListRoute = listRoute,
        FormRoute = formRoute,
        PrintKind = printKind,
        IsVoucher = module == "accounting",
        HasLines = hasLines,
        HasMoney = hasMoney,
        HasVat = hasVat,
        IsTaxInvoice = false,
        ViewPermission = viewPermission ?? $"{module}.view",
        CreatePermission = createPermission ?? $"{module}.create",
        SubmitPermission = submitPermission ?? $"{module}.submit",
        AmendPermission = amendPermission ?? $"{module}.amend",
        CancelPermission = cancelPermission ?? $"{module}.cancel",
        PrintPermission = printPermission ?? $"{module}.print",
        ExportPermission = exportPermission ?? $"{module}.export",
        HeaderFields = HeaderFields,
        LineFields = hasLines ? LineFieldsFor(new DocProfile(docType, DocFamily.Sales, title, "", null, null, false, true, hasVat, hasMoney, false, null, null, false, false)) : []
    };

    /// <summary>
    /// Short helper for a field entry; across the calls in this class, format is "date", "money",
    /// "qty" or null for plain text.
    /// </summary>
    private static MetadataFieldDto F(string path, string label, string? format = null) => new()
    {
        Path = path,
        Label = label,
        Format = format
    };

    /// <summary>
    /// Keys are document codes matched ignoring case. A tuple's second value is the form route and
    /// is null for JC and AWV, so those types expose a list but no form. Several types, such as ADR
    /// and ADP, share the same routes, and some list and form routes are the same path.
    /// </summary>
    private static readonly Dictionary<string, (string? ListRoute, string? FormRoute)> Routes = new(StringComparer.OrdinalIgnoreCase)
    {
        ["SQ"] = ("/sales/quotations", "/sales/quotations/new"),
        ["SO"] = ("/sales/orders", "/sales/orders/new"),
        ["DN"] = ("/sales/delivery-notes", "/sales/delivery-notes/new"),
        ["PFI"] = ("/sales/proformas", "/sales/proformas/new"),
        ["SI"] = ("/sales/invoices", "/sales/invoices/new"),
        ["SR"] = ("/sales/returns", "/sales/returns/new"),
        ["RV"] = ("/accounting/receipts", "/accounting/receipts"),
        ["PO"] = ("/purchase/orders", "/purchase/orders/new"),
        ["GRN"] = ("/purchase/grn", "/purchase/grn/new"),
        ["PI"] = ("/purchase/invoices", "/purchase/invoices/new"),
        ["PR"] = ("/purchase/returns", "/purchase/returns/new"),
        ["AP"] = ("/purchase/asset-purchases", "/purchase/asset-purchases/new"),
        ["PV"] = ("/accounting/payments", "/accounting/payments"),
        ["EXP"] = ("/accounting/expenses", "/accounting/expenses"),
        ["JV"] = ("/accounting/journals", "/accounting/journals"),
        ["CONTRA"] = ("/accounting/banking", "/accounting/inter-account-transfer"),
        ["ADR"] = ("/accounting/advances", "/accounting/advances"),
        ["ADP"] = ("/accounting/advances", "/accounting/advances"),
        ["ATI"] = ("/sales/advance-invoices", "/sales/advance-invoices"),
        ["ATP"] = ("/sales/advance-invoices", "/sales/advance-invoices"),
        ["ACN"] = ("/sales/advance-invoices", "/sales/advance-invoices"),
        ["ADN"] = ("/sales/advance-invoices", "/sales/advance-invoices"),
        ["STN"] = ("/inventory/transfers", "/inventory/transfers"),
        ["ADJ"] = ("/inventory/adjustments", "/inventory/adjustments"),
        ["OST"] = ("/inventory/opening-stock", "/inventory/opening-stock/new"),
        ["ADJJV"] = ("/accounting/adjustment-journal", "/accounting/adjustment-journal/new"),
        ["MFG"] = ("/inventory/production", "/inventory/production"),
        ["JC"] = ("/garage/jobs", null),
        ["AWV"] = ("/garage/additional-work", null),
        ["AOB"] = ("/accounting/assets", "/accounting/assets"),
        ["DEP"] = ("/accounting/assets/depreciation", "/accounting/assets/depreciation"),
        ["ASD"] = ("/accounting/assets", "/accounting/assets"),
        ["YEC"] = ("/accounting/year-end", "/accounting/year-end"),
    };

    // Document types that are not in the printing registry but still exist in the
    // web app (POS, workshop, purchase extras, inventory extras, opening stock, production, the
    // garage's estimate-first numbering).
    // POS uses the receipt print kind and is never a tax invoice.
    private static readonly List<DocumentTypeMetadataDto> ExtraTypes = new()
    {
        Extra("POS", "POS Invoice", "POS", "pos", "doc + doc_line + doc_payment", "/pos/receipts", "/pos", "RECEIPT", hasLines: true, hasMoney: true, hasVat: true,
            amendPermission: "", cancelPermission: "pos.cancel", exportPermission: ""),
        Extra("IMR", "IMEI Replacement", "Workshop", "inventory", "doc + doc_line + serial_unit", "/inventory/imei-replacement", "/inventory/imei-replacement", null, hasLines: true, hasMoney: false, hasVat: false),
        Extra("WRJ", "Warranty Job", "Workshop", "inventory", "doc + serial_unit", "/inventory/warranty-jobs", "/inventory/warranty-jobs", null, hasLines: false, hasMoney: false, hasVat: false),
        Extra("LCV", "Landed Cost Voucher", "Purchase", "purchase", "doc + extra.allocations", null, null, null, hasLines: false, hasMoney: true, hasVat: false),
        Extra("REPACK", "Repack", "Inventory", "inventory", "doc + doc_line + stock_ledger", null, null, null, hasLines: true, hasMoney: false, hasVat: false),
        Extra("RECON", "Stock Reconciliation", "Inventory", "inventory", "doc + stock_count", "/inventory/reconciliation", "/inventory/reconciliation", null, hasLines: true, hasMoney: false, hasVat: false),
        Extra("OST", "Opening Stock", "Inventory", "inventory", "doc + extra.lines + gl_entry", "/inventory/opening-stock", "/inventory/opening-stock/new", null, hasLines: true, hasMoney: true, hasVat: false),
        Extra("MFG", "Production Entry", "Inventory", "inventory", "doc + doc_line + stock_ledger", "/inventory/production", "/inventory/production", null, hasLines: true, hasMoney: false, hasVat: false),
        Extra("GARAGE_EST", "Garage Estimate", "Workshop", "garage", "garage_job_estimate", null, null, null, hasLines: true, hasMoney: true, hasVat: true)
    };
}
