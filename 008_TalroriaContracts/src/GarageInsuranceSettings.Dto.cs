/*
 * Record of garage insurance settings whose release-exemption flag defaults to true.
 */
namespace Talroria.Contracts;

public sealed record GarageInsuranceSettingsDto(
    string? ExcessItemCode,
    string? DefaultExcessVatMode,
    bool InsurerShareExemptFromRelease = true)
{
    public const string SettingKey = "garage.insurance";
}
