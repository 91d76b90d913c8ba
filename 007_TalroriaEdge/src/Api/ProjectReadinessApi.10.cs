using System.Collections.Generic;

namespace Talroria.Edge.Api;

internal static partial class ProjectReadinessApi
{
    /// <summary>
    /// Positional record, so every bool flag and both step counts must be supplied, while the
    /// username, base URL, pilot date, stamp and step names may be left out and arrive as null.
    /// Passed is a separate field, and nothing here ties it to the counts or to the per-area flags.
    /// </summary>
    public sealed record PilotApiSmokeEvidenceRequest(
        bool Passed,
        int StepsPassed,
        int FailedSteps,
        bool Items,
        bool Purchase,
        bool SalesPos,
        bool Payments,
        bool DayEnd,
        bool Reports,
        bool Templates,
        bool BackupRestoreVerified,
        bool AuditLog,
        string? Username = null,
        string? BaseUrl = null,
        string? PilotDate = null,
        string? Stamp = null,
        IReadOnlyList<string>? StepNames = null);

    /// <summary>
    /// TrialBalanceDelta is a decimal, so a difference such as 0.01 is held exactly. The machine
    /// names, backup file name and hash have no defaults, so callers must pass them, though they
    /// may pass null.
    /// </summary>
    public sealed record BackupRestoreProofEvidenceRequest(
        bool Passed,
        bool RestoreTestPassed,
        bool LiveRestoreCompleted,
        bool TbPlStockMatched,
        decimal TrialBalanceDelta,
        string? SourceMachine,
        string? TargetMachine,
        string? BackupFileName,
        string? Sha256,
        string? EvidenceId = null,
        string? SourceEvidencePath = null,
        string? TargetEvidencePath = null);

    /// <summary>
    /// Only Passed, SetupInstallerBuilt and AppPublished are required. Every other check defaults
    /// to false and the size to 0, so an omitted check reads as not verified rather than absent.
    /// m2DesktopVariantVerified keeps its lower-case spelling as the property name.
    /// </summary>
    public sealed record InstallerReleaseEvidenceRequest(
        bool Passed,
        bool SetupInstallerBuilt,
        bool AppPublished,
        bool SetupInstallerVerified = false,
        bool CleanMachineInstallVerified = false,
        bool IisHostedWritableInstallVerified = false,
        bool IpcReadyFileVerified = false,
        bool m2DesktopVariantVerified = false,
        bool SslCertificateGeneratedOrImported = false,
        bool InstallerSigned = false,
        decimal InstallerSizeMb = 0,
        bool PublicWebGatewayVerified = false,
        bool BrowserDependencyBundled = false,
        bool TrayApplicationVerified = false,
        bool LogFolderCreated = false,
        bool TrialBalanceMatchesAfterUpgrade = false,
        bool Customer30DayExpiryVerified = false,
        bool DemoExports12MonthsBackupRestoreVerified = false,
        bool ExistingDatabaseUpgradeVerified = false,
        bool FreshInstallVerified = false,
        bool UninstallPathVerified = false,
        bool BackupBeforeUpgradeVerified = false,
        bool StockBalancesMatchAfterUpgrade = false,
        bool TrialExpiryOnlyBlocksLiveWrites = false,
        bool CustomerLogFileCreated = false,
        bool SupportSessionProofVerified = false,
        bool SoftwareVersionDisplayedOnPos = false,
        bool TrayOpenLocalAppWorks = false,
        bool NoDevelopmentSslPromptsRequired = false,
        bool FixedEdgePortsDocumented = false,
        bool DatabasePortPrivateOnly = false,
        bool WindowsServiceRegistered = false,
        bool FirewallRulesVerified = false,
        bool UpgradeRollbackVerified = false,
        string? EvidenceId = null,
        string? InstallerVersion = null,
        IReadOnlyList<string>? SourceEvidencePaths = null);
}
