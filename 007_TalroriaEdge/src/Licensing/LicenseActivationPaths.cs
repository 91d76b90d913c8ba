using System.IO;

namespace Talroria.Edge.Licensing;

/// <summary>
/// Common path conventions for <c>.zlic</c> installation-time artefacts.
/// </summary>
public static class LicenseActivationPaths
{
    /// <summary>
    /// Path where effective runtime config values can be persisted.
    /// </summary>
    public static string ConfigOverridePath => Path.Combine(TalroriaDataRoot, "license-config.json");

    /// <summary>
    /// System-wide default path of <c>license.zlic</c>, which can be passed
    /// to <see cref="LicenseAgent.Load"/>.
    /// </summary>
    public static string DefaultLicensePath => Path.Combine(TalroriaDataRoot, "license.zlic");

    /// <summary>
    /// Both paths share this root, so the config override and the license file always live side by
    /// side under the machine-wide application data folder, not a per-user one.
    /// </summary>
    private static string TalroriaDataRoot =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "TalroriaGarage");
}
