namespace Talroria.Contracts;

/// <summary>Body of an undo request for a post-dated cheque.</summary>
public record PdcUndoRequest(string? Reason = null);

/// <summary>Result of an undo request for a post-dated cheque.</summary>
public record PdcUndoResult(Guid Id, string Status, string UndoneDocNo);

/// <summary>One element of PdcBulkMarkRequest.Items.</summary>
public record PdcBulkMarkItem(Guid Id, string Mark);

/// <summary>Body of a bulk clear / bounce request for post-dated cheques.</summary>
public record PdcBulkMarkRequest(
    List<PdcBulkMarkItem> Items,
    string? Date = null,
    string? BankAccountCode = null,
    decimal? BankCharge = null,
    string? Notes = null);
