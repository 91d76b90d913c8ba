using System.Runtime.CompilerServices;
using System.Text.Json.Serialization;

namespace Talroria.Edge.Domain.Garage;

// One job-board row: identity + dates + overdue flags + per-job money.
public sealed record JobBoardRow(
    Guid JobId, string DocNo, string DocNoFull, DateOnly Date, string DocStatus,
    string StateCode, string StateName, string Stage, string TileKey, bool Terminal, bool InGarage,
    Guid? PartyId, string PartyCode, string PartyName, string? PartyPhone,
    Guid? AssetId, string? Plate, string VehicleText, string? Vin,
    Guid? AdvisorId, string? AdvisorName, Guid? BranchId,
    bool HasClaim, string? InsurerName, string? ClaimNo, string? LpoNo,
    DateTimeOffset? ReceivedAt, DateOnly ReceivedOn,
    DateTimeOffset? PromisedAt, DateOnly? PromisedOn,
    DateOnly? CompletedOn, DateOnly? InvoicedOn, DateOnly? DeliveredOn,
    int? Days, int? OverdueDays, bool DueToday, JobFlag Flag,
    int PendingLineCount, int ExtraPendingLineCount,
    decimal? Estimated, decimal? Approved, decimal? JobValue, decimal? UnbilledGross,
    decimal Invoiced, decimal CustomerOutstanding, decimal InsurerOutstanding, decimal Outstanding, string MoneyStatus,
    int ForeignInvoiceCount, IReadOnlyList<JobInvoiceFact> Invoices,
    string Currency, bool IsForeignCurrency, decimal? PendingAmount = null, bool ZeroBill = false);
