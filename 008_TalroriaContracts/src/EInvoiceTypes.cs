namespace Talroria.Contracts;

/// <summary>One row of the e-invoicing status list (an outgoing document).</summary>
/// <param name="QueueId">Present (+ State/ErrorText) whenever the doc is in the queue, in any state; null = not queued yet.</param>
public record EInvoiceInvoiceRowDto(
    Guid DocId,
    string DocNo,
    string DocType,
    string DocDate,
    string Party,
    decimal Total,
    string Currency,
    string State,
    List<string> Problems,
    Guid? QueueId,
    string ErrorText);

/// <summary>The status list plus the four status counts (Draft/Ready/Sent/Rejected) + <see cref="NotRequired"/>
/// (queued but legally not needed).</summary>
public record EInvoiceInvoiceListDto(List<EInvoiceInvoiceRowDto> Rows, int Draft, int Ready, int Sent, int Rejected, int NotRequired = 0);

/// <summary>The e-invoicing readiness for a company: checks, the progress counts and
/// the provider state — so the client can show the progress bar, the gate checklist and the normal page state with one fetch.</summary>
/// <param name="NotRequired">Queued invoices whose type legally needs no e-invoice (stale queue rows) — counted, not scored.</param>
public record EInvoiceReadinessDto(
    List<EInvoiceCheckDto> Checks,
    int DoneCount,
    int TotalCount,
    string ProviderName,
    bool ProviderChosen,
    int Draft,
    int Ready,
    int Sent,
    int Rejected,
    bool CanSend,
    string Banner,
    string DeadlineNote,
    string DeadlineStatus,
    int NotRequired = 0);
