/*
 * Immutable records holding the inputs and resulting amount of a commission computation, one with
 * a reason text and optional flag.
 */
namespace Talroria.Edge.Domain;

public sealed record CommissionCalc(
    string SchemeId,
    string RuleId,
    string BaseKind,
    decimal Base,
    decimal Qty,
    decimal? RatePct,
    decimal? UnitAmount,
    decimal Factor,
    decimal Amount,
    string Why
    ,
    string? Flag = null
);

/// <summary>
/// Keyed by LineId, with no Why or Flag.
/// </summary>
public sealed record CommissionOriginal(
    Guid LineId,
    string SchemeId,
    string RuleId,
    string BaseKind,
    decimal Base,
    decimal Qty,
    decimal? RatePct,
    decimal? UnitAmount,
    decimal Factor,
    decimal Amount
);
