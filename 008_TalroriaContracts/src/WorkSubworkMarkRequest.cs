using System.Diagnostics.CodeAnalysis;

namespace Talroria.Contracts;

/// <summary>Request to record a subwork mark on a document.</summary>
[SuppressMessage("Design", "CA1724", Justification = "Name chosen for unambiguous call kit contract semantics.")]
public record WorkSubworkMarkRequest(
    Guid DocId,
    string Mark,
    Guid? LineKey = null,
    string? OccurredAt = null,
    string? Note = null,
    string? IdempotencyKey = null);
