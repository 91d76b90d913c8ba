using System.Text.Json.Serialization;

namespace Talroria.Contracts;

/// <summary>
/// The generated ToString of this record prints Password along with the other fields, so a log line
/// built from the whole request contains it.
/// </summary>
public record CreateCompanyRequest(string OwnerName, string Email, string CompanyName, string Password);

/// <summary>
/// Omitted from the JSON, FulfilmentMethod arrives as PickupNow and Branch as null.
/// PutSessionOnHoldRequest defaults to LocalPickup instead, so the two entry points start a bill
/// under different methods.
/// </summary>
public record CreateSessionRequest(
    IReadOnlyList<CartLineRequest>? Cart,
    Guid? CashRegisterId,
    Guid? CustomerId,
    string? TenderType,
    decimal? TenderAmount,
    FulfilmentMethod FulfilmentMethod = FulfilmentMethod.PickupNow,
    string? Branch = null);

/// <summary>
/// Quantity is decimal, so a weighed line such as 0.375 can be sent. Product StockQuantity values
/// are whole ints.
/// </summary>
public record CartLineRequest(Guid ProductId, decimal Quantity);

/// <summary>
/// The separator and digit fields describe how the amounts are written. With ".", "," and 2 digits,
/// a Total of 1234.5 reads 1,234.50.
/// </summary>
public record CreateSessionResponse(
    Guid SessionId,
    decimal Subtotal,
    decimal TaxAmount,
    decimal Total,
    TenderType TenderType,
    decimal TenderAmount,
    decimal ChangeDue,
    string Currency,
    string DecimalSeparator,
    string GroupSeparator,
    int AmountOfDecimalDigits,
    IReadOnlyList<SessionItemDto> Items);

public record SessionItemDto(
    Guid? ProductId,
    string ProductName,
    decimal Quantity,
    decimal UnitPrice,
    decimal DiscountAmount,
    decimal VatRate,
    decimal LineTotal);

public record PurchaseHistoryRowDto(
    Guid ReceiptId,
    string TransactionNumber,
    DateTime CompletedAt,
    string CashierName,
    decimal Subtotal,
    decimal TaxAmount,
    decimal Total,
    string TenderType,
    int ItemCount,
    Guid SalesSessionId);

public record UpdateCompanyRequest(string OwnerName, string CompanyName);

public record CompanyDto(Guid Id, string OwnerName, string Email, string CompanyName);

public record ReceiptReportCompanyDto(string Name, string Tin, string Address, string Branch, string Terminal, string Cashier);

public record ReceiptReportDto(
    string TransactionNumber,
    DateTime CompletedAt,
    string CashierName,
    string TenderType,
    ReceiptReportCompanyDto? CompanyInfo,
    decimal Subtotal,
    decimal TaxAmount,
    decimal Total,
    IReadOnlyList<SessionItemDto> Items);

public record UpdateAutoBackupLabelRequest(string Label);

public record CreateInventoryRequest(string Name, decimal RetailPrice, decimal CostPrice, int StockQuantity, string? Category = null);

public record InventoryDto(Guid Id, string Name, decimal RetailPrice, decimal CostPrice, int StockQuantity);

public record UpdateInventoryRequest(string Name, decimal RetailPrice, decimal CostPrice, int StockQuantity, string? Category = null);

/// <summary>
/// Branch is a non-null string here but nullable in CreateProductRequest. An omitted IsWeighed
/// arrives as false and an omitted DefaultWeightUnit as "kg".
/// </summary>
public record UpdateProductRequest(
    string Name,
    decimal RetailPrice,
    decimal CostPrice,
    int StockQuantity,
    bool IsActive,
    string Branch,
    string? Category,
    string? Description,
    string? Sku,
    string? Barcode,
    int LowStockThreshold,
    // SKU tax fields
    string TaxType,
    decimal VatRate,
    decimal VatExemptAmount,
    // Weigh & Pay
    bool IsWeighed = false,
    string DefaultWeightUnit = "kg");

/// <summary>
/// An omitted Branch arrives as null. An omitted IsWeighed and DefaultWeightUnit arrive as false
/// and "kg".
/// </summary>
public record CreateProductRequest(
    string Name,
    decimal RetailPrice,
    decimal CostPrice,
    int StockQuantity,
    string? Branch,
    string? Category,
    string? Description,
    string? Sku,
    string? Barcode,
    int LowStockThreshold,
    // SKU tax fields
    string TaxType,
    decimal VatRate,
    decimal VatExemptAmount,
    // Weigh & Pay
    bool IsWeighed = false,
    string DefaultWeightUnit = "kg");

