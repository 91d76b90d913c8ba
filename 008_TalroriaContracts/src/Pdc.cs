/*
 * Records that carry PDC action data: the single-item and bulk requests share the same optional
 * fields, and a bulk result gives an outcome for each id.
 */
namespace Talroria.Contracts;

// PDC (Post-Dated Cheque) window. List + lifecycle actions
// (deposit AR / clear / bounce / cancel) + bulk variants.

public record PdcListDto(
    PdcSummaryDto Summary,
    List<PdcRowDto> Rows);

/// <summary>
/// Every field defaults to null, so a caller can leave out any field an action does not use.
/// </summary>
public record PdcActionRequest(
    string? Date = null,
    string? BankAccountCode = null,
    decimal? BankCharge = null,
    string? Notes = null);

public record PdcDepositResult(Guid Id, string Status);

public record PdcActionResult(Guid DocId, string DocNo, string Status);

/// <summary>
/// Holds the same optional fields as PdcActionRequest, plus an Ids list.
/// </summary>
public record PdcBulkActionRequest(
    List<Guid> Ids,
    string? Date = null,
    string? BankAccountCode = null,
    decimal? BankCharge = null,
    string? Notes = null);

public record PdcBulkActionRowResult(
    Guid Id,
    bool Ok,
    string? DocNo,
    string? ErrorCode,
    string? ErrorMessage);

public record PdcBulkActionResult(
    int OkCount,
    int FailCount,
    List<PdcBulkActionRowResult> Rows);
