using System;
using System.Collections.Generic;

namespace Talroria.Contracts;

// ────────────────────────────────────────────────────────────
// Full per-customer history for a Job Card (jc_jobcard)
//
// Returned by: GET /api/customer-veh-history/full/{customerId}
//
// A "job" merges jc_jobcard + its usercol1/uservarchar1 side tables.
// One customer can have MANY jobs; each job groups many invoices and
// jobcard lines. The frontend renders a tick-select picker on top of
// this envelope, so include everything the picker might want.
//
// Polymorphic by Kind (same as VehicleHistoryDto):
//   • "full" — full per-job breakdown (invoices, lines, parts, labour,
//     consumables, purchases, documents). This is what the picker uses.
//   • "lite" — fast list-only fallback; `Jobs` is empty and the client
//     falls through to the per-field endpoints.
// ────────────────────────────────────────────────────────────

/// <summary>
/// One Job (jc_jobcard) with all its invoices, lines, and totals. The
/// DMS backend assembles this in a single grouped query so the UI's
/// job picker can render without N follow-ups.
/// </summary>
public record FullHistoryJobDto(
    string Kind,             // matches Endpoint.Kind
    Guid JobId,              // portalCode of jc_jobcard
    string JobNo,
    string? Date,            // jc_jobcard.date / carRecDate
    string? DateOut,         // jc_jobcard.dateOut (terminal stages only)
    decimal? OdometerIn,
    decimal? OdometerOut,
    string Status,           // jc_jobcard.jobstatus
    string? StatusName,      // jx_jobstatus.jobstatus
    string? StatusTone,      // success | warn | info | neutral | danger (UI hint)
    IReadOnlyList<string>? Complaints,
    IReadOnlyList<string>? Technicians,
    string? AdvisorName,     // jc_jobcard.checkInAdvisor → jx_sname.nam
    bool HasWarranty,
    bool HasInsurance,
    string? InsurerName,     // usercol1.insName when HasInsurance

    // Per-job documents grouped by type. Empty for "lite" responses.
    IReadOnlyList<FullHistoryInvoiceDto> Invoices,
    decimal? BilledTotal,        // SUM(jx_salesdoc.net) for non-void invoices
    decimal? OutstandingTotal,   // SUM(jx_salesdoc.outstanding)

    // Per-job jobcard lines split by tradeCode family. Backend may
    // pre-group these because the UI shows each section differently.
    IReadOnlyList<FullHistoryLabourDto>? Labour,        // TR11110 / TR12000 / TRIN
    IReadOnlyList<FullHistoryPartDto>? Parts,           // TRRD
    IReadOnlyList<FullHistoryPurchaseDto>? Purchases,   // TRPO
    IReadOnlyList<FullHistoryConsumableDto>? Consumables,
    IReadOnlyList<FullHistoryDocDto>? Documents,        // attached docs (photos, etc.)
    FullHistoryTotalsDto Totals
);

/// <summary>
/// One sales-document (jx_salesdoc) that was raised against a Job.
/// Carries the minimal columns the picker needs to render an invoice
/// row plus a "view document" link.
/// </summary>
public record FullHistoryInvoiceDto(
    Guid DocId,                  // portalCode of jx_salesdoc
    string? DocNo,               // tranNo (e.g. "GCI05969")
    string? Date,                // raDate
    string? Status,              // confirmed | cancel | …
    decimal? Total,              // net
    decimal? Outstanding,        // outstanding
    string? PaymentStatus        // paid | outstanding | partial | …
);
