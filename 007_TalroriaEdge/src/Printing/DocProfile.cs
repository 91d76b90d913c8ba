/*
 * One print profile per document type code (the table is DocProfiles.All): titles, party labels and
 * what the printed document carries (lines, money, VAT, barcode, statement, disclaimer).
 */
namespace Talroria.Edge.Printing;

public sealed record DocProfile
{
    public DocProfile(string docType, DocFamily family, string titleEn, string titleAr,
        string? partyLabel = null, string? partyLabelAr = null,
        bool countersParties = false, bool showItems = false, bool showTotals = false, bool showBarcode = false,
        bool showStatement = false, string? disclaimer = null, string? disclaimerAr = null,
        bool? advanceKind = null, bool estimateKind = false)
    {
        DocType = docType; Family = family; TitleEn = titleEn; TitleAr = titleAr;
        PartyLabel = partyLabel; PartyLabelAr = partyLabelAr;
        CountersParties = countersParties; HasLines = showItems; HasMoney = showTotals;
        ShowBarcode = showBarcode; ShowStatement = showStatement;
        Caveat = disclaimer; CaveatAr = disclaimerAr; AdvanceKind = advanceKind; EstimateKind = estimateKind;
    }

    public string DocType { get; }
    public DocFamily Family { get; }
    public string TitleEn { get; init; }
    public string TitleAr { get; init; }
    /// <summary>Caption of the party block ("Bill To", "Supplier"…); null when the document names no party.</summary>
    public string? PartyLabel { get; }
    public string? PartyLabelAr { get; }
    /// <summary>Both parties' tax particulars face each other (tax invoices and their returns).</summary>
    public bool CountersParties { get; }
    /// <summary>The document prints item lines.</summary>
    public bool HasLines { get; }
    /// <summary>The document prints totals.</summary>
    public bool HasMoney { get; }
    public bool ShowBarcode { get; }
    public bool ShowStatement { get; }
    /// <summary>The line under the title saying what the document is not (a quotation is not a tax invoice…).</summary>
    public string? Caveat { get; init; }
    public string? CaveatAr { get; init; }
    /// <summary>Set on advance documents: true for the advance kinds that carry tax, false for a plain advance payment.</summary>
    public bool? AdvanceKind { get; }
    /// <summary>The job-card estimate.</summary>
    public bool EstimateKind { get; }

    /// <summary>A tax invoice raised on an advance (ATI, ATP).</summary>
    public bool AdvanceTaxInvoice => AdvanceKind == true && TitleEn.StartsWith("TAX INVOICE", StringComparison.Ordinal);

    /// <summary>A sales tax invoice or tax credit note (the documents whose parties face each other).</summary>
    public bool IsTaxInvoice => CountersParties && Family == DocFamily.Sales;

    /// <summary>The document prints VAT: trade documents with totals, and the advance documents that carry tax.</summary>
    public bool HasVat => HasMoney && (Family is DocFamily.Sales or DocFamily.Purchase or DocFamily.Tax
        || (AdvanceKind == true && PartyLabel != null && TitleEn.Contains("ADVANCE", StringComparison.Ordinal) && DocType != "ADR"));

    /// <summary>A document that is only printed, never posted: the job-card estimate (the layouts drop its posting references).</summary>
    public bool PrintOnly => EstimateKind;

    /// <summary>Lines are stock movements without prices (delivery, receipt, transfer, adjustment).</summary>
    public bool StockLines => HasLines && !HasMoney;

    /// <summary>Tax invoices print an "ORIGINAL" marking (copies are marked as copies).</summary>
    public bool NeedsCopyMarking => IsTaxInvoice || AdvanceTaxInvoice;

    /// <summary>The customer's address and TRN must print (tax invoices, returns and advance tax invoices).</summary>
    public bool CarriesTaxParticulars => CountersParties || AdvanceTaxInvoice;
}
