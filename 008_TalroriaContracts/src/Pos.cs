/*
 * Declares immutable positional records for point-of-sale exchanges, receipt reprints and receipt
 * sharing; the exchange request carries the lines and payments for both the return and the new
 * sale in one request, with manager credentials and a client reference.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Talroria.Contracts;

// ----- Exchange -----
public record PosExchangeRequest(
    Guid ShiftId, string OriginalDocNo,
    List<PosSaleLine> ReturnLines, List<PosSaleLine> NewLines,
    List<PosPayment> ReturnPayments, List<PosPayment> SalePayments,
    string ReasonCode, string ManagerUsername, string ManagerPin, string ClientRef,
    string ReturnAction = "RESTOCK", string? ReasonText = null, string? Terminal = null,
    string? PartyCode = null, string? CustomerName = null);

/// <summary>
/// Return and Sale each hold a full sale result; Net and Settlement are stored as given, never
/// computed here.
/// </summary>
public record PosExchangeResult(PosSaleResult Return, PosSaleResult Sale, decimal Net, string Settlement);

// ----- Reprint -----
public record PosReprintRequest(string Reason, string? Terminal = null);
/// <summary>
/// At is carried as a string, so its format is set by whoever builds the result.
/// </summary>
public record PosReprintResult(string DocNo, int ReprintNo, string At);

// ----- Receipt e-share -----
public record PosReceiptShareDto(Guid DocId, string DocNo, string? Subject, string? Text,
    string? Phone, string? Email, string? PdfPath);
