using System.Collections.Generic;

namespace Talroria.Edge.Api
{
    /// <summary>One day's shift outcomes. Pure: no database access.</summary>
    public sealed record PosOverShortDay(string Date, int Shifts, decimal OverShort);

    /// <summary>One manual cash-movement reason: occurrences and net amount.</summary>
    public sealed record PosMovementReason(string Reason, int Movements, decimal Amount);

    /// <summary>
    /// Cash-control outcomes derived from the cash shifts. Pure: no database
    /// access.
    /// </summary>
    public sealed record PosCashControl(
        int ShiftsClosed,
        int ShortShifts,
        int OverShifts,
        decimal OverShortNet,
        decimal ShortTotal,
        decimal OverTotal,
        IReadOnlyList<PosShiftRow> Shifts,
        IReadOnlyList<PosOverShortDay> ByDay,
        decimal PaidIn,
        int PaidInCount,
        decimal PaidOut,
        int PaidOutCount,
        int PaidOutApproved,
        IReadOnlyList<PosMovementReason> PaidOutReasons);
}
