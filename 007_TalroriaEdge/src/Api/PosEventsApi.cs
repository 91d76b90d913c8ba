/*
 * Serves a company's POS line-control policy, supervisor approval grants and a ledger of register
 * events kept in pos_event. ApproveAsync checks a supervisor PIN and writes an APPROVAL row whose
 * id becomes the grant; later events quote it as approvalId. ValidateAsync and CheckGrantAsync
 * accept a grant only for the same cashier and action, within 48 hours, and only if no other event
 * has used it. RecordAsync and the sale path (CheckSaleEventsAsync before InsertSaleEventsAsync,
 * inside the sale's transaction) share that validation and InsertOneAsync, which ignores repeats
 * by client event id. ListAsync reads the ledger back with per-type counts.
 */
using System.Globalization;
using System.Text.Json;

using Dapper;

using Npgsql;

using Talroria.Contracts;

namespace Talroria.Edge.Api;

/// <summary>The POS event register: line controls + supervisor verification + an audit
/// ledger. Offline-first by design — the client queues every event locally (with
/// <c>approvalId</c> linking to the verified supervisor action) and sends it with the next
/// sale or as a batch. The online endpoints here exist for the manager/cashier
/// terminal: the policy, and on-demand supervisor verification.</summary>
public static class PosEventsApi
{
    /// <summary>A sale line as the server prices it, checked against the events that must
    /// cover it.</summary>
    public readonly record struct SaleLineCheck(
        string ItemCode, decimal Rate, decimal DefaultRate, decimal DiscPct);

    /// <summary>The permission whose PIN-holder (or an administrator) can approve POS actions.</summary>
    public const string ApproverPermission = "pos.override";

    /// <summary>An approval is single-purpose (one event) and time-limited: a stale grant
    /// sitting around would be scope to misuse.</summary>
    private static readonly TimeSpan ApprovalLifetime = TimeSpan.FromHours(48);

    /// <summary>
    /// Web defaults use camelCase names and case-insensitive reading, so the JSON written by
    /// SavePolicyAsync deserializes in LoadPolicyAsync.
    /// </summary>
    private static readonly JsonSerializerOptions WebJson = new(JsonSerializerDefaults.Web);

    public static void MapTalroriaPosEvents(this IEndpointRouteBuilder api)
    {
        // The policy GET and PUT share one path. The two pos/events routes differ only by verb:
        // POST writes, GET lists.
        api.MapGet("settings/pos/line-control", GetPolicyAsync);
        api.MapPut("settings/pos/line-control", SavePolicyAsync);
        api.MapPost("pos/approvals", ApproveAsync);
        api.MapPost("pos/events", RecordAsync);
        api.MapGet("pos/events", ListAsync);
    }

    public static async Task<IResult> GetPolicyAsync(IEntitlements ent, NpgsqlDataSource db,
        RequestScope scope, CancellationToken ct)
    {
        // Each mapped endpoint opens with this gate. When Billing is not entitled, it returns the
        // gate's own result before any scope or database work.
        if (ApiErrors.FeatureGate(ent, Feature.Billing) is { } blocked) return blocked;
        var companyId = await scope.CompanyIdAsync(ct);
        await using var conn = await db.OpenConnectionAsync(ct);
        return Results.Ok(await LoadPolicyAsync(conn, companyId, ct));
    }

    public static async Task<IResult> SavePolicyAsync(PosLineControlPolicyDto? req, IEntitlements ent,
        NpgsqlDataSource db, RequestScope scope, CancellationToken ct)
    {
        if (ApiErrors.FeatureGate(ent, Feature.Billing) is { } blocked) return blocked;
        // A missing body saves the defaults instead of failing. The normalized policy is what gets
        // stored and echoed back, so the response can differ from the request.
        var policy = (req ?? PosLineControlPolicyDto.Defaults).Normalized();
        var companyId = await scope.CompanyIdAsync(ct);
        var userId = await scope.UserIdAsync(ct);

        await using var conn = await db.OpenConnectionAsync(ct);
        // Upsert on (company_id, key). Resetting is_deleted revives a soft-deleted setting, which
        // LoadPolicyAsync would otherwise skip.
        await conn.ExecuteAsync(new CommandDefinition(
            """
            INSERT INTO app_setting (company_id, key, value, updated_by)
            VALUES (@CompanyId, @Key, @Value::jsonb, @UserId)
            ON CONFLICT (company_id, key) DO UPDATE
            SET value = EXCLUDED.value, updated_by = EXCLUDED.updated_by, is_deleted = false
            """,
            new { CompanyId = companyId, Key = "pos.line-control",
                Value = JsonSerializer.Serialize(policy, WebJson), UserId = userId }, cancellationToken: ct));
        // The normalized policy is returned, not the raw request body.
        return Results.Ok(policy);
    }

