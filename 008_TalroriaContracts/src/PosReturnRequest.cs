namespace Talroria.Contracts;

/// <summary>
/// POS return request. Carries a reason code, the manager credentials and an explicit
/// return action: RESTOCK (default) or DISCARD.
/// </summary>
public record PosReturnRequest(
    Guid ShiftId,
    List<PosSaleLine> Lines,
    List<PosPayment> Payments,
    string ReasonCode,
    string ManagerUsername,
    string ManagerPin,
    string ReturnAction = "RESTOCK",
    string? OriginalDocNo = null,
    string? ReasonText = null,
    string? ClientRef = null,
    string? Terminal = null);

/// <summary>POS cancel request (storno) of an original document. Carries the manager credentials.</summary>
public record PosCancelRequest(
    Guid ShiftId,
    string OriginalDocNo,
    string ReasonCode,
    string ManagerUsername,
    string ManagerPin,
    string? ReasonText = null,
    string? ClientRef = null,
    string? Terminal = null);
