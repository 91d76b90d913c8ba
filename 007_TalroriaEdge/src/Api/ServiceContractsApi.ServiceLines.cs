/*
 * Validates a posted list of contract service lines and then writes them into a contract. Changes
 * are either edited in place or, on a back-dated save, versioned by closing the running line and
 * opening a replacement from the change date. ValidateServicesAsync turns each request into a
 * ServiceValues record, or returns the first validation error. WriteServicesAsync then matches
 * those values by Id against the stored rows inside the caller's transaction and collects the ids
 * to keep; every stored line not kept is deleted, closed or dropped afterwards. Visits follow the
 * lines, and DoneUnbilledAfterAsync and OrphanMessage find and describe completed visits that are
 * not yet invoiced.
 */
using System.Text.Json;
using Dapper;


namespace Talroria.Edge.Api;


public static partial class ServiceContractsApi
{
    // ---------------- the service lines ----------------

    /// <summary>Checks the posted lines (stock items rejected: a contract bills services only) and builds their values.</summary>
    static async Task<(List<ServiceValues>? services, IResult? err)> ValidateServicesAsync(Npgsql.NpgsqlConnection conn, Guid companyId, Guid partyId, List<ScServiceRequest> reqs, CancellationToken ct)
    {
        var defs = new List<ServiceValues>();
        var n = 0;
        foreach (var s in reqs)
        {
            n++;
            var label = $"Service line {n}";
            (Guid Id, string Name, string ItemType)? item = null;
            // ItemId takes precedence over ItemCode, and the code lookup ignores case through
            // upper(). If neither is given, item stays null and the next check rejects the line.
            if (s.ItemId is { } itemId)
                item = await conn.QuerySingleOrDefaultAsync<(Guid, string, string)?>(
                    new CommandDefinition("SELECT id, name, item_type FROM item WHERE id = @I AND company_id = @C AND NOT is_deleted", new { I = itemId, C = companyId }, cancellationToken: ct));
            else if (Blank(s.ItemCode) is { } code)
                item = await conn.QuerySingleOrDefaultAsync<(Guid, string, string)?>(
                    new CommandDefinition("SELECT id, name, item_type FROM item WHERE upper(code) = upper(@Code) AND company_id = @C AND NOT is_deleted", new { Code = code, C = companyId }, cancellationToken: ct));
            // Validation stops at the first bad line, and no values are returned for any line.
            if (item is null) return (null, ApiErrors.Validation($"{label}: pick the service item."));
            if (item.Value.ItemType != "SERVICE")
                return (null, ApiErrors.Validation($"{label}: {item.Value.Name} is a stock item. A contract bills service items only (create the service in the item master with type Service)."));

            // A missing pattern defaults to WEEKLY, and the value is uppercased before the check,
            // so "monthly" is accepted as MONTHLY.
            var kind = Blank(s.FreqKind)?.ToUpperInvariant() ?? "WEEKLY";
            if (!Domain.ServiceContractSchedule.FreqKinds.Contains(kind))
                return (null, ApiErrors.Validation($"{label}: pattern must be DAILY, WEEKLY, MONTHLY, CUSTOM_DATES or ON_CALL."));
            var interval = s.IntervalN ?? 1;
            if (interval is < 1 or > 52) return (null, ApiErrors.Validation($"{label}: 'every' must be 1 to 52."));
            string? weekdays = null;
            // Weekdays are stored only for WEEKLY lines, as the parsed values joined by commas;
            // for other kinds, or a blank entry, they stay null.
            if (kind == "WEEKLY" && Blank(s.Weekdays) is { } wd)
            {
                var arr = Domain.ServiceContractSchedule.ParseWeekdays(wd);
                if (arr.Length == 0) return (null, ApiErrors.Validation($"{label}: choose the weekdays (0 = Sunday to 6 = Saturday)."));
                weekdays = string.Join(',', arr);
            }
            // A null MonthDay passes, because both lifted comparisons are false, and it is stored
            // as null.
            if (s.MonthDay is < 0 or > 31) return (null, ApiErrors.Validation($"{label}: month day must be 0 (last day) to 31."));
            // Custom dates are checked and stored as a JSON array of ISO strings for every
            // pattern, but only CUSTOM_DATES requires at least one.
            var customs = new List<string>();
            foreach (var cd in s.CustomDates ?? [])
            {
                if (!TryDate(cd, out var d)) return (null, ApiErrors.Validation($"{label}: custom dates must be yyyy-MM-dd."));
                customs.Add(Iso(d));
            }
            if (kind == "CUSTOM_DATES" && customs.Count == 0) return (null, ApiErrors.Validation($"{label}: list the visit dates."));
            TimeOnly? time = null;
            if (Blank(s.VisitTime) is { } vt)
            {
                if (!TryTime(vt, out var tm)) return (null, ApiErrors.Validation($"{label}: time must be HH:mm."));
                time = tm;
            }
            // Duration defaults to 60 and may run from 5 minutes up to a full day (1440).
            var duration = s.DurationMinutes ?? 60;
            if (duration is < 5 or > 1440) return (null, ApiErrors.Validation($"{label}: duration must be 5 to 1440 minutes."));
            // Null fees pass this check and become 0 when the values are built below.
            if (s.MonthlyFee < 0 || s.VisitRate < 0) return (null, ApiErrors.Validation($"{label}: fees cannot be negative."));

            // A site is optional, but when given it must belong to the same company and to the
            // contract's party.
            if (s.SiteId is { } sid
                && !await conn.ExecuteScalarAsync<bool>(new CommandDefinition(
                    "SELECT EXISTS (SELECT 1 FROM sc_site WHERE id = @S AND company_id = @C AND party_id = @P AND NOT is_deleted)",
                    new { S = sid, C = companyId, P = partyId }, cancellationToken: ct)))
                return (null, ApiErrors.Validation($"{label}: that site does not belong to this customer."));
            // Checklist entries are trimmed, blanks and nulls are dropped, and only the first 60
            // are kept; for example [" Mop ", "", null] becomes ["Mop"].
            var checklist = (s.Checklist ?? []).Select(x => x?.Trim() ?? "").Where(x => x.Length > 0).Take(60).ToList();
            var lineBasis = Blank(s.BillBasis)?.ToUpperInvariant();
            // A null basis means the line follows the contract's billing basis, so a blank value,
            // SAME and CONTRACT all become null.
            if (lineBasis is "SAME" or "CONTRACT") lineBasis = null;  // follow the contract
            if (lineBasis is not null && !Domain.ServiceContractSchedule.LineBases.Contains(lineBasis))
                return (null, ApiErrors.Validation($"{label}: 'Billed as' must be Same as contract, Fixed monthly fee, Per visit or Included."));
            // The description falls back to the item name, and the line defaults to active with
            // zero fees.
            defs.Add(new ServiceValues(s.Id, s.SiteId, item.Value.Id, Blank(s.Description) ?? item.Value.Name, kind, interval, weekdays, s.MonthDay, JsonSerializer.Serialize(customs, Json),
                time, duration, s.TeamId, s.MonthlyFee ?? 0, s.VisitRate ?? 0, JsonSerializer.Serialize(checklist, Json), s.IsActive ?? true,
                lineBasis));
        }
        return (defs, null);
    }


