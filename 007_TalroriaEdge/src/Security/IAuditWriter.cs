namespace Talroria.Edge.Security;

/// <summary>Appends rows to the audit ledger (AuditWriter); never throws to its caller.</summary>
public interface IAuditWriter
{
    /// <summary>A row attributed to the request's own company and user.</summary>
    Task WriteAsync(string @event, string? entity, Guid? entityId = null, object? data = null, CancellationToken ct = default);

    /// <summary>A row attributed to the named user (or none), for doors used before anyone is signed in.</summary>
    Task WriteForUserAsync(string @event, Guid? userId, object? data, CancellationToken ct = default);
}