    /// <summary>The company's intervention policy; the defaults until a manager saves one.</summary>
    public static async Task<PosLineControlPolicyDto> LoadPolicyAsync(NpgsqlConnection conn,
        Guid companyId, CancellationToken ct)
    {
        // The jsonb value is cast to text so System.Text.Json can read it. No row gives null.
        var json = await conn.ExecuteScalarAsync<string?>(new CommandDefinition(
            """
            SELECT value::text FROM app_setting
            WHERE company_id = @CompanyId AND key = @Key AND NOT is_deleted
            """, new { CompanyId = companyId, Key = "pos.line-control" }, cancellationToken: ct));
        // No stored row, or a blank value, means the company has never saved a policy.
        if (string.IsNullOrWhiteSpace(json)) return PosLineControlPolicyDto.Defaults;
        try
        {
            // A stored JSON null also falls back to the defaults. Values are normalized again on
            // read, not only on save.
            return (JsonSerializer.Deserialize<PosLineControlPolicyDto>(json, WebJson)
                ?? PosLineControlPolicyDto.Defaults).Normalized();
        }
        catch (JsonException)
        {
            // Unreadable stored JSON degrades to the defaults instead of failing every caller.
            return PosLineControlPolicyDto.Defaults;
        }
    }

    /// <summary>Verifies a supervisor's PIN for one specific action and mints the grant. Online
    /// by nature (the PIN check itself is), so a dead connection means the action isn't
    /// available — exactly the point of an intervention control.</summary>
    public static async Task<IResult> ApproveAsync(PosApprovalRequest? req, IEntitlements ent,
        NpgsqlDataSource db, RequestScope scope, CancellationToken ct)
    {
        if (ApiErrors.FeatureGate(ent, Feature.Billing) is { } blocked) return blocked;
        if (req is null) return ApiErrors.Validation("body is required.");
        // Trimmed and upper-cased, so " price_override" matches PRICE_OVERRIDE. A null action
        // becomes "" and fails the check below.
        var action = (req.Action ?? "").Trim().ToUpperInvariant();
        if (!PosEventTypes.Recordable.Contains(action))
            return ApiErrors.Validation($"action must be one of {string.Join(", ", PosEventTypes.Recordable)}.");

        var companyId = await scope.CompanyIdAsync(ct);
        var userId = await scope.UserIdAsync(ct);
        await using var conn = await db.OpenConnectionAsync(ct);

        var (approverId, denied) = await PosApi.VerifySupervisorPinAsync(
            conn, companyId, req.ManagerUsername, req.ManagerPin, ApproverPermission, ct);
        if (denied is not null) return denied;
        var approver = approverId!.Value;

        // An unknown or foreign shift id gives a null shift and branch, not an error.
        var (shiftId, branchId) = await ResolveShiftAsync(conn, companyId, req.ShiftId, ct);

        // The approver's name is for the answer — fall back rather than fail.
        var name = await conn.ExecuteScalarAsync<string?>(new CommandDefinition(
            "SELECT COALESCE(NULLIF(full_name, ''), username) FROM app_user WHERE id = @Id",
            new { Id = approver }, cancellationToken: ct)) ?? "manager";

        // The grant's own ledger row doubles as the audit of the approval itself.
        var grantId = await conn.ExecuteScalarAsync<Guid>(new CommandDefinition(
            """
            INSERT INTO pos_event (company_id, branch_id, shift_id, terminal, event_type, user_id, approver_id, extra, updated_by)
            VALUES (@CompanyId, @BranchId, @ShiftId, @Terminal, 'APPROVAL', @UserId, @ApproverId,
                    jsonb_build_object('action', @Action::text), @UserId)
            RETURNING id
            """,
            new
            {
                CompanyId = companyId, BranchId = branchId, ShiftId = shiftId, UserId = userId,
                Action = action, ApproverId = approver,
                Terminal = string.IsNullOrWhiteSpace(req.Terminal) ? null : req.Terminal.Trim()
            }, cancellationToken: ct));
        // grantId is the APPROVAL row's id. The cashier sends it back as approvalId on the event
        // it covers.
        return Results.Ok(new PosApprovalResult(grantId, approver, name));
    }