public record ProductDto(
    Guid Id,
    string Name,
    decimal RetailPrice,
    decimal CostPrice,
    int StockQuantity,
    bool IsActive,
    string Branch,
    string? Category,
    string? Description,
    string? Sku,
    string? Barcode,
    int LowStockThreshold,
    // SKU tax fields
    string TaxType,
    decimal VatRate,
    decimal VatExemptAmount,
    // Weigh & Pay + per-product discount cap + loss-report grouping
    bool IsWeighed,
    string DefaultWeightUnit,
    decimal? MaxDiscountPct,
    string? ItemReportGroup);

// Per-product loss-report grouping ("how the item appears in the Items loss
// report"), decoupled from the international stock-report classification. Also
// feeds the product Classification & Grouping char budget.
public record SetItemReportGroupRequest(string? ItemReportGroup);

public record ReceiveStockRequest(Guid ProductId, decimal QuantityReceived, decimal UnitCost);

public record ValidatePromoResponse(
    bool IsValid,
    decimal DiscountValue,
    string DiscountType,
    string? PromoCodeId);

public record CreateCashAdvanceRequest(Guid EmployeeId, decimal Amount, decimal AmortizationPerPay, string DateIssued);
public record CashAdvanceDto(Guid Id, Guid CashierId, Guid EmployeeId, string EmployeeName, decimal Amount, decimal AmortizationPerPay, decimal Balance, string Status, string DateIssued);

/// <summary>
/// Twenty-one decimal parameters sit side by side, sixteen of them hour counts. A positional C#
/// call with two of them swapped still compiles. JSON binds them by name, so the order matters only
/// to C# callers.
/// </summary>
public record CreatePayrollRequest(
    Guid EmployeeId, decimal BasicSalary, decimal Deductions, decimal CashAdvanceAmortization,
    string PeriodStart, string PeriodEnd, decimal HourlyRate, decimal DailyRate,
    decimal RegularHours, decimal RegularOTHours, decimal RegularNDHours, decimal RegularOTNDHours,
    decimal RestdayHours, decimal RestdayOTHours, decimal RestdayNDHours, decimal RestdayOTNDHours,
    decimal SpecialHolidayHours, decimal SpecialHolidayOTHours, decimal SpecialHolidayNDHours, decimal SpecialHolidayOTNDHours,
    decimal RegularHolidayHours, decimal RegularHolidayOTHours, decimal RegularHolidayNDHours, decimal RegularHolidayOTNDHours);

public record PayrollDto(
    Guid Id, Guid CashierId, Guid EmployeeId, string EmployeeName,
    decimal BasicSalary, decimal Deductions, decimal CashAdvanceAmortization, decimal NetPay,
    string PeriodStart, string PeriodEnd, decimal HourlyRate, decimal DailyRate,
    decimal TotalOvertimePay, decimal TotalNightDiffPay, decimal TotalHolidayPremium,
    decimal RegularHours, decimal RegularOTHours, decimal RegularNDHours, decimal RegularOTNDHours,
    decimal RestdayHours, decimal RestdayOTHours, decimal RestdayNDHours, decimal RestdayOTNDHours,
    decimal SpecialHolidayHours, decimal SpecialHolidayOTHours, decimal SpecialHolidayNDHours, decimal SpecialHolidayOTNDHours,
    decimal RegularHolidayHours, decimal RegularHolidayOTHours, decimal RegularHolidayNDHours, decimal RegularHolidayOTNDHours,
    string PayDate);

/// <summary>
/// Days is decimal, so a half day is sent as 0.5, independent of StartDate and EndDate.
/// </summary>
public record SubmitLeaveRequest(DateTime StartDate, DateTime EndDate, decimal Days, string LeaveType, string? Reason);

public record ShiftScheduleDto(
    Guid Id, Guid EmployeeId, string EmployeeName,
    string StartTime, string EndTime,
    string WorkingDays,
    string OTAvailability,
    string? OTWeekendHours,
    string? OTWeekdayHours,
    bool IsActive,
    string Version,
    DateTime CreatedAt,
    DateTime? EffectiveUntil);

public record CreateShiftScheduleRequest(
    Guid EmployeeId,
    string StartTime, string EndTime,
    string WorkingDays,
    string OTAvailability,
    string? OTWeekendHours,
    string? OTWeekdayHours);

public record UpdateShiftScheduleRequest(
    string StartTime, string EndTime,
    string WorkingDays,
    string OTAvailability,
    string? OTWeekendHours,
    string? OTWeekdayHours);

