/*
 * Inserts a single audit row into permission_change_log on a connection the caller has already
 * opened and still owns. The before and after JSON nodes are sent as text and cast to jsonb, and
 * the actor id is stored both as actor_id and as updated_by. AccessPolicyRow is a plain mutable
 * holder for access-policy fields.
 */
using System.Text.Json.Nodes;
using Dapper;
using Npgsql;

namespace Talroria.Edge.Security.Model;

/// <summary>Writes one row into permission_change_log.</summary>
public static class PermissionChangeLog
{
    public static async Task WriteAsync(NpgsqlConnection conn, Guid companyId, Guid? actorId, string? actorName,
        string kind, string subjectKind, Guid? subjectId, string? subjectName, string? summary,
        JsonNode? before, JsonNode? after, string? ip)
    {
        // A null before or after node is sent as a null parameter, so the matching jsonb column
        // gets SQL NULL, as for created or deleted subjects.
        await conn.ExecuteAsync(new CommandDefinition(
            """
            INSERT INTO permission_change_log
              (company_id, actor_id, actor_name, change_kind, subject_kind, subject_id, subject_name, summary,
               before_state, after_state, ip_address, updated_by)
            VALUES (@C, @Actor, @ActorName, @Kind, @SubjectKind, @SubjectId, @SubjectName, @Summary,
                    @Before::jsonb, @After::jsonb, @Ip, @Actor)
            """,
            new { C = companyId, Actor = actorId, ActorName = actorName, Kind = kind, SubjectKind = subjectKind,
                  SubjectId = subjectId, SubjectName = subjectName, Summary = summary,
                  Before = before?.ToJsonString(), After = after?.ToJsonString(), Ip = ip }));
    }
}

/// <summary>
/// Its string-array properties default to empty arrays rather than null, and SessionMinutes,
/// MaxSessions and Note may be null.
/// </summary>
public sealed class AccessPolicyRow
{
    public Guid Id { get; set; }
    public string SubjectKind { get; set; } = "";
    public Guid SubjectId { get; set; }
    public string[] AllowedNetworks { get; set; } = [];
    public string[] AllowedClients { get; set; } = [];
    public string[] AllowedTerminals { get; set; } = [];
    public bool RequireTwoFactor { get; set; }
    public int? SessionMinutes { get; set; }
    public int? MaxSessions { get; set; }
    public string? Note { get; set; }
    public bool IsActive { get; set; }
}