    /// <summary>The cashier-side register writes: line-control events and receipt reprints.
    /// Idempotent on the client-generated <c>clientEventId</c> — an event that
    /// already sits in the ledger (the cashier's connection dropped after we saved) is a
    /// duplicate no-op, not an error.</summary>
    public static async Task<IResult> RecordAsync(PosEventsRequest? req, IEntitlements ent,
        NpgsqlDataSource db, RequestScope scope, CancellationToken ct)
    {
        if (ApiErrors.FeatureGate(ent, Feature.Billing) is { } blocked) return blocked;
        // A null body, a null event list and an empty list all get the same validation error.
        if (req?.Events is null || req.Events.Count == 0) return ApiErrors.Validation("at least one event is required.");
        if (req.Events.Count > 200) return ApiErrors.Validation("at most 200 events per request.");

        var companyId = await scope.CompanyIdAsync(ct);
        var userId = await scope.UserIdAsync(ct);
        await using var conn = await db.OpenConnectionAsync(ct);

        // Shift, terminal and policy are resolved once and apply to every event in the batch.
        var (shiftId, branchId) = await ResolveShiftAsync(conn, companyId, req.ShiftId, ct);
        var terminal = string.IsNullOrWhiteSpace(req.Terminal) ? null : req.Terminal.Trim();
        var policy = await LoadPolicyAsync(conn, companyId, ct);
        // Any single bad event rejects the whole batch before anything is written. Events already
        // in the ledger come back excluded from fresh.
        var (fresh, violation) = await ValidateAsync(conn, companyId, userId, policy, req.Events, ct);
        if (violation is not null) return violation;
        // The transaction opens only after validation, so the fresh events commit together or not
        // at all.
        await using var tx = await conn.BeginTransactionAsync(ct);
        var written = 0;
        // InsertOneAsync returns 1 per inserted row and 0 when ON CONFLICT skipped it. That covers
        // an event written by a concurrent request after the ledger check.
        foreach (var ev in fresh)
            written += await InsertOneAsync(conn, tx, companyId, branchId, shiftId, terminal, userId,
                docId: null, clientRef: null, ev, ct);
        await tx.CommitAsync(ct);
        // Inserted and skipped counts. For example, 10 events with 3 already in the ledger give
        // (7, 3).
        return Results.Ok(new PosEventsResult(written, req.Events.Count - written));
    }