public record AttendanceAdjustmentRequest(
    Guid EmployeeId,
    string Date,
    string ClockIn,
    string ClockOut,
    string Reason);

public record AttendanceDto(
    Guid Id, Guid EmployeeId, string EmployeeName, string Date,
    DateTime ClockIn, DateTime? ClockOut, decimal? HoursWorked, string Status,
    bool IsAdjustment, string? AdjustmentReason, string? AdjustedBy, DateTime? AdjustedAt);

public record LeaveBalanceDto(
    Guid Id, Guid EmployeeId, decimal SickLeaveBalance, decimal VacationLeaveBalance,
    decimal SpecialLeaveBalance, decimal SoloParentLeaveBalance, DateTime LastUpdated);

public record AssignScheduleRequest(
    Guid EmployeeId,
    string StartTime,
    string EndTime,
    string WorkingDays,
    string? OTAvailability,
    string? OTWeekendHours,
    string? OTWeekdayHours);

public record EmployeeWorkScheduleDto(
    Guid Id, Guid EmployeeId, string EmployeeName,
    string StartTime, string EndTime, string WorkingDays,
    string OTAvailability, string? OTWeekendHours, string? OTWeekdayHours,
    bool IsActive, string Version, string EffectiveFrom, string? EffectiveUntil,
    string? AssignedBy, DateTime CreatedAt);

public record CreateCashRegisterRequest(string Name, int DisplayPrecision);

public record CashRegisterDto(
    Guid Id,
    string Name,
    bool IsActive,
    Guid CurrentBalanceId,
    string Currency,
    decimal CurrentBalance,
    int DisplayPrecision);

public record ReceivingReportItemDto(
    Guid Id,
    string OrderNumber,
    string ProductName,
    decimal QuantityOrdered,
    decimal QuantityReceived,
    decimal UnitCost,
    decimal Total,
    string? ReceiptId,
    DateTime CreatedAt);

public record ProductActionLogItemDto(
    Guid Id,
    string ProductName,
    string InitiatedBy,
    string Reason,
    decimal QuantityAffected,
    decimal BalanceAfter,
    string? Supplier,
    string? BatchId,
    decimal? UnitCost,
    decimal? TotalCost,
    DateTime CreatedAt);

public record ReceiptHistoryItemDto(
    Guid Id,
    string ReceiptNumber,
    DateTime CreatedAt,
    string CashierName,
    decimal Subtotal,
    decimal TaxAmount,
    decimal Total,
    string Status,
    Guid? VoidedBy,
    DateTime? VoidedAt,
    string? VoidReason);

public record FailedLoginItemDto(
    Guid Id,
    string AttemptedBy,
    DateTime AttemptedAt,
    string Reason);

public record UpdateLogItemDto(
    Guid AuditLogId,
    Guid RecordId,
    string ProductName,
    string FieldName,
    string? OldValue,
    string? NewValue,
    string? Reason,
    string EditedBy,
    DateTime EditedAt);

public record VoidSellingLogItemDto(
    Guid AuditLogId,
    string ReceiptNumber,
    string ProductName,
    decimal QuantityAffected,
    string Reason,
    string VoidedBy,
    DateTime VoidedAt,
    Guid SalesSessionId);

public record DeactivatedProductLogItemDto(
    Guid AuditLogId,
    Guid ProductId,
    string ProductName,
    string Reason,
    string DeactivatedBy,
    DateTime DeactivatedAt);

public record ReprintLogItemDto(
    Guid Id,
    string ReceiptNumber,
    string ReprintedBy,
    string? Reason,
    DateTime ReprintedAt,
    decimal Total);

public record DailySalesReportDto(
    DateTime Date,
    IReadOnlyList<SalesReportLineDto> Lines,
    decimal TotalRevenue,
    decimal TotalCogs,
    decimal TotalGrossProfit);

public record SalesReportLineDto(
    Guid ProductId,
    string ProductName,
    decimal QuantitySold,
    decimal Revenue,
    decimal AverageCogs,
    decimal GrossProfit);

public record ExpenseReportDto(
    DateTime Date,
    IReadOnlyList<ExpenseItemDto> Expenses,
    decimal TotalApproved,
    decimal TotalPending,
    decimal TotalRejected);

public record ExpenseItemDto(
    Guid Id,
    string ExpenseDescription,
    decimal Amount,
    string Reason,
    string ExpenseType,
    string PaymentMethod,
    string ReferenceNumber,
    string Status,
    string CashierName,
    DateTime CreatedAt);

