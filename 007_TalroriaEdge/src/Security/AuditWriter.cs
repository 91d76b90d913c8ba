using System.Security.Claims;
using System.Text.Json;
using Dapper;
using Npgsql;
using Talroria.Edge.Api;

namespace Talroria.Edge.Security;

/// <summary>
/// Appends to the <c>audit_log</c>.
///
/// <para>Each call writes a single self-contained row on its own connection, independent of any
/// caller transaction and never throwing — the ledger is a witness the request it observes does
/// not depend on, so its failure must not fail a request that already succeeded.</para>
///
/// <para>Company and user are attributed from the scope resolved for the request, and left
/// NULL when they cannot be resolved.</para>
/// </summary>
public sealed class AuditWriter : IAuditWriter
{
    private static readonly JsonSerializerOptions WebJson = new(JsonSerializerDefaults.Web);

    private readonly NpgsqlDataSource _db;
    private readonly RequestScope _scope;
    private readonly ILogger<AuditWriter> _log;

    public AuditWriter(NpgsqlDataSource db, RequestScope scope, ILogger<AuditWriter> log)
    {
        _db = db;
        _scope = scope;
        _log = log;
    }

    public async Task WriteAsync(string @event, string? entity, Guid? entityId, object? data, CancellationToken ct = default)
    {
        try
        {
            // Attribution runs before serialising and never throws, so an anonymous request is
            // still recorded with null company and user.
            var (companyId, userId) = await AttributionAsync(ct);
            var json = Serialize(data);

            // CancellationToken.None keeps the row from being lost when the client disconnects
            // after a completed write.
            await using var conn = await _db.OpenConnectionAsync(CancellationToken.None);
            await conn.ExecuteAsync(new CommandDefinition(
                """
                INSERT INTO audit_log (company_id, user_id, event, entity, entity_id, data, updated_by)
                VALUES (@CompanyId, @UserId, @Event, @Entity, @EntityId, @Data::jsonb, @UserId)
                """,
                new { CompanyId = companyId, UserId = userId, Event = @event, Entity = entity, EntityId = entityId, Data = json },
                cancellationToken: CancellationToken.None));
        }
        catch (Exception ex)
        {
            // Every failure ends here as a warning; callers never see an exception from this
            // method.
            _log.LogWarning(ex, "Audit write failed for event {Event} (entity {Entity} {EntityId}).", @event, entity, entityId);
        }
    }

    public async Task WriteForUserAsync(string @event, Guid? userId, object? data, CancellationToken ct = default)
    {
        try
        {
            // The named user is the subject; the company is the request's when it resolves, else the
            // user's own company, else none.
            var (companyId, _) = await AttributionAsync(ct);
            await using var conn = await _db.OpenConnectionAsync(CancellationToken.None);
            companyId ??= userId is { } uid
                ? await conn.ExecuteScalarAsync<Guid?>(new CommandDefinition(
                    "SELECT company_id FROM user_role WHERE user_id = @U AND NOT is_deleted LIMIT 1",
                    new { U = uid }, cancellationToken: CancellationToken.None))
                : null;
            await conn.ExecuteAsync(new CommandDefinition(
                """
                INSERT INTO audit_log (company_id, user_id, event, entity, entity_id, data, updated_by)
                VALUES (@CompanyId, @UserId, @Event, 'app_user', @UserId, @Data::jsonb, @UserId)
                """,
                new { CompanyId = companyId, UserId = userId, Event = @event, Data = Serialize(data) },
                cancellationToken: CancellationToken.None));
        }
        catch (Exception ex)
        {
            _log.LogWarning(ex, "Audit write failed for event {Event} (user {UserId}).", @event, userId);
        }
    }

    // Resolution can legitimately fail — the session may be anonymous — and the ledger
    // simply records the row unattributed.
    private async Task<(Guid? CompanyId, Guid? UserId)> AttributionAsync(CancellationToken ct)
    {
        Guid? companyId = null;
        Guid? userId = null;
        // Each lookup is caught separately so a failed user lookup does not prevent the company
        // lookup.
        try { userId = await _scope.UserIdAsync(ct); }
        catch (Exception) { }
        try { companyId = await _scope.CompanyIdAsync(ct); }
        catch (Exception) { }
        return (companyId, userId);
    }

    private string Serialize(object? data)
    {
        if (data is null)
        {
            // A null payload is stored as an empty object so the jsonb column always holds an
            // object.
            return "{}";
        }

        try
        {
            // The fallback keeps the row even when a payload type fails in the serializer —
            // a marker object is strictly more useful to the ledger than a hole.
            return JsonSerializer.Serialize(data, data.GetType(), WebJson);
        }
        catch (Exception ex)
        {
            _log.LogWarning(ex, "Audit payload could not be serialised; storing a marker instead.");
            return "{\"serializationFailed\":true}";
        }
    }
}
