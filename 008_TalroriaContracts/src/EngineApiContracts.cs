using System;
using System.Collections.Generic;

namespace Talroria.Contracts;

// ─── Service-line history / matrix ───────────────────────────────────────────

/// <summary>
/// Decision history rows for one service line.
/// </summary>
public record ServiceLineHistoryDto(
    Guid                           JobId,
    Guid                           DocId,
    Guid                           LineKey,
    List<ServiceLineDecisionDto>   Rows);

// ─── Recommended work dashboard ──────────────────────────────────────────────

/// <summary>
/// Flat row for the "Recommended Work" dashboard surface.
/// </summary>
public record RecommendedWorkRowDto(
    Guid    JobId,
    string? JobDocNo,
    string? JobDate,
    string? JobStatus,
    string  WorkflowState,
    Guid?   AssetId,
    string? Plate,
    Guid?   PartyId,
    string? PartyCode,
    string? PartyName,
    string? PartyPhone,
    Guid    DocId,
    string  DocType,
    Guid    LineKey,
    string? ItemCode,
    string? Description,
    decimal Qty,
    decimal? LineTotal,
    int?    RevisionNo,
    string  Status,
    string? DecidedAt,
    string? ApproverName,
    string? Channel,
    string? Note);

// ─── Quote-to-job bridge ──────────────────────────────────────────────────────

/// <summary>
/// Request to promote an accepted quotation into a job draft.
/// The asset id is optional.
/// </summary>
public record QuoteToJobRequest(
    Guid? AssetId = null);

/// <summary>
/// Result from a successful quote → job-draft promotion.
/// Contains the job draft id plus a reference back to the source
/// quotation header.
/// </summary>
public record QuoteToJobResult(
    Guid   JobDraftId,
    Guid   SourceQuoteId,
    string SourceQuoteNo,
    int    LineCount);
