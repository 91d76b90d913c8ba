using System;

namespace Talroria.Contracts;

/// <summary>
/// Lightweight projection for paginated document list queries.
/// Carries exactly the columns each list page renders in its grid — no
/// child tables, no entity bloat. Dates and codes are strings in their
/// display format, alongside the numeric <see cref="GrandTotal"/>,
/// <see cref="Outstanding"/> and <see cref="DaysOverdue"/> columns, so this
/// type is self-contained (no entity references).
///
/// The nullable sales/fulfilment columns (<see cref="LpoNo"/>,
/// <see cref="Location"/>, <see cref="DueDate"/>, <see cref="Outstanding"/>,
/// …) are optional; pages that do not show them leave them null.
/// </summary>
public record DocListRowDto(
    Guid    Id,
    string  DocNo,
    string  Type,
    string  Date,
    string  PartyCode,
    string  PartyName,
    decimal GrandTotal,
    string  Status,
    string  Currency,
    string  FlowStatus,
    string? LpoNo                = null,
    string? LpoDate              = null,
    string? Location             = null,
    string? DueDate              = null,
    decimal? Outstanding         = null,
    int     DaysOverdue          = 0,
    string? WarehouseCode        = null,
    string? SalesmanName         = null,
    string? BranchCode           = null,
    string? SourceDocNo          = null,
    string? ExpectedDate         = null,
    string? SupplierInvoiceNo    = null,
    string? SupplierInvoiceDate  = null,
    string  ApprovalState        = "NONE",
    string? PlateDisplay         = null,
    string? WorkflowState        = null,
    string? ManualRef            = null,
    decimal? SettlementDiscount  = null,
    string? Vin                  = null,
    bool?   Invoiced             = null,
    string? ContactPerson        = null,
    string? ContactPhone         = null,
    string? JobNo                = null,
    string? Plate                = null,
    string? RefVin               = null);
