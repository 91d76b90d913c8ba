using System.Diagnostics.CodeAnalysis;

namespace Talroria.Contracts;

/// <summary>Workshop scoped settings.</summary>
[SuppressMessage("Design", "CA1724", Justification = "Name chosen for unambiguous settings contract semantics.")]
public record WorkshopSettingsDto(
    string Mode,
    string MaterialsAccountCode,
    string MaterialsAccountName,
    bool MaterialsAccountIsDefault,
    List<string>? Bays = null,
    bool LockAfterWorkCompleted = true,
    decimal? StandardLabourCostPerHour = null,
    decimal? LabourRatePerHour = null,
    int WarrantyDays = 30,
    List<string>? InactiveBays = null,
    bool ReleasePaymentRequired = false);

/// <summary>Update request for workshop settings.</summary>
[SuppressMessage("Design", "CA1724", Justification = "Name chosen for unambiguous settings contract semantics.")]
public record UpdateWorkshopSettingsRequest(
    string? Mode = null,
    string? MaterialsAccountCode = null,
    List<string>? Bays = null,
    bool? LockAfterWorkCompleted = null,
    decimal? StandardLabourCostPerHour = null,
    bool ClearStandardLabourCost = false,
    decimal? LabourRatePerHour = null,
    bool ClearLabourRate = false,
    int? WarrantyDays = null,
    List<string>? InactiveBays = null,
    bool? ReleasePaymentRequired = null);
