/*
 * Applies a batch of offline commands from a field client in one request, in ascending Seq order,
 * and returns one result entry per command keyed by its clientUuid. The entitlement gate, batch
 * size check, scope ids, seeding and visibility set are settled once up front on a single
 * connection. Each command is then dispatched by its op to the visit, miss or reschedule routine.
 * A command that fails becomes a REJECTED entry instead of ending the batch, so the commands after
 * it still run.
 */
using Npgsql;
using Talroria.Contracts;
using Talroria.Edge.Security;

namespace Talroria.Edge.Api;

public static partial class SalesActivityApi
{
    // ── Sync — the offline command feed ──────────────────────────────────

    public static async Task<IResult> Sync(
        IEntitlements ent, RequestScope scope, NpgsqlDataSource db, SaSyncRequest req,
        IUserContextAccessor users, CancellationToken ct)
    {
        // A non-null gate result means the entitlement check refused the call, and it is returned
        // unchanged.
        var gate = Gate(ent);
        if (gate != null) return gate;
        // A null or empty list answers 200 with an empty results list before any database work.
        if (req.Commands == null || req.Commands.Count == 0)
            return Results.Ok(new { results = new List<object>() });
        // The whole batch is refused when it is over the cap: 500 commands pass, 501 are rejected
        // outright.
        if (req.Commands.Count > 500)
            return ApiErrors.Validation("Send at most 500 commands at a time.");

        var companyId = await scope.CompanyIdAsync(ct);
        var userId = await scope.UserIdAsync(ct);
        var branchId = await scope.BranchIdAsync(ct);
        await using var cn = await db.OpenConnectionAsync(ct);
        await EnsureSeededAsync(cn, companyId, ct);
        // The visibility set is computed once here and reused for every VISIT command.
        var (vis, fail) = await VisAsync(cn, companyId, users, ct);
        if (fail != null) return fail;

        var results = new List<object>();
        // The story stays on one voice: folded in recorded order.
        foreach (var c in req.Commands.OrderBy(c => c.Seq))
        {
            try
            {
                // The op is trimmed and upper-cased, so " miss " matches MISS; a null op falls
                // through to the COMMAND_TYPE rejection.
                var op = c.Op?.Trim().ToUpperInvariant();
                if (op == "VISIT")
                {
                    if (c.Visit == null) { results.Add(new { clientUuid = c.ClientUuid, result = "REJECTED", code = "VALIDATION", message = "visit is required." }); continue; }
                    // The client's Visit is copied with ClientUuid and Source overwritten, so
                    // values the payload carries for those two are ignored.
                    var terms = c.Visit with { ClientUuid = c.ClientUuid, Source = "FIELD" };
                    var o = await ApplyVisitAsync(cn, companyId, branchId, vis, userId, terms, null, ct);
                    results.Add(o.Failed ? new { clientUuid = c.ClientUuid, result = "REJECTED", code = o.Code, message = o.Message }
                                         : new { clientUuid = c.ClientUuid, result = o.Created ? "POSTED" : "UPDATED", code = (string?)null, message = (string?)null });
                }
                else if (op is "MISS" or "RESCHEDULE")
                {
                    if (c.PlanLineId == null) { results.Add(new { clientUuid = c.ClientUuid, result = "REJECTED", code = "VALIDATION", message = "planLineId is required." }); continue; }
                    var lineId = c.PlanLineId.Value;
                    var (row, lineFail, _) = await LineAccessAsync(cn, companyId, lineId, true, users, ct);
                    // Any line-access failure is reported as NOT_ALLOWED, and the underlying
                    // reason is dropped.
                    if (lineFail != null) { results.Add(new { clientUuid = c.ClientUuid, result = "REJECTED", code = "NOT_ALLOWED", message = "That planned visit is not yours or no longer exists." }); continue; }
                    // A line whose second row field is already MISSED or RESCHEDULED gives
                    // DUPLICATE, so a replayed MISS or RESCHEDULE is not applied twice.
                    if (row!.Value.Item2 is "MISSED" or "RESCHEDULED")
                        results.Add(new { clientUuid = c.ClientUuid, result = "DUPLICATE", code = (string?)null, message = (string?)null });
                    else if (op == "MISS")
                    {
                        var r = await MissCoreAsync(cn, companyId, lineId, c.ReasonCode, c.Note, userId, ct);
                        // The result is checked by reflection for a Value property holding an
                        // ApiError; any other result counts as POSTED.
                        var err = r.GetType().GetProperty("Value")?.GetValue(r) as ApiError;
                        results.Add(err == null ? new { clientUuid = c.ClientUuid, result = "POSTED", code = (string?)null, message = (string?)null }
                                                : new { clientUuid = c.ClientUuid, result = "REJECTED", code = err.Code, message = err.Message });
                    }
                    else
                    {
                        var r = await RescheduleCoreAsync(cn, companyId, lineId, c.NewDate, c.NewTime,
                            c.ReasonCode, c.Note, userId, branchId, ct);
                        var err = r.GetType().GetProperty("Value")?.GetValue(r) as ApiError;
                        results.Add(err == null ? new { clientUuid = c.ClientUuid, result = "POSTED", code = (string?)null, message = (string?)null }
                                                : new { clientUuid = c.ClientUuid, result = "REJECTED", code = err.Code, message = err.Message });
                    }
                }
                else results.Add(new { clientUuid = c.ClientUuid, result = "REJECTED", code = "COMMAND_TYPE", message = "op must be VISIT, MISS or RESCHEDULE." });
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                // Cancellation is not caught here so it ends the request; any other exception
                // becomes SERVER_ERROR carrying its message.
                results.Add(new { clientUuid = c.ClientUuid, result = "REJECTED", code = "SERVER_ERROR", message = ex.Message });
            }
        }
        // The response is 200 even when every command was rejected.
        return Results.Ok(new { results = results });
    }
}
