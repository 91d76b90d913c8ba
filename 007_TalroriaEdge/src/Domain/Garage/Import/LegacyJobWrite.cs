using System.Text.Json.Nodes;

namespace Talroria.Edge.Domain.Garage.Import;

/// <summary>The JOB handler's write object.</summary>
public sealed record LegacyJobWrite(
    string LegacyNo,
    DateOnly VisitDate,
    DateTimeOffset? VehicleInAt,
    DateTimeOffset? DeliveredAt,
    string? PartyName,
    string? InsurerName,
    string? ClaimNo,
    string? LpoNo,
    string? PoliceReport,
    string? AdvisorName,
    decimal? Odometer,
    string? FuelText,
    string? Complaints,
    string? Recommendations,
    string? WorkSummary,
    string OldStatus,
    string StateGroup,
    string DisplayStatus,
    bool IsRepeatWork,
    bool OnHold,
    bool VehicleInGarage,
    string? InvoiceNos,
    decimal? AmountNet,
    decimal? AmountVat,
    decimal? AmountTotal,
    decimal? EstimatedAmount,
    decimal? ApprovedAmount,
    string PaymentStatus,
    IReadOnlyList<LegacyLineWrite> Lines,
    bool LinesTruncated);
