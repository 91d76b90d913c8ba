/*
 * Carries the ledger entry ids to clear, plus optional statement details as text.
 */
namespace Talroria.Contracts;

public record BankReconClearRequest(
    List<Guid> GlEntryIds,
    string? BankAccountCode = null,
    string? StatementDate = null,
    string? StatementRef = null,
    string? Notes = null);
