namespace Talroria.Edge.Domain;

/// <summary>Comparable account reference.</summary>
public readonly record struct AccountRef(Guid Id, string Code);

/// <summary>One general-ledger line, compared by value.</summary>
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
    Guid? ProjectCenterId = null,
    string? Role = null);
