/*
 * Serves a tenant's audit trail as two read-only endpoints: a filtered, newest-first listing and
 * the list of distinct event names. The listing validates and normalises the query parameters. It
 * then runs one filtered query that also fetches the acting user and that user's active roles. A
 * second, batched query turns the referenced entity ids into display names before each row becomes
 * a DTO. Both queries return rows with no company as well as the caller's company rows. One
 * connection per request is shared by the listing query and the name lookup.
 */
using System.Globalization;
using System.Text.Json.Nodes;
using Dapper;
using Npgsql;
using Talroria.Contracts;

namespace Talroria.Edge.Api;

/// <summary>Company audit trail, scoped by tenant.</summary>
public static class AuditApi
{
    /// <summary>
    /// Used when the caller passes no limit; larger requested limits are capped at MaxLimit.
    /// </summary>
    private const int DefaultLimit = 100;
    private const int MaxLimit = 500;

    public static IEndpointRouteBuilder MapTalroriaAudit(this IEndpointRouteBuilder api)
    {
        api.MapGet("audit", ListAsync);
        api.MapGet("audit/events", ListEventsAsync);
        return api;
    }

    public static async Task<IResult> ListAsync(
        string? from, string? to,
        string? @event, string? entity, Guid? entityId, Guid? userId,
        int? limit,
        NpgsqlDataSource db, RequestScope scope, CancellationToken ct)
    {
        // A blank bound parses successfully as no bound, so only a present but unparseable value
        // is rejected.
        if (!TryParseInstant(from, out var fromUtc))
            return ApiErrors.Validation("from must be an ISO-8601 date or timestamp, e.g. 2026-08-01.");
        if (!TryParseInstant(to, out var toUtc))
            return ApiErrors.Validation("to must be an ISO-8601 date or timestamp, e.g. 2026-08-31.");

        // Checked only when both bounds are given; equal bounds pass validation but match nothing,
        // because the upper bound is exclusive in the query.
        if (fromUtc is not null && toUtc is not null && toUtc < fromUtc)
            return ApiErrors.Validation("to cannot be earlier than from.");

        // Example: a null limit gives 100, zero or a negative value gives 1, and 2000 gives 500.
        var take = Math.Clamp(limit ?? DefaultLimit, 1, MaxLimit);
        // Blank filters become null so the query's IS NULL branches ignore them; otherwise the
        // match is exact against the trimmed text.
        var eventFilter = Trimmed(@event);
        var entityFilter = Trimmed(entity);
        var companyId = await scope.CompanyIdAsync(ct);

        await using var conn = await db.OpenConnectionAsync(ct);
        // Ties on timestamp are broken by id so paging order stays stable. UserRole joins the
        // non-deleted role names alphabetically with ', ', or is null when there are none. The
        // left join keeps entries whose user row is missing.
        const string sql =
@"SELECT a.id AS Id, a.at AS At, u.username::text AS UserName, a.event AS Event,
       a.entity AS Entity, a.entity_id AS EntityId, a.data::text AS DataJson,
       u.full_name AS UserFullName,
       (SELECT string_agg(r.name, ', ' ORDER BY r.name)
          FROM user_role ur JOIN role r ON r.id = ur.role_id AND NOT r.is_deleted
         WHERE ur.user_id = u.id AND NOT ur.is_deleted) AS UserRole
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
LIMIT @Limit";

        var rows = (await conn.QueryAsync<Row>(new CommandDefinition(sql, new
        {
            CompanyId = companyId,
            From = fromUtc,
            To = toUtc,
            Event = eventFilter,
            Entity = entityFilter,
            EntityId = entityId,
            UserId = userId,
            Limit = take
        }, cancellationToken: ct))).AsList();

        // Runs on the same open connection after the main query, and issues no query at all when
        // no row references an entity.
        var names = await ResolveEntityNamesAsync(conn, rows, ct);

        return Results.Ok(rows.Select(r => ToDto(r, names)).ToList());
    }

