using System.Text.Json.Serialization;

namespace Talroria.Contracts;

/// <summary>
/// Garage single-instance behaviour flags persisted on <c>WorkshopUnitEntity</c>.
/// Read by the FE to enable/disable the bay/mechanic/labour/GL UI fields per
/// workshop tier, and by the event handlers to gate optional events on
/// mechanic assignment and bucket labour cost by bay. Defaults preserve
/// pre-wiring behaviour (no bays, lock-after-close).
/// </summary>
public record WorkshopSettingsDto(
    /// <summary>Behaviour tier — NoGl | BillingAndPayments | FullErp. Business logic differs per tier.</summary>
    string Mode,
    /// <summary>
    /// COA account code materials-on-invoice get tagged against for GL posting.
    /// Null means "use the workshop's default account". Validated
    /// against the unit's COA at write time (must be an Income account).
    /// </summary>
    string MaterialsAccountCode,
    /// <summary>
    /// Display name of the materials account, populated via JOIN to
    /// <c>ChartOfAccountsEntity</c>. Null when no account assigned. Echoed
    /// back so the FE picker can show the friendly name without a second
    /// COA lookup.
    /// </summary>
    string MaterialsAccountName,
    /// <summary>
    /// True when the saved account is the workshop's default (matches
    /// WorkshopUnitEntity.DefaultAccountCode). Lets the UI render "(Default)"
    /// next to the current selection.
    /// </summary>
    bool MaterialsAccountIsDefault,
    /// <summary>
    /// Bay codes available on the assembly line — one is picked per work
    /// item for the per-bay P&amp;L report. Empty list means "no bay dimension
    /// in use"; muted in the report and the FE picker.
    /// </summary>
    List<string>? Bays = null,
    /// <summary>
    /// When true, workshop events with IsTimeInvariant=false are blocked once
    /// the job is HoldingStatus=Closed (use the supplement events instead).
    /// Default true. Auto-closed tickets ignore this — they get the
    /// "error margin" UI without normal fill via the system-actor branch
    /// in EventProcessor.ValidateWorkshopSingleInstanceGate.
    /// </summary>
    bool LockAfterWorkCompleted = true,
    /// <summary>
    /// Standard cost to the workshop of one mechanic hour. When
    /// set, every <c>AssignMechanicEvent</c> computes
    /// <c>CostRate = StandardLabourCostPerHour / LabourRatePerHour</c> and the
    /// job-header CostRate is auto-populated. FE-only propagation logic fills
    /// every labour row's CostRate when this changes (only fills empty rows).
    /// Requires LabourRatePerHour to be set; ignored otherwise.
    /// </summary>
    decimal? StandardLabourCostPerHour = null,
    /// <summary>
    /// Rate the workshop charges a customer per billable hour. Together with
    /// StandardLabourCostPerHour drives the auto-derived CostRate. Optional —
    /// when null the CostRate stays manual and StandardLabourCostPerHour is
    /// ignored.
    /// </summary>
    decimal? LabourRatePerHour = null,
    /// <summary>
    /// Workshop's default warranty period in days. Applied to every new
    /// <c>WarrantyClaimEntity</c> at intake (provisional <c>ExpiryDate</c> =
    /// <c>ClaimDate</c> + Days). Re-stamped at <c>GoodsIssueReceivedEvent</c>
    /// using that claim's effective end date — actual goods-issue date wins as the
    /// anchor when it differs from the intake date. One global value per workshop.
    /// </summary>
    int WarrantyDays = 30);

/// <summary>
/// Request DTO for updating workshop settings. All fields optional —
/// only provided fields are updated. The two "Clear*" flags let FE callers
/// explicitly remove an optional value (since null alone means "leave
/// unchanged" per the settings-row update convention).
/// </summary>
public record UpdateWorkshopSettingsRequest(
    string? Mode = null,
    /// <summary>Save a specific materials account (drives income revenue lines for this workshop).</summary>
    string? MaterialsAccountCode = null,
    /// <summary>Replace the workshop's bay list. Empty array is a valid "remove all bays" signal.</summary>
    List<string>? Bays = null,
    bool? LockAfterWorkCompleted = null,
    decimal? StandardLabourCostPerHour = null,
    bool ClearStandardLabourCost = false,
    decimal? LabourRatePerHour = null,
    bool ClearLabourRate = false,
    /// <summary>Replace the workshop's warranty-days default. Null = leave unchanged.</summary>
    int? WarrantyDays = null);

// =======================================================================
// Job-document totals breakdown — so each workshop document type
// (DraftJobSheet / JobSheet / JobCard / Closed)
// can show Net / VAT / Total per its own scope (or None).
// =======================================================================
