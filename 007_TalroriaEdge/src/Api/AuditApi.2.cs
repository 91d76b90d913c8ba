/*
 * Serves the read-only audit log over two GET routes: one returns filtered, newest-first log
 * entries, the other the distinct event names usable as a filter. Both scope every query to the
 * caller's company as resolved by the request scope, also include rows whose company_id is null,
 * and always skip soft-deleted rows. ListAsync validates and normalises the query-string filters
 * first, so a bad date is rejected before any connection is opened. Each row is then mapped to a
 * DTO with a UTC timestamp and a parsed JSON payload.
 */
using System.Data;
using System.Globalization;
using System.Text.Json.Nodes;
using Dapper;
using Npgsql;
using Talroria.Contracts;

namespace Talroria.Edge.Api;

/// <summary>
/// Das maschinenlesbare Protokoll geschäftsrelevanter Veränderungen: wer wann
/// was. Hier wird nur gelesen.
/// </summary>
public static class AuditApi
{
    private const int DefaultLimit = 100;
    private const int MaxLimit = 500;

    /// <summary>
    /// Column aliases in ListAsync's SELECT match these parameter names so Dapper can map each row;
    /// UserName stays null when the LEFT JOIN finds no user.
    /// </summary>
    private sealed record Row(
        Guid Id,
        DateTime At,
        string? UserName,
        string Event,
        string? Entity,
        Guid? EntityId,
        string? DataJson);

    public static IEndpointRouteBuilder MapTalroriaAudit(this IEndpointRouteBuilder api)
    {
        api.MapGet("audit", ListAsync);
        api.MapGet("audit/events", ListEventsAsync);
        return api;
    }

    public static async Task<IResult> ListAsync(
        string? from, string? to, string? @event, string? entity,
        Guid? entityId, Guid? userId, int? limit,
        NpgsqlDataSource db, RequestScope scope, CancellationToken ct)
    {
        // An absent or blank bound is valid and leaves fromUtc null, which the SQL reads as no
        // lower limit; only a non-empty value that cannot be parsed fails.
        if (!TryParseInstant(from, out var fromUtc))
            return ApiErrors.Validation("from must be an ISO-8601 date or timestamp, e.g. 2026-08-01.");
        if (!TryParseInstant(to, out var toUtc))
            return ApiErrors.Validation("to must be an ISO-8601 date or timestamp, e.g. 2026-08-31.");
        // The order check runs only when both bounds are present; from is inclusive and to
        // exclusive in the SQL, so from equal to to is accepted but matches nothing.
        if (fromUtc is DateTimeOffset f && toUtc is DateTimeOffset t && t < f)
            return ApiErrors.Validation("to cannot be earlier than from.");

        // For example, no limit gives 100, zero or a negative value gives 1, and 1000 gives 500.
        var take = Math.Clamp(limit ?? DefaultLimit, 1, MaxLimit);
        // Blank filters become null so the matching @X IS NULL branch in the SQL disables them.
        var eventFilter = Trimmed(@event);
        var entityFilter = Trimmed(entity);
        var companyId = await scope.CompanyIdAsync(ct);

        await using var conn = await db.OpenConnectionAsync(ct);
        // The id tiebreak in ORDER BY keeps the order stable when several entries share one
        // timestamp.
        var rows = await conn.QueryAsync<Row>(new CommandDefinition(
            """
            SELECT a.id AS Id, a.at AS At, u.username::text AS UserName, a.event AS Event,
                   a.entity AS Entity, a.entity_id AS EntityId, a.data::text AS DataJson
            FROM audit_log a
            LEFT JOIN app_user u ON u.id = a.user_id
            WHERE (a.company_id = @CompanyId OR a.company_id IS NULL)
              AND NOT a.is_deleted
              AND (@From   IS NULL OR a.at >= @From)
              AND (@To     IS NULL OR a.at <  @To)
              AND (@Event  IS NULL OR a.event  = @Event)
              AND (@Entity IS NULL OR a.entity = @Entity)
              AND (@EntityId IS NULL OR a.entity_id = @EntityId)
              AND (@UserId IS NULL OR a.user_id = @UserId)
            ORDER BY a.at DESC, a.id DESC
            LIMIT @Limit
            """,
            new { CompanyId = companyId, From = fromUtc, To = toUtc,
                  Event = eventFilter, Entity = entityFilter,
                  EntityId = entityId, UserId = userId, Limit = take },
            cancellationToken: ct));

        return Results.Ok(rows.Select(ToDto).ToList());
    }

    /// <summary>
    /// Lists each distinct event name visible under the same company and deletion rules as
    /// ListAsync, in ascending order.
    /// </summary>
    public static async Task<IResult> ListEventsAsync(
        NpgsqlDataSource db, RequestScope scope, CancellationToken ct)
    {
        var companyId = await scope.CompanyIdAsync(ct);
        await using var conn = await db.OpenConnectionAsync(ct);
        var events = await conn.QueryAsync<string>(new CommandDefinition(
            """
            SELECT DISTINCT a.event
            FROM audit_log a
            WHERE (a.company_id = @CompanyId OR a.company_id IS NULL) AND NOT a.is_deleted
            ORDER BY a.event
            """,
            new { CompanyId = companyId },
            cancellationToken: ct));
        return Results.Ok(events.AsList());
    }

    private static AuditLogRowDto ToDto(Row row) => new(
        row.Id, Utc(row.At), row.UserName, row.Event, row.Entity, row.EntityId,
        ParseData(row.DataJson));

    /// <summary>
    /// A timestamp read without a kind is taken as already UTC rather than converted from local
    /// time; any other kind is converted to UTC.
    /// </summary>
    private static DateTimeOffset Utc(DateTime at) => new(
        at.Kind == DateTimeKind.Unspecified ? DateTime.SpecifyKind(at, DateTimeKind.Utc) : at.ToUniversalTime());

    /// <summary>
    /// Blank payloads give null; text that is not valid JSON is still returned, wrapped as a JSON
    /// string value, instead of failing the whole response.
    /// </summary>
    private static JsonNode? ParseData(string? json)
    {
        if (string.IsNullOrWhiteSpace(json)) return null;
        try { return JsonNode.Parse(json); }
        catch { return JsonValue.Create(json); }
    }

    private static string? Trimmed(string? value) => string.IsNullOrWhiteSpace(value) ? null : value.Trim();

    /// <summary>
    /// Strings without an offset, such as 2026-08-01, are read as UTC midnight; with an offset,
    /// 2026-08-01T02:00+02:00 is shifted to 2026-08-01T00:00Z.
    /// </summary>
    private static bool TryParseInstant(string? value, out DateTimeOffset? instant)
    {
        instant = null;
        if (string.IsNullOrWhiteSpace(value)) return true;
        if (!DateTimeOffset.TryParse(value.Trim(), CultureInfo.InvariantCulture,
            DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out var parsed)) return false;
        instant = parsed;
        return true;
    }
}
