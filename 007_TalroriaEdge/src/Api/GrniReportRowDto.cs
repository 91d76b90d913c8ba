/*
 * One row of the GRNI report as the API returns it. The endpoint fills each row from a loaded open
 * item, derives Status from Kind, and sends Date as text.
 */
using System.Text.Json;
using Microsoft.AspNetCore.Http.HttpResults;
using Talroria.Edge.Domain;

namespace Talroria.Edge.Api;

public record GrniReportRowDto(
    string Kind,
    string Status,
    Guid DocId,
    string DocType,
    string DocNo,
    string Date,
    int AgeDays,
    string SupplierCode,
    string SupplierName,
    string BranchCode,
    int LineNo,
    string ItemCode,
    string ItemName,
    string? WarehouseCode,
    decimal ReceivedQty,
    decimal InvoicedQty,
    decimal PendingQty,
    decimal PendingValue,
    decimal NotAccruedValue);
