/*
 * Immutable positional records that carry stock document lines and their headers.
 */
using Dapper;

namespace Talroria.Migrate.Sources.Selmetix;

public sealed record StockLine(long ProductId, decimal Qty, decimal Rate, decimal Amount, string Direction, long GodownId);

/// <summary>
/// Date is nullable, so a header can have no date.
/// </summary>
public sealed record StockDocHeader(long Id, string Kind, string VoucherNo, DateTime? Date, string Narration);
