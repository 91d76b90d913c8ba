namespace Talroria.Edge.Update;

/// <summary>Whether this install has no sync peers, so an update rollback cannot corrupt their sync
/// (DbSyncPeerGate fails closed).</summary>
public interface ISyncPeerGate
{
    Task<bool> IsSingleSiteAsync(CancellationToken ct);
}

/// <summary>Whether a POS shift is still open, which holds an install back (DbOpenShiftGate fails closed).</summary>
public interface IOpenShiftGate
{
    Task<bool> HasOpenShiftAsync(CancellationToken ct);
}
