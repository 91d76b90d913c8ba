/*
 * Holds shop-wide insurance billing preferences in one immutable positional record, with the key
 * it is stored under; a caller who omits the last argument gets the exemption flag on.
 */
namespace Talroria.Contracts;

/// <summary>
/// Tenant-level insurance preferences. Stored under
/// setting key <c>garage.insurance</c>.
/// </summary>
public sealed record GarageInsuranceSettingsDto(
    /// <summary>
    /// Item code for the charge line that carries the customer's excess.
    /// </summary>
    string ExcessItemCode,

    /// <summary>
    /// How the excess line is taxed by default on a fresh invoice,
    /// e.g. <c>"APPLY"</c> or <c>"EXEMPT"</c>.
    /// </summary>
    string DefaultExcessVatMode,

    /// <summary>
    /// Whether the insurer portion is exempt from release. Defaults to on.
    /// </summary>
    bool InsurerShareExemptFromRelease = true)
{
    /// <summary>
    /// Being a compile-time constant, the key can also be used in attribute arguments and switch
    /// patterns.
    /// </summary>
    public const string SettingKey = "garage.insurance";
}