public record CreateTaxProfileRequest(
    Guid? CashRegisterId,
    string TaxName,
    decimal Rate,
    bool IsDefault,
    bool IsActive);

public record TaxProfileDto(
    Guid Id,
    Guid AccountsReceivableId,
    Guid? CashRegisterId,
    string TaxName,
    decimal Rate,
    bool IsDefault,
    bool IsActive);

public record CreateWalkInCustomerRequest(
    string FullName,
    string? ContactInfo);

public record CreateCustomerRequest(
    string FullName,
    string? ContactInfo);

public record UpdateCustomerRequest(
    string FullName,
    string? ContactInfo);

// Maintain every open bill's fulfilment method at once. Batch shops pool
// 50 – 100 + Walk in into a shared pickup counter; the toggle is made once
// for the whole batch rather than per bill.
public record SetBillsFulfilmentRequest(FulfilmentMethod FulfilmentMethod);

public record CustomerDto(
    Guid Id,
    string FullName,
    string? ContactInfo,
    bool IsWalkIn,
    bool IsActive);

public record CustomerSearchResultDto(
    Guid Id,
    string FullName,
    string? ContactInfo,
    bool IsWalkIn,
    bool IsActive);

public record CreateBranchRequest(
    string Code,
    string Name,
    // The branch profile, set in the same request (Api/WarehousesApi.cs).
    string? NameAr = null,
    BranchAddressDto? Address = null,
    string? Phone = null,
    string? TrnSuffix = null,
    string? SeriesPrefix = null,
    string? DefaultWarehouseCode = null);

public record UpdateBranchRequest(
    string Code,
    string Name,
    // The branch profile, set in the same request (Api/WarehousesApi.cs).
    string? NameAr = null,
    BranchAddressDto? Address = null,
    string? Phone = null,
    string? TrnSuffix = null,
    string? SeriesPrefix = null,
    string? DefaultWarehouseCode = null,
    bool IsActive = true);

public record AgingBuckets(decimal Bucket0To30, decimal Bucket31To60, decimal Bucket61To90, decimal Bucket91Plus);

public record AccountsReceivableItem(
    Guid CustomerId,
    string CustomerName,
    string? ContactInfo,
    decimal CreditLimit,
    decimal CreditUsed,
    decimal CreditBalance,
    int TotalInvoices,
    decimal OutstandingAmount,
    decimal OverdueAmount,
    DateTime? LastPaymentDate,
    decimal LastPaymentAmount,
    AgingBuckets AgingBuckets,
    bool IsCreditExceeded,
    bool IsOverdue);

public record AccountsReceivableReportDto(
    DateTime ReportDate,
    IReadOnlyList<AccountsReceivableItem> Customers,
    decimal TotalCustomers,
    decimal TotalCreditLimit,
    decimal TotalCreditUsed,
    decimal TotalCreditBalance,
    decimal TotalOutstandingAmount,
    decimal TotalOverdueAmount,
    AgingBuckets TotalAging,
    int CustomersExceedingCredit,
    int CustomersWithOverdue);

public record CreditInvoiceDto(
    Guid Id,
    string TransactionNumber,
    Guid? CustomerId,
    decimal Total,
    DateTime CreatedAt,
    DateTime? DueDate,
    decimal? PartialPaidAmount,
    bool IsPaid,
    DateTime? FullyPaidAt,
    Guid? FullyPaidBy,
    DateTime? PaidAt,
    Guid? PaidBy);

public record ApplyCreditPaymentRequest(
    Guid SalesAdvanceId,
    decimal PaymentAmount,
    string Reason,
    Guid? CashRegisterId);

public record UploadTransactionRequest(int CashRegisterId, int BranchId, decimal Amount, string Type);

/// <summary>
/// This record has nearly fifty positional parameters, many of them decimal or int. A C# caller
/// that passes them by position can shift a value into its neighbour without any compile error.
/// Named arguments keep each value in its place.
/// </summary>
public record EodReportDto(Guid Id, Guid CashierId, Guid? CashRegisterShiftId, DateTime Date, decimal Revenue, decimal CashOnHand, int TransactionCount, decimal CashAmount, decimal DigitalWalletAmount, decimal CreditAmount, decimal BankTransferAmount, decimal TotalReceivables, decimal TotalOverdue, int CustomersWithOverdue, decimal TotalPayables, decimal OverduePayables, decimal CashDrawerBalance, decimal TotalRevenue, decimal TotalCost, decimal TotalDiscounts, decimal GrossProfit, decimal AverageTransactionValue, decimal NetProfit, decimal Tax, string ZReadId, string PeriodStart, string PeriodEnd, string RegisterName, string CompanyName, string CompanyTIN, string BranchCode, string TerminalName, decimal StartingFund, decimal LessCashAdvances, decimal CashInFlow, DateTime? ClosedAt, DateTime? ReopenedAt, Guid? ReopenedBy, string? ReopenApproval, decimal SalesReturnAmount, string ApcType, decimal AdjustmentTurnaway, decimal AdjustmentOverage, decimal AdjustmentShortage, int TaxBreakdownCount, DateTime CreatedAt);