    /// <summary>Ledger drilldown: the register events for a report window, newest first,
    /// with cashier, approver and document resolved to names.</summary>
    public static async Task<IResult> ListAsync(string? from, string? to, string? type, string? user,
        string? terminal, int? limit, IEntitlements ent, NpgsqlDataSource db, RequestScope scope, CancellationToken ct)
    {
        if (ApiErrors.FeatureGate(ent, Feature.Billing) is { } blocked) return blocked;

        // DateTime.Today is the server's local date. The default window is seven days: today minus
        // 6 through today.
        var today = DateOnly.FromDateTime(DateTime.Today);
        var (fromDate, fromErr) = ParseDate(from, today.AddDays(-6), "from");
        if (fromErr is not null) return fromErr;
        var (toDate, toErr) = ParseDate(to, today, "to");
        if (toErr is not null) return toErr;
        // An unparsable date returns the error from ParseDate. A parsed but reversed range is
        // rejected here.
        if (fromDate > toDate) return ApiErrors.Validation("from must be on or before to.");

        // A blank type or "ALL" (any case) means no type filter. Any other value must name a
        // recordable type.
        var typeFilter = string.IsNullOrWhiteSpace(type) || type.Trim().ToUpperInvariant() == "ALL"
            ? null : type.Trim().ToUpperInvariant();
        if (typeFilter is not null && !PosEventTypes.Recordable.Contains(typeFilter))
            return ApiErrors.Validation($"type must be ALL or one of {string.Join(", ", PosEventTypes.Recordable)}.");
        // Default 300, clamped to 1..1000. For example, 0 becomes 1 and 5000 becomes 1000.
        var take = Math.Clamp(limit ?? 300, 1, 1000);

        // Both bounds are server-local midnights. End is the midnight after toDate and is used
        // exclusively, so from = to covers that whole local day.
        var start = new DateTimeOffset(DateTime.SpecifyKind(fromDate.ToDateTime(TimeOnly.MinValue), DateTimeKind.Local));
        var end = new DateTimeOffset(DateTime.SpecifyKind(
            toDate.AddDays(1).ToDateTime(TimeOnly.MinValue), DateTimeKind.Local));

        var companyId = await scope.CompanyIdAsync(ct);
        await using var conn = await db.OpenConnectionAsync(ct);

        // APPROVAL rows are grants, not register actions, so they are excluded here and in the
        // counts. ShiftNo is the first 8 characters of the shift id. The user filter matches
        // username or full name case-insensitively. Take + 1 rows are fetched to detect
        // truncation.
        var rows = (await conn.QueryAsync<EventRow>(new CommandDefinition(
            """
            SELECT e.id AS Id, e.occurred_at AS OccurredAt, e.event_type AS EventType, COALESCE(e.terminal, '') AS Terminal,
                   left(e.shift_id::text, 8) AS ShiftNo, e.user_id AS UserId, COALESCE(NULLIF(u.full_name, ''), u.username) AS UserName,
                   e.item_code AS ItemCode, e.item_name AS ItemName, e.qty AS Qty,
                   e.old_value AS OldValue, e.new_value AS NewValue, e.reason_code AS ReasonCode, e.reason_text AS ReasonText,
                   e.approver_id AS ApproverId, COALESCE(NULLIF(a.full_name, ''), a.username) AS ApproverName,
                   e.doc_id AS DocId, d.doc_no AS DocNo, e.extra->>'reference' AS Reference
            FROM pos_event e
            LEFT JOIN app_user u ON u.id = e.user_id
            LEFT JOIN app_user a ON a.id = e.approver_id
            LEFT JOIN doc d ON d.id = e.doc_id
            WHERE e.company_id = @CompanyId AND NOT e.is_deleted
              AND e.event_type <> 'APPROVAL'
              AND e.occurred_at >= @Start AND e.occurred_at < @End
              AND (@Type::text IS NULL OR e.event_type = @Type)
              AND (@Terminal::text IS NULL OR e.terminal = @Terminal)
              AND (@User::text IS NULL OR lower(u.username) = lower(@User) OR lower(COALESCE(u.full_name, '')) = lower(@User))
            ORDER BY e.occurred_at DESC, e.id DESC
            LIMIT @Take
            """,
            new
            {
                CompanyId = companyId,
                Start = start.ToUniversalTime(),
                End = end.ToUniversalTime(),
                Type = typeFilter,
                User = string.IsNullOrWhiteSpace(user) ? null : user.Trim(),
                Terminal = string.IsNullOrWhiteSpace(terminal) ? null : terminal.Trim(),
                Take = take + 1
            }, cancellationToken: ct))).ToList();
        // The extra row proves more rows exist. For example, with take 300 a 301st row sets
        // truncated and is dropped.
        var truncated = rows.Count > take;
        if (truncated) rows.RemoveAt(rows.Count - 1);

        // Counts per type over the same filter, so the chips show what the window
        // actually contains even when the list is truncated.
        var counts = (await conn.QueryAsync<(string EventType, int Count)>(new CommandDefinition(
            """
            SELECT e.event_type, COUNT(*)::int
            FROM pos_event e
            LEFT JOIN app_user u ON u.id = e.user_id
            WHERE e.company_id = @CompanyId AND NOT e.is_deleted
              AND e.event_type <> 'APPROVAL'
              AND e.occurred_at >= @Start AND e.occurred_at < @End
              AND (@Type::text IS NULL OR e.event_type = @Type)
              AND (@Terminal::text IS NULL OR e.terminal = @Terminal)
              AND (@User::text IS NULL OR lower(u.username) = lower(@User) OR lower(COALESCE(u.full_name, '')) = lower(@User))
            GROUP BY e.event_type
            """,
            new
            {
                CompanyId = companyId,
                Start = start.ToUniversalTime(),
                End = end.ToUniversalTime(),
                Type = typeFilter,
                User = string.IsNullOrWhiteSpace(user) ? null : user.Trim(),
                Terminal = string.IsNullOrWhiteSpace(terminal) ? null : terminal.Trim()
            }, cancellationToken: ct))).ToDictionary(c => c.EventType, c => c.Count);

        // Every recordable type gets a count, with 0 for types absent from the window. SpecifyKind
        // marks the stored time as UTC, so the "o" format writes a trailing Z.
        return Results.Ok(new PosEventListDto(
            PosEventTypes.Recordable.Select(t => new PosEventTypeCountDto(t, counts.GetValueOrDefault(t))).ToList(),
            rows.Select(r => new PosEventRowDto(r.Id,
                DateTime.SpecifyKind(r.OccurredAt, DateTimeKind.Utc).ToString("o", CultureInfo.InvariantCulture),
                r.EventType, r.Terminal, r.ShiftNo, r.UserId, r.UserName, r.ItemCode, r.ItemName, r.Qty,
                r.OldValue, r.NewValue, r.ReasonCode, r.ReasonText, r.ApproverId, r.ApproverName,
                r.DocId, r.DocNo, r.Reference)).ToList(),
            truncated));
    }

