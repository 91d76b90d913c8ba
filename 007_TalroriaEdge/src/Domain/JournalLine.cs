/*
 * Describes one immutable journal line: account code, debit, credit, narration, optional party,
 * paired code and id for cost, job and project centres, and allocation and reopen lists of document
 * amounts.
 */
namespace Talroria.Edge.Domain;

public sealed record JournalLine(
    string AccountCode,
    decimal Debit,
    decimal Credit,
    string Narration,
    Guid? PartyId = null,
    IReadOnlyList<(Guid DocId, decimal Amount)>? Allocations = null,
    string? CostCenterCode = null, Guid? CostCenterId = null,
    string? JobCenterCode = null, Guid? JobCenterId = null,
    string? ProjectCenterCode = null, Guid? ProjectCenterId = null,
    IReadOnlyList<(Guid DocId, decimal Amount)>? Reopens = null);
