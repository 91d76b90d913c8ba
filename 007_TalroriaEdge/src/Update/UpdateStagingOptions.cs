using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;

namespace Talroria.Edge.Update;

/// <summary>Resolved staging options (bound from <c>Talroria:Update</c>).</summary>
public sealed class UpdateStagingOptions
{
    /// <summary>
    /// The recovery store reads RecoveryDir from this same section.
    /// </summary>
    public const string Section = "Talroria:Update";

    /// <summary>
    /// Where staged installers live.
    /// </summary>
    public string? StagingDir { get; set; }

    /// <summary>
    /// Silent-install arguments passed to the installer.
    /// </summary>
    public string InstallerArgs { get; set; } = "/SILENT /SUPPRESSMSGBOXES /NORESTART";

    /// <summary>
    /// Allow a staged update to be applied. Default OFF.
    /// </summary>
    public bool AllowApply { get; set; }

    /// <summary>
    /// Hard ceiling on the downloaded asset's byte size (default 1 GB).
    /// </summary>
    public long MaxBytes { get; set; } = 1L << 30; // 1 GB

    /// <summary>
    /// Require an Authenticode signature on the staged installer before
    /// accepting it; null leaves the default policy in place.
    /// </summary>
    public bool? RequireSignature { get; set; }
}
