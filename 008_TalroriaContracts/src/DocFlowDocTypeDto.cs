namespace Talroria.Contracts;

/// <summary>
/// A single document type's tuning row within a <see cref="DocFlowOverrideDto.DocTypes"/>
/// bag. The outer dictionary's key is the <c>doc_types.code</c> string; this DTO holds the
/// 13 nullable fields that <c>doc_flow_config.configure_doc_type</c> accepts.
/// </summary>
/// <remarks>
/// Every property is optional. The RPC distinguishes omitted from explicit-null per-key,
/// so a client can send <c>close_after_days: null</c> to clear a previously-set value or
/// omit it to leave the column alone.
/// </remarks>
public sealed record DocFlowDocTypeDto
{
    /// <summary><c>auto|manual|delivered_only|invoiced_only</c>.</summary>
    public string? CloseAuto { get; init; }

    /// <summary>Days before auto-close fires.</summary>
    public int? CloseAfterDays { get; init; }

    /// <summary>Allow force-close before b_qty hits o_qty.</summary>
    public bool? ShortCloseAllowed { get; init; }

    /// <summary>Require a reason when force-closing short.</summary>
    public bool? CloseReasonRequired { get; init; }

    /// <summary>Allow reopening a closed document of this type.</summary>
    public bool? ReopenAllowed { get; init; }

    /// <summary><c>backorder|cancel|none</c>.</summary>
    public string? Backorder { get; init; }

    /// <summary>Negotiation source for derived fields: <c>from_order|from_customer|live</c>.</summary>
    public string? LockSource { get; init; }

    /// <summary><c>none|track|require_on_receipt|control</c>.</summary>
    public string? Expiry { get; init; }

    /// <summary>3-way-match exactness for procurement chain: <c>exact|tolerance|scan|required</c>.</summary>
    public string? MatchMode { get; init; }

    /// <summary>Quantity tolerance percent when <c>match_mode</c> is <c>tolerance</c>.</summary>
    public decimal? MatchQtyTolerancePct { get; init; }

    /// <summary>Price tolerance percent when <c>match_mode</c> is <c>tolerance</c>.</summary>
    public decimal? MatchPriceTolerancePct { get; init; }

    /// <summary>Variance action when beyond tolerance: <c>block|warn|auto_create_variance</c>.</summary>
    public string? MatchBeyondAction { get; init; }

    /// <summary>Allow direct purchase invoice without a GRN.</summary>
    public bool? DirectPiAllowed { get; init; }
}
