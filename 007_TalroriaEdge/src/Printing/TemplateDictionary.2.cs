/*
 * Builds the catalogue of fields a print or label designer can bind to, and answers which paths a
 * template may reference. Static tables of private Def records, one array per data source, feed
 * two paths: the public path sets (DocumentScalarPaths, LabelScalarPaths, RowFields) used to check
 * bindings, and Sources, which turns the arrays into DTOs for one template kind and document type.
 * Sources asks SourcesCore for the built-in sources, then appends active custom fields as one
 * extra source. Each DTO's applicable flag is the source's own flag AND-ed with the field's Only
 * list and Needs capability checked against the document's profile. Example values come from a
 * caller-supplied dictionary, and money examples are reformatted to the document's decimal places.
 */
using Talroria.Contracts;

namespace Talroria.Edge.Printing;

/// <summary>
/// The list of fields a design can bind to, one entry per field with its name, label,
/// and meaning. A document type sees every field, each marked by the profile's shape
/// as applying or not: a non-VAT document greys every VAT field, and only a journal
/// has debit and credit lines.
///
/// Paths name the fields the JSON serialiser emits (camelCase), not the .NET property
/// names. The dictionary is the contract a designer works against, so it speaks the
/// serialised shape, not the internal one.
///
/// A money field carries <c>Type = "money"</c>, which is what formats its example to
/// the document's decimal places.
/// </summary>
public static class TemplateDictionary
{
    /// <summary>Bumped whenever a field is added or its meaning changes; lets the designer warn about stale bindings.</summary>
    public const int Version = 2;

    /// <summary>
    /// One bindable field. Type and Format tell the designer how to render an example, Element
    /// picks the widget (field, image or barcode), Only limits the field to the listed
    /// document-type codes (null means every type), and Needs names a profile capability that
    /// Applicable checks: "money", "vat" or "journal". Any other Needs value, null included, puts
    /// no limit on the field.
    /// </summary>
    private sealed record Def(
        string Path,
        string Label,
        string Description,
        string Type = "text",
        string? Format = null,
        string Element = "field",
        string? LabelAr = null,
        bool Deprecated = false,
        string[]? Only = null,
        string? Needs = null);

    /// <summary>
    /// A text field. It is the only shorthand that takes both a document-type list and a need, so
    /// most limited fields in these arrays are built with it.
    /// </summary>
    private static Def T(string path, string label, string description, string? ar = null, string[]? only = null, string? needs = null) =>
        new(path, label, description, "text", null, "field", ar, false, only, needs);

    /// <summary>
    /// A date field with format "date". It takes a document-type list but no need, so a date is
    /// greyed only by its Only list or by its source.
    /// </summary>
    private static Def D(string path, string label, string description, string? ar = null, string[]? only = null) =>
        new(path, label, description, "date", "date", "field", ar, false, only);

    /// <summary>
    /// A money field. The need defaults to "money", so on a profile without amounts the field greys
    /// unless the caller passes another need, as "vat" or "journal", or null to drop the need.
    /// There is no document-type parameter, so money fields limited to certain types are built with
    /// the Def constructor directly.
    /// </summary>
    private static Def M(string path, string label, string description, string? ar = null, string? needs = "money") =>
        new(path, label, description, "money", "money", "field", ar, false, null, needs);

    /// <summary>
    /// A number field. The caller picks the format ("percent", "qty", "number" or none), which goes
    /// to the DTO unchanged.
    /// </summary>
    private static Def N(string path, string label, string description, string? format = null, string? ar = null, string[]? only = null, string? needs = null) =>
        new(path, label, description, "number", format, "field", ar, false, only, needs);

    /// <summary>
    /// An image field with element "image". It has no Only list or need, so it applies wherever its
    /// source applies.
    /// </summary>
    private static Def I(string path, string label, string description, string? ar = null) =>
        new(path, label, description, "image", null, "image", ar);

    /// <summary>
    /// A yes/no field. It takes no Arabic label, so LabelAr stays null in the DTO.
    /// </summary>
    private static Def Y(string path, string label, string description, string[]? only = null) =>
        new(path, label, description, "yesno", null, "field", null, false, only);

    // ===========================================================================
    //  The fields, by source. One list per source.
    // ===========================================================================

