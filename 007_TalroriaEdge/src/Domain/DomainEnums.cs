namespace Talroria.Edge.Domain;

/// <summary>What the approval check decided for a document.</summary>
public enum ApprovalOutcome { Proceed, Required, Rejected, Misconfigured }

/// <summary>How an approval criterion's value is compared.</summary>
public enum ApprovalCriterionKind { Money, Percent, Number, Text, Id }

/// <summary>How a bulk price change applies its figure.</summary>
public enum BulkPriceMode { Set, Percent }

/// <summary>How large amounts are grouped when written in words.</summary>
public enum AmountWordsStyle { International, Indian }

/// <summary>Where a voucher's discount sits relative to tax.</summary>
public enum VoucherDiscountMode { Legacy, Before, After }

/// <summary>The workflow exception-flag totals persisted on a document.</summary>
public sealed record WorkflowFacts(
    int ExceptionCount,
    decimal OverQtyPct,
    decimal PriceVariancePct,
    decimal DiscountVariancePct,
    decimal MatchVariancePct,
    decimal ReturnDaysOver,
    int SkippedStep);

/// <summary>A document's place in its workflow and the moves offered from there.</summary>
public sealed record WorkflowPosition(
    bool HasWorkflow,
    string? DefinitionName,
    string? StateCode,
    string? StateName,
    string Tone,
    bool IsTerminal,
    IReadOnlyList<WorkflowMove> Moves);

/// <summary>One move out of the current workflow step.</summary>
public sealed record WorkflowMove(
    Guid TransitionId,
    string Code,
    string Name,
    string ToStateCode,
    string ToStateName,
    bool RequiresNote,
    bool Allowed,
    string? BlockedBecause);
