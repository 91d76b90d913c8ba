using System;
using System.Collections.Generic;

namespace Talroria.Edge.Domain.Garage
{
    // The garage dashboard status strip, one query for the workshop's
    // at-a-glance. An open card is an open repair card (completed and
    // deleted are the archive); "awaiting" is work waiting for approval.
    // Awaiting value is the quoted amount.
    public sealed record GarageDashboard(
        IReadOnlyList<DashboardTile> Tiles,
        int InGarageCount,
        IReadOnlyList<(string Segment, int Count)> Segments,
        int JobsIn,
        int JobsOut,
        DayMoney Today,               // the shop day
        int AwaitingJobs,
        decimal AwaitingQuoted,
        decimal WipValue,
        decimal? AvgDaysInGarage,     // mean age of open cards; null if none
        // The operating board - open cards with an operational status, but
        // bounded: the attention counts run over the whole board even when
        // the table is capped.
        IReadOnlyList<JobBoardRow> BoardRows,
        int BoardTotal,
        int BoardOverdue,
        int BoardDueToday,
        // Jobs completed but not yet invoiced - Finance's work queue;
        // NotInvoicedOldest is the worst-first detail.
        NotInvoicedSummary NotInvoiced,
        IReadOnlyList<NotInvoicedItem> NotInvoicedOldest,
        // Per completed card, the sale against its recorded cost.
        IReadOnlyList<DashboardPnl> JobPnl,
        IReadOnlyList<InsurerAgeingSummary> Insurance,
        int OpenClaims,
        IReadOnlyDictionary<Guid, int> ClaimsByInsurer,
        ExtrasVariance Extras,
        DashboardReleased Released,
        bool Truncated,
        int ForeignDocuments,
        // ---------------------------------------------------------------
        // Appended after the original constructor order - from here down,
        // optional parameters with defaults only.
        // ---------------------------------------------------------------
        // The late cars (date promised and past it) and the cars scheduled
        // but not yet confirmed.
        IReadOnlyList<JobBoardRow>? LateCars = null,
        IReadOnlyList<JobBoardRow>? WaitingAnswer = null,
        DayMoney? Yesterday = null)
    {
        /// <summary>
        /// Each explicit property takes the place of the one the compiler would generate for its
        /// positional parameter, with the same get/init shape, so Deconstruct, equality and
        /// with-expressions behave as they would for a plain positional record.
        /// </summary>
        public IReadOnlyList<DashboardTile> Tiles { get; init; } = Tiles;
        public int InGarageCount { get; init; } = InGarageCount;
        public IReadOnlyList<(string Segment, int Count)> Segments { get; init; } = Segments;
        public int JobsIn { get; init; } = JobsIn;
        public int JobsOut { get; init; } = JobsOut;
        public DayMoney Today { get; init; } = Today;
        public int AwaitingJobs { get; init; } = AwaitingJobs;
        public decimal AwaitingQuoted { get; init; } = AwaitingQuoted;
        public decimal WipValue { get; init; } = WipValue;
        /// <summary>
        /// A null here means there were no open cards, which is different from an average of zero
        /// days.
        /// </summary>
        public decimal? AvgDaysInGarage { get; init; } = AvgDaysInGarage;
        /// <summary>
        /// This list can hold fewer rows than BoardTotal. For example, with 40 cards on the board
        /// and a capped table of 25, BoardTotal is 40, while BoardOverdue and BoardDueToday still
        /// count across all 40.
        /// </summary>
        public IReadOnlyList<JobBoardRow> BoardRows { get; init; } = BoardRows;
        public int BoardTotal { get; init; } = BoardTotal;
        public int BoardOverdue { get; init; } = BoardOverdue;
        public int BoardDueToday { get; init; } = BoardDueToday;
        public NotInvoicedSummary NotInvoiced { get; init; } = NotInvoiced;
        /// <summary>
        /// The worst-first order is up to whoever builds this list; the record does not sort it.
        /// </summary>
        public IReadOnlyList<NotInvoicedItem> NotInvoicedOldest { get; init; } = NotInvoicedOldest;
        public IReadOnlyList<DashboardPnl> JobPnl { get; init; } = JobPnl;
        public IReadOnlyList<InsurerAgeingSummary> Insurance { get; init; } = Insurance;
        public int OpenClaims { get; init; } = OpenClaims;
        /// <summary>
        /// The sum of these counts is not checked against OpenClaims.
        /// </summary>
        public IReadOnlyDictionary<Guid, int> ClaimsByInsurer { get; init; } = ClaimsByInsurer;
        public ExtrasVariance Extras { get; init; } = Extras;
        public DashboardReleased Released { get; init; } = Released;
        public bool Truncated { get; init; } = Truncated;
        public int ForeignDocuments { get; init; } = ForeignDocuments;
        /// <summary>
        /// LateCars and WaitingAnswer default to null so that callers written against the older
        /// constructor order still compile. Read null as "not supplied" rather than as an empty
        /// list, and guard against it before enumerating.
        /// </summary>
        public IReadOnlyList<JobBoardRow>? LateCars { get; init; } = LateCars;
        public IReadOnlyList<JobBoardRow>? WaitingAnswer { get; init; } = WaitingAnswer;
        // Yesterday as a comparable cell beside Today; null when not supplied.
        public DayMoney? Yesterday { get; init; } = Yesterday;
    }
}
