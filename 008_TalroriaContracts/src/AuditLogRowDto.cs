using System.Text.Json.Nodes;

namespace Talroria.Contracts;

/// <summary>One row of the admin Audit Log page — flattened for table display.</summary>
public sealed record AuditLogRowDto(
    Guid Id,
    DateTimeOffset At,
    string UserName,
    string Event,
    string Entity,
    Guid? EntityId,
    JsonNode Data,
    // Who the user is (full name, role) and the readable name of the entity the event touched.
    string? UserFullName = null,
    string? UserRole = null,
    string? EntityName = null
);
