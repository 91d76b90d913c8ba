using Dapper;
using Npgsql;
using Sched = Talroria.Edge.Domain.ServiceContractSchedule;

namespace Talroria.Edge.Api;

public static partial class ServiceContractsApi
{
    // ── service line writes ─────────────────────────────────────────────

    /// <summary>The service line writes of one contract change, all on the same connection and transaction.</summary>
    private sealed partial class ServiceLineEdit
    {
        /// <summary>Inserts a new service line with the given line number and effective window; returns its id.</summary>
        internal async Task<Guid> InsertLineAsync(ServiceValues s, int no, DateOnly? from, DateOnly? to = null)
        {
            // The JSON values are cast to jsonb in SQL, so they must be valid JSON text or null.
            var newId = await conn.ExecuteScalarAsync<Guid>(new CommandDefinition(
                "INSERT INTO sc_contract_service (company_id, contract_id, line_no, site_id, item_id, description, freq_kind, interval_n, weekdays, month_day, custom_dates,\r\n  visit_time, duration_minutes, team_id, monthly_fee, visit_rate, checklist, is_active, bill_basis, effective_from, effective_to, updated_by)\r\nVALUES (@C, @K, @No, @SiteId, @ItemId, @Description, @FreqKind, @IntervalN, @Weekdays, @MonthDay, @Custom::jsonb, @Time, @Duration, @TeamId, @MonthlyFee, @VisitRate,\r\n  @Checklist::jsonb, @IsActive, @Basis, @From, @To, @U) RETURNING id",
                new
                {
                    C = companyId, K = contractId, No = no, s.SiteId, s.ItemId, s.Description, s.FreqKind, s.IntervalN, s.Weekdays, s.MonthDay,
                    Custom = s.CustomDatesJson, Time = s.VisitTime, s.Duration, s.TeamId, s.MonthlyFee, s.VisitRate, Checklist = s.ChecklistJson,
                    s.IsActive, Basis = s.BillBasis, From = from, To = to, U = userId,
                },
                tx, cancellationToken: ct));
            return newId;
        }

        /// <summary>Refuses (422 UNBILLED_VISITS) when the line has done but unbilled visits after the change date.</summary>
        internal async Task EnsureNoUnbilledAfterAsync(ExistingLine x)
        {
            // Only this one line's id is checked, so visits on other lines of the contract never
            // block it.
            var orphans = await DoneUnbilledAfterAsync(conn, tx, contractId, new[] { x.Id }, d, ct);
            if (orphans.Count > 0)
                throw new ScWriteRefused(422, "UNBILLED_VISITS", string.Concat($"Service {x.LineNo} ({x.Description}): ", OrphanMessage(orphans, "a change date")));
        }

        /// <summary>Ends the line on the day before the change date (optionally renumbering it); refuses if it changed meanwhile.</summary>
        internal async Task EndLineAsync(ExistingLine x, int? no)
        {
            // The effective_to match is an optimistic check: if another edit changed or deleted
            // the line since it was read, no row updates. IS NOT DISTINCT FROM makes a null
            // (open-ended) end date compare equal to null.
            var n = await conn.ExecuteAsync(new CommandDefinition(
                "UPDATE sc_contract_service SET effective_to = @To, line_no = COALESCE(@No, line_no), updated_by = @U\r\nWHERE id = @Id AND NOT is_deleted AND effective_to IS NOT DISTINCT FROM @Was",
                new { x.Id, To = dayBefore, No = no, Was = x.EffectiveTo, U = userId },
                tx, cancellationToken: ct));
            // Zero rows means the line no longer matches what was read, so the whole change is
            // refused rather than applied over someone else's edit.
            if (n == 0)
                throw new ScWriteRefused(409, "CHANGED_MEANWHILE", "The service lines were changed by someone else meanwhile. Open the contract again and repeat your change.");
            ended++;
        }

        /// <summary>Deletes the line; refused when it already has work done or invoiced, or was billed past its start.</summary>
        internal async Task RemoveLineAsync(ExistingLine x)
        {
            // Unbilled done visits after the change date are checked first so that case gets its
            // own UNBILLED_VISITS refusal instead of LINE_HAS_WORK.
            await EnsureNoUnbilledAfterAsync(x);
            var hasWork = await conn.ExecuteScalarAsync<bool>(new CommandDefinition(
                "SELECT EXISTS (SELECT 1 FROM sc_visit WHERE service_id = @Id AND NOT is_deleted AND (billing_id IS NOT NULL OR status IN ('DONE','IN_PROGRESS','MISSED')))",
                new { x.Id },
                tx, cancellationToken: ct));
            // A billing period reaching the line's start counts as work even without visits, since
            // that span is already invoiced.
            if (hasWork || (lastBilledTo is { } billedTo && billedTo >= StartOf(x)))
                throw new ScWriteRefused(422, "LINE_HAS_WORK", $"Service {x.LineNo} ({x.Description}) started on {Dmy(StartOf(x))} and already has work done or invoiced. It can only be taken off from a date after {Dmy(StartOf(x))}.");

            // Removal is a soft delete guarded by the same effective_to check as ending, so a
            // concurrent edit is caught here too.
            var n = await conn.ExecuteAsync(new CommandDefinition(
                "UPDATE sc_contract_service SET is_deleted = true, updated_by = @U WHERE id = @Id AND NOT is_deleted AND effective_to IS NOT DISTINCT FROM @Was",
                new { x.Id, Was = x.EffectiveTo, U = userId },
                tx, cancellationToken: ct));
            if (n == 0)
                throw new ScWriteRefused(409, "CHANGED_MEANWHILE", "The service lines were changed by someone else meanwhile. Open the contract again and repeat your change.");
        }

        /// <summary>True for a line that is neither closed nor in the keep list.</summary>
        internal bool IsDropped(ExistingLine x)
        {
            // Closed lines are never dropped even when missing from the keep list.
            return !IsClosed(x) && !keep.Contains(x.Id);
        }
    }

    /// <summary>Matches billing rows and periods on the end date of one row.</summary>
    private sealed class BillRowMatch
    {
        public (string, Guid, string, DateOnly, DateOnly, string, string, string, int?, string, bool, string, bool, int, decimal, string) row;

        internal bool EndsAtRowEnd((string, DateOnly, DateOnly) b)
        {
            // Item3 of the billing tuple is its end date; Item5 of the row is the row's end date.
            return b.Item3 == row.Item5;
        }

        internal bool IsClippedAtRowEnd(Sched.BillPeriod p)
        {
            // Matches only a period cut short at the row's end, not one ending there naturally.
            return p.To == row.Item5 && p.Clipped;
        }
    }
}
