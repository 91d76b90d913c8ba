/*
 * Immutable records that carry point-of-sale reporting data: per-cashier activity and shift
 * figures, tender amounts with shares, audit event counts with values, and closed shift results.
 */
using System;

namespace Talroria.Edge.Api;

/// <summary>
/// UserId is nullable, so a cashier row can be built with no user id.
/// </summary>
public sealed record PosCashierRow(Guid? UserId, string Name, int Receipts, decimal Takings,
    decimal AvgTicket, int Refunds, decimal RefundValue, int Cancellations, int Voids,
    int Discounts, int PriceOverrides, decimal EventsPer100, int ShiftsClosed,
    int ShortShifts, decimal OverShort);
public sealed record PosTender(string Mode, decimal Amount, decimal SharePct);
public sealed record PosAudit(int Refunds, decimal RefundValue, int Cancellations,
    decimal CancelledValue, int Voids, decimal VoidedValue, int Discounts,
    int PriceOverrides, int Reprints);
public sealed record PosShiftRow(Guid ShiftId, string Terminal, string Cashier,
    string ClosedOn, decimal OverShort);
