/*
 * Writes in-app notification rows for a set of users and marks a document's pending-approval
 * notifications as read, both through the caller's connection and transaction. NotifyAsync inserts
 * one row per distinct user in a single statement. ClearPendingAsync finds rows by company,
 * document and the ApprovalPending kind.
 */
using Dapper;
using Npgsql;

namespace Talroria.Edge.Domain;

/// <summary>
/// Onay ve iş akışı bildirimleri. Bildirim, verilen KULLANICILARA kimlik üzerinden
/// gider; aynı kullanıcı birden fazla verilse de bir kez yazılır. Bildirimler
/// çağıranın transaction'ı içinde yazılır.
/// </summary>
public static class Notifier
{
    /// <summary>
    /// These strings are stored in notification.kind; ClearPendingAsync matches only
    /// ApprovalPending.
    /// </summary>
    public const string ApprovalPending = "approval.pending";
    public const string ApprovalDecided = "approval.decided";
    public const string ApprovalEscalated = "approval.escalated";
    public const string WorkflowMoved = "workflow.moved";

    public static async Task NotifyAsync(NpgsqlConnection conn, NpgsqlTransaction tx,
        Guid companyId, IEnumerable<Guid> userIds, string kind, string title, string body,
        string route, Guid? docId, CancellationToken ct)
    {
        // Duplicates are dropped so each user gets one row, and an empty set returns without
        // querying.
        var users = userIds.Distinct().ToArray();
        if (users.Length == 0) return;
        // unnest turns the uuid array into one row per user; ON CONFLICT DO NOTHING skips rows
        // that would break a unique constraint instead of failing, and a null body is stored as an
        // empty string.
        await conn.ExecuteAsync(new CommandDefinition(
            @"INSERT INTO notification (company_id, user_id, kind, title, body, route, doc_id)
SELECT @CompanyId, u, @Kind, @Title, @Body, @Route, @DocId
FROM unnest(@Users::uuid[]) AS u
ON CONFLICT DO NOTHING",
            new { CompanyId = companyId, Users = users, Kind = kind, Title = title,
                  Body = body ?? "", Route = route, DocId = docId },
            transaction: tx, cancellationToken: ct));
    }

    /// <summary>Dokümana ait bekleyen onay bildirimlerini okundu say.</summary>
    public static Task ClearPendingAsync(NpgsqlConnection conn, NpgsqlTransaction tx,
        Guid companyId, Guid docId, CancellationToken ct) =>
        conn.ExecuteAsync(new CommandDefinition(
            @"UPDATE notification
SET is_read = true, read_at = now()
WHERE company_id = @CompanyId AND doc_id = @DocId
  AND kind = @Kind AND NOT is_read AND NOT is_deleted",
            new { CompanyId = companyId, DocId = docId, Kind = ApprovalPending },
            transaction: tx, cancellationToken: ct));
}
