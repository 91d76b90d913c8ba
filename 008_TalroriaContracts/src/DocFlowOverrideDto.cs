using System.Collections.Generic;

namespace Talroria.Contracts;

/// <summary>
/// Wire shape for <c>PATCH /api/doc-flow/config/{scope}/{code}</c>. The body is a sparse
/// override bag merged onto the existing scope/code row through
/// <c>doc_flow_config.apply_config_override</c>; omitted keys are left alone and explicit
/// nulls clear the column.
/// </summary>
/// <remarks>
/// Schema mirror of the 036A Doc-flow surface (see <c>doc_flow_config.sql</c> and
/// <c>SYSTEM_DOC_FLOW.md</c>). Two writes go through this push:
/// <list type="bullet">
/// <item><description>applies the per-step + per-doctype rows on
/// <c>doc_flow_org_config</c> / <c>doc_flow_branch_config</c> via
/// <c>configure_step_row</c> / <c>configure_doc_type</c></description></item>
/// <item><description>when <see cref="Global"/> is non-null, additionally upserts the
/// matching <c>doc_flow_global{_org}_override</c> row with the supplied flags, forcing
/// <c>is_admin_override = true</c></description></item>
/// </list>
/// Per-key merge semantics:
/// <list type="bullet">
/// <item><description>omitted key → column untouched; UI shows the value is "not overridden
/// at this scope"</description></item>
/// <item><description>present key with non-null value → column set</description></item>
/// <item><description>present key with explicit null → column cleared, value falls back to
/// the row below in the scope chain</description></item>
/// </list>
/// </remarks>
public sealed record DocFlowOverrideDto
{
    /// <summary><c>org</c> or <c>branch</c>. Required at this layer even though the global scope
    /// uses the global endpoint — the handler routes both through one DTO.</summary>
    public string Scope { get; init; } = "";

    /// <summary>Step code (<c>so</c>/<c>so_draft</c>/<c>invoice</c> etc.) or doc-type code, depending
    /// on which sub-bag carries the keys.</summary>
    public string Code { get; init; } = "";

    /// <summary>Per-step columns. Outer key is the step code; inner object is
    /// <see cref="DocFlowStepDto"/>.</summary>
    public Dictionary<string, DocFlowStepDto>? Steps { get; init; }

    /// <summary>Per-doc-type tuning columns. Outer key is the <c>doc_types.code</c> string;
    /// inner object is <see cref="DocFlowDocTypeDto"/>.</summary>
    public Dictionary<string, DocFlowDocTypeDto>? DocTypes { get; init; }

    /// <summary>Optional org-wide knobs. When present, the writer additionally upserts the
    /// matching <c>doc_flow_global{_org}_override</c> row and stamps
    /// <c>is_admin_override=true</c> on the same transaction (the consumer-side
    /// <c>branchtx_doc_flow_global</c> view's coalesce chain picks it up automatically).
    /// To clear a knob, send it back with all fields null.</summary>
    public DocFlowGlobalDto? Global { get; init; }
}
