/*
 * Serves a filtered, newest-first list of error-log entries to the caller. It returns entries for
 * the caller's company and also entries that have no company. Once the feature gate passes, three
 * values feed one parameterized query: the request's company id, a clamped row limit and the
 * stack-trace permission. Its rows are read into Row and mapped to DTOs, and stack traces are
 * blanked unless they were both requested and permitted.
 */
using Dapper;
using Microsoft.AspNetCore.Http;
using Npgsql;
using Talroria.Contracts;
using Talroria.Edge.Security;

namespace Talroria.Edge.Api;

/// <summary>
/// Read access to the error log. The list is gated by the error-log feature, and
/// the stack trace additionally sits behind <c>security.amend</c>.
/// </summary>
internal static class ErrorLogApi
{
    /// <summary>
    /// Upper bound applied to the caller's take.
    /// </summary>
    private const int MaxTake = 200;

    public static async Task<IResult> ListAsync(
        string? q, string? kind, bool? withStack, int? take,
        IEntitlements ent, NpgsqlDataSource db, RequestScope scope,
        IUserContextAccessor users, CancellationToken ct)
    {
        // A denied feature returns that result at once, before any database work.
        if (ApiErrors.FeatureGate(ent, Feature.ErrorLog) is { } denied) return denied;

        var companyId = await scope.CompanyIdAsync(ct);
        // For example, a null take gives 100, 0 gives 1 and 500 gives 200.
        var limit = Math.Clamp(take ?? 100, 1, MaxTake);
        // A null user or a withStack that is not true both yield false, so no stack is shown.
        var maySeeStack = withStack == true && (await users.GetAsync(ct))?.Has("security.amend") == true;

        await using var conn = await db.OpenConnectionAsync(ct);
        // A null kind or q switches its filter off through the IS NULL checks, and q matches
        // case-insensitively as a substring of any of four columns.
        var rows = await conn.QueryAsync<Row>(new CommandDefinition(
            """
            SELECT e.id, e.occurred_at, e.trace_id, e.http_method, e.path, e.status_code,
                   e.kind, e.exception_type, e.message, e.stack_trace,
                   u.username AS user_name
            FROM error_log e
            LEFT JOIN app_user u ON u.id = e.user_id
            WHERE NOT e.is_deleted
              -- Errors with no company (they failed before attribution) are still this
              -- install's errors and must remain visible, or the most interesting failures
              -- — the ones that broke before they even resolved a company — disappear.
              AND (e.company_id = @CompanyId OR e.company_id IS NULL)
              AND (@Kind::text IS NULL OR e.kind = @Kind::text)
              AND (@Q::text IS NULL OR
                   e.message ILIKE '%' || @Q::text || '%' OR
                   e.path ILIKE '%' || @Q::text || '%' OR
                   e.trace_id ILIKE '%' || @Q::text || '%' OR
                   e.exception_type ILIKE '%' || @Q::text || '%')
            ORDER BY e.occurred_at DESC
            LIMIT @Limit
            """, new { CompanyId = companyId, Kind = kind, Q = q, Limit = limit }, cancellationToken: ct));

        // Marking occurred_at as UTC makes the "O" format end in Z instead of carrying no offset.
        return Results.Ok(rows.Select(r => new ErrorLogRowDto(
            r.id,
            DateTime.SpecifyKind(r.occurred_at, DateTimeKind.Utc).ToString("O"),
            r.trace_id, r.http_method, r.path, r.status_code, r.kind,
            r.exception_type, r.message, r.user_name,
            maySeeStack ? r.stack_trace : null)).ToList());
    }

    /// <summary>
    /// Property names match the selected column names for Dapper's mapping, and user_name stays
    /// null when the left join finds no user.
    /// </summary>
    private sealed class Row
    {
        public Guid id { get; set; }
        public DateTime occurred_at { get; set; }
        public string? trace_id { get; set; }
        public string? http_method { get; set; }
        public string? path { get; set; }
        public int? status_code { get; set; }
        public string kind { get; set; } = "";
        public string? exception_type { get; set; }
        public string? message { get; set; }
        public string? stack_trace { get; set; }
        public string? user_name { get; set; }
    }
}
