using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using Npgsql;
using Dapper;
using Talroria.Edge.Security;
using Talroria.Contracts;

namespace Talroria.Edge.Api;

/// <summary>
/// Notification center. A small bell-and-inbox read model: it lists a user's
/// notifications, flags them read, and counts the unread.
///
/// Everything is scoped to the signed-in user — a notification is his — so it needs no module
/// permission, only a company scope and an identity.
///
/// Reads and writes go through Dapper on the shared data source.
/// </summary>
internal static class NotificationsApi
{
    /// <summary>
    /// All three routes are relative to the group they are mapped on. The {id:guid} constraint
    /// rejects a non-GUID id before MarkReadAsync runs.
    /// </summary>
    public static void MapTalroriaNotifications(this IEndpointRouteBuilder api)
    {
        api.MapGet("notifications", ListAsync);
        api.MapPost("notifications/{id:guid}/read", MarkReadAsync);
        api.MapPost("notifications/read-all", MarkAllReadAsync);
    }

    /// <summary>
    /// The signed-in user's notifications, newest first, with the unread count — one call so the bell
    /// can render its badge and its dropdown together. <c>unreadOnly</c> narrows the list to what the
    /// badge counts.
    /// </summary>
    public static async Task<IResult> ListAsync(
        bool? unreadOnly, int? limit,
        NpgsqlDataSource db, RequestScope scope, IUserContextAccessor users, CancellationToken ct)
    {
        // Without an accessor or a resolved user, the listing stays empty rather than failing,
        // unlike the two mark-read endpoints, which answer Forbidden.
        var actor = users is null ? null : await users.GetAsync(ct);
        if (actor is null)
        {
            // A request with no resolvable user gets an empty inbox rather than another user's mail.
            return Results.Ok(new NotificationListDto(0, new List<NotificationDto>()));
        }

        var companyId = await scope.CompanyIdAsync(ct);
        // A missing limit defaults to 50, and any value is clamped to 1..200. For example, 0
        // becomes 1 and 500 becomes 200.
        var take = Math.Clamp(limit ?? 50, 1, 200);

        await using var conn = await db.OpenConnectionAsync(ct);
        // Both filters, company and user, must match, so the same user id in another company sees
        // nothing here. When unreadOnly is false, the second condition passes every row.
        var rows = (await conn.QueryAsync<NotificationDto>(new CommandDefinition(
            """
            SELECT id AS Id, kind AS Kind, title AS Title, body AS Body, route AS Route,
                   doc_id AS DocId, is_read AS IsRead, created_at AS CreatedAt
            FROM notification
            WHERE company_id = @CompanyId AND user_id = @UserId AND NOT is_deleted
              AND (@UnreadOnly = false OR NOT is_read)
            ORDER BY created_at DESC
            LIMIT @Take
            """,
            new { CompanyId = companyId, UserId = actor.UserId, UnreadOnly = unreadOnly ?? false, Take = take }, cancellationToken: ct))).AsList();

        // The count ignores unreadOnly and the limit, so the badge shows the total unread even
        // when the list is truncated. It is a separate query, so an insert between the two reads
        // can make the count differ from the rows.
        var unread = await conn.ExecuteScalarAsync<int>(new CommandDefinition(
            """
            SELECT COUNT(*)::int FROM notification
            WHERE company_id = @CompanyId AND user_id = @UserId AND NOT is_read AND NOT is_deleted
            """,
            new { CompanyId = companyId, UserId = actor.UserId }, cancellationToken: ct));

        return Results.Ok(new NotificationListDto(unread, rows));
    }

    /// <summary>Mark one notification read. Scoped to its owner — a user can never read or dismiss
    /// someone else's inbox item.</summary>
    public static async Task<IResult> MarkReadAsync(
        Guid id, NpgsqlDataSource db, RequestScope scope, IUserContextAccessor users, CancellationToken ct)
    {
        var actor = users is null ? null : await users.GetAsync(ct);
        if (actor is null) return ApiErrors.Forbidden("A signed-in user is required.");

        var companyId = await scope.CompanyIdAsync(ct);
        await using var conn = await db.OpenConnectionAsync(ct);
        // One UPDATE both checks ownership and marks the row, so a user cannot learn whether
        // another user's id exists. Re-marking an already read row still matches and refreshes
        // read_at.
        var changed = await conn.ExecuteAsync(new CommandDefinition(
            """
            UPDATE notification SET is_read = true, read_at = now()
            WHERE id = @Id AND company_id = @CompanyId AND user_id = @UserId AND NOT is_deleted
            """,
            new { Id = id, CompanyId = companyId, UserId = actor.UserId }, cancellationToken: ct));

        // Zero rows changed covers three cases: a wrong id, another user's or company's
        // notification, or a deleted one. All three answer NotFound the same way.
        return changed == 0
            ? ApiErrors.NotFound("Notification not found.")
            : Results.Ok(new { id });
    }

    /// <summary>Clear the whole unread badge in one call; returns how many were updated.</summary>
    public static async Task<IResult> MarkAllReadAsync(
        NpgsqlDataSource db, RequestScope scope, IUserContextAccessor users, CancellationToken ct)
    {
        var actor = users is null ? null : await users.GetAsync(ct);
        if (actor is null) return ApiErrors.Forbidden("A signed-in user is required.");

        var companyId = await scope.CompanyIdAsync(ct);
        await using var conn = await db.OpenConnectionAsync(ct);
        // Only rows that are still unread are touched, so read_at on already read items is kept
        // and the returned count is just the newly read ones. Zero is a normal answer.
        var changed = await conn.ExecuteAsync(new CommandDefinition(
            """
            UPDATE notification SET is_read = true, read_at = now()
            WHERE company_id = @CompanyId AND user_id = @UserId AND NOT is_read AND NOT is_deleted
            """,
            new { CompanyId = companyId, UserId = actor.UserId }, cancellationToken: ct));

        return Results.Ok(new { updated = changed });
    }
}
