/*
 * Immutable records that carry management settings and project readiness items; they hold data
 * only. Readiness items travel in array wrappers, and the same item shape serves both reads and
 * sync requests.
 */
namespace Talroria.Contracts;

/// <summary>
/// Record equality compares these arrays by reference, not by their contents.
/// </summary>
public sealed record ManagementSettingsDto(
    SalesTargetDto[] Targets,
    ExceptionOwnerDto[] Owners,
    SimpleOptionDto[] Salesmen,
    SimpleOptionDto[] Users);

public sealed record SimpleOptionDto(string Id, string Name);

public record ProjectReadinessItemDto(
    string ItemKey,
    string Lane,
    string Module,
    string Section,
    string Label,
    string Route,
    string Layer,
    string Status,
    int Priority,
    string Acceptance,
    string NextAction,
    string Owner,
    string Notes,
    DateTimeOffset? VerifiedAt,
    DateTimeOffset? UpdatedAt);

public record ProjectReadinessDto(ProjectReadinessItemDto[] Items);

/// <summary>
/// Uses the same item type as ProjectReadinessDto, so items that were read can be sent back
/// unchanged.
/// </summary>
public record ProjectReadinessSyncRequest(ProjectReadinessItemDto[] Items);
