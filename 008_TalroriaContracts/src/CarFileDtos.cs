/*
 * Immutable records carry receipt, part and service rows, each tied to a visit by VisitId and
 * VisitNo; records compare by value.
 */
using System;
namespace Talroria.Contracts
{
    /// <summary>
    /// Date is kept as a string, and DocId, InvoiceId and Amount may be null.
    /// </summary>
    public sealed record CarFileReceiptDto(
      Guid? DocId,
      string DocType,
      string DocNo,
      string Date,
      string Kind,
      Guid? InvoiceId,
      string InvoiceNo,
      Guid VisitId,
      string VisitNo,
      decimal? Amount,
      string Mode
    );

    /// <summary>
    /// Invoiced and issued quantities are held apart, so they can differ.
    /// </summary>
    public sealed record CarFilePartDto(
      Guid VisitId,
      string VisitNo,
      Guid ItemId,
      string ItemCode,
      string ItemName,
      string Uom,
      decimal QtyInvoiced,
      decimal QtyIssued,
      decimal? Price,
      decimal? Cost
    );

    public sealed record CarFileServiceDto(
      Guid VisitId,
      string VisitNo,
      string DocNo,
      string ItemCode,
      string Description,
      decimal Qty,
      string Uom,
      decimal? SoldHours,
      decimal? Price,
      string Technicians,
      string State
    );
}
