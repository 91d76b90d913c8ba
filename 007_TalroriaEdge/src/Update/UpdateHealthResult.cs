/*
 * Gate outcome: verdict, rollback flags, probe count, snapshot path and readable detail.
 */
using Talroria.Edge.Backup;

namespace Talroria.Edge.Update;

public sealed record UpdateHealthResult(
    bool Healthy,
    bool RolledBack,
    int Attempts,
    bool BinaryRolledBack,
    bool DatabaseRestored,
    string? SnapshotPath,
    string Detail);
