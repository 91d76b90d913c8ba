namespace Talroria.Edge.Update;

public sealed record HealthProbeResult(bool Ok, int? StatusCode, string Detail);

/// <summary>Inputs for the post-migration health check.</summary>
public sealed record UpdateHealthRequest
{
    /// <summary>Base URL of the adopted host.</summary>
    public string HealthUrl { get; init; } = default!;
    /// <summary>Overall deadline for the boot to become healthy.</summary>
    public TimeSpan Timeout { get; init; } = TimeSpan.FromSeconds(60);
    /// <summary>
    /// Time between health probes; with the defaults that is at most about 30 probes within the 60
    /// second deadline.
    /// </summary>
    public TimeSpan PollInterval { get; init; } = TimeSpan.FromSeconds(2);
    /// <summary>If true, also check the trial balance.</summary>
    public bool CheckTrialBalance { get; init; } = true;
    /// <summary>
    /// Null when no snapshot has been recorded for this update.
    /// </summary>
    public string? SnapshotPath { get; init; }
    public Guid? SnapshotRunId { get; init; }
}
