using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Talroria.Contracts;

/// <summary>
/// One applied rule: the rule's code, name and type, its percentage, and
/// whether it requires approval.
/// </summary>
public record PosPromoAppliedDto(string RuleCode, string RuleName, string RuleType, decimal Pct, bool RequiresApproval);

/// <summary>One basket line's evaluation result, keyed by the line's ordinal position.</summary>
public record PosPromoLineDto(int Index, decimal Pct, decimal Saving, bool RequiresApproval, List<PosPromoAppliedDto> Applied);

/// <summary>
/// Evaluation result: the per-line results plus the request's coupons that
/// were accepted and those that were rejected.
/// </summary>
public record PosEvaluateResult(
    List<PosPromoLineDto> Lines,
    List<string> AcceptedCoupons,
    List<string> RejectedCoupons);

/// <summary>
/// One authored rule as currently active: name, type, value, the authored
/// scope, and the time window bounds.
/// </summary>
public record PosPromoNowDto(
    string Code,
    string Name,
    string RuleType,
    decimal? Value,
    string ScopeKind,
    string? ScopeCode,
    string? TimeFrom,
    string? TimeTo);
