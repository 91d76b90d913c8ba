using System;
using System.Collections.Generic;

namespace Talroria.Edge.Domain;

/// <summary>
/// The till side of the digest: receipts and takings, refunds, shifts
/// closed and the drawer's over/short amount.
/// </summary>
public sealed record DigestPos(
    int Receipts,
    decimal Takings,
    int Refunds,
    decimal RefundTotal,
    int ShiftsClosed,
    decimal OverShort);

/// <summary>A ranked row: a name and its value.</summary>
public sealed record DigestRank(string Name, decimal Value);

/// <summary>
/// One row of the branch comparison. <paramref name="Yesterday"/> may be null.
/// </summary>
public sealed record DigestBranch(string Name, decimal Net, decimal? Yesterday);

/// <summary>
/// The owner's morning brief: takings, comparisons, the money side,
/// then exceptions. Figures that could not be read are named in
/// <see cref="Unavailable"/>.
/// </summary>
public sealed record OwnerDigest(
    DateOnly Date,
    string Company,
    string? Currency,
    int Decimals,
    DigestSales Sales,
    DigestMoney Money,
    DigestOpenItems Receivables,
    DigestOpenItems Payables,
    DigestPos Pos,
    int? StockBelowReorder,
    int? OpenExceptions,
    decimal? ExceptionsAtStake,
    IReadOnlyList<DigestRank> TopItems,
    IReadOnlyList<DigestRank> TopSalesmen,
    IReadOnlyList<DigestBranch>? Branches,
    IReadOnlyList<string>? Unavailable);
