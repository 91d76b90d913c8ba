using System.Collections.Generic;

namespace Talroria.Contracts;

/// <summary>Everything one Dashboard page load needs, in a single payload, so the page renders
/// from one image and one round trip. Every figure here is a computation, stamped with
/// <see cref="AsAt"/> and <see cref="Today"/> so the screen states which moment it was drawn from.
///
/// Two periods are deliberately kept apart. <see cref="InGarageCount"/> is a <b>snapshot</b>: whatever
/// is in the work lane right now, whatever its age. Every throughput number — the KPIs, wrench time,
/// the releases — is a <b>period</b> figure, <see cref="From"/> through <see cref="Today"/>.</summary>
public sealed record GarageDashboardDto(
 /// <summary>The same instant in two spellings: <c>AsAt</c> is the UTC moment that supplied the now,
 /// <c>Today</c> the tenant business day.</summary>
 string AsAt,
 string Today,

 /// <summary>First day of the throughput period.</summary>
 string From,

 /// <summary>On the tiles that carry money: SEK / EUR / …, from the tenant.</summary>
 string Currency,

 /// <summary>The branch this view is of.</summary>
 string BranchCode,

 /// <summary>Who revenue and the job P&amp;L are attributed to by default.</summary>
 string Payer,

 /// <summary>Money figures are not shown to this account.</summary>
 bool AmountsHidden,

 /// <summary>Supplier purchase prices are not shown to this account.</summary>
 bool CostHidden,

 /// <summary>An insurance breakdown section has something to say in this scope.</summary>
 bool InsuranceAvailable,

 /// <summary>A physical time clock exists somewhere in the tenant.</summary>
 bool ClockAvailable,

 /// <summary>The top strip, in a fixed order.</summary>
 IReadOnlyList<DashboardTileDto> Tiles,

 /// <summary>Cars physically in the work lane now — a <b>snapshot</b>, any age.</summary>
 int InGarageCount,

 /// <summary>The cars in the garage by current stage, for the proportion bar.</summary>
 IReadOnlyList<DashboardSegmentDto> InGarageSegments,

 // — row 2

 DashboardKpisDto Kpis,
 DashboardBoardDto Board,
 DashboardAgeingDto NotInvoiced,
 DashboardProductivityDto Productivity,

 /// <summary>This period's jobs, job by job.</summary>
 IReadOnlyList<DashboardJobPnlDto> JobPnl,

 // — row 3

 DashboardInsuranceDto Insurance,
 DashboardExtrasDto Extras,
 DashboardReleasedDto Released,

 /// <summary>Warnings worth a sentence, each a carried reason.</summary>
 IReadOnlyList<string> Notes,

 // — row 4

 /// <summary>Job cards on the board right now.</summary>
 DashboardOverviewDto Overview = null,

 /// <summary>Cars that have been held longer than their booked estimate.</summary>
 IReadOnlyList<DashboardLateCarDto> LateCars = null,

 /// <summary>Cars waiting on a customer answer, with its age.</summary>
 IReadOnlyList<DashboardWaitingCarDto> WaitingAnswer = null,

 DashboardYesterdayDto Yesterday = null,

 /// <summary>Stock warnings, each row carrying its own reason.</summary>
 IReadOnlyList<DashboardStockWarningDto> StockWarnings = null,

 /// <summary>Comebacks counted this month; zero when not supplied.</summary>
 int ComebacksThisMonth = 0,

 /// <summary>Number of jobs in scope with at least one problem; zero when not supplied.</summary>
 int JobsWithProblems = 0);
