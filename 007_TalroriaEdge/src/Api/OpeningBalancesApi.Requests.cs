/*
 * Declares the records for opening ledger and opening stock requests; each request holds a
 * nullable list of lines plus fiscal year, date and notes, and a private record carries per-year
 * stock lines grouped by a string key.
 */
using System.Text.Json;

namespace Talroria.Edge.Api;

/// <summary>
/// Opening-balance endpoints for go-live.
/// </summary>
internal static partial class OpeningBalancesApi
{

    /// <summary>
    /// Every member defaults to null, so a body may omit any field; the nullable flags keep an
    /// absent value distinct from false.
    /// </summary>
    public record OpeningFinancialRequest(
        List<OpeningLineRequest>? Lines = null, string? FiscalYear = null, string? Date = null, string? Notes = null,
        bool? Resume = null, bool? Preview = null, bool? Merge = null);

    /// <summary>
    /// Only ItemCode, WarehouseCode and Qty must be given; batch, expiry and serial details are
    /// optional.
    /// </summary>
    public record OpeningStockLineRequest(
        string ItemCode, string WarehouseCode, decimal Qty, string? UomCode = null, decimal? Rate = null,
        string? Remarks = null, string? BatchNo = null, string? ExpiryDate = null, List<string>? SerialNos = null);

    /// <summary>
    /// Unlike the financial request, this one has no Resume flag.
    /// </summary>
    public record OpeningStockRequest(
        List<OpeningStockLineRequest>? Lines = null, string? FiscalYear = null, string? Date = null, string? Notes = null,
        bool? Preview = null, bool? Merge = null);

    /// <summary>Internal (non-wire) resolved per-year prep for the stock flow.</summary>
    private sealed partial record StockPrep(
        string Year, Guid CompanyId, Guid UserId,
        List<IGrouping<string, OpeningStockLineRequest>> Groups, string? OpeningContra);
}
