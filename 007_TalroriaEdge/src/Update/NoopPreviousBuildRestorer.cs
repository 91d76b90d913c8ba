namespace Talroria.Edge.Update;

/// <summary>
/// Standalone fallback. Reports that binary rollback is unavailable rather than pretending to
/// succeed.
/// </summary>
public sealed class NoopPreviousBuildRestorer(ILogger<NoopPreviousBuildRestorer> log) : IPreviousBuildRestorer
{
    /// <summary>
    /// False makes the gate stop before restoring the database and report rollback as unavailable.
    /// </summary>
    public bool IsAvailable => false;

    public Task<bool> RestorePreviousBuildAsync(CancellationToken ct)
    {
        log.LogWarning("Binary rollback requested but no host binary-swapper is registered. " +
                       "Refusing to report a partial rollback; the database must not be restored " +
                       "under incompatible binaries.");
        return Task.FromResult(false);
    }
}
