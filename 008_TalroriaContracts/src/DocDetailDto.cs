using System;
using System.Collections.Generic;

namespace Talroria.Contracts;

/// <summary>Full document print model.
/// ARRANGEMENT: Id, DocNo, Type, Date, Status, AmendSeq, PartyId, PartyCode, PartyName, Currency,
///              Subtotal, DocDiscount, Taxable, VatTotal, Rounding, GrandTotal, RefDocId, LpoNo, LpoDate,
///              Location, Lines, Payments, LandedCost, RcmApplied, RcmStatementEn, RcmStatementAr,
///              PartyTrn, PartyNameAr, PartyAddress, PartyLegalName, Notes, SupplyDate, ExpectedDate,
///              FxRate, AmountInWordsEn, AmountInWordsAr, Extra, PaymentTermsDays, DueDate, PaymentTermCode,
///              PaymentTermName, SalesmanCode, SalesmanName, DeliveryRefs, SourceRefs, PaymentSummary,
///              DiscountSummary, SupplierInvoiceNo, SupplierInvoiceDate, BranchCode, WarehouseCode, Allocations,
///              AssetId, ServiceOrderId, ServiceOrderNo, ServiceJobCenterCode, AmountsHidden, RowVersion,
///              PrintTemplateId, Vehicle, Outstanding, AdvanceApplied, DiscountAfterTax, DiscountBeforeTaxPct,
///              DiscountAfterTaxPct, ReceivableTotal, TotalBeforeAfterTaxDiscount, ManualRef, ContactPerson, ContactPhone.</summary>
public record DocDetailDto(
    Guid Id, string DocNo, string Type, string Date, string Status, int AmendSeq,
    Guid? PartyId, string? PartyCode, string PartyName, string Currency,
    decimal Subtotal, decimal DocDiscount, decimal Taxable, decimal VatTotal, decimal Rounding, decimal GrandTotal,
    Guid? RefDocId, string? LpoNo, string? LpoDate, string? Location,
    List<DocLineDto> Lines, List<DocPaymentDto> Payments,
    decimal? LandedCost = null, bool RcmApplied = false, string? RcmStatementEn = null, string? RcmStatementAr = null,
    string? PartyTrn = null, string? PartyNameAr = null, string? PartyAddress = null, string? PartyLegalName = null,
    string? Notes = null, string? SupplyDate = null, string? ExpectedDate = null,
    decimal FxRate = 1m, string? AmountInWordsEn = null, string? AmountInWordsAr = null, string? Extra = null,
    int PaymentTermsDays = 0, string? DueDate = null, string? PaymentTermCode = null, string? PaymentTermName = null,
    string? SalesmanCode = null, string? SalesmanName = null, string? DeliveryRefs = null, string? SourceRefs = null,
    string? PaymentSummary = null, string? DiscountSummary = null, string? SupplierInvoiceNo = null, string? SupplierInvoiceDate = null,
    string? BranchCode = null, string? WarehouseCode = null,
    List<DocAllocationDto>? Allocations = null,
    // Vehicle Service
    Guid? AssetId = null, Guid? ServiceOrderId = null, string? ServiceOrderNo = null, string? ServiceJobCenterCode = null,
    bool AmountsHidden = false, long? RowVersion = null, Guid? PrintTemplateId = null, DocVehicleDto? Vehicle = null,
    decimal? Outstanding = null, decimal? AdvanceApplied = null,
    // After-tax discount view (DocDiscountMath.Interpret: the net owed and the total before the discount)
    decimal DiscountAfterTax = 0m, decimal? DiscountBeforeTaxPct = null, decimal? DiscountAfterTaxPct = null,
    decimal ReceivableTotal = 0m, decimal TotalBeforeAfterTaxDiscount = 0m,
    string? ManualRef = null, string? ContactPerson = null, string? ContactPhone = null);