    private static readonly Def[] DocFields =
    [
        T("doc.docNo", "Document number", "The document's own number, e.g. INV-FY2026-00042.", "رقم المستند"),
        D("doc.date", "Document date", "The date on the document.", "تاريخ المستند"),
        T("doc.status", "Status", "SUBMITTED, AMENDED or CANCELLED — handy for a CANCELLED watermark.", "الحالة"),
        D("doc.supplyDate", "Date of supply", "Only filled when the supply date differs from the invoice date (UAE VAT Art. 59).",
            "تاريخ التوريد", ["SI", "SR", "PI", "PR"]),
        D("doc.dueDate", "Due date", "When payment falls due, from the payment terms.", "تاريخ الاستحقاق"),
        T("doc.lpoNo", "LPO / PO number", "The customer's purchase-order number (Local Purchase Order).", "رقم أمر الشراء"),
        D("doc.lpoDate", "LPO date", "The date of the customer's purchase order.", "تاريخ أمر الشراء"),
        T("doc.manualRef", "Manual reference no.", "The garage's or customer's own paper reference of the document, e.g. the manual job-card book number. Blank when none, so nothing prints.", "المرجع"),
        T("doc.location", "Location / site", "Delivery location or job site typed on the document.", "الموقع"),
        T("doc.branch", "Branch", "The branch that issued the document.", "الفرع"),
        T("doc.warehouse", "Warehouse", "The document's warehouse code.", "المستودع"),
        D("doc.expectedDate", "Expected / delivery date", "The expected delivery date on an order.", "التاريخ المتوقع", ["PO", "SO"]),
        T("doc.currency", "Currency", "The document currency code, e.g. AED or USD.", "العملة"),
        N("doc.fxRate", "Exchange rate to AED", "AED value of one unit of the document currency (UAE VAT Art. 59).", "number", "سعر الصرف"),
        T("doc.fxNote", "Exchange-rate note", "A ready sentence like '1 USD = 3.6725 AED'. Blank for AED documents so nothing prints.", "ملاحظة سعر الصرف"),
        N("doc.decimals", "Decimal places", "How many decimals this document's currency divides into — 2 for AED, 3 for KWD, BHD and OMR. Every money field on this document already prints to this many digits; bind it only if you want to say so on the page.", null, "عدد الخانات العشرية"),
        T("doc.paymentTermCode", "Payment term code", "Short code of the payment term, e.g. NET30.", "رمز شروط الدفع"),
        T("doc.paymentTermName", "Payment term", "The payment term in words, e.g. Net 30 days.", "شروط الدفع"),
        T("doc.paymentTerm", "Payment term (form name)", "Same as Payment term — the name used on the entry form."),
        N("doc.paymentTermsDays", "Payment term days", "Number of days allowed for payment.", null, "أيام السداد"),
        T("doc.salesmanCode", "Salesperson code", "Code of the salesperson (or buyer on purchase documents).", "رمز مندوب المبيعات"),
        T("doc.salesmanName", "Salesperson / buyer", "Name of the salesperson (or buyer on purchase documents).", "مندوب المبيعات"),
        T("doc.salesman", "Salesperson (form name)", "Same as Salesperson — the name used on the entry form."),
        T("doc.costCenter", "Cost centre", "The cost-centre code on the document.", "مركز التكلفة"),
        T("doc.priceList", "Price list", "The price-list code used on the document.", "قائمة الأسعار"),
        T("doc.deliveryRefs", "Delivery note references", "The delivery notes this invoice covers, e.g. DN-00018 (2026-08-23).", "مراجع التسليم"),
        T("doc.sourceRefs", "Source document references", "The quotation / order / invoice this document was created from.", "المستندات المصدر"),
        T("doc.supplierInvoiceNo", "Supplier invoice no.", "The supplier's own invoice number, kept for the input-VAT audit.", "رقم فاتورة المورد", ["PI"]),
        D("doc.supplierInvoiceDate", "Supplier invoice date", "The date on the supplier's own invoice.", "تاريخ فاتورة المورد", ["PI"]),
        T("doc.paymentSummary", "Payment modes summary", "One line listing how it was paid, e.g. Cash: 500.00 / Card: 594.10.", "ملخص الدفع"),
        T("doc.discountSummary", "Discount summary", "One line listing the discounts applied on the lines.", "ملخص الخصم"),
        T("doc.rcmStatement", "Reverse-charge statement", "The mandatory reverse-charge sentence, filled when RCM applies.", "بيان الاحتساب العكسي"),
        T("doc.rcmStatementAr", "Reverse-charge statement (AR)", "The Arabic reverse-charge sentence.", null),
        Y("doc.rcmApplied", "Reverse charge applied", "True when the reverse-charge mechanism applies to the document."),
        T("doc.notes", "Notes / terms", "The notes or terms and conditions typed on the document.", "ملاحظات"),
        T("doc.driverName", "Driver name", "Driver who delivers the goods (delivery note).", "اسم السائق", ["DN"]),
        T("doc.driverMobile", "Driver mobile", "The mobile number of the driver who delivers the goods (delivery note).", "جوال السائق", ["DN"]),
        T("doc.vehicleNo", "Vehicle no.", "Delivery vehicle number (delivery note).", "رقم المركبة", ["DN"]),
        T("doc.gatePassNo", "Gate pass no.", "Gate-pass number (delivery note).", "رقم تصريح البوابة", ["DN"]),
        T("doc.receivedBy", "Received by", "Name of the person who received the goods (delivery note).", "المستلم", ["DN"]),
        D("doc.validUntil", "Valid until", "The date the quotation offer expires.", "صالح حتى", ["SQ", "JCE"]),
        T("doc.revisionLabel", "Estimate number", "S0 for the original estimate, S1, S2… for each extra quote.", "رقم التقدير", ["JCE"]),
        T("doc.revisionTitle", "Estimate title", "'Original estimate', or 'Extra quote 1', 'Extra quote 2'…", "عنوان التقدير", ["JCE"]),
        T("doc.revisionTitleAr", "Estimate title (Arabic)", "The estimate title in Arabic.", null, ["JCE"]),
        new Def("estimate.priorApprovedInclVat", "Approved before", "What the customer had already approved on this job before this quote (incl. VAT). Blank on the original estimate.",
            "money", "money", "field", "الموافق عليه سابقاً", false, ["JCE"], "money"),
        new Def("estimate.runningInclVat", "Job total if approved", "Approved before plus this quote (incl. VAT). Blank on the original estimate.",
            "money", "money", "field", "إجمالي العمل عند الموافقة", false, ["JCE"], "money"),
        new Def("estimate.approvalSignature", "Customer's signature", "The signature the customer drew on the tablet or on the approval link. Blank until a signed answer exists.",
            "image", null, "image", "توقيع العميل", false, ["JCE"]),
        T("vehicle.plate", "Plate", "The vehicle's plate as registered, e.g. DXB A 12345.", "رقم اللوحة", GarageVehiclePrint.DocTypes),
        T("vehicle.makeModel", "Make & model", "Make, model, year and colour, e.g. Toyota Land Cruiser 2021 White.", "الصنع والطراز", GarageVehiclePrint.DocTypes),
        T("vehicle.vin", "VIN / chassis", "The vehicle's chassis number (VIN).", "رقم الشاصي", GarageVehiclePrint.DocTypes),
        T("vehicle.display", "Vehicle", "Plate and make/model in one line: DXB A 12345 · Toyota Land Cruiser 2021.", "المركبة", GarageVehiclePrint.DocTypes),
        T("vehicle.km", "Odometer (km)", "The odometer reading recorded with this document, else with its job card.", "قراءة العداد (كم)", GarageVehiclePrint.DocTypes),
        T("vehicle.jobNo", "Job card no.", "The job card this document belongs to (blank on the job card itself).", "رقم بطاقة العمل", GarageVehiclePrint.DocTypes),
        T("vehicle.driver", "Driver", "The driver who brought the car, with the mobile, when it is not the owner: the job card's driver, or the document's own.", "السائق", GarageVehiclePrint.DocTypes),
        T("vehicle.driverName", "Driver name", "The driver's name (blank when there is none).", "اسم السائق", GarageVehiclePrint.DocTypes),
        T("vehicle.driverMobile", "Driver mobile", "The driver's mobile number (blank when there is none).", "جوال السائق", GarageVehiclePrint.DocTypes),
        T("doc.quoteStatus", "Quote status", "Where the quotation stands: open, won, lost.", "حالة العرض", ["SQ"]),
        T("doc.lostReason", "Lost reason", "Why the quotation was lost.", "سبب الخسارة", ["SQ"]),
        D("doc.followUpDate", "Follow-up date", "When to follow up on the quotation.", "تاريخ المتابعة", ["SQ"]),
        N("doc.probability", "Win probability %", "Chance of winning the quotation, in percent.", null, "احتمال النجاح", ["SQ"]),
        Y("doc.reserveStock", "Reserve stock", "True when stock is reserved for this sales order.", ["SO"]),
        Y("doc.advanceRequired", "Advance required", "True when an advance is required on this sales order.", ["SO"]),
        N("doc.advancePct", "Advance %", "Advance percentage requested on the proforma.", null, "نسبة الدفعة المقدمة", ["PFI"]),
        Y("doc.showBankDetails", "Show bank details", "True when the proforma should show the bank details.", ["PFI"]),
        Y("doc.qcPassed", "QC passed", "True when the goods passed quality check on receipt.", ["GRN"]),
        T("doc.supplierCreditRef", "Supplier credit reference", "The supplier's credit-note reference.", "مرجع إشعار المورد", ["PR"]),
    ];

    /// <summary>The garage visit of the document's car.</summary>
    private static readonly Def[] GarageFields =
    [
        T("garage.jobNo", "Job card no.", "The job card this document belongs to.", "رقم بطاقة العمل", GaragePrintSettings.PrintDocTypes),
        T("garage.checkIn", "Check-in", "When the car came in: the company date and time format, Arabic digits on an Arabic document.", "وقت الاستلام", GaragePrintSettings.PrintDocTypes),
        T("garage.promised", "Promised", "The date and time promised to the customer.", "موعد التسليم الموعود", GaragePrintSettings.PrintDocTypes),
        T("garage.checkOut", "Check-out", "When the car was handed over (the gate pass time). Blank until the car is delivered.", "وقت التسليم", GaragePrintSettings.PrintDocTypes),
        T("garage.odometerOut", "Odometer out", "The odometer reading when the car was handed over (blank until delivered).", "العداد عند التسليم", GaragePrintSettings.PrintDocTypes),
        T("garage.fuelIn", "Fuel in", "The fuel level when the car came in: Empty, 1/4, 1/2, 3/4, Full.", "الوقود عند الاستلام", GaragePrintSettings.PrintDocTypes),
        T("garage.fuelOut", "Fuel out", "The fuel level when the car was handed over (blank until delivered).", "الوقود عند التسليم", GaragePrintSettings.PrintDocTypes),
        T("garage.advisor", "Advisor", "The service advisor of the job card.", "مستشار الخدمة", GaragePrintSettings.PrintDocTypes),
        T("garage.technicians", "Technicians", "The technicians assigned to the job's lines, by name.", "الفنيون", GaragePrintSettings.PrintDocTypes),
        T("garage.bay", "Bay", "The bay or lift the car is in.", "المحطة", GaragePrintSettings.PrintDocTypes),
        T("garage.complaints", "Complaints", "The customer's complaints on one line, separated by dots.", "شكاوى العميل", GaragePrintSettings.PrintDocTypes),
        T("garage.insuranceLine", "Insurance", "Insurer, claim number and LPO of an insurer's or excess invoice, on one line.", "التأمين", GaragePrintSettings.PrintDocTypes),
        T("garage.warrantyLine", "Warranty / comeback", "Whether the job is a comeback and who pays, else the workshop's warranty days as a sentence.", "الضمان", GaragePrintSettings.PrintDocTypes),
        T("garage.itemWarrantyLine", "Warranty of the items", "One line from the warranty period set on the items sold, e.g. Warranty: Brake pads 6 months · Battery 12 months. Blank when none of them carries a warranty.",
            "ضمان الأصناف", ["SI"]),
        T("garage.receivedBy", "Received by", "Who took the car at the gate (the gate pass), once it is delivered.", "المستلم", GaragePrintSettings.PrintDocTypes),
    ];