    /// <summary>
    /// Blank input yields the fallback with no error. Invalid input also returns the fallback, but
    /// the caller must check Error first.
    /// </summary>
    private static (DateOnly Value, IResult? Error) ParseDate(string? value, DateOnly fallback, string field)
    {
        if (string.IsNullOrWhiteSpace(value)) return (fallback, null);
        // Invariant culture keeps parsing independent of the server's locale settings.
        return DateOnly.TryParse(value.Trim(), CultureInfo.InvariantCulture, DateTimeStyles.None, out var parsed)
            ? (parsed, null)
            : (fallback, ApiErrors.Validation($"{field} must be a valid date."));
    }

    /// <summary>
    /// Dapper fills this positional record by matching the SQL column aliases to the constructor
    /// parameter names.
    /// </summary>
    private sealed record EventRow(Guid Id, DateTime OccurredAt, string EventType, string Terminal, string ShiftNo,
        Guid? UserId, string? UserName, string? ItemCode, string? ItemName, decimal? Qty, decimal? OldValue,
        decimal? NewValue, string? ReasonCode, string? ReasonText, Guid? ApproverId, string? ApproverName,
        Guid? DocId, string? DocNo, string? Reference);

    /// <summary>Sale-time policy enforcement. Returns the violation result, or null when the
    /// sale's events cover its lines — the same <c>ValidateAsync</c> the standalone endpoint uses.</summary>
    public static async Task<IResult?> CheckSaleEventsAsync(NpgsqlConnection conn, Guid companyId, Guid userId,
        List<PosLineEventDto>? events, IReadOnlyList<SaleLineCheck> lines, CancellationToken ct)
    {
        // A sale with no events is treated as an empty list, so any line the policy demands cover
        // for fails.
        events ??= new List<PosLineEventDto>();
        var policy = await LoadPolicyAsync(conn, companyId, ct);

        // Lines are checked in order. The first uncovered line returns with its index in the
        // message.
        for (var i = 0; i < lines.Count; i++)
        {
            var line = lines[i];

            // A line below its list price needs a matching price-override event.
            if (line.DefaultRate - line.Rate > 0.0001m)
            {
                // Percent below list price: DefaultRate 200 and Rate 150 give 25. The 0.0001
                // tolerance above ignores rounding noise. A non-positive list price counts as 100
                // percent.
                var pct = line.DefaultRate > 0 ? (line.DefaultRate - line.Rate) / line.DefaultRate * 100 : 100;
                // Cover requires a PRICE_OVERRIDE event for the same item whose NewValue equals
                // the charged rate within 0.0001. It is only required when the policy demands a
                // reason or approval at this percentage.
                if (Demands(policy.PriceOverride, pct).Any && !events.Any(e => e.EventType == "PRICE_OVERRIDE"
                    && SameItem(e, line.ItemCode)
                    && e.NewValue.HasValue && Math.Abs(e.NewValue.Value - line.Rate) <= 0.0001m))
                    return ApiErrors.Validation($"lines[{i}]: a price below the list price needs a recorded override ({Describe(policy.PriceOverride, pct)}).");
            }

            // A line discount needs the same cover by a manual-discount event.
            if (line.DiscPct > 0m && Demands(policy.ManualDiscount, line.DiscPct).Any
                && !events.Any(e => e.EventType == "MANUAL_DISCOUNT"
                    && SameItem(e, line.ItemCode)
                    && e.NewValue.HasValue && Math.Abs(e.NewValue.Value - line.DiscPct) <= 0.0001m))
                return ApiErrors.Validation($"lines[{i}]: a line discount needs a recorded reason ({Describe(policy.ManualDiscount, line.DiscPct)}).");
        }

        // The event list itself then gets the same reason and grant checks as RecordAsync. The
        // fresh list is discarded here; InsertSaleEventsAsync writes the events later and relies
        // on ON CONFLICT for any already in the ledger.
        var (fresh, violation) = await ValidateAsync(conn, companyId, userId, policy, events, ct);
        return violation;
    }

    /// <summary>Writes a checked event list into the sale's own transaction.</summary>
    public static async Task InsertSaleEventsAsync(NpgsqlConnection conn, NpgsqlTransaction tx,
        Guid companyId, Guid? branchId, Guid shiftId, string? terminal, Guid userId, Guid docId,
        string? clientRef, List<PosLineEventDto>? events, CancellationToken ct)
    {
        // A sale with no event list writes nothing.
        if (events is null) return;
        foreach (var ev in events)
            await InsertOneAsync(conn, tx, companyId, branchId, shiftId, terminal, userId, docId, clientRef, ev, ct);
    }

