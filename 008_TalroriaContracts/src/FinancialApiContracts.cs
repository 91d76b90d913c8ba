using System;
namespace Talroria.Contracts;
/// <summary>PATCH /api/setup/payment-modes/{id} — only supplied fields change. Code is immutable.</summary>
public record UpdatePaymentModeRequest(
    string? Name = null, string? NameAr = null, string? AccountCode = null,
    bool? OpensDrawer = null, bool? RequiresRef = null, int? DisplayOrder = null, bool? IsActive = null);
/// <summary>POST /api/docs/{id}/convert body.</summary>
public record DocConvertRequest(string To, bool? ConfirmWarnings = null);
// 200 { docId }
public record DocConvertResult(Guid DocId);
/// <summary>GET /api/pdc/summary — the pipeline count strip.</summary>
public record PdcSummaryDto(decimal Registered, decimal Due, decimal Cleared, decimal Bounced, int Count);
/// <summary>
/// One cheque row - the /api/pdc list item. Direction drives the party-direction rule;
/// SourceDocNo/ClearanceDocNo link to the originating receipt/payment and the bank
/// transfer that cleared it; DepositedAt/ClearedAt/BouncedAt are the lifecycle timestamps.
/// </summary>
public record PdcRowDto(Guid Id, string Direction, string Status, string PartyCode, string PartyName,
    string ChequeNo, string Bank, string ChequeDate, decimal Amount,
    string? SourceDocNo, string? ClearanceDocNo,
    string? DepositedAt, string? ClearedAt, string? BouncedAt,
    Guid? ClearanceDocId = null, Guid? SourceDocId = null, Guid? PartyId = null, string? EntryDate = null);