    /// <summary>The documents an insurance claim can print on: its two invoices.</summary>
    private static readonly string[] SalesInvoiceTypes = ["SI", "PFI"];

    /// <summary>The insurance panel, from the job's claim - one record, two invoices.</summary>
    private static readonly Def[] InsuranceFields =
    [
        T("insurance.role", "Insurance role", "INSURER on the insurance company's invoice, EXCESS on the customer's excess invoice, blank on any other document.",
            "نوع الفاتورة التأمينية", SalesInvoiceTypes),
        T("insurance.insurerName", "Insurance company", "The insurance company of the claim.", "شركة التأمين", SalesInvoiceTypes),
        T("insurance.insurerNameAr", "Insurance company (Arabic)", "The insurance company's Arabic name.", null, SalesInvoiceTypes),
        T("insurance.insurerTrn", "Insurance company TRN", "The insurance company's Tax Registration Number.", "الرقم الضريبي لشركة التأمين", SalesInvoiceTypes),
        T("insurance.policyNo", "Policy no.", "The insurance policy number.", "رقم الوثيقة", SalesInvoiceTypes),
        T("insurance.claimNo", "Claim no.", "The insurance claim number.", "رقم المطالبة", SalesInvoiceTypes),
        T("insurance.lpoNo", "Claim LPO no.", "The insurance company's purchase-order number for this claim.", "رقم أمر الشراء", SalesInvoiceTypes),
        D("insurance.lpoDate", "Claim LPO date", "The date of the insurance company's purchase order.", "تاريخ أمر الشراء", SalesInvoiceTypes),
        T("insurance.policeReportNo", "Police report no.", "The police report number of the accident.", "رقم تقرير الشرطة", SalesInvoiceTypes),
        D("insurance.accidentDate", "Accident date", "The date of the accident.", "تاريخ الحادث", SalesInvoiceTypes),
        new Def("insurance.excessAmount", "Excess", "The excess the customer pays, as agreed.", "money", "money", "field", "مبلغ التحمل", false, SalesInvoiceTypes, "money"),
        T("insurance.excessVatMode", "Excess VAT", "INCLUSIVE when the excess includes VAT, EXCLUSIVE when VAT is added to it.", "ضريبة مبلغ التحمل", SalesInvoiceTypes),
        new Def("insurance.excessNet", "Excess before VAT", "The excess without VAT: what the insurance company's invoice is reduced by.", "money", "money", "field", "مبلغ التحمل قبل الضريبة", false, SalesInvoiceTypes, "money"),
        new Def("insurance.excessVat", "VAT on the excess", "The VAT charged on the excess.", "money", "money", "field", "ضريبة مبلغ التحمل", false, SalesInvoiceTypes, "money"),
        new Def("insurance.excessGross", "Excess the customer pays", "What the customer pays for the excess, VAT included.", "money", "money", "field", "المبلغ الذي يدفعه العميل", false, SalesInvoiceTypes, "money"),
        T("insurance.excessInvoiceNo", "Excess invoice no.", "The number of the customer's excess invoice, once it is posted.", "رقم فاتورة مبلغ التحمل", SalesInvoiceTypes),
        T("insurance.insurerInvoiceNo", "Insurance invoice no.", "The number of the insurance company's invoice, once it is posted.", "رقم فاتورة شركة التأمين", SalesInvoiceTypes),
        T("insurance.jobNo", "Job card no.", "The job card the claim is on.", "رقم بطاقة العمل", SalesInvoiceTypes),
        T("insurance.plate", "Vehicle plate", "The plate of the insured vehicle.", "رقم اللوحة", SalesInvoiceTypes),
    ];

    /// <summary>
    /// Party fields carry no Only list or need, so each one applies exactly when the party source
    /// does, that is when the profile has a PartyLabel.
    /// </summary>
    private static readonly Def[] PartyFields =
    [
        T("party.code", "Code", "The party's code in your master list.", "الرمز"),
        T("party.name", "Name", "The party's name. Shows 'Cash Customer' when the document has no party.", "الاسم"),
        T("party.nameAr", "Name (Arabic)", "The party's Arabic name.", "الاسم بالعربية"),
        T("party.legalName", "Legal name", "The registered legal name, when different from the trading name.", "الاسم القانوني"),
        T("party.trn", "TRN", "The party's Tax Registration Number.", "الرقم الضريبي"),
        T("party.ctTrn", "Corporate tax TRN", "The party's corporate tax registration number (customer page ▸ Identity). Blank when not on file.", "رقم التسجيل لضريبة الشركات"),
        T("party.tradeLicence", "Trade licence", "The party's trade licence number, authority and expiry, on one line. Blank when not on file.", "الرخصة التجارية"),
        T("party.address", "Address", "One line: address, city, emirate and country.", "العنوان"),
        T("party.phone", "Phone", "The party's phone number.", "الهاتف"),
        T("party.email", "Email", "The party's email address.", "البريد الإلكتروني"),
    ];

    /// <summary>
    /// The document form of the company fields. Label templates use the narrower
    /// LabelCompanyFields, which reuses some of these paths. The date-format entry has no Arabic
    /// label.
    /// </summary>
    private static readonly Def[] CompanyFields =
    [
        T("company.name", "Name", "Your company name (Settings ▸ Company).", "اسم الشركة"),
        T("company.nameAr", "Name (Arabic)", "Your company's Arabic name.", "اسم الشركة بالعربية"),
        T("company.legalName", "Legal name", "Your registered legal name.", "الاسم القانوني"),
        T("company.trn", "TRN", "Your Tax Registration Number.", "الرقم الضريبي"),
        T("company.address", "Address", "One line: address, city, emirate and country.", "العنوان"),
        T("company.addressAr", "Address (Arabic)", "The Arabic address typed in Settings ▸ Workshop ▸ Printing ▸ Print profile. Blank when none.", "العنوان بالعربية"),
        T("company.phone", "Phone", "Your company phone number.", "الهاتف"),
        T("company.email", "Email", "Your company email address.", "البريد الإلكتروني"),
        T("company.website", "Website", "Your company website.", "الموقع الإلكتروني"),
        T("company.bankDetails", "Bank details", "One line: bank, account and IBAN.", "التفاصيل المصرفية"),
        I("company.logo", "Logo", "Your logo image (Settings ▸ Company ▸ print assets).", "الشعار"),
        I("company.headerImage", "Header image", "A full-width letterhead image.", "صورة الترويسة"),
        I("company.footerImage", "Footer image", "A full-width footer image.", "صورة التذييل"),
        I("company.stamp", "Stamp", "Your company stamp image.", "الختم"),
        I("company.signature", "Signature", "Your authorised signature image.", "التوقيع"),
        T("company.dateFormat", "Date format pattern", "Your Settings ▸ Regional date pattern (e.g. dd/MM/yyyy). Every 'date' field already prints in this pattern by default; bind it only if you want to say so on the page."),
    ];

