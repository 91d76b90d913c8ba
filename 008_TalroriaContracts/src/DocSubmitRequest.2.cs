namespace Talroria.Contracts;

/// <summary>Document submission request. The document category comes from the route; the mode selects the kind of document within it.</summary>
public record DocSubmitRequest(
    // Lines
    List<DocSubmitLine>? Lines = null,
    // Mode-specific payload
    string? Mode = null,
    Guid? PartyId = null,
    string? PartyCode = null,
    string? WarehouseCode = null,
    Guid? RefDocId = null,
    decimal? Amount = null,
    List<DocPaymentRequest>? Payments = null,
    string? ModeCode = null,
    string? Ref = null,
    string? ChequeNo = null, string? ChequeDate = null, string? Bank = null,
    string? Date = null, string? Notes = null, string? Remarks = null,
    string? BranchCode = null, string? PriceListCode = null,
    string? PaymentTermCode = null, int? PaymentTermsDays = null,
    string? SalespersonCode = null, string? BuyerCode = null,
    string? LpoNo = null, string? LpoDate = null, string? Location = null,
    string? ExpectedDate = null, string? SupplyDate = null,
    string? CostCenterCode = null, string? JobCenterCode = null, string? ProjectCenterCode = null,
    string? BankAccountCode = null,
    string? Currency = null, decimal? FxRate = null,
    decimal? LandedCost = null, decimal? Discount = null,
    List<VoucherAllocationRequest>? Allocations = null,
    List<VoucherAllocationRequest>? AdvanceApplications = null,
    // Voucher
    string? Kind = null, string? TaxCode = null, string? AccountCode = null,
    string? FromAccountCode = null, string? ToAccountCode = null,
    string? OffsetAccountCode = null, string? ExpenseAccountCode = null,
    decimal? ReceivedAmount = null, decimal? Charges = null,
    string? ChargesAccountCode = null, string? ClearingAccountCode = null,
    string? ExpectedClearDate = null, string? DepositedBy = null, bool? InTransit = null,
    string? FromWarehouseCode = null, string? ToWarehouseCode = null,
    string? TransitWarehouseCode = null, bool? ViaTransit = null,
    string? Reason = null, string? Source = null,
    string? VoucherType = null, string? SupplierInvoiceNo = null, string? SupplierInvoiceDate = null,
    bool? Recurring = null, string? AutoReverseDate = null,
    string? DifferenceAccountCode = null, decimal? WriteOffTolerance = null,
    List<AdjustmentAllocation>? Debits = null,
    List<AdjustmentAllocation>? Credits = null,
    bool? ConfirmWarnings = null,
    // Delivery and quotation metadata
    string? DriverName = null, string? VehicleNo = null, string? GatePassNo = null, string? ReceivedBy = null,
    string? ValidUntil = null, string? QuoteStatus = null, string? LostReason = null,
    string? FollowUpDate = null, decimal? Probability = null,
    // Sales order
    bool? ReserveStock = null,
    bool? AdvanceRequired = null,
    decimal? AdvancePct = null,
    // Purchase order
    bool? ShowBankDetails = null,
    // Purchase receipt
    bool? QcPassed = null,
    string? SupplierCreditRef = null,
    string? PettyCashAdvanceId = null,
    // Client-side reference
    string? ClientRef = null,
    string? IdempotencyKey = null,
    IReadOnlyDictionary<string, string>? CustomFields = null,
    // Vehicle service
    Guid? AssetId = null,
    Guid? ServiceOrderId = null,
    JobCardHeaderRequest? JobCard = null,
    string? ConsentNote = null,
    // Last-seen row version
    long? ExpectedRowVersion = null,
    // Odometer reading at vehicle-service intake
    decimal? OdometerKm = null,
    bool? QuickInvoice = null);
