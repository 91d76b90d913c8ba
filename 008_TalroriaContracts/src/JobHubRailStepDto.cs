namespace Talroria.Contracts;

/// <summary>
/// One step of the job hub progress rail (written from its caller, JobHubRail.Make): its 1-based
/// number, key and group, its state and why code, and whether it is enabled (with the reason when not).
/// </summary>
public sealed record JobHubRailStepDto(
    int No,
    string Key,
    string Group,
    string State,
    string? Why,
    bool Enabled,
    string? DisabledWhy);