    /// <summary>The document types that print the accounts, the text and the footer of the print profile.</summary>
    private static readonly string[] StandardTypes =
    [
        ..GaragePrintSettings.PrintDocTypes, ..GaragePrintSettings.StandardExtraTypes,
    ];

    /// <summary>
    /// Each bank line is limited to StandardTypes, and the bank source itself is greyed unless
    /// GaragePrintSettings.UsesStandard accepts the document type, so a field is live only when
    /// both agree.
    /// </summary>
    private static readonly Def[] BankFields =
    [
        T("bank.l1", "Bank account 1", "The first bank account that prints on this kind of document, on one line (bank, account name, A/C, IBAN, SWIFT, branch, currency).", "الحساب المصرفي 1", StandardTypes),
        T("bank.l2", "Bank account 2", "The second bank account that prints on this kind of document. Blank when there is none.", "الحساب المصرفي 2", StandardTypes),
        T("bank.l3", "Bank account 3", "The third bank account that prints on this kind of document. Blank when there is none.", "الحساب المصرفي 3", StandardTypes),
    ];

    /// <summary>
    /// The print-profile fields follow the same double test as the bank lines: the StandardTypes
    /// list on each field and UsesStandard on the source.
    /// </summary>
    private static readonly Def[] PrintFields =
    [
        T("print.footerLine", "Footer line", "The footer line of the print profile, e.g. Thank you for your business.", "سطر التذييل", StandardTypes),
        T("print.footerLineAr", "Footer line (Arabic)", "The Arabic footer line.", null, StandardTypes),
        T("print.remarksEn", "Default remarks", "The default remarks of this kind of document; blank when the document has its own notes.", "الملاحظات الافتراضية", StandardTypes),
        T("print.remarksAr", "Default remarks (Arabic)", "The Arabic default remarks.", null, StandardTypes),
    ];

    /// <summary>The documents that print <c>nextService.*</c>: the two invoices and the one document each of them is made from.</summary>
    private static readonly string[] NextServiceTypes = ["SI", "PFI", "SQ", "SO"];

    /// <summary>The next-service fields - what the garage recommends for the vehicle's next visit, typed on the invoice. Blank when none was typed.</summary>
    private static readonly Def[] NextServiceFields =
    [
        T("nextService.date", "Next service date", "The date of the next service typed on the invoice, in the company date format. Blank when none.", "تاريخ الصيانة القادمة", NextServiceTypes),
        T("nextService.km", "Next service km", "The kilometres of the next service typed on the invoice. Blank when none.", "كيلومترات الصيانة القادمة", NextServiceTypes),
        T("nextService.line", "Next service line", "One line: 20/04/2027 or at 45,000 km. Blank when none.", "سطر الصيانة القادمة", NextServiceTypes),
        T("nextService.lineAr", "Next service line (Arabic)", "The same line in Arabic.", null, NextServiceTypes),
    ];

    /// <summary>The documents that print a discount before or after tax.</summary>
    private static readonly string[] DiscountTypes = ["SQ", "SO", "PFI", "SI", "SR", "PO", "PI", "PR"];

    /// <summary>The vouchers that print a settlement discount.</summary>
    private static readonly string[] VoucherDiscountTypes = ["RV", "PV"];

    /// <summary>
    /// Most totals need "money", so they grey with the whole source on a profile whose HasMoney is
    /// false. Taxable and VAT totals need "vat" instead, and the two amount-in-words text fields
    /// are tied to "money" through T's needs argument. Paid and balance are limited to "SI". The
    /// discount and settlement entries are limited to DiscountTypes or VoucherDiscountTypes. The
    /// show flags are yes/no fields with no need, so they depend only on the document type.
    /// </summary>
    private static readonly Def[] TotalsFields =
    [
        M("totals.subtotal", "Sub-total", "Sum of the lines before document discount and VAT.", "المجموع الفرعي"),
        M("totals.discount", "Discount", "Document-level discount.", "الخصم"),
        M("totals.taxable", "Taxable amount", "Amount subject to VAT.", "المبلغ الخاضع للضريبة", "vat"),
        M("totals.vatTotal", "VAT total", "Total VAT on the document.", "إجمالي الضريبة", "vat"),
        M("totals.rounding", "Rounding", "Rounding adjustment applied to reach the grand total.", "التقريب"),
        M("totals.grandTotal", "Grand total", "The amount due, including VAT.", "الإجمالي"),
        new Def("totals.paid", "Paid", "What has been settled on a posted invoice (blank on anything else): the total less the open balance.",
            "money", "money", "field", "المدفوع", false, ["SI"], "money"),
        new Def("totals.balance", "Balance due", "What is still open on a posted invoice, in the books (blank on anything else).",
            "money", "money", "field", "المتبقي", false, ["SI"], "money"),
        T("totals.amountInWordsEn", "Amount in words (English)", "The amount payable written out in English, e.g. Five hundred dirhams only.", "المبلغ بالكلمات (إنجليزي)", null, "money"),
        T("totals.amountInWordsAr", "Amount in words (Arabic)", "The amount payable written out in Arabic.", "المبلغ بالكلمات (عربي)", null, "money"),
        // The discount, either side of tax. The amount payable prints as the Grand total (which already has the after-tax discount
        // taken off); these are the same facts named for what a layout means by them.
        new Def("totals.discountBeforeTax", "Discount (before tax)", "The discount on the whole document given before VAT: it reduces the taxable amount and the VAT. The same figure as Discount.",
            "money", "money", "field", "الخصم قبل الضريبة", false, DiscountTypes, "money"),
        new Def("totals.discountAfterTax", "Discount (after tax)", "The discount taken off the total including VAT, with everything recomputed: the taxable amount, the VAT and the Grand total are already the reduced ones. 0 when there is none; shown whatever the print settings say (use Show discount after tax to follow them).",
            "money", "money", "field", "الخصم بعد الضريبة", false, DiscountTypes, "money"),
        new Def("totals.amountPayable", "Amount payable", "What the customer (or supplier) pays, VAT included: the Grand total (it already has the discount after tax taken off).",
            "money", "money", "field", "المبلغ المستحق", false, DiscountTypes, "money"),
        // The after-tax rows below are the same figures in the setting's own words: blank unless Show discount after tax is set AND the document has one, so bind
        // {totals.afterTaxLine} to a row and the row drops from the page with its label.
        new Def("totals.afterTaxLine", "Discount after tax (as printed)", "The discount after tax when the print settings show it and the document has one; blank otherwise (bind this to leave the row out). When it prints, Net (taxable), VAT and Grand total above it are the figures BEFORE the discount.",
            "money", "money", "field", "الخصم بعد الضريبة (كما يطبع)", false, DiscountTypes, "money"),
        new Def("totals.payableLine", "Amount payable (as printed)", "The amount payable when the print settings show the discount after tax and the document has one; blank otherwise.",
            "money", "money", "field", "المبلغ المستحق (كما يطبع)", false, DiscountTypes, "money"),
        new Def("totals.vatIncludedLine", "VAT in the amount payable (as printed)", "The VAT contained in the amount payable, when the print settings show the discount after tax and the document has one; blank otherwise.",
            "money", "money", "field", "الضريبة ضمن المبلغ المستحق", false, DiscountTypes, "money"),
        new Def("totals.roundingLine", "Rounding (as printed)", "The fil that rounding leaves when the print hides the discount after tax (so Net + VAT + this = the Grand total); blank otherwise.",
            "money", "money", "field", "التقريب (كما يطبع)", false, DiscountTypes, "money"),
        new Def("totals.showDiscountBeforeTax", "Show discount (before tax)", "True when Settings > Workshop > Printing says this kind of document prints its discount before tax.",
            "yesno", null, "field", null, false, DiscountTypes),
        new Def("totals.showDiscountAfterTax", "Show discount (after tax)", "True when Settings > Workshop > Printing says this kind of document prints its discount after tax. When false and the document has one, the page prints only the reduced totals (Grand total = the amount payable).",
            "yesno", null, "field", null, false, DiscountTypes),
        // The settlement discount, between a voucher's cash and the invoices it settles.
        new Def("totals.settlementDiscount", "Settlement discount", "A receipt or payment voucher's settlement discount (given after the invoice and its VAT); blank when there is none or the print settings hide it.",
            "money", "money", "field", "خصم التسوية", false, VoucherDiscountTypes, "money"),
        new Def("totals.settled", "Settled against invoices", "Cash plus the settlement discount: what the voucher settled on the invoices. Blank when there is no settlement discount or it is hidden.",
            "money", "money", "field", "المسدد من الفواتير", false, VoucherDiscountTypes, "money"),
        new Def("totals.showSettlementDiscount", "Show settlement discount", "True when Settings > Workshop > Printing says vouchers print their settlement discount.",
            "yesno", null, "field", null, false, VoucherDiscountTypes),
    ];

