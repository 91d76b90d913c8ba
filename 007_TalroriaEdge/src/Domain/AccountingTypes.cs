namespace Talroria.Edge.Domain;

/// <summary>Caller-supplied account reference by Id or Code.</summary>
public readonly record struct AccountRef(Guid Id, string Code);

/// <summary>One journal line with its debit and credit sides.</summary>
public sealed record JournalLine(
    string AccountCode,
    decimal Debit,
    decimal Credit,
    string Narration,
    Guid? PartyId = null,
    IReadOnlyList<(Guid CounterDocId, decimal Amount)>? Allocations = null,
    string? CostCenterCode = null,
    Guid? CostCenterId = null,
    string? JobCenterCode = null,
    Guid? JobCenterId = null,
    string? ProjectCenterCode = null,
    Guid? ProjectCenterId = null);

/// <summary>Resolved ledger row.</summary>
public sealed record GlRow(
    Guid AccountId,
    string AccountCode,
    decimal Debit,
    decimal Credit,
    Guid? PartyId,
    string Narration,
    Guid? AgainstDocId = null,
    Guid? CostCenterId = null,
    Guid? JobCenterId = null,
    Guid? ProjectCenterId = null);

/// <summary>One payment leg.</summary>
public sealed record PaymentLeg(string Mode, decimal Amount, Guid? ModeId = null);