    /// <summary>
    /// The event's code is trimmed but the line's is not. The comparison is ordinal and
    /// case-sensitive.
    /// </summary>
    private static bool SameItem(PosLineEventDto e, string itemCode) =>
        string.Equals(e.ItemCode?.Trim(), itemCode, StringComparison.Ordinal);

    /// <summary>(needs reason, needs approval, needs anything) for <paramref name="pct"/>.</summary>
    private static (bool Reason, bool Approval, bool Any) Demands(PosLineRuleDto? rule, decimal pct)
    {
        // A missing rule behaves as ALLOWED with a 100 percent ceiling: nothing is demanded unless
        // pct exceeds 100.
        rule ??= new PosLineRuleDto("ALLOWED", 100m);
        // Approval always implies a reason. With mode REASON and MaxPct 10: pct 25 demands
        // approval and reason, pct 5 demands a reason only. With ALLOWED and MaxPct 20, pct 5
        // demands nothing.
        var approval = rule.Mode == "PIN" || pct > rule.MaxPct;
        var reason = approval || rule.Mode == "REASON";
        return (reason, approval, reason || approval);
    }

    /// <summary>
    /// Names the strongest demand for the error message. It is only called after Demands reported
    /// Any.
    /// </summary>
    private static string Describe(PosLineRuleDto rule, decimal pct) => Demands(rule, pct) switch
    {
        { Approval: false } => "reason",
        _ => "manager approval"
    };

    /// <summary>The deviation measure the policy thresholds compare against: percent away from
    /// the list price for a price override, percent for a percentage discount.</summary>
    private static decimal PctOf(PosLineEventDto ev) => ev.EventType switch
    {
        "PRICE_OVERRIDE" when ev.OldValue is > 0 && ev.NewValue is not null
            => Math.Abs(ev.NewValue.Value - ev.OldValue.Value) / ev.OldValue.Value * 100,
        "PRICE_OVERRIDE" => 100,
        "MANUAL_DISCOUNT" => ev.NewValue ?? 0,
        _ => 0
    };

    /// <summary>Validates a batch and drops events that already sit in the ledger (the offline
    /// queue re-flush — a drop is the success answer). Everything else gets the
    /// same rules: the type guard, the reason rule, and supervisor-grant verification for any
    /// event whose settings demand it.</summary>
    private static async Task<(List<PosLineEventDto> Fresh, IResult? Violation)> ValidateAsync(
        NpgsqlConnection conn, Guid companyId, Guid userId, PosLineControlPolicyDto policy,
        List<PosLineEventDto> events, CancellationToken ct)
    {
        // Client event ids are the dedupe key, so an empty id or a repeat within one batch is
        // rejected outright.
        var seen = new HashSet<Guid>();
        for (var i = 0; i < events.Count; i++)
        {
            var ev = events[i];
            if (ev.ClientEventId == Guid.Empty) return (new(), ApiErrors.Validation($"events[{i}].clientEventId is required."));
            if (!seen.Add(ev.ClientEventId)) return (new(), ApiErrors.Validation($"events[{i}].clientEventId repeats."));
            // A null type becomes "" and fails here, so the case check below never sees null. A
            // known type in the wrong case passes this check and gets the more specific upper-case
            // message.
            if (!PosEventTypes.Recordable.Contains((ev.EventType ?? "").Trim().ToUpperInvariant()))
                return (new(), ApiErrors.Validation($"events[{i}].eventType must be one of {string.Join(", ", PosEventTypes.Recordable)}."));
            if (ev.EventType != ev.EventType.Trim().ToUpperInvariant())
                return (new(), ApiErrors.Validation($"events[{i}].eventType must be upper case."));
            // Only a receipt reprint may omit the item code.
            if (ev.EventType != "RECEIPT_REPRINT" && string.IsNullOrWhiteSpace(ev.ItemCode))
                return (new(), ApiErrors.Validation($"events[{i}].itemCode is required."));
        }

        // One query checks every id in the batch at once, scoped to this company.
        var alreadyThere = (await conn.QueryAsync<Guid>(new CommandDefinition(
            "SELECT client_event_id FROM pos_event WHERE company_id = @CompanyId AND client_event_id = ANY(@Ids)",
            new { CompanyId = companyId, Ids = seen.ToArray() }, cancellationToken: ct))).ToHashSet();

        // Events already in the ledger are dropped before the rule checks. A re-flush is therefore
        // accepted even if the policy has changed since, and its own grant is not seen as already
        // used.
        var fresh = events.Where(e => !alreadyThere.Contains(e.ClientEventId)).ToList();

        // The ledger check below catches a grant spent by an earlier request; the in-request
        // set makes "one approval covers one action" hold within this batch as well.
        var usedInRequest = new HashSet<Guid>();
        for (var i = 0; i < fresh.Count; i++)
        {
            var ev = fresh[i];
            // The policy rule for the event type is applied to that event's deviation from PctOf.
            var (reasonRequired, approvalRequired, _) = Demands(policy.RuleFor(ev.EventType), PctOf(ev));
            // Either a reason code or free text satisfies the reason rule.
            if (reasonRequired && string.IsNullOrWhiteSpace(ev.ReasonCode) && string.IsNullOrWhiteSpace(ev.ReasonText))
                return (new(), ApiErrors.Validation($"{Label(ev.EventType)}: a reason is required."));
            // An event that needs no approval and carries none is done. A grant supplied anyway is
            // still verified.
            if (!approvalRequired && ev.ApprovalId is null) continue;

            // A distinct code and a 403 status separate "needs a supervisor" from ordinary
            // validation errors.
            if (ev.ApprovalId is not { } grant)
                return (new(), Results.Json(
                    new ApiError("SUPERVISOR_APPROVAL_REQUIRED", $"{Label(ev.EventType)}: manager approval is required."),
                    statusCode: StatusCodes.Status403Forbidden));
            // A grant quoted twice in one batch is refused here; the ledger check could not see
            // the second use.
            if (!usedInRequest.Add(grant))
                return (new(), ApiErrors.Validation($"{Label(ev.EventType)}: one approval covers one action."));
            // The first refused grant ends validation for the whole batch.
            if (await CheckGrantAsync(conn, companyId, userId, grant, ev.EventType, ct) is { } refused)
                return (new(), refused);
        }
        return (fresh, null);
    }

