using System;

namespace Talroria.Contracts;

/// <summary>
/// Read-only projection of the three admin<->field checklist
/// handoffs (PreWork / QC / Delivery) as the JobDetail summary consumes
/// them. Derived server-side from <c>Talroria.Checklists</c> handoff
/// checklists; never includes raw answer values or per-line answers
/// (those are deferred until the items/answers shape is locked) — only
/// counts and a derived state per checklist type.
///
/// <para><c>Type</c>: one of <c>PreWork</c> | <c>Qc</c> | <c>Delivery</c>.</para>
/// <para><c>State</c>:</para>
/// <list type="bullet">
///   <item><c>NotStarted</c> — no checklist of this type exists for the
///       job (or only voided attempts).</item>
///   <item><c>InProgress</c> — at least one non-Completed, non-Voided
///       checklist of this type, and no Completed one yet.</item>
///   <item><c>Completed</c> — a Completed checklist of this type exists.</item>
///   <item><c>Skipped</c> — apply only once there is a real
///       skipped/N-A source; the mapper does not emit it (there is
///       no per-step skip flag on any handoff entity yet).</item>
/// </list>
/// <para><c>Outcome</c>: raw Talroria.Checklists taxonomy
/// (<c>Clean/Matched/Attention</c>) when Completed; <c>null</c> otherwise.</para>
/// <para><c>Tone</c>: UI tone token, derived from Outcome when present,
/// else State. One of <c>green | orange | red | blue | gray</c>.</para>
/// </summary>
public record JobChecklistStepDto(
    string Type,
    string State,
    Guid? ChecklistId,
    string? ChecklistNo,
    string? TemplateName,
    int? VersionNo,
    int ItemCount,
    int AnsweredCount,
    int AttentionCount,
    int PhotoCount,
    string? Outcome,
    string? CompletedAt,
    string? SkippedAt,
    string Tone);

/// <summary>
/// Bundles the three handoff summaries for one job. Each slot holds only its own checklist type, so
/// PreWork.Type is PreWork, Qc.Type is Qc and Delivery.Type is Delivery. Every slot is always
/// present, even when no checklist of that type exists; such a step carries NotStarted with a null
/// ChecklistId and zero counts, so the summary renders all three rows without null checks on the
/// step itself.
/// </summary>
public record JobChecklistStepsDto(
    Guid JobId,
    JobChecklistStepDto PreWork,
    JobChecklistStepDto Qc,
    JobChecklistStepDto Delivery);