    /// <summary>Lines are replaced as a whole: a line left out is deleted. On a back-dated change
    /// (<paramref name="changeDate"/> set) what happened is kept: a running line whose terms change is closed and
    /// re-opened on the change date with its new terms, and its unbilled visits from then on move to the new line;
    /// a running line removed is closed, one not started yet is dropped. Any other line is edited in place.
    /// Planned visits from today follow their line, and visits of removed lines are cancelled.</summary>
    static async Task<(int Ended, int Started, int Repriced)> WriteServicesAsync(Npgsql.NpgsqlConnection conn, Npgsql.NpgsqlTransaction tx, Guid companyId, Guid contractId, List<ServiceValues> services, Guid userId, CancellationToken ct, DateOnly? changeDate = null, DateOnly? contractStart = null, DateOnly? lastBilledTo = null, string contractBasis = "FIXED")
    {
        // Without a changeDate, d is today, and lines are only edited in place or soft-deleted.
        var dated = changeDate is not null;
        var d = changeDate ?? Today();                      // a back-dated change applies from this date
        var dayBefore = d.AddDays(-1);                      // a current line ends the day before
        // startOf stands in for lines whose effective_from is null (see EffFrom at the end of the
        // method).
        var startOf = contractStart ?? DateOnly.MinValue;   // the earliest fee day: no line re-open before the contract starts
        // All non-deleted lines of the contract are read inside the transaction and keyed by id
        // for matching against the posted Ids.
        var current = (await conn.QueryAsync<ExistingLine>(
            new CommandDefinition("SELECT id AS Id, effective_from AS EffectiveFrom, effective_to AS EffectiveTo, monthly_fee AS MonthlyFee, visit_rate AS VisitRate, bill_basis AS BillBasis,\r\n       item_id AS ItemId, site_id AS SiteId, line_no AS LineNo, description AS Description\r\nFROM sc_contract_service WHERE contract_id = @K AND NOT is_deleted", new { K = contractId }, tx, cancellationToken: ct)))
            .ToDictionary(x => x.Id);

        // Lines that IsCurrentLine rejects for d start out in keep, so the clean-up loop never
        // ends or deletes them.
        var keep = new List<Guid>(current.Values.Where(e => !IsCurrentLine(e, d)).Select(x => x.Id));
        var edit = new ServiceLineEdit(conn, tx, companyId, contractId, userId, d, lastBilledTo, startOf, keep, ct);
        // ending gathers the ids whose future visits are cancelled after the loop.
        var ending = new List<Guid>();
        int started = 0, repriced = 0;
        var lineNo = 0;
        foreach (var s in services)
        {
            lineNo++;
            // A posted line with no Id, or with an Id not among the stored lines, is treated as
            // new.
            var old = s.Id is { } rowId && current.TryGetValue(rowId, out var ex) ? ex : null;
            // A line that ended before the change date is history and cannot be changed.
            if (old is not null && !IsCurrentLine(old, d))
                throw new ScWriteRefused(409, "CHANGED_MEANWHILE", $"Service {lineNo} ended on {Dmy(old.EffectiveTo!.Value)}, before the change date; it is history and cannot be changed. Open the contract again.");
            if (old is null)
            {
                // New from the change date (from the contract start otherwise); an inactive new line is not written on a back-dated save.
                if (!dated || s.IsActive) { keep.Add(await edit.InsertLineAsync(s, lineNo, dated && d > startOf ? d : null)); if (dated) started++; }
                continue;
            }
            // Only billing terms count as a fee change: monthly fee, visit rate, basis, item, or
            // the site being set, cleared or switched. Schedule, time or team changes alone do
            // not.
            var fee = old.MonthlyFee != s.MonthlyFee || old.VisitRate != s.VisitRate || old.BillBasis != s.BillBasis || old.ItemId != s.ItemId
                             || (old.SiteId is null) != (s.SiteId is null) || (old.SiteId is not null && old.SiteId != s.SiteId);
            // Without a back-date, or when the line stays active with unchanged billing terms, the
            // loop falls through to the in-place update.
            if (dated && (!s.IsActive || fee))
            {
                // A line running since before d is versioned: the old row is closed and keeps its
                // history, and a new row starts on d.
                if (EffFrom(old) < d)                                  // it was running: close the old line, keep the old rows
                {
                    // The unbilled-visit check is skipped only when the line stays active, is
                    // billed per visit under the contract basis and has a positive rate; its
                    // visits from d then move to the new line and stay billable.
                    if (!s.IsActive || Domain.ServiceContractSchedule.LineBasis(s.BillBasis, contractBasis) != "PER_VISIT" || s.VisitRate <= 0) await edit.EnsureNoUnbilledAfterAsync(old);
                    await edit.EndLineAsync(old, lineNo);
                    keep.Add(old.Id);
                    if (!s.IsActive) { ending.Add(old.Id); continue; }  // removed: ended from the change date
                    // The replacement receives the old row's effective_to, so a line that already
                    // had an end keeps it.
                    var newId = await edit.InsertLineAsync(s, lineNo, d, old.EffectiveTo);   // still needed: visits belong to it
                    keep.Add(newId); started++;
                    // Unbilled visits from the change date on belong to the new line.
                    await conn.ExecuteAsync(new CommandDefinition("UPDATE sc_visit SET service_id = @New, updated_by = @U WHERE service_id = @Old AND NOT is_deleted AND billing_id IS NULL AND scheduled_date >= @D",
                        new { Old = old.Id, New = newId, D = d, U = userId }, tx, cancellationToken: ct));
                    continue;
                }
                // A line that starts on or after d and is deactivated is removed rather than
                // closed.
                if (!s.IsActive) { await edit.RemoveLineAsync(old); ending.Add(old.Id); continue; }
                // A billing change cannot apply before the current terms begin. For example, if
                // the terms start on the 10th and the change date is the 5th, the save is refused.
                if (EffFrom(old) > d)
                    throw new ScWriteRefused(422, "BEFORE_LINE_START", $"Service {lineNo} ({old.Description}): its current terms start on {Dmy(EffFrom(old))}, so a change to what it bills cannot apply from {Dmy(d)}. " +
                        $"Use {Dmy(EffFrom(old))} or a later date (change the line before it for the earlier days).");
                // Reaching here means the line starts exactly on d, so repricing in place would
                // alter days that invoices already cover.
                if (lastBilledTo is { } billed && billed >= EffFrom(old))
                    throw new ScWriteRefused(422, "BILLED_DAYS", $"Service {lineNo} ({old.Description}): its current terms start on {Dmy(EffFrom(old))} and invoices already cover up to {Dmy(billed)}. " +
                        $"Pick a change date after {Dmy(EffFrom(old))}, then issue a credit note or a separate invoice for the days already invoiced.");
                // repriced counts the lines whose billing terms are rewritten in place at their
                // own start date.
                repriced++;
            }
            // The line starts on the change date or nothing billed changed: edit it in place.
            var rows = await conn.ExecuteAsync(new CommandDefinition("""
                UPDATE sc_contract_service SET line_no = @No, site_id = @SiteId, item_id = @ItemId, description = @Description, freq_kind = @FreqKind, interval_n = @IntervalN,
                  weekdays = @Weekdays, month_day = @MonthDay, custom_dates = @Custom::jsonb, visit_time = @Time, duration_minutes = @Duration, team_id = @TeamId,
                  monthly_fee = @MonthlyFee, visit_rate = @VisitRate, checklist = @Checklist::jsonb, is_active = @IsActive, bill_basis = @Basis, updated_by = @U
                WHERE id = @Id AND NOT is_deleted AND effective_to IS NOT DISTINCT FROM @Was
                """,
                new { No = lineNo, s.SiteId, s.ItemId, s.Description, s.FreqKind, s.IntervalN, s.Weekdays, s.MonthDay, Custom = s.CustomDatesJson,
                    Time = s.VisitTime, s.Duration, s.TeamId, s.MonthlyFee, s.VisitRate, Checklist = s.ChecklistJson, s.IsActive, Basis = s.BillBasis, U = userId, Id = old.Id, Was = old.EffectiveTo },
                tx, cancellationToken: ct));
            // Throwing here stops the remaining writes of this call.
            if (rows == 0)
                throw new ScWriteRefused(409, "CHANGED_MEANWHILE", "The service lines were changed by someone else meanwhile. Open the contract again and repeat your change.");
            keep.Add(old.Id);
        }

        // Planned pattern visits from today follow their line's site, time, duration and team.
        await conn.ExecuteAsync(new CommandDefinition("UPDATE sc_visit v SET site_id = s.site_id, scheduled_time = s.visit_time, duration_minutes = s.duration_minutes,\r\n       team_id = COALESCE(s.team_id, c.team_id), updated_by = @U\r\nFROM sc_contract_service s JOIN sc_contract c ON c.id = s.contract_id\r\nWHERE v.service_id = s.id AND s.contract_id = @K AND NOT s.is_deleted AND NOT v.is_deleted AND v.origin = 'PATTERN' AND v.status = 'PLANNED' AND v.scheduled_date >= @Today\r\n  AND (v.site_id IS DISTINCT FROM s.site_id OR v.scheduled_time IS DISTINCT FROM s.visit_time OR v.duration_minutes <> s.duration_minutes OR v.team_id IS DISTINCT FROM COALESCE(s.team_id, c.team_id))",
            new { K = contractId, U = userId, Today = Today() }, tx, cancellationToken: ct));

        // Lines left out: deleted, or on a back-dated save closed when running and dropped when not started yet.
        foreach (var gone in current.Values.Where(x => !keep.Contains(x.Id)))
        {
            // A plain save soft-deletes omitted lines, whatever their start date.
            if (!dated)
                await conn.ExecuteAsync(new CommandDefinition("UPDATE sc_contract_service SET is_deleted = true, updated_by = @U WHERE id = @Id",
                    new { Id = gone.Id, U = userId }, tx, cancellationToken: ct));
            else if (EffFrom(gone) < d)
            {
                // A line running since before d must pass the unbilled-visit check before it is
                // closed; one not yet started is removed outright.
                await edit.EnsureNoUnbilledAfterAsync(gone);
                await edit.EndLineAsync(gone, null);
            }
            else
                await edit.RemoveLineAsync(gone);
            ending.Add(gone.Id);
        }

        if (ending.Count > 0)
        {
            // Cancellation starts on the change date for a back-dated save, or today otherwise.
            var editFrom = dated ? d : Today();
            await CancelFutureVisitsAsync(conn, tx, ending.ToArray(), null, "Service removed from the contract", null, editFrom, userId, ct);
            // A HOLD on a visit leaves with its line.
            await conn.ExecuteAsync(new CommandDefinition("UPDATE sc_visit SET reason_code = NULL, reason_note = 'Service removed from the contract', updated_by = @U\r\nWHERE service_id = ANY(@Svc) AND NOT is_deleted AND status = 'CANCELLED' AND reason_code = 'HOLD' AND scheduled_date >= @From",
                new { Svc = ending.ToArray(), From = editFrom, U = userId }, tx, cancellationToken: ct));
        }
        // The ended count comes from the edit helper's own counter, not from this method.
        return (edit.ended, started, repriced);

        // A line with no effective_from is treated as starting on the contract start, or
        // DateOnly.MinValue when that is not given.
        DateOnly EffFrom(ExistingLine e) => e.EffectiveFrom ?? startOf;
    }