    /// <summary>
    /// Line fields use bare paths such as "qty". ToDto looks their examples up as "lines.qty" but
    /// keeps the bare path in the DTO. Needs do the greying here: "vat" for tax columns, "money"
    /// for discount columns, and "journal" for the account, narration, debit and credit columns,
    /// which therefore apply only on a Journal-family profile. The discount-rule id is marked
    /// Deprecated. Some garage columns are also limited to GaragePrintSettings.PrintDocTypes.
    /// </summary>
    private static readonly Def[] LineFields =
    [
        N("lineNo", "Line no.", "The line's position on the document: 1, 2, 3…", null, "م"),
        T("itemCode", "Item code", "The item's code in your master list.", "رمز الصنف"),
        T("description", "Description", "The line description (the item name unless you typed another).", "الوصف"),
        T("codeDesc", "Item code + description", "Code and description together in one cell: ITM-0001 — Basmati Rice.", "الصنف والوصف"),
        N("qty", "Quantity", "Quantity on the line.", "qty", "الكمية"),
        T("uom", "Unit", "Unit of measure, e.g. PCS or BAG.", "الوحدة"),
        M("rate", "Rate", "Unit price on the line.", "السعر"),
        N("discPct", "Discount %", "Discount percentage on the line.", "percent", "خصم %", null, "money"),
        M("discAmt", "Discount amount", "Discount amount on the line.", "قيمة الخصم", "money"),
        // Which discount rule this line used and why.
        new Def("discountRuleId", "Discount rule id", "Internal reference — not meant for printing.", "text", null, "field", null, true, null, "money"),
        T("discountRuleCode", "Discount rule code", "Code of the discount rule that applied.", null, null, "money"),
        T("discountRuleName", "Discount rule", "Name of the discount rule that applied.", null, null, "money"),
        T("discountDetailId", "Discount detail", "Reference of the discount detail.", null, null, "money"),
        T("discountReason", "Discount reason", "Why a manual discount was given.", null, null, "money"),
        T("taxCode", "VAT code", "The VAT code on the line, e.g. SR5.", "رمز الضريبة", null, "vat"),
        N("vatRate", "VAT rate %", "VAT rate on the line, in percent.", "percent", "نسبة الضريبة", null, "vat"),
        M("taxable", "Taxable amount", "Line amount subject to VAT (UAE VAT Art. 59 wants it per line).", "المبلغ الخاضع", "vat"),
        M("vatAmt", "VAT amount", "VAT charged on the line.", "مبلغ الضريبة", "vat"),
        T("vatDisplay", "VAT amount + rate", "VAT amount with its rate in one cell: 2.50 (5%).", null, null, "vat"),
        T("vatPct", "VAT rate (text)", "The VAT rate as text: 5%.", "نسبة الضريبة", GaragePrintSettings.PrintDocTypes, "vat"),
        M("lineTotal", "Line total", "Line amount including VAT.", "إجمالي السطر"),
        // A Detailed print groups the lines by section: Services, Labour, Parts, Other.
        T("kind", "Line kind", "SERVICES, LABOUR, PARTS or OTHER: the section the line belongs to on a Detailed print.", "نوع البند", GaragePrintSettings.PrintDocTypes),
        T("section", "Section", "The section's bilingual name: Services · الخدمات. Group a table on this field.", "القسم", GaragePrintSettings.PrintDocTypes),
        N("sectionNo", "Section order", "1 Services, 2 Labour, 3 Parts, 4 Other: the order the sections print in.", null, null, GaragePrintSettings.PrintDocTypes),
        T("qtyUom", "Quantity + unit", "Quantity with its unit in one cell: 2 PCS, 1.5 HR.", "الكمية والوحدة", GaragePrintSettings.PrintDocTypes),
        T("approval", "Customer answer", "Where the customer's answer to the line stands: Approved, Not approved, Declined (estimates).", "موافقة العميل", ["JCE"]),
        T("warehouseCode", "Warehouse", "The warehouse this line moves stock in or out of.", "المستودع"),
        T("rackCode", "Rack", "The rack / bin location.", "الرف"),
        T("batchNo", "Batch no.", "The batch number, for batch-tracked items.", "رقم الدفعة"),
        D("expiryDate", "Expiry date", "The batch expiry date.", "تاريخ الانتهاء"),
        T("serialNos", "Serial / IMEI numbers", "Serial or IMEI numbers, comma-separated.", "الأرقام التسلسلية"),
        T("sourceDocNo", "Source document no.", "The quotation / order / delivery note this line came from."),
        T("sourceDocType", "Source document type", "Type code of the source document (SO, DN…)."),
        D("sourceDocDate", "Source document date", "Date of the source document."),
        N("sourceLineNo", "Source line no.", "The line number on the source document."),
        T("sourceLpoNo", "Source LPO no.", "The LPO number on the source document."),
        D("sourceLpoDate", "Source LPO date", "The LPO date on the source document."),
        T("sourceLocation", "Source location", "The location on the source document."),
        T("rcmCategoryCode", "RCM category", "The reverse-charge category of the line.", null, null, "vat"),
        M("rcmTaxableValue", "RCM taxable value", "Taxable value under the reverse-charge mechanism.", null, "vat"),
        T("rcmStatement", "RCM statement", "The reverse-charge sentence for this line.", null, null, "vat"),
        T("rcmStatementAr", "RCM statement (Arabic)", "The Arabic reverse-charge sentence for this line.", null, null, "vat"),
        T("accountCode", "Account", "The ledger account code the line posts to.", "الحساب", null, "journal"),
        T("accountName", "Account name", "The ledger account name.", "اسم الحساب", null, "journal"),
        T("narration", "Narration", "The line narration.", "البيان", null, "journal"),
        M("debit", "Debit", "Debit amount.", "مدين", "journal"),
        M("credit", "Credit", "Credit amount.", "دائن", "journal"),
    ];

