using System.Collections.Generic;
using Talroria.Edge.Api.Garage;

namespace Talroria.Edge.Domain.Garage.Import;

/// <summary>
/// The evaluated outcome of one candidate entity row: action, decision, reason code, warnings and status.
/// </summary>
public sealed record RowOutcome(string Entity, string Action, string Decision, string? ReasonCode, IReadOnlyList<string> Warnings, string Status);
