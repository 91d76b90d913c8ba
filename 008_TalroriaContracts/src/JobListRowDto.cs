namespace Talroria.Contracts;

/// <summary>
/// Summary card for the /jobs list. Carries the small set of fields
/// the front-end uses for grouping, filtering, and badges — the full
/// JobDto is reserved for the detail view.
///
/// PartyName / AdvisorName are label-only echoes of the linked rows;
/// ReceivedAt and PromisedAt are ISO8601 date-times or null (a draft
/// job with no out-date yet). Year is the vehicle's model year.
/// </summary>
public record JobListRowDto(
    Guid JobId,
    string JobNo,
    string DocNo,
    string Date,

    string Status,
    string StateCode,
    string StateName,
    string StateTone,
    bool Terminal,

    Guid? PartyId,
    string PartyCode,
    string? PartyName,

    Guid? AssetId,
    string? PlateDisplay,
    string? Make,
    string? Model,
    int? Year,
    string? Vin,

    string? AdvisorName,

    /// Date the car came in (the vehicle's in/out date from). Null for a
    /// plain parts-counter job that has no front-desk vehicle intake — UI
    /// falls back to the job's Date column when this is absent.
    string? ReceivedAt,
    /// Date the car goes out — the target out-date from the action panel.
    string? PromisedAt,
    int? DaysInGarage,
    bool Overdue,
    bool DueToday,

    bool HasClaim,
    string? ClaimNo,
    string? InsurerName,

    /// 'back_shop' | 'drop_off' — the vehicle's bay / drop-off zone.
    /// Null = no bay; for the drop-off/claim board this drives whether
    /// the job shows as "Car in" (drop_off) vs "Waiting for claim" (back_shop).
    string? Bay = null,

    /// Estimated vehicle value (no currency symbol — display via money()).
    decimal? Value = default,
    /// Customer complaint line ("Windscreen chip — driver's side").
    /// Null when the job carries no complaint.
    string? Complaint = null,

    /// ISO date the car actually left, once it reaches a delivered status.
    /// Null while the car is still in the garage.
    string? DeliveredAt = null,

    /// Why the job is on hold; set only while its state is ON_HOLD.
    string? HoldReason = null,
    string? LpoNo = null,
    string? ManualRef = null,
    bool Invoiced = false);
