using System;
using System.Collections.Generic;

namespace Talroria.Contracts;

/// <summary>
/// Outcome of converting a queued supplier e-invoice into a purchase invoice draft.
/// <see cref="LineCount"/> is the number of invoice lines and <see cref="MatchedLineCount"/>
/// is how many of them were matched to an existing item.
/// </summary>
public record EInvoiceInboundImportResultDto(
    Guid QueueId,          // the queued e-invoice entry
    Guid DraftDocId,       // the created draft document
    string? DraftDocNo,    // the draft document's number
    string? SupplierCode,
    string? SupplierName,
    string? InvoiceNo,     // the e-invoice's own number
    Guid InvoiceUuid,      // the e-invoice's UUID
    int LineCount,         // total invoice lines
    int MatchedLineCount,  // lines matched to an existing item
    List<string> Warnings  // human-readable detail per unmatched or ambiguous line
);
