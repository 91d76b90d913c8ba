/*
 * Declares the contracts an update run is built from: staging and launching a catalogue update,
 * taking a pre-upgrade snapshot, and a health probe plus a gate that verifies and may roll back.
 * Restoring the previous build and a persisted recovery record complete the set.
 * UpdateRecoveryState (UpdateRecoveryStore.cs) names the points such a run can reach.
 */
using System.Net.Http.Headers;
using System.Security.Cryptography;
using Talroria.Edge.Api;
using Talroria.Edge.Licensing;

namespace Talroria.Edge.Update;

public interface IUpdateHealthGate
{
    Task<UpdateHealthResult> VerifyAndRollbackAsync(UpdateHealthRequest req, CancellationToken ct);
}

public interface IHealthProbe
{
    Task<HealthProbeResult> CheckAsync(string healthUrl, CancellationToken ct);
}

public interface IPreUpgradeSnapshot
{
    Task<PreUpgradeSnapshotResult> CaptureAsync(PreUpgradeContext ctx, CancellationToken ct);
}

public interface IUpdateRecovery
{
    UpdateRecoveryRecord Current();

    void Write(UpdateRecoveryRecord record);

    void Clear();
}

public interface IPreviousBuildRestorer
{
    bool IsAvailable { get; }

    Task<bool> RestorePreviousBuildAsync(CancellationToken ct);
}

public interface IUpdateStaging
{
    bool ApplyAllowed { get; }

    StagedUpdate Current();

    Task<StageResult> StageAsync(UpdateCatalogResult catalogue, CancellationToken ct);

    Task<LaunchResult> LaunchAsync(CancellationToken ct);
}
