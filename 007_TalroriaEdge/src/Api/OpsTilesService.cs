/*
 * Immutable result shapes for operations tiles: a reporting period with its prior comparison
 * window, notices of unavailable sections, inventory trend points, shrinkage totals with a
 * per-reason breakdown, and stock batches with expiry dates.
 */
using Dapper; using Npgsql; using Microsoft.Extensions.Logging;

namespace Talroria.Edge.Api;

// ============================================================================
// Operations Tiles. Bespoke surfaces: trends, shrinkage, batches.
// ============================================================================
public sealed record OpsPeriod(string From, string To, int Days, string PriorFrom, string PriorTo);
public sealed record OpsUnavailable(string Section, string Reason);
public sealed record InvTrendPoint(string Date, decimal Value);
public sealed record InvShrinkReason(string Reason, decimal NetLoss, decimal Units, int Documents);
/// <summary>
/// Per-reason rows nest under the overall total; the prior loss and change percentage may be
/// absent.
/// </summary>
public sealed record InvShrinkage(decimal NetLoss, decimal? PriorNetLoss, decimal? ChangePct, int Documents, IReadOnlyList<InvShrinkReason> ByReason);
public sealed record InvBatch(Guid ItemId, string? Code, string? Name, string? Batch, string? Expiry, int DaysToExpiry, decimal Qty, decimal Value);