    /// <summary>
    /// Payment row fields. "lineNo" also appears in LineFields, but row paths are checked per table
    /// through RowFields, so the two do not clash. Only the amount has a need, the default "money".
    /// </summary>
    private static readonly Def[] PaymentFields =
    [
        N("lineNo", "Row no.", "The payment's position: 1, 2, 3…"),
        T("mode", "Payment mode", "The payment mode as recorded on the document.", "طريقة الدفع"),
        T("modeCode", "Payment mode code", "The payment mode's short code, e.g. CASH."),
        T("modeName", "Payment mode name", "The payment mode's display name, e.g. Cash or Card.", "طريقة الدفع"),
        T("refNo", "Reference", "Cheque / card authorisation / transfer reference.", "المرجع"),
        M("amount", "Amount", "The amount paid in this mode.", "المبلغ"),
    ];

    /// <summary>
    /// One row per section of a Detailed print. Net and VAT need "vat", and the total keeps M's
    /// default "money" need.
    /// </summary>
    private static readonly Def[] SectionFields =
    [
        T("label", "Section", "The section's bilingual name: Services · الخدمات.", "القسم"),
        T("kind", "Section code", "SERVICES, LABOUR, PARTS or OTHER."),
        N("count", "Lines", "How many lines the section has."),
        M("taxable", "Net", "The section's amount before VAT.", "الصافي", "vat"),
        M("vat", "VAT", "The VAT on the section.", "الضريبة", "vat"),
        M("total", "Total", "The section's total including VAT.", "الإجمالي"),
    ];

    /// <summary>
    /// The tax-summary row fields. The money columns here keep M's default "money" need, unlike the
    /// section rows, so they grey only when the whole vatSummary table does or when HasMoney is
    /// false. "vatAmt" stays alongside "vat" so both names remain valid row paths.
    /// </summary>
    private static readonly Def[] VatSummaryFields =
    [
        T("taxCode", "VAT code", "The VAT code, e.g. SR5.", "رمز الضريبة"),
        N("vatRate", "VAT rate %", "The VAT rate, in percent.", "percent", "نسبة الضريبة"),
        M("taxable", "Taxable amount", "Amount subject to this VAT code.", "المبلغ الخاضع"),
        M("vat", "VAT amount", "VAT charged under this code.", "مبلغ الضريبة"),
        M("total", "Total", "Taxable amount plus VAT for this code.", "الإجمالي"),
        M("vatAmt", "VAT amount (older name)", "Same as VAT amount — kept so older templates still print.", null),
    ];

    /// <summary>
    /// Item fields for labels. Label sources are built without a profile, so Only and Needs are
    /// never checked here. The price passes a null need, and the barcode uses the "barcode"
    /// element.
    /// </summary>
    private static readonly Def[] ItemFields =
    [
        T("item.code", "Item code (SKU)", "The item's code in your master list.", "رمز الصنف"),
        T("item.name", "Item name", "The item's name.", "اسم الصنف"),
        T("item.nameAr", "Item name (Arabic)", "The item's Arabic name.", "اسم الصنف بالعربية"),
        new Def("item.barcode", "Barcode", "The item's barcode number — drop it to draw a scannable barcode.", "text", null, "barcode", "الباركود"),
        M("item.price", "Selling price", "The item's selling price.", "السعر", null),
        T("item.secretCost", "Secret cost code", "The item cost written in your private cost cipher (Settings ▸ Labels).", "رمز التكلفة السري"),
        T("item.batch", "Batch", "The batch number, for batch-tracked items.", "الدفعة"),
        D("item.expiry", "Expiry date", "The batch expiry date.", "تاريخ الانتهاء"),
    ];

    /// <summary>
    /// The company fields a label may use. This is a subset of CompanyFields with the same paths,
    /// and it is combined with ItemFields into LabelScalarPaths.
    /// </summary>
    private static readonly Def[] LabelCompanyFields =
    [
        T("company.name", "Name", "Your company name (Settings ▸ Company).", "اسم الشركة"),
        I("company.logo", "Logo", "Your logo image.", "الشعار"),
        I("company.headerImage", "Header image", "A full-width letterhead image.", "صورة الترويسة"),
        I("company.footerImage", "Footer image", "A full-width footer image.", "صورة التذييل"),
        I("company.stamp", "Stamp", "Your company stamp image.", "الختم"),
        I("company.signature", "Signature", "Your authorised signature image.", "التوقيع"),
    ];

    /// <summary>The functions the expression evaluator supports, with a sentence for a designer.</summary>
    public static readonly IReadOnlyList<DictionaryFunctionDto> Functions =
    [
        new("AmountInWords", "AmountInWords(amount, 'en' | 'ar')",
            "Writes an amount in words. English follows Settings ▸ Regional ▸ Amount in words (million or lakh/crore).",
            "AmountInWords(totals.grandTotal, 'en')"),
        new("Format", "Format(value, 'money' | 'qty' | 'date')",
            "Formats a value the way a money, quantity or date field would.", "Format(totals.grandTotal, 'money')"),
        new("IF", "IF(condition, then, else)", "Chooses between two values.", "IF(totals.discount > 0, 'Discounted', '')"),
        new("SUM", "SUM(field)", "Adds a line field over all rows (display only).", "SUM(lineTotal)"),
        new("COUNT", "COUNT()", "Number of lines on the document.", "COUNT()"),
        new("MIN / MAX / AVG", "MAX(field)", "Smallest, largest or average of a line field.", "MAX(rate)"),
        new("ROUND", "ROUND(value, decimals)", "Rounds a number.", "ROUND({qty} * {rate}, 2)"),
        new("CONCAT", "CONCAT(a, b, …)", "Joins text together.", "CONCAT(party.name, ' - ', doc.docNo)"),
        new("UPPER / LOWER / TRIM", "UPPER(text)", "Changes case or trims spaces.", "UPPER(party.name)"),
        new("COALESCE", "COALESCE(a, b, …)", "The first value that is not blank.", "COALESCE(party.nameAr, party.name)"),
        new("ROWNUM", "ROWNUM()", "The line's serial number inside a table column.", "ROWNUM()"),
        new("PAGE / PAGES / PAGEOF", "PAGEOF()", "Page numbers: 'Page 2 of 3'.", "PAGEOF()"),
        new("TODAY / NOW / TIME", "TODAY()", "The print date / date and time / time.", "TODAY()"),
    ];

    /// <summary>
    /// Every dotted path a document record carries (<c>doc.date</c>, <c>party.name</c>, …).
    /// </summary>
    public static IReadOnlySet<string> DocumentScalarPaths { get; } = new HashSet<string>(
        DocFields.Select(d => d.Path)
        .Concat(PartyFields.Select(d => d.Path))
        .Concat(CompanyFields.Select(d => d.Path))
        .Concat(InsuranceFields.Select(d => d.Path))
        .Concat(GarageFields.Select(d => d.Path))
        .Concat(BankFields.Select(d => d.Path))
        .Concat(PrintFields.Select(d => d.Path))
        .Concat(NextServiceFields.Select(d => d.Path))
        .Concat(TotalsFields.Select(d => d.Path)),
        StringComparer.Ordinal);

    /// <summary>The label record keys: the item's and the company's dotted forms.</summary>
    public static IReadOnlySet<string> LabelScalarPaths { get; } = new HashSet<string>(
        ItemFields.Select(d => d.Path).Concat(LabelCompanyFields.Select(d => d.Path)), StringComparer.Ordinal);

