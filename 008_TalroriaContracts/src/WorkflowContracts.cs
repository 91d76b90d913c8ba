/*
 * Immutable records that describe a workflow process, holding its states and the transitions that
 * link those states by state Id.
 */
namespace Talroria.Contracts;

public record WorkflowStateDto(Guid Id, string Code, string Name, int SortOrder, bool IsInitial, bool IsTerminal, string? Tone);

public record WorkflowTransitionDto(Guid Id, string Code, string Name, Guid? FromStateId, Guid ToStateId, string PermissionKey, bool RequiresNote, int SortOrder);

public record WorkflowProcessDto(
    Guid Id, string Code, string Name, string DocType, bool IsActive,
    IReadOnlyList<WorkflowStateDto> States, IReadOnlyList<WorkflowTransitionDto> Transitions);

/// <summary>
/// Unlike WorkflowStateDto, this shape carries no Id or SortOrder.
/// </summary>
public record WorkflowStateSaveDto(string Code, string Name, bool IsInitial, bool IsTerminal, string? Tone);
