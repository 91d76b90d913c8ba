namespace Talroria.Contracts;

/// <summary>
/// One line of a DocSubmitRequest, written from its callers in the Edge (DocsApi and the garage
/// handlers build it positionally with 41 slots, or by name; the journal, inventory and charge
/// flows read the named members). An item line fills ItemCode..AddedAtBilling; a journal line
/// fills AccountCode, Debit, Credit, Narration, the party, the centres and the VAT fields.
/// </summary>
public record DocSubmitLine(
    string? ItemCode = null,
    string? Description = null,
    decimal Qty = 0m,
    decimal? Rate = null,
    decimal? DiscPct = null,
    // journal side
    string? AccountCode = null,
    decimal? Debit = null,
    decimal? Credit = null,
    string? Narration = null,
    Guid? PartyId = null,
    string? PartyCode = null,
    // item side
    string? UomCode = null,
    string? TaxCode = null,
    string? WarehouseCode = null,
    string? RackCode = null,
    Guid? RefLineId = null,
    string? ReturnReasonCode = null,
    string? ReturnAction = null,
    List<string>? SerialNos = null,
    // cost dimensions
    string? CostCenterCode = null,
    string? JobCenterCode = null,
    string? ProjectCenterCode = null,
    // reverse charge and discount rule
    string? RcmCategoryCode = null,
    string? RcmStatementEn = null,
    string? RcmStatementAr = null,
    Guid? DiscountRuleId = null,
    string? DiscountRuleCode = null,
    string? DiscountDetailId = null,
    string? DiscountReason = null,
    // journal VAT and allocations
    string? VatDirection = null,
    decimal? Taxable = null,
    decimal? TaxableBase = null,
    decimal? Vat = null,
    string? Trn = null,
    List<VoucherAllocationRequest>? Allocations = null,
    string? Remarks = null,
    // batch, line identity
    string? BatchNo = null,
    string? ExpiryDate = null,
    Guid? ParentDocId = null,
    Guid? LineKey = null,
    bool? AddedAtBilling = null,
    // named only: synthetic VAT and settlement lines, inventory and charge lines
    string? Account = null,
    string? VatCategory = null,
    int Index = 0,
    Guid? ItemId = null,
    decimal UnitCost = 0m,
    string? Direction = null,
    string? ReasonCode = null,
    string? ReasonText = null,
    string? LineKind = null,
    string? LineText = null,
    decimal? UnitPrice = null,
    string? DocTaxCode = null);