public record EodWithDetailsDto(EodReportDto Report, IReadOnlyList<EodPaymentSummaryDto> Payments, IReadOnlyList<EodCategorySummaryDto> CategoryBreakdown);

public record EodPaymentSummaryDto(Guid Id, Guid EodId, string PaymentMethod, int TransactionCount, decimal TotalAmount, decimal Percentage);

public record EodCategorySummaryDto(Guid Id, Guid EodId, string Category, decimal Revenue, int Quantity, decimal CostOfGoodsSold, decimal GrossProfit);

public record EodTaxBreakdownDto(Guid Id, Guid EodId, string TaxCode, decimal GrossSales, decimal NetSales, decimal TaxAmount, decimal DiscountAmount, int TransactionCount);

public record DailySalesSummaryDto(
    DateTime Date,
    decimal TotalSales,
    decimal TotalTransactions,
    decimal AverageTransactionValue,
    IReadOnlyList<TopProductDto> TopProducts);

public record TopProductDto(
    Guid ProductId,
    string ProductName,
    decimal QuantitySold,
    decimal Revenue);

/// <summary>
/// FulfilmentMethod has no default here. A request that omits it carries the enum's zero value.
/// </summary>
public record CreateProductReturnRequest(Guid ProductId, decimal Quantity, decimal Price, decimal? AmountPaid, DateTime DateReceived, string? Reason, FulfilmentMethod FulfilmentMethod);

public record ProductReturnDto(Guid Id, Guid ProductId, decimal Quantity, decimal Price, decimal TotalAmount, decimal AmountPaid, decimal ChangeAmount, DateTime DateReceived, Guid CashierId, string? Reason, Guid? CashRegisterId, DateTime CreatedAt, FulfilmentMethod FulfilmentMethod);

/// <summary>
/// Quantities are whole ints, unlike the decimal quantities of sales and returns. An omitted
/// Restock arrives as false.
/// </summary>
public record CreateProductTransferRequest(Guid ProductId, int QuantitySent, string BranchSent, string BranchReceived, string? Remarks, bool Restock = false);

public record ProductTransferDto(Guid Id, Guid ProductId, int QuantitySent, int QuantityReceived, int QuantityMissing, string BranchSent, string BranchReceived, string TransferredBy, string? Remarks, DateTime DateRecorded, DateTime CreatedAt);

public record OperationalExpenseReportDto(
   IReadOnlyList<ExpenseReportDto> Daily,
   IReadOnlyList<ExpenseSummaryDto> ByReason,
   IReadOnlyList<ExpenseSummaryDto> ByType,
   IReadOnlyList<ExpenseSummaryDto> ByPaymentMethod,
   decimal GrandTotalApproved,
   decimal GrandTotalPending,
   decimal GrandTotalRejected
);

public record ExpenseSummaryDto(
   string Key,
   decimal Total,
   int Count
);

public record WithdrawalReportDto(
    DateTime Date,
    IReadOnlyList<WithdrawalItemDto> Withdrawals,
    decimal TotalApproved,
    decimal TotalPending,
    decimal TotalRejected);

public record WithdrawalItemDto(
    Guid Id,
    decimal Amount,
    string Reason,
    string PaymentMethod,
    string? ReferenceNumber,
    string FromAccount,
    string ToAccount,
    string Status,
    string CashierName,
    DateTime CreatedAt);

public record HeldTransactionDto(
    Guid Id, Guid? CustomerId, string? CustomerName, string? CashierName,
    DateTime CreatedAt, string? Note, decimal Total, bool IsReady, bool IsCancelled,
    FulfilmentMethod FulfilmentMethod);

// Opening bills the delivery app it into an existing connector-platform order; null when
// this bill is a local hold (the default, normal case).
public record OpenHoldRequest(Guid CustomerId, string CustomerName, FulfilmentMethod FulfilmentMethod,
    string? ConnectorPlatform = null, string? ConnectorOrderRef = null, DateTime? ConnectorPromisedAt = null);

