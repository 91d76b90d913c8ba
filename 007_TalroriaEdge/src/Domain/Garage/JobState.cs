using System;

namespace Talroria.Edge.Domain.Garage;

/// <summary>
/// Projected head read model for a job header, with its workflow state.
/// </summary>
public sealed record JobState(
    Guid Id,
    string DocNo,
    string Status,
    Guid? PartyId,
    Guid? AssetId,
    Guid? SalesmanId,
    Guid? BranchId,
    string Currency,
    decimal FxRate,
    string? WorkflowState,
    string? WorkflowStateName,
    bool WorkflowTerminal);