    /// <summary>
    /// Readable names for error messages. An unrecognised type is shown as is.
    /// </summary>
    private static string Label(string eventType) => eventType switch
    {
        "PRICE_OVERRIDE" => "price override",
        "LINE_VOID" => "line void",
        "MANUAL_DISCOUNT" => "manual discount",
        "RECEIPT_REPRINT" => "receipt reprint",
        _ => eventType
    };

    /// <summary>Is a supervisor grant still good for this action, by this cashier, once?
    /// Returns the refusal, or null when it holds.</summary>
    private static async Task<IResult?> CheckGrantAsync(NpgsqlConnection conn, Guid companyId,
        Guid userId, Guid grantId, string action, CancellationToken ct)
    {
        // A nullable tuple, so an absent, deleted, foreign-company or non-APPROVAL row reads as
        // null.
        var grant = await conn.QuerySingleOrDefaultAsync<(Guid? UserId, string? Action, DateTime OccurredAt)?>(
            new CommandDefinition(
                """
                SELECT user_id, extra->>'action', occurred_at
                FROM pos_event
                WHERE id = @Id AND company_id = @CompanyId AND event_type = 'APPROVAL' AND NOT is_deleted
                """, new { Id = grantId, CompanyId = companyId }, cancellationToken: ct));

        // Checks run in order and only the first failure is reported. For example, a grant for
        // another cashier is refused as that before its age is considered.
        string? why = null;
        if (grant is null) why = "approval not found";
        else if (grant.Value.UserId != userId) why = "approval was given to another cashier";
        else if (!string.Equals(grant.Value.Action, action, StringComparison.Ordinal))
            why = "approval was given for a different action";
        else if (DateTime.UtcNow - DateTime.SpecifyKind(grant.Value.OccurredAt, DateTimeKind.Utc) > ApprovalLifetime)
            why = "approval expired";
        else
        {
            // Any non-APPROVAL row citing this grant counts as spending it. This query runs only
            // once the grant has passed the ownership, action and age checks.
            var spent = await conn.ExecuteScalarAsync<bool>(new CommandDefinition(
                "SELECT EXISTS (SELECT 1 FROM pos_event WHERE approval_id = @Id AND event_type <> 'APPROVAL')",
                new { Id = grantId }, cancellationToken: ct));
            if (spent) why = "approval was already used";
        }
        // Null means the grant holds. Any refusal is a 403 carrying the reason in its message.
        return why is null ? null : Results.Json(
            new ApiError("SUPERVISOR_APPROVAL_INVALID", $"manager approval refused: {why}."),
            statusCode: StatusCodes.Status403Forbidden);
    }

