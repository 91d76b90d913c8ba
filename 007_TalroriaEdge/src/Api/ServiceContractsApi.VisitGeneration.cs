/*
 * Regenerates a contract's planned visits from its service patterns inside the caller's connection
 * and transaction. It reads the contract, locks it, and loads its non-deleted services and the
 * company calendar settings. Then, for each service, it computes the wanted dates and soft-deletes
 * the future planned pattern visits that fall outside them. It then inserts the missing ones with
 * contract-wide sequential visit numbers. A module initializer registers the DateOnly and TimeOnly
 * Dapper handlers these queries depend on.
 */
using Dapper;
using Npgsql;
using Talroria.Edge.Auth;
using Talroria.Edge.Data;
using Talroria.Edge.Domain;

namespace Talroria.Edge.Api;

/// <summary>Szerződéses karbantartás: szerződés + szolgáltatás CRUD, KT-minták, vizit lista, előállítás.</summary>
public static partial class ServiceContractsApi
{
    // ── generálás ────────────────────────────────────────────────────────────

    private static async Task<(int Added, int Removed)> GenerateVisitsAsync(
        NpgsqlConnection conn, NpgsqlTransaction tx, Guid companyId, Guid contractId,
        DateOnly fromDate, Guid userId, CancellationToken ct)
    {
        // Dapper's QuerySingleAsync throws unless exactly one contract row matches, so an unknown
        // id aborts the whole generation.
        var c = await conn.QuerySingleAsync<(Guid Party, Guid? Branch, DateOnly Start, DateOnly End, Guid? Team)>(
            new CommandDefinition("SELECT party_id, branch_id, start_date, end_date, team_id FROM sc_contract WHERE id = @Id",
                new { Id = contractId }, tx, cancellationToken: ct));
        // The transaction-scoped advisory lock, hashed from the contract id, serialises concurrent
        // generations for the same contract until commit or rollback, so two runs cannot both read
        // the same max visit_no.
        await conn.ExecuteAsync(new CommandDefinition(
            "SELECT pg_advisory_xact_lock(hashtext('sc_visit:' || @K::text))", new { K = contractId }, tx, cancellationToken: ct));
        // Regeneration never reaches before the contract start, even when an earlier fromDate is
        // passed in.
        var from = fromDate < c.Start ? c.Start : fromDate;

        var services = (await conn.QueryAsync<(Guid Id, Guid? Site, string Kind, int Interval, string Weekdays, int? MonthDay, string Custom, TimeOnly? Time, int Dur, Guid? Team, bool Active, DateOnly? EFrom, DateOnly? ETo)>(
            new CommandDefinition("""
SELECT id, site_id, freq_kind, interval_n, weekdays, month_day, custom_dates::text, visit_time, duration_minutes, team_id, is_active, effective_from, effective_to
FROM sc_contract_service WHERE contract_id = @Id AND NOT is_deleted
""",
                new { Id = contractId }, tx, cancellationToken: ct))).ToList();

        // This is the highest visit number already used by the contract, so new visits continue
        // after it; it is 0 when none exist.
        var nextNo = await conn.ExecuteScalarAsync<int>(new CommandDefinition(
            "SELECT COALESCE(max(visit_no), 0) FROM sc_visit WHERE contract_id = @Id",
            new { Id = contractId }, tx, cancellationToken: ct));

        var settings = await LoadSettingsAsync(conn, companyId, ct, tx);
        var (workDays, holidays, holidayRule) = CalendarOf(settings);

        int added = 0, removed = 0;
        foreach (var s in services)
        {
            // a kívül maradó, JÖVŐBELI mintaszerű vizitek eltakarítása
            List<DateOnly> wanted = [];
            // The window is the overlap of the service's effective range with the span from `from`
            // to the contract end.
            var wFrom = s.EFrom is { } ef && ef > from ? ef : from;
            var wTo = s.ETo is { } et && et < c.End ? et : c.End;
            // For an inactive or ON_CALL service, or an empty window, wanted stays empty, so the
            // update below removes all its future planned pattern visits.
            if (s.Active && s.Kind != "ON_CALL" && wFrom <= wTo)
            {
                // Custom date strings that fail to parse are silently dropped.
                var custom = JsonStrings(s.Custom).Select(x => TryDate(x, out var d) ? (DateOnly?)d : null).Where(d => d.HasValue).Select(d => d!.Value).ToList();
                wanted = ServiceContractSchedule.VisitDates(s.Kind, s.Interval, s.Weekdays, s.MonthDay, custom, c.Start, wFrom, wTo);
                wanted = ServiceContractSchedule.ApplyCalendar(wanted, s.Kind, workDays, holidays, holidayRule, wTo);
            }
            // Only PLANNED pattern visits from `from` onward are soft-deleted, so manual,
            // completed and past visits survive; with an empty Keep array, `<> ALL` is true for
            // every row.
            removed += await conn.ExecuteAsync(new CommandDefinition("""
UPDATE sc_visit SET is_deleted = true, updated_by = @U
WHERE service_id = @S AND NOT is_deleted AND origin = 'PATTERN' AND status = 'PLANNED' AND scheduled_date >= @From AND scheduled_date <> ALL(@Keep)
""",
                new { S = s.Id, From = from, Keep = wanted.ToArray(), U = userId }, tx, cancellationToken: ct));
            if (wanted.Count == 0) continue;
            // The service team overrides the contract team.
            var team = s.Team ?? c.Team;
            // Numbers are assigned by date order, e.g. nextNo 12 with three dates gives 13, 14,
            // 15. Dates skipped by a cancelled SKIPPED visit are not recreated. Existing live
            // pattern visits are kept through ON CONFLICT, and the checklist is copied with every
            // item undone.
            added += await conn.ExecuteAsync(new CommandDefinition("""
INSERT INTO sc_visit (company_id, branch_id, contract_id, service_id, party_id, site_id, visit_no, scheduled_date, scheduled_time, duration_minutes, team_id, origin, status, checklist, created_by, updated_by)
SELECT @C, @B, @K, @S, @P, @Site, @NextNo + row_number() OVER (ORDER BY d), d, @Time, @Dur, @Team, 'PATTERN', 'PLANNED',
       (SELECT COALESCE(jsonb_agg(jsonb_build_object('text', t, 'done', false)), '[]'::jsonb) FROM jsonb_array_elements_text((SELECT checklist FROM sc_contract_service WHERE id = @S)) AS t),
       @U, @U
FROM unnest(@Dates::date[]) AS d
WHERE d NOT IN (SELECT scheduled_date FROM sc_visit WHERE service_id = @S AND origin = 'PATTERN' AND status = 'CANCELLED' AND reason_code = 'SKIPPED' AND NOT is_deleted)
ON CONFLICT (service_id, scheduled_date) WHERE origin = 'PATTERN' AND NOT is_deleted AND status <> 'CANCELLED' DO NOTHING
""",
                new { C = companyId, B = c.Branch, K = contractId, S = s.Id, P = c.Party, Site = s.Site, NextNo = nextNo, Time = s.Time, Dur = s.Dur, Team = team, Dates = wanted.ToArray(), U = userId }, tx, cancellationToken: ct));
            // The max is re-read because the insert may have added fewer rows than dates.
            nextNo = await conn.ExecuteScalarAsync<int>(new CommandDefinition(
                "SELECT COALESCE(max(visit_no), 0) FROM sc_visit WHERE contract_id = @Id", new { Id = contractId }, tx, cancellationToken: ct));
        }
        return (added, removed);
    }

    /// <summary>
    /// This runs once when the module loads, before any query needs these handlers.
    /// </summary>
    [System.Runtime.CompilerServices.ModuleInitializer]
    internal static void RegisterDateTimeHandlers()
    {
        SqlMapper.AddTypeHandler(new DateOnlyHandler());
        SqlMapper.AddTypeHandler(new TimeOnlyHandler());
    }
}