    /// <summary>The table bindings a template may name.</summary>
    public static IReadOnlySet<string> TableBindings { get; } = new HashSet<string>(
        new[] { "lines[]", "payments[]", "vatSummary[]", "sections[]" }, StringComparer.Ordinal);

    /// <summary>
    /// Row-path sets, one per table, are built once from the Def arrays. They use ordinal
    /// comparison, so a row path must match case exactly, for example "qty" but not "Qty".
    /// </summary>
    private static readonly IReadOnlySet<string> LineRowPaths = new HashSet<string>(LineFields.Select(d => d.Path), StringComparer.Ordinal);

    /// <summary>
    /// The payment-row paths, returned by RowFields for "payments[]".
    /// </summary>
    private static readonly IReadOnlySet<string> PaymentRowPaths = new HashSet<string>(PaymentFields.Select(d => d.Path), StringComparer.Ordinal);

    /// <summary>
    /// The section-row paths, returned for "sections[]".
    /// </summary>
    private static readonly IReadOnlySet<string> SectionRowPaths = new HashSet<string>(SectionFields.Select(d => d.Path), StringComparer.Ordinal);

    /// <summary>
    /// The tax-summary row paths, returned for "vatSummary[]".
    /// </summary>
    private static readonly IReadOnlySet<string> VatRowPaths = new HashSet<string>(VatSummaryFields.Select(d => d.Path), StringComparer.Ordinal);

    /// <summary>The row fields of a table binding; the line fields for any binding that is not one of the other tables.</summary>
    public static IReadOnlySet<string> RowFields(string? tableBinding) => NormaliseTable(tableBinding) switch
    {
        "payments[]" => PaymentRowPaths,
        "vatSummary[]" => VatRowPaths,
        "sections[]" => SectionRowPaths,
        _ => LineRowPaths,
    };

    /// <summary>A table binding in its <c>name[]</c> form; no binding means the lines.</summary>
    private static string NormaliseTable(string? binding)
    {
        // A null binding means the lines table, and surrounding spaces are trimmed, so " payments
        // " becomes "payments" before the suffix check.
        var table = (binding ?? "lines[]").Trim();
        // The "[]" suffix is added only when it is missing, so "lines" and "lines[]" both become
        // "lines[]". An unknown name such as "foo" becomes "foo[]", which RowFields maps to the
        // line fields.
        return table.EndsWith("[]", StringComparison.Ordinal) ? table : table + "[]";
    }

    /// <summary>
    /// The document's own fields and its line fields, grouped, with one table source per
    /// repeating grid a layout may carry - the invoice lines, how the sale was paid, the totals
    /// by VAT rate and the print's sections. Each field carries whether it applies for this
    /// document type, so a designer sees what fills in and what stays empty before they bind a field.
    /// </summary>
    public static IReadOnlyList<DictionarySourceDto>? Sources(string kind, string? docType, IReadOnlyDictionary<string, string>? examples = null, IReadOnlyList<CustomFieldDto>? custom = null)
    {
        // An empty dictionary replaces a null one so that SourcesCore, ToDto and Example can call
        // TryGetValue without null checks. Every example then comes out null.
        examples ??= new Dictionary<string, string>();
        // The result is null when the template is not a label and the document type has no
        // profile. Custom fields are not added in that case.
        var sources = SourcesCore(kind, docType, examples);
        // With no built-in sources, or no custom fields supplied, the built-in list is returned as
        // it is.
        if (sources is null || custom is null || custom.Count == 0) return sources;
        // Only active custom fields are kept. Each gets the path "custom." plus its key, so a key
        // "warranty" binds as "custom.warranty" and its example is looked up under that same key.
        // A blank help text is replaced by a sentence naming the data type. "list" is shown as
        // text, only "date" gets a format, and every custom field is marked applicable and not
        // deprecated. These DTOs skip ToDto, so their examples are never reformatted.
        var customFields = custom.Where(c => c.IsActive).Select(c => new DictionaryFieldDto(
            "custom." + c.FieldKey,
            c.Label,
            string.IsNullOrWhiteSpace(c.HelpText) ? "Your own field, filled in on the document. (" + DescribeType(c.DataType) + ")" : c.HelpText,
            c.DataType == "list" ? "text" : c.DataType,
            c.DataType == "date" ? "date" : null,
            Example(examples, "custom." + c.FieldKey),
            "field", true, false, c.LabelAr)).ToList();
        // When every supplied custom field is inactive, no empty "custom" source is added.
        if (customFields.Count == 0) return sources;
        // A new array one longer than the built-in list. The built-in sources keep their order and
        // the custom source goes last.
        var all = new DictionarySourceDto[sources.Count + 1];
        // The write position in the new array. After the loop it equals sources.Count, the last
        // free slot.
        var n = 0;
        // Copies the built-in sources in their original order.
        foreach (var s in sources) all[n++] = s;
        // The custom source is a scalar source with no table binding, and it is always applicable.
        all[n] = new DictionarySourceDto("custom", "Your own fields",
            "Fields your company added (Settings ▸ Form Designer). They print exactly like any other field.",
            "scalar", null, true, customFields);
        // An array can be returned where the method declares IReadOnlyList.
        return all;
    }

    /// <summary>An example value, worded as the document would carry it.</summary>
    private static string? Example(IReadOnlyDictionary<string, string> examples, string key) =>
        examples.TryGetValue(key, out var v) ? v : null;

    /// <summary>A custom field's data type, in words.</summary>
    private static string DescribeType(string dataType) => dataType switch
    {
        "number" => "a number",
        "date" => "a date",
        "yesno" => "yes or no",
        "list" => "one of a list of choices",
        _ => "text",
    };

