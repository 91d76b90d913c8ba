/*
 * Immutable records that carry a workflow definition with its states and transitions, the moves
 * available from a state, and past state changes.
 */
using System;
using System.Collections.Generic;

namespace Talroria.Contracts;

// Workflow
public record WorkflowTransitionSaveDto(string Code, string Name, string FromStateCode, string ToStateCode, string PermissionKey, bool RequiresNote);
/// <summary>
/// Transitions refer to states by code through FromStateCode and ToStateCode.
/// </summary>
public record WorkflowSaveRequest(string Code, string Name, string DocType, bool IsActive, List<WorkflowStateSaveDto> States, List<WorkflowTransitionSaveDto> Transitions);

/// <summary>
/// Allowed comes paired with a BlockedBecause text.
/// </summary>
public record WorkflowMoveDto(Guid TransitionId, string Code, string Name, string ToStateCode, string ToStateName, bool RequiresNote, bool Allowed, string BlockedBecause);
/// <summary>
/// States and actor are held as plain strings.
/// </summary>
public record WorkflowHistoryDto(string FromState, string ToState, string ActorName, string Note, DateTime ActedAt);