    /// <summary>Inserts one event; <c>ON CONFLICT … DO NOTHING</c> makes a re-flush of the same
    /// offline queue a quiet no-op.</summary>
    private static async Task<int> InsertOneAsync(NpgsqlConnection conn, NpgsqlTransaction tx,
        Guid companyId, Guid? branchId, Guid? shiftId, string? terminal, Guid userId, Guid? docId,
        string? clientRef, PosLineEventDto ev, CancellationToken ct)
    {
        // Client timestamps without an offset are taken as UTC. A time more than five minutes in
        // the future, or one that cannot be parsed, is replaced by server time. Earlier times are
        // kept as sent.
        var occurred = DateTimeOffset.TryParse(ev.OccurredAt, CultureInfo.InvariantCulture,
            DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out var parsed)
            && parsed <= DateTimeOffset.UtcNow.AddMinutes(5) ? parsed : DateTimeOffset.UtcNow;
        // The reference is clipped to 60 characters and stored inside the extra jsonb.
        var reference = string.IsNullOrWhiteSpace(ev.Reference) ? null : Clip(ev.Reference!, 60);

        // approver_id is copied from the grant's APPROVAL row and is null when no approval id is
        // given. The partial unique index on (company_id, client_event_id) turns a repeat into 0
        // affected rows.
        return await conn.ExecuteAsync(new CommandDefinition(
            """
            INSERT INTO pos_event
              (company_id, branch_id, shift_id, terminal, event_type, occurred_at, user_id, item_code, item_name, qty,
               old_value, new_value, reason_code, reason_text, approver_id, approval_id, doc_id, client_ref, client_event_id,
               extra, updated_by)
            VALUES
              (@CompanyId, @BranchId, @ShiftId, @Terminal, @EventType, @OccurredAt, @UserId, @ItemCode, @ItemName, @Qty,
               @OldValue, @NewValue, @ReasonCode, @ReasonText,
               (SELECT g.approver_id FROM pos_event g WHERE g.id = @ApprovalId AND g.event_type = 'APPROVAL'),
               @ApprovalId, @DocId, @ClientRef, @ClientEventId,
               jsonb_build_object('reference', @Reference::text), @UserId)
            ON CONFLICT (company_id, client_event_id) WHERE client_event_id IS NOT NULL DO NOTHING
            """,
            new
            {
                CompanyId = companyId, BranchId = branchId, ShiftId = shiftId, Terminal = terminal,
                EventType = ev.EventType, OccurredAt = occurred, UserId = userId,
                ItemCode = Clip(ev.ItemCode, 60), ItemName = Clip(ev.ItemName, 160), Qty = ev.Qty,
                OldValue = ev.OldValue, NewValue = ev.NewValue,
                ReasonCode = Clip(ev.ReasonCode, 60), ReasonText = Clip(ev.ReasonText, 300),
                ApprovalId = ev.ApprovalId, DocId = docId, ClientRef = clientRef,
                ClientEventId = ev.ClientEventId, Reference = reference
            }, tx, cancellationToken: ct));
    }

    /// <summary>
    /// Trims, turns blank into null and cuts to max characters. For example, "  abc  " with max 2
    /// gives "ab".
    /// </summary>
    private static string? Clip(string? value, int max)
    {
        var trimmed = value?.Trim();
        if (string.IsNullOrEmpty(trimmed)) return null;
        return trimmed.Length <= max ? trimmed : trimmed[..max];
    }

    /// <summary>An explicit shift id, verified to be this company's (denormalising its branch);
    /// anything else → no shift context (events are still valid without one).</summary>
    private static async Task<(Guid? ShiftId, Guid? BranchId)> ResolveShiftAsync(NpgsqlConnection conn,
        Guid companyId, Guid? shiftId, CancellationToken ct)
    {
        // A missing or empty shift id means no shift context.
        if (shiftId is not { } id || id == Guid.Empty) return (null, null);
        // The shift must belong to this company and not be soft-deleted; otherwise both values
        // come back null.
        var found = await conn.QuerySingleOrDefaultAsync<(Guid Id, Guid? BranchId)?>(new CommandDefinition(
            "SELECT id, branch_id FROM pos_shift WHERE id = @Id AND company_id = @CompanyId AND NOT is_deleted",
            new { Id = id, CompanyId = companyId }, cancellationToken: ct));
        return found is null ? (null, null) : (found.Value.Id, found.Value.BranchId);
    }
}
