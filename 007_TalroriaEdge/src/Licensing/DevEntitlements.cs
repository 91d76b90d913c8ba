/*
 * Grants every feature, caps seats at 3, companies at 5 and any other limit at 99, reports one in
 * use per limit, and always reads as valid.
 */
using System;

namespace Talroria.Edge.Licensing;

/// <summary>
/// Fallback entitlements used when no licence is configured (dev mode).
/// </summary>
public sealed class DevEntitlements : Talroria.Contracts.IEntitlements
{
    public bool Has(Talroria.Contracts.Feature f) => true;

    public int Cap(Talroria.Contracts.Limit l) => l switch
    {
        Talroria.Contracts.Limit.Seats => 3,
        Talroria.Contracts.Limit.Companies => 5,
        _ => 99,
    };

    public int InUse(Talroria.Contracts.Limit l) => 1;

    /// <summary>
    /// Recomputed from the current UTC date on every read, so the expiry stays a year ahead and
    /// never arrives.
    /// </summary>
    public DateOnly ExpiresAt => DateOnly.FromDateTime(DateTime.UtcNow.AddYears(1));

    public Talroria.Contracts.LicenseState State => Talroria.Contracts.LicenseState.Valid;
}