/// <summary>
/// ProductId may be null, so ProductName, UnitPrice and VatRate travel with the line instead of
/// being looked up.
/// </summary>
public record AddHoldItemRequest(Guid? ProductId, string ProductName, decimal Quantity, decimal UnitPrice, decimal DiscountAmount, decimal VatRate);

public record HoldItemDto(Guid Id, Guid? ProductId, string ProductName, decimal Quantity, decimal UnitPrice, decimal DiscountAmount, decimal VatRate, decimal LineTotal);

// BillName is the customer's own preference for what the hold card displays in
// place of their registered name; null/whitespace clears it. This is a mutable
// display preference, editable at any time on an open hold — unlike a connector
// bill's name/address, which are snapshotted once at bridge time.
public record UpdateHoldRequest(decimal? Discount, bool? IsReady, Guid? CustomerId, string? CustomerName, FulfilmentMethod? FulfilmentMethod, string? BillName = null);

public record CreateHoldPaymentRequest(Guid PaymentMethodId, decimal Amount, string? Reference);

public record HoldPaymentDto(Guid Id, Guid PaymentMethodId, string MethodName, decimal Amount, string? Reference);

public record CancelHoldRequest(string? Reason);

// Used by <c>ConvertHoldToSale</c> to commit a set of per-bill picklist quantities under one
// tender. Each bill picks independently against its own branch's stock. Empty means "fall back
// to the hold's recorded quantities".
public record CompleteBillPickingRequest(Guid HoldId, IReadOnlyList<PickItemRequest> Picks);

/// <summary>
/// QuantityPicked is a double, while hold quantities elsewhere are decimal. A binary value such as
/// 0.1 has no exact double form, so comparing it with a decimal quantity needs an explicit
/// conversion. Convert.ToDecimal keeps at most 15 significant digits.
/// </summary>
public record PickItemRequest(Guid HoldItemId, double QuantityPicked);

/// <summary>
/// A single TenderType and TenderAmount cover every bill in Bills, however many there are.
/// </summary>
public record ConvertHoldToSaleRequest(Guid? CashRegisterId, IReadOnlyList<CompleteBillPickingRequest> Bills, string TenderType, decimal TenderAmount);

/// <summary>
/// The default is LocalPickup, not the PickupNow default of CreateSessionRequest.
/// </summary>
public record PutSessionOnHoldRequest(Guid? CustomerId, string? Note, FulfilmentMethod FulfilmentMethod = FulfilmentMethod.LocalPickup);

public record AddCartItemRequest(Guid ProductId, decimal Quantity);
public record UpdateCartItemRequest(decimal Quantity);
/// <summary>
/// All three discount fields are optional. A request may set any of them, or none.
/// </summary>
public record ApplyCartDiscountRequest(decimal? DiscountAmount, string? DiscountType, string? DiscountValue = null);
public record ApplySessionCustomerRequest(Guid CustomerId);
public record SetFulfilmentRequest(FulfilmentMethod FulfilmentMethod);
// Per-bill completion from the toolbar Done button. when = PickupNow settles the SUMMARY tender;
// DeliveryCod and its two variants settle the DELIVERY tender (the wizard's outer step-2 choice).
public record CompleteSessionBillRequest(WizardBillFulfilment When, string? TenderType = null, decimal? TenderAmount = null, decimal? AmountPaidUpFront = null);

// When the cashier picked the customer 'On Account' tender for the bill.
// PickupNow = summary settles on account now. By the DELIVERY tender: DeliveryCod = arrives
// now, collected on delivery; DeliveryNow = settled on account when dispatched; DeliveryLater =
// settled on account, dispatch deferred until scheduled.
// The wizard decides the When; the cashier then picks the actual TENDER on the regular
// wizard step 3 — KSA "whichever tender comes last captures everything still unpaid" rule.
// When=PickupNow → summary step (step 3); When=DeliveryCod or DeliveryLater →
// delivery step (step 4) with the DELIVERY tender.
public enum WizardBillFulfilment { PickupNow, DeliveryCod, DeliveryLater }

// Anchors a bill's promised time: exactly one UND83-exempt instant from the connector.
// Used both for Shopee (booking.ship_by_date) and Lazada (order.promisedShippingTime).
public record SetConnectorPromisedRequest(DateTime ConnectorPromisedAt);

