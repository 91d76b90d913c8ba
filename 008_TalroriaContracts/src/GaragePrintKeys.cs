/*
 * Defines the string keys and allowed value lists for print settings: document families, paper
 * sizes, layout variants, design ids and show-field flags. The static arrays collect the constants
 * for listing or matching, and PapersOf narrows the shared paper list for each family.
 */
namespace Talroria.Contracts;

public static class GaragePrintKeys
{
    public const string SettingKey = "garage.print";

    /// <summary>
    /// These arrays can name constants declared further down because const values are fixed at
    /// compile time, so declaration order does not matter.
    /// </summary>
    public static readonly string[] Families = { JobCard, Estimate, Invoice };
    /// <summary>
    /// This is the union of all sizes; PapersOf gives the subset allowed for one family.
    /// </summary>
    public static readonly string[] Papers = { A4, A5, Paper80 };
    public static readonly string[] Variants = { Summary, Detailed };
    /// <summary>
    /// Classic is "classic", the first entry here, so the default design is always one of the
    /// listed ids.
    /// </summary>
    public static readonly string[] Designs =
    {
        "classic", "selmetix", "selmetix-brand", "clean-lines", "ink-saver", "mono-grid",
        "navy-corporate", "royal-blue", "sky-fresh", "emerald", "forest-ledger", "crimson",
        "burgundy-classic", "amber-gold", "workshop-orange", "hazard", "charcoal-pro", "slate-modern", "violet", "teal-modern",
        "midnight-gold", "ivory-gold", "graphite-elegant", "burgundy-gold", "emerald-gold",
        "sapphire-line", "platinum", "copper-executive", "ocean-gold", "noir-classic",
        "centered-navy", "centered-classic", "centered-gold", "banner-blue",
        "banner-charcoal", "banner-emerald", "strip-slate", "strip-burgundy", "strip-teal",
        "stacked-classic", "stacked-navy", "stacked-orange", "brand-classic", "brand-bold",
    };
    /// <summary>
    /// Lists all 32 show-field constants declared below, in the same order and grouping.
    /// </summary>
    public static readonly string[] ShowKeys =
    {
        CheckIn, Promised, CheckOut, OdometerIn, OdometerOut, Fuel, Advisor, Technicians,
        Bay, JobNo, Insurance, Vin, Plate, CustomerTrn, Complaints, Notes, Warranty,
        SignatureCustomer, SignatureAdvisor, Terms, ItemCodes, Uom, Discount, VatPerLine,
        ReceivedBy, CustomerAddress, Driver, Bank, AmountInWords, NextService, CustomerLegal,
        OrderRefs,
    };

    public const string JobCard = "jobCard";
    public const string Estimate = "estimate";
    public const string Invoice = "invoice";

    public const string A4 = "A4";
    public const string A5 = "A5";
    public const string Paper80 = "80";
    /// <summary>
    /// The match is exact and case-sensitive, so only "invoice" gets the "80" size, while
    /// "Invoice", unknown families and null all get A4 and A5. Each call builds a new array, so a
    /// caller that changes the result does not affect later calls.
    /// </summary>
    public static string[] PapersOf(string family) => family == Invoice
        ? new[] { A4, A5, Paper80 }
        : new[] { A4, A5 };

    public const string Summary = "summary";
    public const string Detailed = "detailed";

    public const string Classic = "classic";

    public const string CheckIn = "checkIn";
    public const string Promised = "promised";
    public const string CheckOut = "checkOut";
    public const string OdometerIn = "odometerIn";
    public const string OdometerOut = "odometerOut";
    public const string Fuel = "fuel";
    public const string Advisor = "advisor";
    public const string Technicians = "technicians";
    public const string Bay = "bay";

    public const string JobNo = "jobNo";
    public const string Insurance = "insurance";
    public const string Vin = "vin";
    public const string Plate = "plate";
    public const string CustomerTrn = "customerTrn";
    public const string Complaints = "complaints";
    public const string Notes = "notes";
    public const string Warranty = "warranty";
    public const string SignatureCustomer = "signatureCustomer";
    public const string SignatureAdvisor = "signatureAdvisor";
    public const string Terms = "terms";

    public const string ItemCodes = "itemCodes";
    public const string Uom = "uom";
    public const string Discount = "discount";
    public const string VatPerLine = "vatPerLine";
    public const string ReceivedBy = "receivedBy";

    public const string CustomerAddress = "customerAddress";
    public const string Driver = "driver";
    public const string Bank = "bank";
    public const string AmountInWords = "amountInWords";
    public const string NextService = "nextService";
    public const string CustomerLegal = "customerLegal";
    public const string OrderRefs = "orderRefs";

    // Discount columns the print settings always write (the same keys as GaragePrintDiscountKeys' chips).
    public const string DiscountBeforeTax = GaragePrintDiscountKeys.ChipBefore;
    public const string DiscountAfterTax = GaragePrintDiscountKeys.ChipAfter;
    public const string SettlementDiscount = GaragePrintDiscountKeys.ChipSettlement;

    public const int TermsMaxLength = 300;
}
