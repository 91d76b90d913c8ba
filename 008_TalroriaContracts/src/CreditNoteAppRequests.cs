/*
 * Declares immutable record contracts describing an invoice's credit options and the per-line
 * quantities carried by a credit-note request.
 */
namespace Talroria.Contracts;

public record CreditModeDto(string Code, string Name, string Kind, bool RequiresRef);
public record CreditReasonDto(string Code, string Label);

/// <summary>
/// Total and Outstanding are nullable, so they can be left empty when amounts are hidden.
/// </summary>
public record CreditInfoDto(Guid InvoiceId, string InvoiceNo, string Date, Guid? JobId, string? JobNo,
    string Customer, string Currency, decimal? Total, decimal? Outstanding, bool AmountsHidden,
    bool CreditCustomer, string DefaultChoice, JobActionDto Verdict,
    List<CreditLineDto> Lines, List<CreditModeDto> Modes, List<CreditReasonDto> Reasons);

/// <summary>
/// Qty is a decimal, so fractional quantities fit, and this record enforces no range on it.
/// </summary>
public record CreditNoteLineRequest(Guid LineId, decimal Qty);
