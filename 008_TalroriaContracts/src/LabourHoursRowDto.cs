using System;

namespace Talroria.Contracts;

/// <summary>One row of the <c>v_labour_hours_by_technician</c> family
/// of read-only views, surfaced by
/// <c>GET /analytics/labour-hours</c>. The analytics view exposes a
/// single "clocked vs available" picture from three lenses — by person,
/// by day, and by job — selected server-side via the <c>view</c> query
/// parameter.
///
/// <para><b>Field semantics</b> (see <c>schemas/views.sql</c>):</para>
///
/// <list type="bullet">
///   <item><c>View</c>             — <c>"by_person"</c> | <c>"by_day"</c> | <c>"by_job"</c>.
///   Which lens the row came from. Makes the single command-centre KPI
///   switch purely a display concern: the caller just swaps the
///   <c>view</c> query parameter.</item>
///   <item><c>Day</c>              — business day in <c>yyyy-MM-dd</c>.
///   For <c>by_person</c> and <c>by_day</c> this is the bucket the row is
///   grouped on (<c>day_completed</c>). For <c>by_job</c> it is the day
///   the form completed. Returned as a string for the same reason
///   <c>CompletedOn</c> is: JSON has no date type and the wire contract
///   is already string-typed.</item>
///   <item><c>TechnicianId</c>     — <c>null</c> means the form didn't
///   resolve to a known technician and the row is unattributed.</item>
///   <item><c>TechnicianName</c>   — TechMate's worker name.</item>
///   <item><c>JobId</c> / <c>DocType</c> / <c>DocNo</c> / <c>Plate</c> /
///   <c>Bay</c> / <c>CompletedOn</c> — only populated on the
///   <c>by_job</c> view; <c>null</c> / <c>""</c> on the aggregate
///   <c>by_person</c> and <c>by_day</c> views. <c>CompletedOn</c> in
///   particular is <c>""</c> (not <c>null</c>) on those aggregate views,
///   matching the <c>n/a</c> convention already used so a grid cell never
///   displays the literal word "null".</item>
///   <item><c>ClockedHours</c> / <c>PlannedHours</c> / <c>SoldHours</c> —
///   decimal hours; zero when a side is absent.</item>
///   <item><c>EfficiencyPct</c>    — <c>PlannedHours / ClockedHours × 100</c>,
///   <c>null</c> when <c>ClockedHours = 0</c>.</item>
///   <item><c>PresentHours</c>     — decimal hours the technician was
///   physically on site in the window, from TechMate's attendance
///   module (<c>Attendances.WorkingPeriodHours</c>); zero when there
///   were no resolvable attendance rows.</item>
///   <item><c>UtilisationPct</c>   — <c>ClockedHours / PresentHours × 100</c>,
///   <c>null</c> when <c>PresentHours = 0</c>. The division the
///   analytics view's existing <c>efficiency_pct</c> deliberately
///   leaves unanswered (that ratio compares one job's clocked time to
///   its own sold time, a different question): how busy a technician
///   was while they were present. Can legitimately exceed 100 when
///   attendance rows overlap across the window before deduplication.</item>
///   <item><c>Jobs</c>             — CCC form count; populated on the
///   aggregate views, <c>0</c> on the <c>by_job</c> view where it would
///   always be 1.</item>
///   <item><c>LabourCost</c> / <c>CostBasis</c> — the £ cost of the
///   <c>ClockedHours</c> above. Talroria has no stored pay rate of its
///   own, so <c>LabourCost</c> is <c>null</c> until a rate is readable:
///   <c>CostBasis = "wage_rate"</c> when a per-technician wage rate is
///   configured (per-technician orgs only — the <c>by_job</c> view has
///   no technician to rate), <c>CostBasis = "labour_rate"</c> when the
///   garage's standard chargeable labour rate stands in for a
///   per-technician rate that isn't configured (per-technician orgs
///   only), or <c>CostBasis = "oorate"</c> for non-per-technician orgs
///   (day-rate garages), where the garage's ChargeableRate is used
///   instead and per-job matching is naturally impossible. A resolved
///   basis with zero clocked hours gives a resolved £0, never
///   <c>null</c>. The cost figure used is the one current when the
///   wage rate or standard rate is read, not necessarily the one in
///   effect when each clocked hour was actually worked if it has
///   changed since — historical wage-rate timelines aren't tracked.
///   </item>
///   <item><c>LabourRevenue</c> / <c>RevenuePerHour</c> — the revenue
///   side of the command-centre KPI. <c>LabourRevenue</c> is TechMate's
///   own sold <c>CoTime.HourlyCharge × Qty</c> for the matched lines
///   (the exact list-price figure the per-row technician/day/job
///   profitability drill-behind and the wall-tv efficiency panel
///   already use, byte-identical) — not <c>PlannedHours ×</c> a
///   subsidiary rate. <c>RevenuePerHour</c> is
///   <c>LabourRevenue / ClockedHours</c>, <c>null</c> when there are no
///   clocked hours; a resolved figure with zero matched labour revenue
///   is <c>0.00</c>, never <c>null</c>. Both are <c>null</c> when the
///   database is disabled or unreachable — independent of whether cost
///   resolved, since the two come from disjoint tables (SA_Debtrans vs
///   the rates table).</item>
/// </list>
/// </summary>
public sealed record LabourHoursRowDto(
    string View,
    string Day,
    Guid? TechnicianId,
    string TechnicianName,
    Guid? JobId,
    string DocType,
    string DocNo,
    string Plate,
    string Bay,
    string CompletedOn,
    decimal ClockedHours,
    decimal PlannedHours,
    decimal SoldHours,
    decimal? EfficiencyPct,
    decimal PresentHours,
    decimal? UtilisationPct,
    int Jobs,
    decimal? LabourCost,
    string CostBasis,
    decimal? LabourRevenue,
    decimal? RevenuePerHour);