    /// <summary>Done visits not yet invoiced on or after <paramref name="from"/>, on active lines billed per visit.</summary>
    static async Task<List<DateOnly>> DoneUnbilledAfterAsync(Npgsql.NpgsqlConnection conn, Npgsql.NpgsqlTransaction tx, Guid contractId, Guid[]? serviceIds, DateOnly from, CancellationToken ct) =>
        [.. await conn.QueryAsync<DateOnly>(new CommandDefinition(
            "SELECT v.scheduled_date FROM sc_visit v JOIN sc_contract_service s ON s.id = v.service_id JOIN sc_contract c ON c.id = s.contract_id\r\n" +
            "WHERE s.contract_id = @K AND (@Svc::uuid[] IS NULL OR s.id = ANY(@Svc)) AND NOT v.is_deleted AND v.status = 'DONE' AND v.billing_id IS NULL AND v.scheduled_date >= @From\r\n" +
            "  AND NOT s.is_deleted AND s.is_active AND s.visit_rate > 0 AND " + Domain.ServiceContractSchedule.LineBasisSql("s.bill_basis", "c.billing_basis") + " = 'PER_VISIT'\r\n" +
            "ORDER BY v.scheduled_date", new { K = contractId, Svc = serviceIds, From = from }, tx, cancellationToken: ct))];

    /// <summary>
    /// Dates are listed once each in the order given, and the latest is named through Max, which
    /// throws on an empty collection. The text in "what" names the date to pick, for example a
    /// change date.
    /// </summary>
    static string OrphanMessage(IReadOnlyCollection<DateOnly> dates, string what) =>
        $"These completed visits would never be invoiced: {string.Join(", ", dates.Distinct().Select(Dmy))}. " +
        $"Choose {what} after the last one ({Dmy(dates.Max())}), or bill them first.";
}
