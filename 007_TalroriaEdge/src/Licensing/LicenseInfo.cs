using Talroria.Contracts;

namespace Talroria.Edge.Licensing;

/// <summary>
/// Snapshot of the current license state.
/// </summary>
public sealed record LicenseInfo(LicenseState State, string Reason, DateOnly ExpiresAt, DateTimeOffset? GraceEndsAt);
