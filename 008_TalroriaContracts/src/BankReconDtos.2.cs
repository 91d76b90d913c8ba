/*
 * Records for a bank reconciliation listing, a request to clear selected GL entries with optional
 * statement details, and a count-only result.
 */
namespace Talroria.Contracts;

public record BankReconListDto(
    BankReconSummaryDto Summary,
    List<BankReconRowDto> Rows);

public record BankReconClearRequest(
    List<Guid> GlEntryIds,
    string? BankAccountCode = null,
    string? StatementDate = null,
    string? StatementRef = null,
    string? Notes = null);

public record BankReconActionResult(int Count);
