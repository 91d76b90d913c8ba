namespace Talroria.Contracts;

/// <summary>POST /api/job-cards body.</summary>
public record JobCardHeaderRequest(
    string? ReceivedAt = null,
    string? PromisedAt = null,
    decimal? OdometerIn = null,
    string? FuelLevel = null,
    string? Complaints = null,
    string? InspectionNotes = null,
    string? DriverName = null,
    string? DriverMobile = null,
    List<JobFindingDto>? Findings = null,
    string? Bay = null,
    JobComebackRequest? Comeback = null,
    /// <summary>Device "express job" checkbox (server default true — direct to floor).</summary>
    bool? DirectJob = null);

/// <summary>Comeback lineage on create (OriginalJobId) or edits (Clear/ClearOriginal). The
/// approver is always the JWT user — never a request field. A new comeback may carry its OWN
/// bearer — the customer's NEW complaint often has a different responsible party;
/// inherit from the original stays the strong default.</summary>
public record JobComebackRequest(
    Guid? OriginalJobId = null,
    string? Reason = null,
    string? Covered = null,
    bool Clear = false,
    /// <summary>Costed / Company / Supplier (ClaimBearer.Normalize on the boundary).</summary>
    string? Bearer = null,
    string? BearerName = null,
    bool ClearOriginal = false);

/// <summary>Echoed on a comeback job (original no required);
/// OriginalInvoiceNo only when the original was invoiced — blank otherwise. Bearer = who pays
/// on the comeback (Costed/Company/Supplier), BearerName = snapshot.</summary>
public record JobComebackDto(
    Guid? OriginalJobId,
    string? OriginalJobNo,
    string? Reason,
    string? Covered,
    string? Bearer = null,
    string? BearerName = null,
    string? OriginalInvoiceNo = null);

/// <summary>A recent delivered/invoiced job for the comeback picker — the 2026-05-22 driver
/// finding: reception names the CLEAN job, never a soft number from memory (hard-number paradigm).
/// WarrantyDays = the tenant default the covered/not-covered check runs against.</summary>
public record ComebackCandidateDto(
    Guid JobId,
    string? JobNo,
    string DeliveredOn,
    int DaysAgo,
    int WarrantyDays,
    string? Complaints);
