/*
 * Maps document type codes to discount display families and holds per-family switches for showing
 * before-tax, after-tax and settlement discounts, along with a matching form in which every switch
 * is nullable.
 */
namespace Talroria.Contracts;

public static class GaragePrintDiscountKeys
{
    public const string Estimate = "estimate";
    public const string Order = "order";
    public const string Proforma = "proforma";
    public const string Invoice = "invoice";
    public const string CreditNote = "creditNote";
    public const string Purchase = "purchase";
    public const string Voucher = "voucher";

    public const string ChipBefore = "discountBeforeTax";
    public const string ChipAfter = "discountAfterTax";
    public const string ChipSettlement = "settlementDiscount";

    public static readonly string[] Families = { Estimate, Order, Proforma, Invoice, CreditNote, Purchase, Voucher };

    /// <summary>
    /// A null code is treated as an empty string and the code is upper-cased first, so "jce" maps
    /// to Estimate. Empty or unknown codes return null.
    /// </summary>
    public static string? FamilyOfDocType(string docType) => (docType ?? "").ToUpperInvariant() switch
    {
        "SQ" or "JCE" => Estimate,
        "SO" or "DN" => Order,
        "PFI" => Proforma,
        "SI" => Invoice,
        "SR" => CreditNote,
        "PO" or "PI" or "PR" or "GRN" => Purchase,
        "RV" or "PV" => Voucher,
        _ => null,
    };
}

/// <summary>
/// All three switches default to true.
/// </summary>
public record GaragePrintDiscountShowDto(bool Before = true, bool After = true, bool Settlement = true);

public record GaragePrintDiscountShowPatch(bool? Before = null, bool? After = null, bool? Settlement = null);
