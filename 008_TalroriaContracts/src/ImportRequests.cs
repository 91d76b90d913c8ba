/*
 * Request records for import batches: a settings update carrying a row version, and chunked row
 * uploads where each row maps column names to cell text.
 */
namespace Talroria.Contracts;

public record UpdateImportBatchRequest(long RowVersion, string? CutoverDate = null, string? FiscalYearCode = null,
    string? DefaultPlateRegion = null, string? TargetWarehouseCode = null, bool? CurrencyConfirmed = null,
    bool? AcceptCountMismatch = null, string? Note = null);

public record ImportRowCells(int RowNo, IReadOnlyDictionary<string, string> Cells);

public record UploadImportRowsRequest(int ChunkNo, bool Replace, IReadOnlyList<ImportRowCells> Rows);
