/*
 * Immutable records that carry money and workshop figures as plain values. Nullable decimals let
 * an amount be absent instead of zero, and DigestWorkshop nests DigestCar entries for its late
 * cars.
 */
namespace Talroria.Contracts;

using System.Collections.Generic;

/// <summary>
/// ExpensesPaid defaults to null, so callers may leave it out when constructing.
/// </summary>
public sealed record DigestMoney(
    decimal? InvoicedNet,
    decimal? InvoicedVat,
    decimal? InvoicedTotal,
    decimal? CollectedTotal,
    IReadOnlyList<DigestAmountByMode> CollectedByMode,
    decimal? Refunds,
    int RefundCount,
    decimal? OutstandingAdded,
    decimal? OutstandingCollected,
    decimal? CashShortOver,
    int DayCloses,
    bool DayClosed,
    decimal? ExpensesPaid = null
);

public sealed record DigestCar(
    string Plate,
    string DocNo,
    string? Customer,
    int Days
);

/// <summary>
/// LateCount and LateCars are separate fields, and no code here keeps them equal.
/// </summary>
public sealed record DigestWorkshop(
    int CarsIn,
    int CarsOut,
    int Wip,
    int WorkDoneNotInvoicedJobs,
    decimal? WorkDoneNotInvoicedAmount,
    int LateCount,
    IReadOnlyList<DigestCar> LateCars,
    int Comebacks,
    int ApprovalsWaiting,
    int ApprovalsAnswered,
    decimal? AvgTurnaroundDays
);