// Discards an open verbal hold, QuoteOnHold or BuildOnHold. Returns the bill's reserved
// stock to the shelf. Reason is required — the server refuses a blank reason rather than
// delete a soft stock reservation without an audit trail. There is deliberately NO delete
// for a PutOnHold: once a customer and existing stock are reserved it is a promise, not a
// scratch pad — it gets cancelled, with a reason, like any sale.
public record CancelHoldWithReasonRequest(string Reason);

// A Quote's customer offer — DELIBERATELY product-only (no quantity, no price). A quote is
// a valid request for offer of GOODS, never a rush job order, so shoj_quote_request_integrity
// forbids quantities on the server outright. The cashier records what the customer asked
// for; the quoted price is set separately once Production has acted. ProductId is null for
// a non-catalogue line (one-off items, services, non-in-stock goods) — the customer can ask
// for things the catalogue doesn't carry, and the cashier still records them.
public record AddQuoteInterestRequest(Guid? ProductId, string? Description);

// Staff vocabulary mode — the default mode is always NEW QUOTATION. Three ways to reach
// a live job order ("Change mode" lets any add-capability staff pick any of them):
//   AttachToExistingOrder   — the quote is a customer enquiring about a job already running in
//                             Production. Attach the quote's interests onto an existing open
//                             TableHoldSession (KSA card design) or an open QuoteOnHold (an
//                             earlier quote later becoming an order), then promote it to
//                             BuildOnHold. The quote disappears as a separate row — it joins
//                             that session as another snap+print line. No PAO; no token.
//   NewJobOrder             — the "no Quote required" path. A back-of-house
//                             conversion of the quote into a live job order, gated by a fresh
//                             JOB_ORDER_AUTO_START PAO token. NEVER the default mode.
//   NewDeliveryOrder        — bypasses the catalogue entirely.
public enum QuoteMode { AttachToExistingOrder, NewJobOrder, NewDeliveryOrder }

// Payload for the Digital Order mode modal. 'FulfilmentMethod' rides along — the old modal had
// no delivery section at all, so a digital order was silently saved with whatever fulfilment was
// already on the bill. The bridge takes it from the order itself (shopee's shipping_carrier /
// arrange_shipment_type, lazada's deliveryType / isInvoiceRequired) so the cashier no
// longer picks Pickup vs Delivery by hand and guesses wrong.
public record UpdateDigitalOrderDetailsRequest(
    string? ContactNumber,
    string? DeliveryAddress,
    decimal? EstimatedFee,
    FulfilmentMethod? FulfilmentMethod = null);
public record AddPaymentRequest(Guid SalesSessionId, Guid PaymentMethodId, decimal Amount, string? Reference);
// extraMoney = the money actually received up front, when they differ (e.g. the customer hands
// B1000 against an 899 sale). The transaction settles at the sale total; extraMoney becomes an
// ExtraMoney cashbox movement for the change, so the drawer balances.
public record ApplyPaymentRequest(CreatePaymentRequest Payment, decimal? ExtraMoney = null);
/// <summary>
/// System.Text.Json fills an IEnumerable&lt;Guid&gt; parameter with a List&lt;Guid&gt;, so the ids
/// can be enumerated more than once. Duplicate ids arrive as sent.
/// </summary>
public record RemoveCartItemsRequest(IEnumerable<Guid> SessionItemIds);

public record CreatePaymentRequest(
    Guid PaymentMethodId,
    decimal PaymentAmount,
    Guid? SalesSessionId,
    Guid? CashRegisterId,
    string? PayNowRefNo);

public record CreateCostEditLogRequest(
    Guid ProductId,
    decimal OldValue,
    decimal NewValue,
    string EditedBy,
    string Reason,
    DateTime EditDate,
    string? AuthorizedBy);

public record UpdatePromoCodeRequest(
    string? Code,
    string PromoType,
    decimal DiscountValue,
    decimal MinimumPurchase,
    decimal MaxDiscountAmount,
    int UsageLimit,
    DateTime ValidFrom,
    DateTime ValidUntil,
    bool IsActive);

/// <summary>
/// There is no Code or IsActive here. UpdatePromoCodeRequest carries both, with Code nullable.
/// </summary>
public record CreatePromoCodeRequest(
    string PromoType,
    decimal DiscountValue,
    decimal MinimumPurchase,
    decimal MaxDiscountAmount,
    int UsageLimit,
    DateTime ValidFrom,
    DateTime ValidUntil);

// ---------- Discount rules engine (DiscountRule.cs) ----------

// DiscountRule.cs's DiscountRuleScopeKind, sent/received as a plain string over the wire —
// "ALL" / "CATEGORY" / "BRAND" / "PRODUCT" / "PRICE_LEVEL". The frontend renders exactly
// these five strings, not an endless supply of looser tags — see DiscountRule.cs's header
// for the whole inventory-constraint reasoning.

