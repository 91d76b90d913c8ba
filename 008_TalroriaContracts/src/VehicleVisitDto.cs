namespace Talroria.Contracts;

/// <summary>
/// A single vehicle visit with its document, workflow, party and financial details.
/// </summary>
public record VehicleVisitDto(
    string Kind,
    Guid DocId,
    string DocType,
    string DocNo,
    string Date,
    string Status,
    string WorkflowState,
    string WorkflowStateName,
    string WorkflowTone,
    // ── Customer & Staff ─────────────────────────────────────────────────────
    Guid? PartyId,
    string PartyName,
    string AdvisorName,
    // ── Work Center ──────────────────────────────────────────────────────────
    Guid? JobCenterId,
    string JobCenterCode,
    // ── Odometer ─────────────────────────────────────────────────────────────
    decimal? OdometerIn,
    decimal? OdometerOut,
    // ── Complaints / counts ──────────────────────────────────────────────────
    string Complaints,
    int AttachmentCount,
    IReadOnlyList<VehicleVisitLineDto> Lines,
    bool LinesTruncated,
    // ── Source Documents ─────────────────────────────────────────────────────
    IReadOnlyList<VehicleVisitDocDto> Documents,
    // ── Sales ────────────────────────────────────────────────────────────────
    IReadOnlyList<VehicleVisitInvoiceDto> Invoices,
    // ── Payments & Advances ──────────────────────────────────────────────────
    IReadOnlyList<VehicleVisitAdvanceDto> Advances,
    decimal? InvoicedTotal,
    decimal? OutstandingTotal,
    LegacyVisitInfoDto? Legacy = null);