    /// <summary>Batch-resolve referenced entity ids to a display name without N+1 lookups.</summary>
    private static async Task<Dictionary<Guid, string>> ResolveEntityNamesAsync(
        NpgsqlConnection conn, List<Row> rows, CancellationToken ct)
    {
        // Duplicates are removed so each id is sent only once in the array parameter.
        var ids = rows.Where(r => r.EntityId is not null)
                      .Select(r => r.EntityId!.Value)
                      .Distinct()
                      .ToArray();

        var map = new Dictionary<Guid, string>();
        if (ids.Length == 0) return map;

        // Every id is searched in all the listed tables at once; for users, a blank full name
        // falls back to the username.
        const string sql =
@"SELECT id, COALESCE(NULLIF(full_name, ''), username::text) AS name FROM app_user WHERE id = ANY(@Ids)
UNION ALL SELECT id, name FROM item WHERE id = ANY(@Ids)
UNION ALL SELECT id, name FROM party WHERE id = ANY(@Ids)
UNION ALL SELECT id, name FROM account WHERE id = ANY(@Ids)
UNION ALL SELECT id, name FROM warehouse WHERE id = ANY(@Ids)
UNION ALL SELECT id, name FROM branch WHERE id = ANY(@Ids)
UNION ALL SELECT id, doc_no FROM doc WHERE id = ANY(@Ids)";

        var pairs = await conn.QueryAsync<(Guid Id, string Name)>(new CommandDefinition(sql, new { Ids = ids }, cancellationToken: ct));
        // TryAdd keeps the first name returned for an id, so an id found in several tables gets
        // one name and no duplicate-key exception is thrown.
        foreach (var (id, name) in pairs)
            map.TryAdd(id, name);
        return map;
    }

    private static AuditLogRowDto ToDto(Row row, IReadOnlyDictionary<Guid, string> names)
    {
        var data = ParseData(row.DataJson);

        string? entityName = null;
        // An unresolved id leaves entityName null, except for app_user entries, which take the
        // payload's username or a fixed label.
        if (row.EntityId is { } id && !names.TryGetValue(id, out entityName)
            && string.Equals(row.Entity, "app_user", StringComparison.Ordinal))
        {
            // The user row can be soft-deleted; fall back to the username captured in the payload.
            entityName = data is JsonObject o && o["username"]?.GetValue<string>() is { Length: > 0 } u
                ? u
                : "Deleted user";
        }

        return new AuditLogRowDto(
            row.Id,
            Utc(row.At),
            row.UserName,
            row.Event,
            row.Entity,
            row.EntityId,
            data,
            row.UserFullName,
            row.UserRole,
            entityName);
    }

    /// <summary>
    /// Applies the same company and deletion filter as the listing, so every returned value is an
    /// event the listing can match.
    /// </summary>
    public static async Task<IResult> ListEventsAsync(
        NpgsqlDataSource db, RequestScope scope, CancellationToken ct)
    {
        var companyId = await scope.CompanyIdAsync(ct);

        await using var conn = await db.OpenConnectionAsync(ct);
        const string sql =
@"SELECT DISTINCT a.event
FROM audit_log a
WHERE (a.company_id = @CompanyId OR a.company_id IS NULL) AND NOT a.is_deleted
ORDER BY a.event";

        var items = (await conn.QueryAsync<string>(new CommandDefinition(sql, new { CompanyId = companyId }, cancellationToken: ct))).AsList();
        return Results.Ok(items);
    }

    /// <summary>
    /// The listing query aliases its columns to these names so each result row maps onto this
    /// record.
    /// </summary>
    private sealed record Row(
        Guid Id,
        DateTime At,
        string? UserName,
        string Event,
        string Entity,
        Guid? EntityId,
        string? DataJson,
        string? UserFullName = null,
        string? UserRole = null);

    /// <summary>Unspecified timestamps are taken as UTC; others are converted to UTC.</summary>
    private static DateTimeOffset Utc(DateTime at) =>
        new(at.Kind == DateTimeKind.Unspecified ? DateTime.SpecifyKind(at, DateTimeKind.Utc) : at.ToUniversalTime());

    /// <summary>Parse the stored JSON; fall back to the raw string if it is not
    /// valid JSON so a malformed payload never breaks the whole listing.</summary>
    private static JsonNode? ParseData(string? json)
    {
        if (string.IsNullOrWhiteSpace(json)) return null;
        try { return JsonNode.Parse(json); }
        catch (Exception) { return JsonValue.Create(json); }
    }

    private static string? Trimmed(string? value) =>
        string.IsNullOrWhiteSpace(value) ? null : value.Trim();

    /// <summary>
    /// Parses an optional UTC range bound. A blank value means no bound; values without an
    /// offset are taken as UTC.
    /// </summary>
    private static bool TryParseInstant(string? value, out DateTimeOffset? instant)
    {
        instant = null;
        if (string.IsNullOrWhiteSpace(value)) return true;

        // AssumeUniversal treats an offset-less value as UTC, and AdjustToUniversal converts an
        // explicit offset, so 10:00 at +02:00 becomes 08:00 UTC.
        if (!DateTimeOffset.TryParse(value.Trim(), CultureInfo.InvariantCulture,
                DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out var parsed))
            return false;

        instant = parsed;
        return true;
    }
}