/// <summary>
/// Omitting a field from the JSON gives the default shown here, not the rule's stored value. An
/// update that leaves out IsActive arrives as true, and one that leaves out ScopeKind arrives as
/// "ALL". Combinable arrives as false and Priority as 0. A client has to send every field it means
/// to keep.
/// </summary>
public record UpdateDiscountRuleRequest(
    string Name,
    string RuleType,
    decimal? Value = null,
    string? CouponCode = null,
    string? ScopeKind = "ALL",
    string? ScopeCode = null,
    string? CustomerGroup = null,
    string? BranchCode = null,
    string? DateFrom = null,
    string? DateTo = null,
    string? TimeFrom = null,
    string? TimeTo = null,
    decimal? MaxCapPct = null,
    bool Combinable = false,
    int Priority = 0,
    bool RequiresApproval = false,
    bool IsActive = true,
    List<int>? DaysOfWeek = null,
    List<DiscountSlabDto>? Slabs = null,
    DiscountBogoDto? Bogo = null);

// Attaches/detaches a rule's PAO from the cart.
public record ApplyManualDiscountRequest(string PaoToken);

public record CreateExpenseRequest(
    decimal Amount,
    string ExpenseDescription,
    string Reason,
    string ExpenseType,
    string PaymentMethod,
    string? ReferenceNumber,
    Guid? RecipientUserId);

public record CreateWithdrawalRequest(
    decimal Amount,
    string Reason,
    string PaymentMethod,
    string? ReferenceNumber,
    string FromAccount,
    string? ToAccount,
    Guid? RecipientUserId);

// ---------- Role / permission editor ----------

/// <summary>
/// Record equality compares a List by reference, not by contents. Two requests holding the same
/// permission strings in separate lists are therefore unequal. A List also keeps duplicates and
/// order exactly as sent.
/// </summary>
public record UpdateRolePermissionsRequest(List<string> Permissions);
public record RenameRoleRequest(string Name);

// ---------- Security masters (users & roles admin) ----------

/// <summary>A user as shown in the admin list — no PIN or password hash ever leaves the server.</summary>
public sealed class UserMasterDto
{
    /// <summary>
    /// This is a sealed class rather than a record, so two instances with equal values compare
    /// unequal.
    /// </summary>
    public Guid    Id               { get; init; }
    /// <summary>
    /// The string defaults and new lists apply only when the JSON omits a field. An explicit JSON
    /// null still sets the property to null, because System.Text.Json in .NET 8 does not enforce
    /// nullable annotations.
    /// </summary>
    public string  Username         { get; init; } = "";
    public string  FullName         { get; init; } = "";
    public bool    IsActive         { get; init; }
    public bool    PosPinSet        { get; init; }
    public bool    ApprovalPinSet   { get; init; }
    public List<string> Roles       { get; init; } = new();
    public List<string> BranchCodes { get; init; } = new();
    public decimal? MaxDiscountPct  { get; init; }
    public bool     CanSeeCost      { get; init; }
    public bool     CanEditPrice    { get; init; }
    public bool     CreditOverride  { get; init; }
    public DateTime? LastLoginAt    { get; init; }
}

/// <summary>A role with the fixed permission set it grants.</summary>
public sealed class RoleMasterDto
{
    public Guid    Id          { get; init; }
    public string  Name        { get; init; } = "";
    public bool    IsSystem    { get; init; }
    public bool    IsActive    { get; init; }
    public int     UserCount   { get; init; }
    public List<string> Permissions { get; init; } = new();
}

/// <summary>One entry of the permissions catalog.</summary>
public sealed class PermissionCatalogDto
{
    public string  PermKey  { get; init; } = "";
    public string  Module   { get; init; } = "";
    public string  Action   { get; init; } = "";
    public string  Label    { get; init; } = "";
    public int     SortOrder { get; init; }
}

/// <summary>A branch a user can be scoped to.</summary>
public sealed class SecurityBranchDto
{
    public Guid   Id       { get; init; }
    public string Code     { get; init; } = "";
    public string Name     { get; init; } = "";
    public bool   IsActive { get; init; }
}

/// <summary>Everything the users &amp; roles screen needs in one round trip.</summary>
public record SecurityMastersDto(
    List<UserMasterDto>        Users,
    List<RoleMasterDto>        Roles,
    List<PermissionCatalogDto> Permissions,
    List<SecurityBranchDto>    Branches);
