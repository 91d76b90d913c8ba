/*
 * Immutable inventory records: raw per-item facts, a report row whose optional figures can be
 * null, and a bucket pairing an item count with a value.
 */
namespace Talroria.Edge.Domain;

public sealed record InvItemFact(
  Guid Id, string Code, string Name, string? Category,
  decimal? ReorderLevel, decimal? MaxStock,
  decimal Qty,
  decimal Value,
  decimal OpenValue,
  decimal ConsQty,
  decimal ConsValue,
  decimal SalesRevenue,
  int? DaysSinceLastOut,
  int? DaysSinceFirstIn);

/// <summary>
/// ConsumptionValue, DaysOfCover, DaysIdle, Amount, Abc and Note are nullable, so a row can be
/// built without them.
/// </summary>
public sealed record InvRow(
  Guid ItemId, string Code, string Name, string? Category,
  decimal Qty, decimal Value,
  decimal? ConsumptionValue, decimal? DaysOfCover,
  int? DaysIdle,
  decimal? ReorderLevel, decimal? MaxStock,
  decimal? Amount, string? Abc, string? Note);

public sealed record InvBucket(int Items, decimal Value);