    /// <summary>The sources offered for a kind of template and a document type.</summary>
    private static IReadOnlyList<DictionarySourceDto>? SourcesCore(string kind, string? docType, IReadOnlyDictionary<string, string> examples)
    {
        // The template kind is compared ignoring case, so "label" and "Label" both take this
        // branch. Labels get only item and company sources whatever docType is, and no profile is
        // passed, so every field in them is marked applicable.
        if (string.Equals(kind, "LABEL", StringComparison.OrdinalIgnoreCase))
            return
            [
                Source("item", "Item", "The item this label is for.", ItemFields, examples, applicable: true, docType: null),
                Source("company", "Your company", "Your company details from Settings ▸ Company.", LabelCompanyFields, examples, applicable: true, docType: null),
            ];

        // A null document type leaves the profile null without calling DocProfiles.For, and an
        // unknown type yields null there too. Either way a document template gets no sources.
        var profile = docType is null ? null : DocProfiles.For(docType);
        if (profile is null) return null;
        // The party heading follows the profile family: Sales gives "Customer", Purchase gives
        // "Supplier", and any other family, Journal included, gives "Party".
        var partyLabel = profile.Family switch
        {
            DocFamily.Sales => "Customer",
            DocFamily.Purchase => "Supplier",
            _ => "Party",
        };
        // Whether the party applies comes from the profile's PartyLabel, not from the family, so a
        // Sales profile with no PartyLabel still shows "Customer" but greys the whole source.
        var hasParty = profile.PartyLabel is not null;
        // Journal-ness changes only the lines description here. The journal-only columns are
        // greyed through their "journal" need in Applicable.
        var isJournal = profile.Family == DocFamily.Journal;

        // Decides both the tax-summary description and whether that table applies. VAT fields in
        // other sources are checked separately through their "vat" need.
        var hasVat = profile.HasVat;
        // Scalar sources come first and table sources after, in a fixed order. Each source's
        // applicable flag comes from one profile or settings check, and Source or TableSource then
        // AND-s it into every field. Example: on a profile whose HasMoney is false, the totals
        // source is inapplicable, so every totals field is greyed, including the show flags that
        // have no need. The payments table is always applicable, and the sections table needs
        // lines plus GaragePrintSettings.Applies on the profile's own DocType.
        return
        [
            Source("doc", "Document",
                "Header details of this document: number, dates, references, notes.",
                DocFields, examples, applicable: true, docType, profile),
            Source("party", partyLabel,
                hasParty
                    ? "The " + partyLabel.ToLowerInvariant() + " named on the document."
                    : "This document type has no party — these fields print blank.",
                PartyFields, examples, applicable: hasParty, docType, profile),
            Source("company", "Your company",
                "Your company details from Settings ▸ Company.",
                CompanyFields, examples, applicable: true, docType, profile),
            Source("garage", "Garage visit",
                "The visit of the car this document belongs to: check-in and check-out time, odometer and fuel out, advisor, technicians, bay, complaints, warranty. Blank on a document with no job.",
                GarageFields, examples, applicable: GaragePrintSettings.Applies(docType), docType, profile),
            Source("bank", "Bank details",
                "The bank accounts of the print profile that print on this kind of document.",
                BankFields, examples, applicable: GaragePrintSettings.UsesStandard(docType), docType, profile),
            Source("print", "Print profile",
                "The footer line and default remarks of the print profile.",
                PrintFields, examples, applicable: GaragePrintSettings.UsesStandard(docType), docType, profile),
            Source("nextService", "Next service",
                "The next service the invoice recommends (date and / or kilometres). Blank when none.",
                NextServiceFields, examples, applicable: NextServiceTypes.Contains(docType, StringComparer.OrdinalIgnoreCase), docType, profile),
            Source("insurance", "Insurance claim",
                "The insurance claim of the job this invoice bills: the insurance company, policy, claim, LPO and the customer's excess. Blank when the job has no claim.",
                InsuranceFields, examples, applicable: SalesInvoiceTypes.Contains(docType, StringComparer.OrdinalIgnoreCase), docType, profile),
            Source("totals", "Totals",
                profile.HasMoney
                    ? "The amounts at the foot of the document, as Edge posted them."
                    : "This document type carries no amounts — these fields print blank.",
                TotalsFields, examples, applicable: profile.HasMoney, docType, profile),
            TableSource("lines", "Line items",
                isJournal
                    ? "The account lines of the journal — one row per debit or credit."
                    : "One row per item line on the document. Use these as table columns.",
                "lines[]", LineFields, examples, applicable: profile.HasLines, profile),
            TableSource("payments", "Payments",
                "How the document was paid — one row per payment mode.", "payments[]",
                PaymentFields, examples, applicable: true, profile),
            TableSource("sections", "Sections (Services, Labour, Parts)",
                "One row per section that has lines: Services, Labour, Parts, Other - the closing block of a Detailed print.", "sections[]",
                SectionFields, examples, applicable: profile.HasLines && GaragePrintSettings.Applies(profile.DocType), profile),
            TableSource("vatSummary", "Tax summary",
                hasVat
                    ? "One row per VAT code: taxable amount, VAT and total (the tax summary block of a tax invoice)."
                    : "This document type has no VAT — the tax summary prints empty.",
                "vatSummary[]", VatSummaryFields, examples, applicable: hasVat, profile),
        ];
    }

    /// <summary>
    /// Converts one Def to its DTO, filling the example from the dictionary and tidying money
    /// examples.
    /// </summary>
    private static DictionaryFieldDto ToDto(Def d, IReadOnlyDictionary<string, string> examples, string sourceId, bool applicable)
    {
        // Table row fields look their examples up under the table id, so the line field "qty"
        // reads the key "lines.qty". Scalar paths already carry their source prefix, such as
        // "doc.date", and are used as they are.
        var path = sourceId is "lines" or "payments" or "vatSummary" or "sections" ? sourceId + "." + d.Path : d.Path;
        // A missing key leaves the example null, and the DTO then carries no example.
        examples.TryGetValue(path, out var example);
        // On a currency with 3 decimals a fil prints, so the example must not round them off.
        if (example is not null && d.Type == "money"
                && decimal.TryParse(example.Replace(",", ""), System.Globalization.NumberStyles.Any,
                    System.Globalization.CultureInfo.InvariantCulture, out var n))
            example = n.ToString(TemplateData.MoneyMask(TemplateData.MoneyDecimalsOf(Example(examples, "doc.decimals"))), System.Globalization.CultureInfo.InvariantCulture);
        // The DTO keeps the bare Def path, so table row fields reach the designer as "qty", not
        // "lines.qty". The argument order matches the one used for custom fields in Sources.
        return new DictionaryFieldDto(d.Path, d.Label, d.Description, d.Type, d.Format, example, d.Element, applicable, d.Deprecated, d.LabelAr);
    }

    /// <summary>
    /// Whether a field has anything to show for this document, the "greyed out" hint.
    /// A field limited to some document types (<see cref="Def.Only"/>) applies only to those; a need (<see cref="Def.Needs"/>) asks the profile.
    /// </summary>
    private static bool Applicable(Def d, DocProfile profile)
    {
        // A non-null Only list is matched against the profile's doc type ignoring case. Example:
        // "doc.supplyDate" lists SI, SR, PI and PR, so on a "PO" profile it returns false before
        // Needs is looked at.
        if (d.Only is not null && !d.Only.Contains(profile.DocType, StringComparer.OrdinalIgnoreCase))
            return false;
        // Each need maps to one profile capability. Example: the line field "vatRate" needs "vat",
        // so on a profile whose HasVat is false it is greyed. A need that is null or not listed
        // here never greys a field.
        return d.Needs switch
        {
            "money" => profile.HasMoney,
            "vat" => profile.HasVat,
            "journal" => profile.Family == DocFamily.Journal,
            _ => true,
        };
    }

    /// <summary>Whether this document type has a printable profile.</summary>
    public static bool IsPrintable(string? docType) => DocProfiles.For(docType) is not null;

    /// <summary>The human title of a document type, or null if it has no printable entry.</summary>
    public static string? TitleOf(string? docType) =>
        docType is not null && DocProfiles.For(docType) is { } profile
            ? System.Globalization.CultureInfo.InvariantCulture.TextInfo.ToTitleCase(profile.TitleEn.ToLowerInvariant())
            : null;

    /// <summary>
    /// Builds a scalar source. The profile is optional because label sources have none. The id is
    /// passed to ToDto as well, but scalar ids never match the table ids, so their example keys are
    /// not prefixed.
    /// </summary>
    private static DictionarySourceDto Source(string id, string label, string description, Def[] defs, IReadOnlyDictionary<string, string> ex, bool applicable, string? docType, DocProfile? profile = null) =>
        new(id, label, description, "scalar", null, applicable,
            defs.Select(d =>
                {
                    // A field is marked on only when its source applies and, when there is a
                    // profile, when Applicable agrees. Example: with PartyLabel null, the party
                    // source passes false, so "party.name" is greyed even though it has no Only
                    // list or need.
                    var on = applicable && (profile is null || Applicable(d, profile));
                    return ToDto(d, ex, id, on);
                })
                .ToList());

    /// <summary>
    /// Builds a table source, kind "table" with its "name[]" binding. A profile is required, so
    /// every row field is also checked by Applicable and the id prefixes each example key in ToDto.
    /// </summary>
    private static DictionarySourceDto TableSource(string id, string label, string description, string binding, Def[] defs, IReadOnlyDictionary<string, string> ex, bool applicable, DocProfile profile) =>
        new(id, label, description, "table", binding, applicable,
            defs.Select(d => ToDto(d, ex, id, applicable && Applicable(d, profile))).ToList());
}
