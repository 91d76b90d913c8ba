namespace Talroria.Contracts;

/// <summary>One promo that fired on a POS line.</summary>
public record PosPromoAppliedDto(string RuleCode, string RuleName, string RuleType, decimal Pct, bool RequiresApproval);
