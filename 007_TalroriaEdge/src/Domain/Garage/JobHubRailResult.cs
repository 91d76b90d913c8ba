using Talroria.Contracts;

namespace Talroria.Edge.Domain.Garage;

/// <summary>A job hub rail — its top-level steps in order — and the key of its NEXT open task
/// (<c>null</c> when none is open).</summary>
public sealed record JobHubRailResult(
    IReadOnlyList<JobHubRailStepDto> Steps,
    string? NextStepKey);
