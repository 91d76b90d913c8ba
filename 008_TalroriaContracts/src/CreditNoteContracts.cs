namespace Talroria.Contracts;

/// <summary>Request to raise a credit note against an invoice.</summary>
public record CreditNoteRequest(
    List<CreditNoteLineRequest> Lines,
    bool? WholeInvoice,
    string ReasonCode,
    string ReasonText,
    string Choice,
    string? ModeCode = null,
    string? Ref = null,
    bool? ReturnParts = null,
    bool? Preview = null,
    string? IdempotencyKey = null);

/// <summary>Outcome of a credit note request or preview.</summary>
public record CreditNoteResult(
    bool Preview,
    Guid? DocId,
    string? DocNo,
    string? Choice,
    decimal? Credit,
    decimal? Vat,
    decimal? PaidOut,
    decimal? ReducesInvoice,
    decimal? KeptAsCredit,
    bool PartsReturned,
    bool NeedsApproval,
    string? Message);
