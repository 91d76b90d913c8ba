using Talroria.Contracts;

namespace Talroria.Edge.Licensing;

/// <summary>
/// No valid license at all (Talroria:License:Path unset or the file is missing) and the
/// development fallback is off. Exposes no features, no quotas, and a read-only state so the
/// commercial mutation gate refuses writes with LICENSE_READ_ONLY — a licensed product fails
/// CLOSED, it does not run on invented unlimited entitlements. A host that deliberately wants the
/// wide-open dev state must say so with Talroria:License:AllowDevFallback=true (dev environments
/// keep it implicitly).
/// </summary>
public sealed class LockedEntitlements : IEntitlements
{
    public bool Has(Feature f) => false;
    /// <summary>
    /// Users and login slots cap at 1 so a single login stays possible; every other limit is 0.
    /// </summary>
    public int Cap(Limit l) => l is Limit.users or Limit.login_slots ? 1 : 0;
    public int InUse(Limit l) => 0;
    /// <summary>
    /// Evaluated on every read, so it always reports today's UTC date.
    /// </summary>
    public DateOnly ExpiresAt => DateOnly.FromDateTime(DateTime.UtcNow);
    public LicenseState State => LicenseState.ReadOnly;
}
