/*
 * Immutable records describe an inbound invoice with its supplier identifiers and lines, plus
 * id-keyed supplier, unit and tax lookups carrying a name, factor or rate.
 */
using System.Data.Common;
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.AspNetCore.StaticFiles;
using Npgsql;
using Talroria.Contracts;

namespace Talroria.Edge.Api;

internal static partial class EInvoiceApi
{
  /// <summary>
  /// IssueDate stays a string, and InvoiceUuid may be null.
  /// </summary>
  private sealed record InboundInvoice(
    string InvoiceNo, Guid? InvoiceUuid, string IssueDate
  , string Currency
  , string SupplierLegalName, string SupplierTrn, string SupplierTin
  , List<InboundLine> Lines
  );

  /// <summary>
  /// Tax category and rate are held on each line.
  /// </summary>
  private sealed record InboundLine(
    int LineNo, string ItemCode, string Description, decimal Qty, string UnitCode
  , decimal Rate, string TaxCategoryCode, decimal TaxRate
  );

  private sealed record InboundSupplier(Guid Id, string Code, string Name);
  private sealed record InboundUom(Guid Id, decimal Factor);
  private sealed record InboundTax(Guid Id, decimal Rate);

  private sealed partial record GrnMatch(Guid SourceDocId, Guid SourceLineId);
}
